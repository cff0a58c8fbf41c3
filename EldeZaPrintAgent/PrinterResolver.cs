/*
 * Picks the printer for a job by walking a fixed priority: an explicit printer name, then the
 * PrinterMap entry for the route key, then the configured DefaultPrinter, then the Windows
 * default. It stops at the first candidate the visibility callback accepts. Every candidate that
 * is tried and rejected adds a note. The result records the trimmed inputs, whether the map lookup
 * hit, the winning printer and a Decision tag, so callers can log why a printer was chosen.
 */
namespace EldeZa.PrintAgent;

/// <summary>
/// A visibility flag is set only for the candidate that won, so the flags of rejected candidates
/// stay false. Decision is one of "explicit-printer", "printer-map", "default-printer",
/// "windows-default" or "unresolved", and ResolvedPrinter is null only in the last case.
/// </summary>
public sealed class PrinterResolutionResult
{
    public string? RequestedRouteKey { get; init; }
    public string? ExplicitPrinter { get; init; }
    public bool ExplicitPrinterVisible { get; init; }
    public bool PrinterMapHit { get; init; }
    public string? PrinterMapValue { get; init; }
    public bool PrinterMapPrinterVisible { get; init; }
    public string? DefaultPrinter { get; init; }
    public bool DefaultPrinterVisible { get; init; }
    public string? WindowsDefaultPrinter { get; init; }
    public bool WindowsDefaultPrinterVisible { get; init; }
    public string? ResolvedPrinter { get; init; }
    public string Decision { get; init; } = "";
    public List<string> Notes { get; init; } = new();
}

public static class PrinterRoutingResolver
{
    public static PrinterResolutionResult Resolve(
        AgentConfig settings,
        string? requestedRouteKey,
        string? explicitPrinter,
        Func<string, bool> isInstalledPrinter,
        string? windowsDefaultPrinter)
    {
        // A null config is replaced by a default one, and Normalize runs before any setting is
        // read.
        if (settings == null) settings = new AgentConfig();
        settings.Normalize();

        var notes = new List<string>();
        var routeKey = (requestedRouteKey ?? "").Trim();
        var explicitPrinterName = (explicitPrinter ?? "").Trim();
        var defaultPrinter = (settings.DefaultPrinter ?? "").Trim();
        var windowsDefault = (windowsDefaultPrinter ?? "").Trim();
        var printerMap = settings.PrinterMap ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A blank name is never visible. A null callback treats every non-blank name as installed,
        // so the first non-blank candidate wins.
        static bool TryVisible(string name, Func<string, bool> visibility)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            return visibility == null || visibility(name);
        }

        // Example: explicit "Zebra" is not installed, and route "labels" maps to the installed
        // "Zebra2". The result notes the missing explicit printer, has Decision "printer-map" and
        // resolves to "Zebra2".
        if (!string.IsNullOrWhiteSpace(explicitPrinterName))
        {
            var explicitVisible = TryVisible(explicitPrinterName, isInstalledPrinter);
            if (explicitVisible)
            {
                return new PrinterResolutionResult
                {
                    RequestedRouteKey = routeKey,
                    ExplicitPrinter = explicitPrinterName,
                    ExplicitPrinterVisible = true,
                    DefaultPrinter = defaultPrinter,
                    WindowsDefaultPrinter = windowsDefault,
                    ResolvedPrinter = explicitPrinterName,
                    Decision = "explicit-printer",
                    Notes = notes
                };
            }

            notes.Add("Explicit printer is not installed: " + explicitPrinterName);
        }

        string? mapped = null;
        var mapHit = false;
        if (!string.IsNullOrWhiteSpace(routeKey))
        {
            // PrinterMapValue ends up "" on a miss with a route key and stays null when no route
            // key is given. A hit whose value is blank after trimming fails TryVisible and is
            // noted as missing or invalid.
            mapHit = printerMap.TryGetValue(routeKey, out var mapValue);
            mapped = (mapValue ?? "").Trim();
            if (mapHit)
            {
                var mappedVisible = TryVisible(mapped, isInstalledPrinter);
                if (mappedVisible)
                {
                    return new PrinterResolutionResult
                    {
                        RequestedRouteKey = routeKey,
                        ExplicitPrinter = explicitPrinterName,
                        PrinterMapHit = true,
                        PrinterMapValue = mapped,
                        PrinterMapPrinterVisible = true,
                        DefaultPrinter = defaultPrinter,
                        WindowsDefaultPrinter = windowsDefault,
                        ResolvedPrinter = mapped,
                        Decision = "printer-map",
                        Notes = notes
                    };
                }

                notes.Add("Mapped printer is missing or invalid for route '" + routeKey + "': " + mapped);
            }
            else
            {
                notes.Add("PrinterMap miss for route '" + routeKey + "'.");
            }
        }

        if (!string.IsNullOrWhiteSpace(defaultPrinter))
        {
            var configDefaultVisible = TryVisible(defaultPrinter, isInstalledPrinter);
            if (configDefaultVisible)
            {
                return new PrinterResolutionResult
                {
                    RequestedRouteKey = routeKey,
                    ExplicitPrinter = explicitPrinterName,
                    PrinterMapHit = mapHit,
                    PrinterMapValue = mapped,
                    DefaultPrinter = defaultPrinter,
                    DefaultPrinterVisible = true,
                    WindowsDefaultPrinter = windowsDefault,
                    ResolvedPrinter = defaultPrinter,
                    Decision = "default-printer",
                    Notes = notes
                };
            }

            notes.Add("DefaultPrinter is not installed: " + defaultPrinter);
        }

        // A blank Windows default fails TryVisible, so control falls through to the unresolved
        // result.
        var windowsDefaultVisible = TryVisible(windowsDefault, isInstalledPrinter);
        if (windowsDefaultVisible)
        {
            notes.Add("Falling back to Windows default printer.");
            return new PrinterResolutionResult
            {
                RequestedRouteKey = routeKey,
                ExplicitPrinter = explicitPrinterName,
                PrinterMapHit = mapHit,
                PrinterMapValue = mapped,
                DefaultPrinter = defaultPrinter,
                WindowsDefaultPrinter = windowsDefault,
                WindowsDefaultPrinterVisible = true,
                ResolvedPrinter = windowsDefault,
                Decision = "windows-default",
                Notes = notes
            };
        }

        // At this point the notes list every rejection in the order the candidates were tried.
        notes.Add("No printer could be resolved.");
        return new PrinterResolutionResult
        {
            RequestedRouteKey = routeKey,
            ExplicitPrinter = explicitPrinterName,
            PrinterMapHit = mapHit,
            PrinterMapValue = mapped,
            DefaultPrinter = defaultPrinter,
            WindowsDefaultPrinter = windowsDefault,
            WindowsDefaultPrinterVisible = false,
            ResolvedPrinter = null,
            Decision = "unresolved",
            Notes = notes
        };
    }
}
