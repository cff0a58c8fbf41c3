/*
 * Prints a text block to standard output built from one AgentState snapshot taken per Render call:
 * state and server, today's counters, the last job and error, an optional backoff line and the
 * recent events.
 */
namespace PrintAgentWin;

/// <summary>
/// Console-mode summary of the agent state, written after each cycle that handled a job or failed.
/// Writes nothing when headless.
/// </summary>
public sealed class ConsoleDashboard
{
    private readonly AgentState _state;
    private readonly AgentRunMode _runMode;

    public ConsoleDashboard(AgentState state, AgentRunMode runMode)
    {
        _state = state;
        _runMode = runMode;
    }

    public void Render()
    {
        if (_runMode.Headless)
            return;

        var s = _state.GetSnapshot();
        Console.WriteLine("=== Dashboard ===");
        Console.WriteLine($"State: {s.State} | Server: {s.BaseUrl}");
        Console.WriteLine($"Today (UTC): claimed {s.ClaimedToday} | printed {s.PrintedOkToday} | failed {s.FailedToday}");
        // Missing values print as "-", so before any job this line reads "Last job: - | order - |
        // target - | status -".
        Console.WriteLine($"Last job: {(s.LastJobId.HasValue ? "#" + s.LastJobId : "-")} | order {s.LastOrderId?.ToString() ?? "-"} | target {s.LastPrinterTarget ?? "-"} | status {s.LastJobStatus ?? "-"}");
        Console.WriteLine($"Last error: {s.LastError ?? "-"}");
        if (s.BackoffSeconds.HasValue)
            Console.WriteLine($"Backoff: {s.BackoffSeconds}s (consecutive errors: {s.ConsecutiveErrors})");
        // Recent events are indented two spaces, in the order the snapshot lists them.
        foreach (var line in s.RecentEvents)
            Console.WriteLine("  " + line);
        Console.WriteLine();
    }
}
