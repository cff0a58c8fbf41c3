using EldeZa.PrintAgent;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace PrintAgentWin;

public static class WorkerStartupPolicy
{
    public static bool IsWindowsService() => WindowsServiceHelpers.IsWindowsService();

    /// <summary>
    /// A service start always runs the worker; otherwise only an explicit --console (any case)
    /// does, and every other launch is refused.
    /// </summary>
    public static WorkerStartupMode Resolve(string[] args, bool isWindowsService)
    {
        if (isWindowsService)
            return WorkerStartupMode.WindowsService;

        return (args ?? Array.Empty<string>()).Any(a => string.Equals(a?.Trim(), "--console", StringComparison.OrdinalIgnoreCase))
            ? WorkerStartupMode.DeveloperConsole
            : WorkerStartupMode.RefuseDirectLaunch;
    }
}

/// <summary>
/// Keeps a second worker process from starting on this machine: the holder keeps a byte-range lock
/// on a file in the ProgramData product directory, which also reaches across processes under Mono.
/// </summary>
public static class WorkerInstanceGuard
{
    public const string LockFileName = "worker.lock";

    public static bool TryAcquire(out IDisposable? instanceRef, out string refusal)
    {
        instanceRef = null;
        refusal = "";
        var path = Path.Combine(ConfigPaths.GetProgramDataProductDirectory(), LockFileName);
        FileStream? stream = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            stream.Lock(0, 1);
            instanceRef = stream;
            return true;
        }
        catch (Exception ex)
        {
            stream?.Dispose();
            refusal = "Another print agent worker is already running on this machine (" + path + "): " + ex.Message;
            return false;
        }
    }
}
