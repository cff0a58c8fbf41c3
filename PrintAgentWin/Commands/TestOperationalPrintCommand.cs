/*
 * Prints one operational order ticket from a JSON file straight to a printer and maps the outcome
 * to an exit code. Run checks the payload file, then loads the config, confirms the render mode,
 * deserializes the ticket and picks the printer before handing the payload to the printer service
 * with a console logger. Every failure before printing returns 1, and a print the service reports
 * as failed returns 2.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using EldeZa.PrintAgent;
using PrintAgentWin.Render;

namespace PrintAgentWin.Commands;

/// <summary>
/// Local admin command: print one operational ticket payload without Laravel job handling.
/// </summary>
public static class TestOperationalPrintCommand
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Writes each level to standard output with a bracketed prefix; messages pass through
    /// string.Format, so a brace placeholder without a matching argument throws FormatException.
    /// </summary>
    private sealed class ConsoleLogger : ILogger
    {
        public void Info(string message, params object[] args)
            => Console.WriteLine("[INFO] " + string.Format(message, args));

        public void Warn(string message, params object[] args)
            => Console.WriteLine("[WARN] " + string.Format(message, args));

        public void Error(string message, params object[] args)
            => Console.WriteLine("[ERROR] " + string.Format(message, args));
    }

    /// <returns>0 on success, 1 on error, 2 if printer rejected output</returns>
    [ExcludeFromCodeCoverage]
    public static int Run(string? payloadFilePath, string? printerName, string? configPath)
    {
        if (string.IsNullOrWhiteSpace(payloadFilePath) || !File.Exists(payloadFilePath))
        {
            Console.WriteLine("ERROR: --payload-file must point to an existing JSON file.");
            return 1;
        }

        // An explicit config path takes precedence; otherwise the path from ConfigPaths is used.
        var resolvedConfig = !string.IsNullOrWhiteSpace(configPath)
            ? configPath
            : ConfigPaths.GetProgramDataConfigFilePath();

        if (!File.Exists(resolvedConfig))
        {
            Console.WriteLine("ERROR: config not found: " + resolvedConfig);
            return 1;
        }

        AgentConfig config;
        try
        {
            config = AgentConfigDocument.Load(resolvedConfig).Settings;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR: failed to load config: " + ex.Message);
            return 1;
        }

        var payloadJson = File.ReadAllText(payloadFilePath);
        // The render mode is read from the raw JSON first, so a payload of any other mode is
        // rejected before it is parsed into the ticket type.
        var renderMode = OperationalTicketRenderModes.ReadRenderMode(payloadJson);
        if (!OperationalTicketRenderModes.IsOperationalOrderTicket(renderMode))
        {
            Console.WriteLine("ERROR: payload render_mode must be operational_order_ticket.");
            return 1;
        }

        OperationalOrderTicketPayload payload;
        try
        {
            // A JSON literal null deserializes to null and is replaced by an empty payload.
            payload = JsonSerializer.Deserialize<OperationalOrderTicketPayload>(payloadJson, JsonOptions)
                ?? new OperationalOrderTicketPayload();
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR: " + ex.Message);
            return 1;
        }

        // A non-blank printer argument overrides the config's default printer. Both are trimmed,
        // and a missing default becomes an empty string so the check below catches it.
        var printer = string.IsNullOrWhiteSpace(printerName)
            ? config.DefaultPrinter?.Trim() ?? ""
            : printerName.Trim();

        if (printer.Length == 0)
        {
            Console.WriteLine("ERROR: no printer specified and DefaultPrinter is empty.");
            return 1;
        }

        // Normalize runs before the service is constructed, so the service receives normalized
        // settings.
        config.Normalize();
        var log = new ConsoleLogger();
        var printerService = new PrinterService(config, log);

        Console.WriteLine("Printing operational ticket to: " + printer);
        Console.WriteLine("Payload: " + payloadFilePath);

        var ok = printerService.PrintOperationalTicketStyled(payload, printer, log, null);
        Console.WriteLine(ok ? "PRINT OK" : "PRINT FAILED");
        // Exit code 2 separates a failed print from the setup errors that return 1.
        return ok ? 0 : 2;
    }
}
