/*
 * Keeps the agent's live status for display, with one lock shared by every method that changes it
 * and by GetSnapshot. Each Set* method first rolls the daily counters over if the UTC date has
 * changed, then sets the run phase and updates the last-job, error and backoff fields. GetSnapshot
 * copies everything under that lock into an AgentStateSnapshot, so the counters and last-job
 * fields a reader gets all come from the same moment. AddEvent keeps a short, timestamped list of
 * recent events next to this state.
 */
namespace PrintAgentWin;

/// <summary>
/// Program registers one instance as a singleton; Headless is true only when the worker was started
/// as a Windows Service.
/// </summary>
public sealed class AgentRunMode
{
    public bool Headless { get; }

    public AgentRunMode(bool headless)
    {
        Headless = headless;
    }
}

public sealed class AgentState
{
    /// <summary>
    /// Limits the recent-event list; AddEvent drops the oldest entries once there are more than
    /// this many.
    /// </summary>
    private const int MaxEvents = 10;

    /// <summary>
    /// Taken by every method that changes state and by GetSnapshot, so a snapshot never sees half
    /// of an update.
    /// </summary>
    private readonly object _lock = new();
    private readonly Queue<string> _recentEvents = new();
    /// <summary>
    /// The current phase, changed only by the Set* methods; until the first of them runs it holds
    /// the enum's default value.
    /// </summary>
    private AgentRunState _state;
    /// <summary>
    /// The UTC date that ClaimedToday, PrintedOkToday and FailedToday belong to; ResetIfNewDay
    /// compares it with the current date.
    /// </summary>
    private DateTime _counterDateUtc = DateTime.UtcNow.Date;

    public AgentState(string baseUrl)
    {
        BaseUrl = baseUrl;
    }

    /// <summary>
    /// Program passes the configured BaseUrl here with its trailing slashes removed.
    /// </summary>
    public string BaseUrl { get; set; }
    public DateTime? LastContactUtc { get; private set; }
    public DateTime? LastPollUtc { get; private set; }
    public string? LastError { get; private set; }
    public int? BackoffSeconds { get; private set; }
    /// <summary>
    /// These counters roll over only inside the Set* methods, so after midnight a snapshot still
    /// shows the previous day's totals until the next Set* call.
    /// </summary>
    public int ClaimedToday { get; private set; }
    public int PrintedOkToday { get; private set; }
    public int FailedToday { get; private set; }
    public int ConsecutiveErrors { get; private set; }
    public long? LastJobId { get; private set; }
    public long? LastOrderId { get; private set; }
    public long? LastPatternId { get; private set; }
    public string? LastPrinterTarget { get; private set; }
    public string? LastJobStatus { get; private set; }
    public DateTime? LastJobClaimedAtUtc { get; private set; }
    public DateTime? LastJobPrintedAtUtc { get; private set; }
    public long? LastSuccessfulJobId { get; private set; }
    public DateTime? LastSuccessfulJobUtc { get; private set; }

