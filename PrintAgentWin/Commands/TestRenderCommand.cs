/*
 * Renders a text or receipt JSON payload to the console without printing and can save previews to
 * a dry-run folder. Run reads the payload's type and render mode and takes one of four paths:
 * plain text, operational ticket, a template HTML notice, or receipt text. It keeps the
 * deserialized ticket or receipt for the second phase. When a dry-run folder is given, it writes
 * the rendered text and then either a styled PNG preview or the template HTML, using a printer
 * service built from BuildPreviewConfig with silent logging.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using EldeZa.PrintAgent;
using PrintAgentWin.Render;

namespace PrintAgentWin.Commands;

/// <summary>
/// Local admin tooling: render a JSON payload to stdout without printing.
/// </summary>
public static class TestRenderCommand
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <returns>0 on success, 1 on error</returns>
    [ExcludeFromCodeCoverage]
    public static int Run(string? payloadFilePath, string? dryRunDir, int paperWidthChars)
    {
        if (string.IsNullOrWhiteSpace(payloadFilePath) || !File.Exists(payloadFilePath))
        {
            Console.WriteLine("ERROR: --payload-file must point to an existing JSON file.");
            return 1;
        }

        var json = File.ReadAllText(payloadFilePath);

        string rendered;
        ReceiptPayload? styledReceipt = null;
        OperationalOrderTicketPayload? styledOps = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The type is trimmed and lower-cased, so "Receipt " matches. A missing property
            // leaves it null, which falls through to the error branch. A non-string value makes
            // GetString throw, which is caught below and returns 1.
            var type = doc.RootElement.TryGetProperty("type", out var t)
                ? t.GetString()?.Trim().ToLowerInvariant()
                : null;

            var renderMode = OperationalTicketRenderModes.ReadRenderMode(json);
            if (type == "text")
            {
                var textPayload = JsonSerializer.Deserialize<TextPayload>(json, JsonOptions) ?? new TextPayload();
                rendered = TextRenderer.Render(textPayload);
            }
            else if (type == "receipt" && OperationalTicketRenderModes.IsOperationalOrderTicket(renderMode))
            {
                styledOps = JsonSerializer.Deserialize<OperationalOrderTicketPayload>(json, JsonOptions) ?? new OperationalOrderTicketPayload();
                // Operational tickets default to 44 columns, the same as the preview config, while
                // plain receipts default to 42.
                var cols = paperWidthChars > 0 ? paperWidthChars : 44;
                rendered = OperationalOrderTicketTextRenderer.Render(styledOps, cols);
            }
            else if (type == "receipt")
            {
                styledReceipt = JsonSerializer.Deserialize<ReceiptPayload>(json, JsonOptions) ?? new ReceiptPayload();
                // Template HTML receipts are not rendered as text; the console shows only the HTML
                // length, render mode and source.
                if (BillingHtmlReceiptPrinter.ShouldUseTemplateHtml(styledReceipt))
                {
                    rendered =
                        "[billing-template-html] Agent would print TemplateHtml via WebBrowser (not plain-text preview).\n" +
                        "template_html length: " + (styledReceipt.TemplateHtml?.Length ?? 0) + " chars\n" +
                        "render_mode: " + (styledReceipt.RenderMode ?? "") + "\n" +
                        "source: " + (styledReceipt.Source ?? "");
                }
                else
                {
                    var renderer = new ReceiptRenderer(paperWidthChars > 0 ? paperWidthChars : 42);
                    rendered = renderer.Render(styledReceipt);
                }
            }
            else
            {
                Console.WriteLine("ERROR: payload type must be 'text' or 'receipt'.");
                return 1;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR: " + ex.Message);
            return 1;
        }

        Console.WriteLine(rendered);

        // File output happens only when the dry-run folder is non-blank. A relative folder is
        // resolved against the application's base directory, not the current directory.
        var dryDir = dryRunDir?.Trim();
        if (!string.IsNullOrEmpty(dryDir))
        {
            try
            {
                var resolvedDir = Path.IsPathRooted(dryDir)
                    ? dryDir
                    : Path.Combine(AppContext.BaseDirectory, dryDir);
                Directory.CreateDirectory(resolvedDir);
                var outFile = Path.Combine(resolvedDir, "test_render.txt");
                File.WriteAllText(outFile, rendered, System.Text.Encoding.UTF8);
                Console.WriteLine("Written: " + outFile);

                // At most one branch above sets styledOps or styledReceipt, so at most one extra
                // preview is written; text payloads get only the .txt file.
                if (styledOps != null)
                {
                    var pngFile = Path.Combine(resolvedDir, "test_render.styled-preview.png");
                    var printer = new PrinterService(BuildPreviewConfig(paperWidthChars), new NullLogger());
                    printer.ExportOperationalTicketStyledPreview(styledOps, pngFile, new NullLogger());
                    Console.WriteLine("Written: " + pngFile);
                }
                else if (styledReceipt != null)
                {
                    // The HTML file is written only when the template path applies and the HTML is
                    // non-blank; otherwise a PNG preview is drawn instead.
                    if (BillingHtmlReceiptPrinter.ShouldUseTemplateHtml(styledReceipt)
                        && !string.IsNullOrWhiteSpace(styledReceipt.TemplateHtml))
                    {
                        var htmlFile = Path.Combine(resolvedDir, "test_render.billing.html");
                        File.WriteAllText(htmlFile, styledReceipt.TemplateHtml, System.Text.Encoding.UTF8);
                        Console.WriteLine("Written: " + htmlFile);
                    }
                    else
                    {
                        var pngFile = Path.Combine(resolvedDir, "test_render.styled-preview.png");
                        var printer = new PrinterService(BuildPreviewConfig(paperWidthChars), new NullLogger());
                        printer.ExportReceiptStyledPreview(styledReceipt, pngFile, new NullLogger());
                        Console.WriteLine("Written: " + pngFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // Preview write errors only warn, and the exit code stays 0 because the text was
                // already printed.
                Console.WriteLine("WARN: Could not write dry-run file: " + ex.Message);
            }
        }

        return 0;
    }

    /// <summary>
    /// Builds a styled render config in code, so previews read no config file. A non-positive width
    /// falls back to 44 columns, and Normalize is applied before the config is returned.
    /// </summary>
    private static AgentConfig BuildPreviewConfig(int paperWidthChars)
    {
        var config = new AgentConfig
        {
            Render = new RenderConfig
            {
                RenderingMode = "styled_receipt",
                PaperWidthChars = paperWidthChars > 0 ? paperWidthChars : 44,
                FontName = "Consolas",
                FontSize = 9,
                LineSpacing = 0,
                StyledLayoutMode = "auto",
                StyledSafeMarginPx = 12,
                StyledWrapLongValues = true,
            },
        };
        config.Normalize();
        return config;
    }

    /// <summary>
    /// Discards all log output so preview exports add no log lines to the console.
    /// </summary>
    private sealed class NullLogger : ILogger
    {
        public void Info(string message, params object[] args) { }
        public void Warn(string message, params object[] args) { }
        public void Error(string message, params object[] args) { }
    }
}
