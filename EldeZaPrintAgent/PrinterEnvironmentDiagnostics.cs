/*
 * Captures what the running process can see of the printing environment (installed printer names,
 * the Windows default printer, its identity, interactivity and session id) and turns that into
 * warnings, hints and a text report. Capture plugs real system sources into CaptureInternal, which
 * takes delegates so each source can be swapped out. Failures while reading printers, identity or
 * the default printer are absorbed, so a snapshot is still built.
 * EvaluateConfiguredPrinterVisibility checks configured names against the snapshot's list,
 * AdvisoryHintsForPossiblySessionScopedPrinters flags names by substring, and
 * BuildDiagnosticReport renders the snapshot, the config and any warnings the caller passes in.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Security.Principal;
using System.Text;

namespace EldeZa.PrintAgent;

public static class PrinterEnvironmentDiagnostics
{
    public static PrinterEnvironmentSnapshot Capture()
    {
        // The real providers turn null printer entries into empty strings, which CaptureInternal
        // then drops, and read the Windows default from a fresh PrintDocument's settings. Failures
        // become null, or -1 for the session id.
        return CaptureInternal(
            printerNamesProvider: () => PrinterSettings.InstalledPrinters.Cast<object>().Select(x => x?.ToString() ?? ""),
            windowsDefaultProvider: () =>
            {
                try { using var document = new PrintDocument(); return document.PrinterSettings.PrinterName; }
                catch { return null; }
            },
            identityProvider: () =>
            {
                try { return WindowsIdentity.GetCurrent(); }
                catch { return null; }
            },
            sessionProvider: () =>
            {
                try
                {
                    using var process = System.Diagnostics.Process.GetCurrentProcess();
                    return process.SessionId;
                }
                catch
                {
                    return -1;
                }
            });
    }

    /// <summary>
    /// Printer names are trimmed, blanks are dropped, and the rest are de-duplicated and sorted
    /// case-insensitively. For example [" HP ", "hp", "", "Canon"] becomes ["Canon", "HP"], because
    /// Distinct keeps the first spelling.
    /// </summary>
    public static PrinterEnvironmentSnapshot CaptureInternal(
        Func<IEnumerable<string>> printerNamesProvider,
        Func<string?> windowsDefaultProvider,
        Func<WindowsIdentity?> identityProvider,
        Func<int> sessionProvider)
    {
        var printers = new List<string>();
        try
        {
            foreach (var raw in printerNamesProvider())
            {
                var name = (raw ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(name))
                    printers.Add(name);
            }

            printers = printers
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // keep empty list
        }

        var identity = "unknown";
        // The identity is disposed once its Name has been read. A null identity or an exception
        // leaves "unknown".
        try { using var current = identityProvider(); identity = current?.Name ?? "unknown"; }
        catch { /* keep unknown */ }

        string? windowsDefault = null;
        try
        {
            windowsDefault = windowsDefaultProvider()?.Trim();
            if (string.IsNullOrWhiteSpace(windowsDefault)) windowsDefault = null;
        }
        catch
        {
            windowsDefault = null;
        }

        // Unlike the other providers, sessionProvider is not guarded here, so a throwing provider
        // propagates out of this method; Capture's own provider returns -1 instead.
        // IsUserInteractive is read directly from Environment rather than through a delegate.
        return new PrinterEnvironmentSnapshot
        {
            IdentityName = identity,
            IsUserInteractive = Environment.UserInteractive,
            SessionId = sessionProvider(),
            WindowsDefaultPrinter = windowsDefault,
            InstalledPrinters = printers
        };
    }

    /// <summary>
    /// A null config is replaced by a default one, and Normalize runs on the instance before the
    /// checks. Matching is case-insensitive but otherwise exact: DefaultPrinter is trimmed, while
    /// map values are compared as stored. Blank entries are skipped, and the returned list is empty
    /// when every configured name is visible.
    /// </summary>
    public static List<string> EvaluateConfiguredPrinterVisibility(AgentConfig config, PrinterEnvironmentSnapshot snapshot)
    {
        if (config == null) config = new AgentConfig();
        config.Normalize();

        var visible = new HashSet<string>(snapshot.InstalledPrinters ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        var defaultPrinter = (config.DefaultPrinter ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(defaultPrinter) && !visible.Contains(defaultPrinter))
            warnings.Add("Configured DefaultPrinter is not visible: " + defaultPrinter);

        foreach (var kv in config.PrinterMap)
        {
            if (!string.IsNullOrWhiteSpace(kv.Value) && !visible.Contains(kv.Value))
                warnings.Add($"PrinterMap '{kv.Key}' points to missing printer: {kv.Value}");
        }

        return warnings;
    }

    /// <summary>
    /// The match is a substring test on the lowercased value, so the short needle "ts" also flags
    /// names such as "Sales Reports". The config is neither null-checked nor normalized here, and
    /// the results are advisory text only.
    /// </summary>
    public static List<string> AdvisoryHintsForPossiblySessionScopedPrinters(AgentConfig config)
    {
        var hints = new List<string>();
        var needles = new[] { "anydesk", "rdp", "redirected", "terminal services", "ts", "remote" };

        void Evaluate(string role, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var lowered = value.ToLowerInvariant();
            if (needles.Any(needle => lowered.Contains(needle)))
                hints.Add(role + " may be session-scoped ('" + value + "'). Service account visibility can differ from user session.");
        }

        Evaluate("DefaultPrinter", config.DefaultPrinter);
        foreach (var kv in config.PrinterMap)
            Evaluate("PrinterMap[" + kv.Key + "]", kv.Value);

        return hints;
    }

    /// <summary>
    /// The underline is as long as the title, with a minimum of 20 '=' characters, and the
    /// timestamp uses the round-trip "O" format. Map entries are sorted by key case-insensitively,
    /// printers are listed in snapshot order, and the Warnings section appears only when at least
    /// one warning is supplied.
    /// </summary>
    public static string BuildDiagnosticReport(
        string title,
        PrinterEnvironmentSnapshot snapshot,
        AgentConfig config,
        IEnumerable<string>? visibilityWarnings = null)
    {
        var sb = new StringBuilder();

        sb.AppendLine(title);
        sb.AppendLine(new string('=', Math.Max(20, title.Length)));
        sb.AppendLine("Timestamp UTC: " + DateTime.UtcNow.ToString("O"));
        sb.AppendLine("Identity: " + snapshot.IdentityName);
        sb.AppendLine("UserInteractive: " + snapshot.IsUserInteractive);
        sb.AppendLine("SessionId: " + snapshot.SessionId);
        sb.AppendLine("Windows default printer: " + (snapshot.WindowsDefaultPrinter ?? "<none>"));
        sb.AppendLine();

        sb.AppendLine("Configured DefaultPrinter: " + config.DefaultPrinter);
        sb.AppendLine("Configured PrinterMap entries: " + (config.PrinterMap?.Count ?? 0));
        if (config.PrinterMap != null)
        {
            foreach (var kv in config.PrinterMap.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"  {kv.Key} => {kv.Value}");
        }

        sb.AppendLine();
        sb.AppendLine("Visible printers (" + (snapshot.InstalledPrinters?.Count ?? 0) + "):");
        if (snapshot.InstalledPrinters == null || snapshot.InstalledPrinters.Count == 0)
            sb.AppendLine("  <none>");
        else
        {
            foreach (var printer in snapshot.InstalledPrinters)
                sb.AppendLine("  " + printer);
        }

        var warnings = (visibilityWarnings ?? Enumerable.Empty<string>()).ToList();
        if (warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Warnings:");
            foreach (var warning in warnings)
                sb.AppendLine("  - " + warning);
        }

        return sb.ToString();
    }
}
