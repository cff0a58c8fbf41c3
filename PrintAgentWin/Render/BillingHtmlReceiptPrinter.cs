using System.Windows.Forms;

namespace PrintAgentWin.Render;

/// <summary>
/// Prints a receipt whose render_mode is "billing_template_html" from its template_html, through a
/// Windows Forms WebBrowser on its own STA thread.
/// </summary>
public static class BillingHtmlReceiptPrinter
{
    public const string BillingTemplateHtml = "billing_template_html";

    /// <summary>
    /// How long the document may take to load before the job fails.
    /// </summary>
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(20);

    public static bool ShouldUseTemplateHtml(ReceiptPayload? payload)
        => string.Equals(payload?.RenderMode?.Trim(), BillingTemplateHtml, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the HTML and prints it once the document has completed. WebBrowser prints on the
    /// system default printer; the resolved printer is logged. Throws with the reason when the
    /// control can't be made, loading does not complete within <see cref="LoadTimeout"/>, or
    /// printing fails.
    /// </summary>
    public static void Print(string html, string printerName, ILogger log)
    {
        Exception? failure = null;
        var printed = false;
        var thread = new Thread(() =>
        {
            try
            {
                using var browser = new WebBrowser { ScriptErrorsSuppressed = true };
                using var timer = new System.Windows.Forms.Timer { Interval = (int)LoadTimeout.TotalMilliseconds };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    Application.ExitThread();
                };
                browser.DocumentCompleted += (_, _) =>
                {
                    try
                    {
                        log.Info("Billing HTML loaded; printing (target printer '{0}').", printerName);
                        browser.Print();
                        printed = true;
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }

                    Application.ExitThread();
                };
                timer.Start();
                browser.DocumentText = html;
                Application.Run();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        })
        {
            IsBackground = true,
            Name = "billing-html-print",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        if (!thread.Join(LoadTimeout + TimeSpan.FromSeconds(10)))
            throw new InvalidOperationException($"Billing HTML print did not finish within {LoadTimeout.TotalSeconds:0}s.");
        if (failure != null)
            throw new InvalidOperationException("Billing HTML print failed: " + failure.Message, failure);
        if (!printed)
            throw new InvalidOperationException($"Billing HTML document did not complete loading within {LoadTimeout.TotalSeconds:0}s.");
    }
}