    /// <summary>
    /// Records only the poll time and does not touch the phase or the counters.
    /// </summary>
    public void RecordPoll()
    {
        lock (_lock)
        {
            LastPollUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// The stamp uses UTC time of day without the date. With ten events already stored, the
    /// eleventh pushes out the oldest one.
    /// </summary>
    public void AddEvent(string line)
    {
        var stamp = $"{DateTime.UtcNow:HH:mm:ss} {line}";
        lock (_lock)
        {
            _recentEvents.Enqueue(stamp);
            while (_recentEvents.Count > MaxEvents)
            {
                _recentEvents.Dequeue();
            }
        }
    }

    /// <summary>
    /// A successful contact clears the backoff, the last error and the run of consecutive errors.
    /// </summary>
    public void SetConnected()
    {
        lock (_lock)
        {
            ResetIfNewDay();
            _state = AgentRunState.Connected;
            LastContactUtc = DateTime.UtcNow;
            BackoffSeconds = null;
            LastError = null;
            ConsecutiveErrors = 0;
        }
    }

    /// <summary>
    /// Unlike SetConnected, this keeps LastError and ConsecutiveErrors and clears only the backoff.
    /// </summary>
    public void SetIdle()
    {
        lock (_lock)
        {
            ResetIfNewDay();
            _state = AgentRunState.Idle;
            LastContactUtc = DateTime.UtcNow;
            BackoffSeconds = null;
        }
    }

    /// <summary>
    /// Every backoff counts as a consecutive error, so three in a row give 3 until SetConnected,
    /// SetPrinted or a new day resets it. A null reason clears LastError.
    /// </summary>
    public void SetBackoff(int seconds, string? reason = null)
    {
        lock (_lock)
        {
            ResetIfNewDay();
            _state = AgentRunState.Backoff;
            BackoffSeconds = seconds;
            LastError = reason;
            ConsecutiveErrors++;
        }
    }

    /// <summary>
    /// Clearing LastJobPrintedAtUtc stops the previous job's print time from appearing next to this
    /// newly claimed job. ClaimedToday is counted here, at claim time.
    /// </summary>
    public void SetPrinting(PrintJobDto job)
    {
        lock (_lock)
        {
            ResetIfNewDay();
            _state = AgentRunState.Printing;
            LastJobId = job.Id;
            LastOrderId = job.OrderId;
            LastPatternId = job.PatternId;
            LastPrinterTarget = job.Target;
            LastJobStatus = "printing";
            LastJobClaimedAtUtc = DateTime.UtcNow;
            LastJobPrintedAtUtc = null;
            ClaimedToday++;
        }
    }

    /// <summary>
    /// Returns the phase to Connected. LastJobClaimedAtUtc keeps the value SetPrinting wrote, so
    /// the two times together give the job's duration.
    /// </summary>
    public void SetPrinted(PrintJobDto job)
    {
        lock (_lock)
        {
            ResetIfNewDay();
            _state = AgentRunState.Connected;
            LastJobId = job.Id;
            LastOrderId = job.OrderId;
            LastPatternId = job.PatternId;
            LastPrinterTarget = job.Target;
            LastJobStatus = "printed";
            LastJobPrintedAtUtc = DateTime.UtcNow;
            LastSuccessfulJobId = job.Id;
            LastSuccessfulJobUtc = LastJobPrintedAtUtc;
            PrintedOkToday++;
            ConsecutiveErrors = 0;
        }
    }

    /// <summary>
    /// FailedToday and ConsecutiveErrors go up even when no job is passed. With a job,
    /// LastJobPrintedAtUtc holds the time of the failure.
    /// </summary>
    public void SetFailed(string error, PrintJobDto? job = null)
    {
        lock (_lock)
        {
            ResetIfNewDay();
            _state = AgentRunState.Error;
            LastError = error;
            ConsecutiveErrors++;
            FailedToday++;
            if (job != null)
            {
                LastJobId = job.Id;
                LastOrderId = job.OrderId;
                LastPatternId = job.PatternId;
                LastPrinterTarget = job.Target;
                LastJobStatus = "failed";
                LastJobPrintedAtUtc = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// ToArray copies the queue oldest first, so later events do not change the returned snapshot.
    /// </summary>
    public AgentStateSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            return new AgentStateSnapshot
            {
                BaseUrl = BaseUrl,
                State = _state,
                LastContactUtc = LastContactUtc,
                LastPollUtc = LastPollUtc,
                LastError = LastError,
                BackoffSeconds = BackoffSeconds,
                ClaimedToday = ClaimedToday,
                PrintedOkToday = PrintedOkToday,
                FailedToday = FailedToday,
                ConsecutiveErrors = ConsecutiveErrors,
                LastJobId = LastJobId,
                LastOrderId = LastOrderId,
                LastPatternId = LastPatternId,
                LastPrinterTarget = LastPrinterTarget,
                LastJobStatus = LastJobStatus,
                LastJobClaimedAtUtc = LastJobClaimedAtUtc,
                LastJobPrintedAtUtc = LastJobPrintedAtUtc,
                LastSuccessfulJobId = LastSuccessfulJobId,
                LastSuccessfulJobUtc = LastSuccessfulJobUtc,
                RecentEvents = _recentEvents.ToArray(),
            };
        }
    }

    /// <summary>
    /// Called at the top of each Set* method, inside the lock. Example: if the last call was on one
    /// day and the next SetPrinting comes the following day, the counters go to 0 first and
    /// ClaimedToday ends at 1. ConsecutiveErrors is reset as well.
    /// </summary>
    private void ResetIfNewDay()
    {
        var today = DateTime.UtcNow.Date;
        if (today != _counterDateUtc)
        {
            _counterDateUtc = today;
            ClaimedToday = 0;
            PrintedOkToday = 0;
            FailedToday = 0;
            ConsecutiveErrors = 0;
        }
    }
}

/// <summary>
/// A copy of AgentState that cannot be changed after it is built; RecentEvents is an empty array
/// unless GetSnapshot sets it.
/// </summary>
public sealed class AgentStateSnapshot
{
    public string BaseUrl { get; init; } = "";
    public AgentRunState State { get; init; }
    public DateTime? LastContactUtc { get; init; }
    public DateTime? LastPollUtc { get; init; }
    public string? LastError { get; init; }
    public int? BackoffSeconds { get; init; }
    public int ClaimedToday { get; init; }
    public int PrintedOkToday { get; init; }
    public int FailedToday { get; init; }
    public int ConsecutiveErrors { get; init; }
    public long? LastJobId { get; init; }
    public long? LastOrderId { get; init; }
    public long? LastPatternId { get; init; }
    public string? LastPrinterTarget { get; init; }
    public string? LastJobStatus { get; init; }
    public DateTime? LastJobClaimedAtUtc { get; init; }
    public DateTime? LastJobPrintedAtUtc { get; init; }
    public long? LastSuccessfulJobId { get; init; }
    public DateTime? LastSuccessfulJobUtc { get; init; }
    public string[] RecentEvents { get; init; } = Array.Empty<string>();
}
