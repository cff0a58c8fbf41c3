/*
 * Appends UTC-timestamped lines to a per-day file named from the UTC date, rotating the file once
 * it reaches 2 MiB. Unless headless, each line is also echoed to the console, with errors going to
 * standard error. The file lock serializes the size check, the rotation and the append, and
 * file-write failures are swallowed rather than passed to callers.
 */
using System;
using System.IO;
using System.Text;
using EldeZa.PrintAgent;

namespace PrintAgentWin;

/// <summary>
/// Writes log lines to a size-rotated daily file in the log directory; when not headless,
/// also echoes them to the console.
/// </summary>
public sealed class Logger : ILogger
{
    private const int MaxLogFiles = 5;
    private const int MaxFileSizeBytes = 2 * 1024 * 1024;
    private readonly string _logDir;
    private readonly bool _headless;
    private readonly object _fileLock = new();

    public Logger(AgentConfig config, IAgentWritablePaths paths, AgentRunMode runMode)
    {
        _headless = runMode.Headless;
        // A relative LogDir is resolved against the config directory. If the directory can't be
        // created, logs go to the config directory itself.
        _logDir = Path.IsPathRooted(config.LogDir) ? config.LogDir : Path.Combine(paths.ConfigDirectory, config.LogDir);
        try
        {
            Directory.CreateDirectory(_logDir);
        }
        catch
        {
            _logDir = paths.ConfigDirectory;
        }
    }

    private static string Format(string level, string message, object[] args)
    {
        // Placeholders are expanded only when arguments are passed, so a message that has braces
        // but no arguments is written literally.
        var msg = args != null && args.Length > 0 ? string.Format(message, args) : message;
        return $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [{level}] {msg}";
    }

    public void Info(string message, params object[] args)
    {
        var line = Format("INFO", message, args);
        Write(line);
        if (!_headless)
        {
            Console.WriteLine(line);
        }
    }

    public void Warn(string message, params object[] args)
    {
        var line = Format("WARN", message, args);
        Write(line);
        if (!_headless)
        {
            Console.WriteLine(line);
        }
    }

    public void Error(string message, params object[] args)
    {
        var line = Format("ERROR", message, args);
        Write(line);
        if (!_headless)
        {
            Console.Error.WriteLine(line);
        }
    }

    private void Write(string line)
    {
        try
        {
            var file = Path.Combine(_logDir, $"printagent_{DateTime.UtcNow:yyyyMMdd}.log");
            lock (_fileLock)
            {
                var fi = new FileInfo(file);
                // Size is checked before appending, so a file can end one line over the limit.
                if (fi.Exists && fi.Length >= MaxFileSizeBytes)
                {
                    Rotate(file);
                }
                File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    private static void Rotate(string currentPath)
    {
        // Shifts .3 to .4, .2 to .3, .1 to .2 and then the live file to .1, overwriting the oldest
        // copy. This leaves the live file plus at most four numbered copies.
        for (var i = MaxLogFiles - 1; i >= 1; i--)
        {
            var older = i == 1 ? currentPath : currentPath + "." + (i - 1);
            var newer = currentPath + "." + i;
            if (File.Exists(older))
            {
                File.Move(older, newer, true);
            }
        }

        if (File.Exists(currentPath))
        {
            File.Move(currentPath, currentPath + ".1", true);
        }
    }
}
