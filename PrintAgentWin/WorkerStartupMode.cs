namespace PrintAgentWin;
/// <summary>
/// Chooses whether the worker may start, depending on how the process was launched.
/// </summary>
public enum WorkerStartupMode
{
    /// <summary>Running as Windows service (SCM).</summary>
    WindowsService,

    /// <summary>Explicitly started via --console.</summary>
    DeveloperConsole,

    /// <summary>Interactive session without --console: refuse worker start.</summary>
    RefuseDirectLaunch,
}
