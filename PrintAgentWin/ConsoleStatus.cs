/*
 * Renders the agent's console screen. Initialize clears the window and prints a header, a config
 * summary, a printer comparison and a status panel, and records the row where the panel's values
 * begin. The later event methods update private fields, some append a line of their own, and then
 * redraw the four panel rows in place before returning the cursor. In headless mode every public
 * method returns at once, so nothing is written and the panel row stays -1. Before Initialize
 * runs, updates change the fields but nothing is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EldeZa.PrintAgent;

namespace PrintAgentWin;

/// <summary>
/// Headless-first console rendering. No interactive prompts.
/// </summary>
public sealed class ConsoleStatus
{
    private readonly AgentConfig _config;
    private readonly bool _headless;
    private DateTime? _lastPollUtc;
    private DateTime? _lastJobReceivedUtc;
    private readonly object _lock = new();
    /// <summary>
    /// Row index of the first panel value, set by WriteStatusPanel. A value of -1 means no panel
    /// exists yet, and UpdateStatusPanel treats that as nothing to redraw.
    /// </summary>
    private int _statusStartLine = -1;
    private string _connectionStatus = "DISCONNECTED";
    private string _lastPrintResult = "n/a";

    public ConsoleStatus(AgentConfig config, AgentRunMode runMode)
    {
        _config = config;
        _headless = runMode.Headless;
    }

    public void Initialize()
    {
        if (_headless)
        {
            return;
        }

        lock (_lock)
        {
            // Clearing can throw when output is redirected or no console is attached. The failure
            // is ignored so the rest of the screen is still written.
            try
            {
                Console.Clear();
            }
            catch
            {
            }

            // The status panel is written last so the row it records lies below the static
            // sections, and later job lines appear under it.
            WriteHeader();
            WriteConfigSummary();
            WriteSystemPrinters();
            WriteStatusPanel();
        }
    }

    public void UpdateConnection(bool connected)
    {
        if (_headless)
        {
            return;
        }

        _connectionStatus = connected ? "CONNECTED" : "DISCONNECTED";
        UpdateStatusPanel();
    }

    public void UpdateLastPoll(DateTime utcNow)
    {
        if (_headless)
        {
            return;
        }

        _lastPollUtc = utcNow;
        UpdateStatusPanel();
    }

    public void JobReceived(PrintJobDto job)
    {
        if (_headless)
        {
            return;
        }

        _lastJobReceivedUtc = DateTime.UtcNow;
        // Appended at the current cursor position, below the panel. A missing pattern or a blank
        // target prints as a dash.
        Console.WriteLine($"Job received | Order #{job.OrderId} | Pattern {(job.PatternId.HasValue ? job.PatternId.Value.ToString() : "-")} | Printer {(string.IsNullOrWhiteSpace(job.Target) ? "-" : job.Target)}");
        UpdateStatusPanel();
    }

    public void PrintSucceeded(PrintJobDto job)
    {
        if (_headless)
        {
            return;
        }

        _lastPrintResult = "SUCCESS";
        Console.WriteLine($"Printed OK | Job #{job.Id} | Printer {(string.IsNullOrWhiteSpace(job.Target) ? "-" : job.Target)}");
        UpdateStatusPanel();
    }

    public void PrintFailed(string message, PrintJobDto? job = null)
    {
        if (_headless)
        {
            return;
        }

        _lastPrintResult = "FAILED";
        var suffix = job == null ? "" : $" | Job #{job.Id}";
        Console.WriteLine($"ERROR | {message}{suffix}");
        UpdateStatusPanel();
    }

    private void WriteHeader()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        var started = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("EvvoRia");
        Console.ResetColor();
        Console.WriteLine($"Version: {version}");
        Console.WriteLine($"Started: {started}");
        Console.WriteLine();
    }

    private void WriteConfigSummary()
    {
        Console.WriteLine("=== Config Summary ===");
        Console.WriteLine($"BaseUrl: {_config.BaseUrl.TrimEnd('/')}");
        Console.WriteLine($"Poll interval: {_config.BasePollIntervalSeconds}s");
        var defaultPrinter = _config.DefaultPrinter?.Trim() ?? "";
        Console.WriteLine($"Default printer: {(defaultPrinter == "" ? "(not set)" : defaultPrinter)}");

        Console.WriteLine("Configured targets:");
        if (_config.PrinterMap == null || _config.PrinterMap.Count == 0)
        {
            Console.WriteLine(" (none)");
        }
        else
        {
            foreach (var kv in _config.PrinterMap)
            {
                Console.WriteLine($" - {kv.Key}");
            }
        }
        Console.WriteLine();
    }

    private void WriteSystemPrinters()
    {
        Console.WriteLine("=== System Printers ===");
        var installed = GetInstalledPrinters();
        var configured = GetConfiguredPrinters();
        // Case-insensitive sets pick the markers: OK for a printer that is installed and
        // configured, SYS for installed only, and CFG for configured but not installed. For
        // example, an installed Kitchen and a configured kitchen give one line, [OK] Kitchen.
        var installedSet = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
        var configuredSet = new HashSet<string>(configured, StringComparer.OrdinalIgnoreCase);

        foreach (var p in installed)
        {
            var marker = configuredSet.Contains(p) ? "OK" : "SYS";
            Console.WriteLine($"[{marker}] {p}");
        }

        foreach (var p in configured)
        {
            if (!installedSet.Contains(p))
            {
                Console.WriteLine($"[CFG] {p}");
            }
        }

        Console.WriteLine();
    }

    private void WriteStatusPanel()
    {
        Console.WriteLine("=== Status ===");
        // Recorded after the heading so that the redraw rewrites only the four value rows.
        _statusStartLine = Console.CursorTop;
        Console.WriteLine($"Connection: {_connectionStatus}");
        Console.WriteLine($"Last poll: {FormatTime(_lastPollUtc)}");
        Console.WriteLine($"Last job received: {FormatTime(_lastJobReceivedUtc)}");
        Console.WriteLine($"Last print result: {_lastPrintResult}");
        Console.WriteLine();
    }

    private void UpdateStatusPanel()
    {
        if (_headless)
        {
            return;
        }
        lock (_lock)
        {
            if (_statusStartLine < 0)
            {
                return;
            }
            // Console calls can throw, for example when output is redirected. Any failure skips
            // this redraw.
            try
            {
                // Saving and restoring the cursor lets appended output continue where it left off.
                var originalLeft = Console.CursorLeft;
                var originalTop = Console.CursorTop;
                Console.SetCursorPosition(0, _statusStartLine);
                // Padding to the buffer width overwrites what is left of a longer earlier value,
                // such as DISCONNECTED being replaced by CONNECTED.
                Console.WriteLine(Pad($"Connection: {_connectionStatus}"));
                Console.WriteLine(Pad($"Last poll: {FormatTime(_lastPollUtc)}"));
                Console.WriteLine(Pad($"Last job received: {FormatTime(_lastJobReceivedUtc)}"));
                Console.WriteLine(Pad($"Last print result: {_lastPrintResult}"));
                Console.SetCursorPosition(originalLeft, originalTop);
            }
            catch
            {
            }
        }
    }

    private static string FormatTime(DateTime? dt)
    {
        // Values are printed as stored, so poll and job times read in UTC while the header's start
        // time is local.
        if (!dt.HasValue)
        {
            return "n/a";
        }
        return dt.Value.ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static string Pad(string line)
    {
        try
        {
            // Width minus one keeps each row inside one buffer line. With a width of 80, a
            // 100-character line is cut to 79 characters and a 20-character line is padded with
            // spaces to 79.
            var width = Console.BufferWidth;
            if (line.Length >= width)
            {
                return line.Substring(0, width - 1);
            }
            return line.PadRight(width - 1);
        }
        catch
        {
            return line;
        }
    }

    private List<string> GetInstalledPrinters()
    {
        var result = new List<string>();
        try
        {
            // Any failure here yields an empty list, so every configured printer is then listed as
            // CFG.
            foreach (var p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                var name = p?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(name))
                {
                    result.Add(name);
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Collects the trimmed default printer and trimmed map values, skipping blanks and keeping
    /// duplicates.
    /// </summary>
    private List<string> GetConfiguredPrinters()
    {
        var result = new List<string>();
        var def = _config.DefaultPrinter?.Trim();
        if (!string.IsNullOrWhiteSpace(def))
        {
            result.Add(def);
        }
        if (_config.PrinterMap != null)
        {
            foreach (var kv in _config.PrinterMap)
            {
                var val = kv.Value?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(val))
                {
                    result.Add(val);
                }
            }
        }
        return result;
    }
}
