/*
 * Appends a line of the form "UTC time in round-trip format, a space, then the message" to a
 * startup log in the product data directory. The directory is created if needed, and any failure
 * is swallowed.
 */
namespace EldeZa.PrintAgent;

public static class StartupDiagnostics
{
    public const string LogFileName = "service-startup.log";

    public static void Append(string message)
    {
        try
        {
            var dir = ConfigPaths.GetProgramDataProductDirectory();
            Directory.CreateDirectory(dir);

            var logPath = Path.Combine(dir, LogFileName);
            File.AppendAllText(logPath, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // best effort only
        }
    }
}
