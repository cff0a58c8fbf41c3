/*
 * Runs the agent's poll loop: each cycle asks the server for claimed jobs and routes each job's
 * target to a printer through PrinterService. It renders the payload as plain text, a styled
 * ticket or receipt, or billing HTML, then reports the outcome back through ApiClient. AgentState,
 * ConsoleStatus and the dashboard are updated along the way, and a status snapshot file is written
 * after every cycle. A failed poll replaces the poll interval with a doubling backoff kept in
 * _backoffSeconds, which the next successful poll resets. The printer environment is read once at
 * start and reused for the snapshots.
 */
using System.Text;
using System.Text.Json;
using EldeZa.PrintAgent;
using PrintAgentWin.Render;

namespace PrintAgentWin;

/// <summary>
/// The agent's work: polls the print server, prints each job on the printer its target routes to,
/// and reports the job done or failed.
/// </summary>
public sealed class Worker
{
    /// <summary>
    /// A failed poll waits the poll interval, then twice as long each time, up to this cap (or the
    /// poll interval when that is longer).
    /// </summary>
    public const int MaxBackoffSeconds = 300;

    /// <summary>
    /// Case-insensitive binding lets the payload property names match the JsonPropertyName names of
    /// the payload classes in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AgentConfig _config;
    private readonly ILogger _log;
    private readonly AgentState _state;
    private readonly ConsoleStatus _status;
    private readonly ConsoleDashboard _dashboard;
    private readonly ApiClient _api;
    private readonly PrinterService _printers;
    private readonly IAgentWritablePaths _paths;
    /// <summary>
    /// Set by LogPrinterEnvironment at start; WriteServiceSnapshot fills it if it is still null.
    /// </summary>
    private PrinterEnvironmentSnapshot? _environment;
    /// <summary>
    /// Zero while polls succeed; otherwise the current backoff in seconds, which RunCycleAsync also
    /// returns as the next wait.
    /// </summary>
    private int _backoffSeconds;

    public Worker(
        AgentConfig config,
        ILogger log,
        AgentState state,
        ConsoleStatus status,
        ConsoleDashboard dashboard,
        ApiClient api,
        PrinterService printers,
        IAgentWritablePaths paths)
    {
        _config = config;
        _log = log;
        _state = state;
        _status = status;
        _dashboard = dashboard;
        _api = api;
        _printers = printers;
        _paths = paths;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The environment is logged before the first poll, so printer routing problems appear in
        // the log even when the server cannot be reached.
        LogPrinterEnvironment();
        _status.Initialize();
        _log.Info("Worker started; polling {0} every {1}s.", _state.BaseUrl, _config.BasePollIntervalSeconds);

        while (!ct.IsCancellationRequested)
        {
            // The cycle is outside the try, so a stop request raised during a poll or job leaves
            // RunAsync as an exception rather than reaching the break and the stop message.
            var delaySeconds = await RunCycleAsync(ct).ConfigureAwait(false);
            try
            {
                // A stop request during the wait is the normal way out of the loop.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _log.Info("Worker stopped.");
    }

    /// <summary>
    /// One poll and the jobs it hands out. Returns the seconds to wait before the next poll.
    /// </summary>
    internal async Task<int> RunCycleAsync(CancellationToken ct)
    {
        var pollInterval = _config.BasePollIntervalSeconds;
        var handledOrFailed = false;
        // The poll is recorded before the request, so a failed poll still updates the last-poll
        // time.
        _state.RecordPoll();
        _status.UpdateLastPoll(DateTime.UtcNow);

        try
        {
            var response = await _api.GetJobsAsync(ct).ConfigureAwait(false);
            // A response with no Jobs list is treated as an empty one.
            var jobs = response.Jobs ?? new List<PrintJobDto>();
            // Any successful response, even with no jobs, ends a backoff.
            _backoffSeconds = 0;
            if (jobs.Count > 0)
                _state.SetConnected();
            else
                _state.SetIdle();
            _status.UpdateConnection(true);

            foreach (var job in jobs)
            {
                // Checked between jobs, so a stop request does not start another print; the jobs
                // left in this batch are not reported.
                ct.ThrowIfCancellationRequested();
                await ProcessJobAsync(job, ct).ConfigureAwait(false);
                // A job counts as handled whether it printed or failed, because ProcessJobAsync
                // turns print errors into a failed report rather than throwing.
                handledOrFailed = true;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a requested stop is passed on. An OperationCanceledException without one, such
            // as HttpClient's own 30 s timeout, falls into the catch below and counts as a failed
            // poll.
            throw;
        }
        catch (Exception ex)
        {
            // The first failure waits one poll interval, and each later one doubles it up to the
            // larger of 300 and the interval. With a 5 s interval this gives 5, 10, 20, 40, 80,
            // 160, then 300 repeatedly. With a 400 s interval it stays at 400.
            _backoffSeconds = _backoffSeconds == 0
                ? pollInterval
                : Math.Min(_backoffSeconds * 2, Math.Max(MaxBackoffSeconds, pollInterval));
            _state.SetBackoff(_backoffSeconds, ex.Message);
            _state.AddEvent($"Poll failed, retry in {_backoffSeconds}s: {ex.Message}");
            _status.UpdateConnection(false);
            _log.Warn("Poll failed; retrying in {0}s: {1}", _backoffSeconds, ex.Message);
            // Set so the dashboard is drawn after a failed poll as well.
            handledOrFailed = true;
        }

        // Written on every cycle, idle ones included, so the status file follows the latest poll.
        WriteServiceSnapshot();
        if (handledOrFailed)
            _dashboard.Render();

        return _backoffSeconds > 0 ? _backoffSeconds : pollInterval;
    }

    private async Task ProcessJobAsync(PrintJobDto job, CancellationToken ct)
    {
        // State and console status switch to this job before rendering starts, so a slow print
        // shows as in progress.
        _state.SetPrinting(job);
        _status.JobReceived(job);
        _state.AddEvent($"Job #{job.Id} received (order {job.OrderId}, target '{job.Target}')");

        string? error;
        try
        {
            // Exceptions are turned into the error text as well, for example from JSON binding or
            // BillingHtmlReceiptPrinter.Print. A single bad job is then reported failed instead of
            // making the whole poll count as failed.
            error = PrintJob(job);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        if (error == null)
        {
            try
            {
                // If the done report fails, this is only logged. The job is still recorded locally
                // as printed and is not reported as failed. During a stop the exception propagates
                // and the local state is left unchanged.
                await _api.MarkDoneAsync(job.Id, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.Warn("Job #{0} printed but could not be reported done: {1}", job.Id, ex.Message);
            }

            _state.SetPrinted(job);
            _status.PrintSucceeded(job);
            _state.AddEvent($"Job #{job.Id} printed");
            _log.Info("Job #{0} printed and reported done.", job.Id);
            return;
        }

        _log.Error("Job #{0} failed: {1}", job.Id, error);
        try
        {
            // A failed fail-report is likewise only logged; the local state still records the
            // failure.
            await _api.MarkFailedAsync(job.Id, error, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.Warn("Job #{0} could not be reported failed: {1}", job.Id, ex.Message);
        }

        _state.SetFailed(error, job);
        _status.PrintFailed(error, job);
        _state.AddEvent($"Job #{job.Id} failed: {error}");
    }

    /// <summary>
    /// Prints one job on its routed printer. Returns null on success, otherwise the reason.
    /// </summary>
    private string? PrintJob(PrintJobDto job)
    {
        // The resolution carries the printer name, the routing decision logged below and notes.
        // With no usable printer, the job fails with the notes joined by spaces as its reason.
        var resolution = _printers.ResolvePrinter(job.Target);
        var printer = resolution.ResolvedPrinter ?? "";
        if (string.IsNullOrWhiteSpace(printer))
            return $"No printer resolved for target '{job.Target}': {string.Join(" ", resolution.Notes)}";

        _log.Info("Job #{0} target '{1}' -> printer '{2}' ({3})", job.Id, job.Target, printer, resolution.Decision);
        var preview = PreviewBase(job);

        // The prefix test also matches values such as "text/plain; charset=utf-8". Such payloads
        // are printed verbatim without any JSON parsing.
        if ((job.ContentType ?? "").Trim().StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
            return PrintText(job.Payload ?? "", printer, preview);

        string? type;
        try
        {
            // A null payload is parsed as "", which throws JsonException and becomes "Unreadable
            // JSON payload".
            using var doc = JsonDocument.Parse(job.Payload ?? "");
            // The type is trimmed and lowercased, so " Receipt " counts as receipt. A missing or
            // non-string type is null and is reported as Unsupported payload type ''.
            type = doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("type", out var t)
                   && t.ValueKind == JsonValueKind.String
                ? t.GetString()?.Trim().ToLowerInvariant()
                : null;
        }
        catch (JsonException ex)
        {
            return "Unreadable JSON payload: " + ex.Message;
        }

        if (type == "text")
        {
            // Payload cannot be null here, because a null payload already failed parsing above.
            var text = JsonSerializer.Deserialize<TextPayload>(job.Payload!, JsonOptions);
            return PrintText(TextRenderer.Render(text), printer, preview);
        }

        if (type != "receipt")
            return $"Unsupported payload type '{type}'; expected 'text' or 'receipt'.";

        // The printer service's rendering mode for this payload type decides between the text
        // renderers and the styled print paths.
        var textMode = _printers.GetRenderingMode(type) == "text";
        // The paper width falls back to 42 characters when Render or PaperWidthChars is not
        // configured.
        var width = _config.Render?.PaperWidthChars ?? 42;
        // The operational ticket check reads render_mode from the raw JSON, trimmed and
        // case-insensitive, and runs before the billing HTML check.
        if (OperationalTicketRenderModes.IsOperationalOrderTicket(OperationalTicketRenderModes.ReadRenderMode(job.Payload!)))
        {
            var ticket = JsonSerializer.Deserialize<OperationalOrderTicketPayload>(job.Payload!, JsonOptions)
                ?? new OperationalOrderTicketPayload();
            if (textMode)
                return PrintText(OperationalOrderTicketTextRenderer.Render(ticket, width), printer, preview);

            // The styled print gets the preview base plus ".styled-preview.png", e.g.
            // job_7.styled-preview.png. A false result from the printer service becomes the job's
            // error text.
            return _printers.PrintOperationalTicketStyled(ticket, printer, _log, preview == null ? null : preview + ".styled-preview.png")
                ? null
                : $"Printing the operational ticket on '{printer}' failed.";
        }

        var receipt = JsonSerializer.Deserialize<ReceiptPayload>(job.Payload!, JsonOptions) ?? new ReceiptPayload();
        // Billing HTML is printed the same way whatever the rendering mode says.
        if (BillingHtmlReceiptPrinter.ShouldUseTemplateHtml(receipt))
        {
            if (string.IsNullOrWhiteSpace(receipt.TemplateHtml))
                return "Billing receipt has no template_html.";
            // The preview is written before printing, so it exists even when Print throws.
            WritePreview(preview, ".billing.html", receipt.TemplateHtml);
            // Print throws on failure; ProcessJobAsync turns that into the job's error.
            BillingHtmlReceiptPrinter.Print(receipt.TemplateHtml, printer, _log);
            return null;
        }

        if (textMode)
            return PrintText(new ReceiptRenderer(width).Render(receipt), printer, preview);

        return _printers.PrintReceiptStyled(receipt, printer, _log, preview == null ? null : preview + ".styled-preview.png")
            ? null
            : $"Printing the receipt on '{printer}' failed.";
    }

    private string? PrintText(string text, string printer, string? preview)
    {
        // The rendered text is saved as the preview before it is sent to the printer.
        WritePreview(preview, ".txt", text);
        return _printers.PrintRendered(text, printer, _log) ? null : $"Printing on '{printer}' failed.";
    }

    /// <summary>
    /// The preview path without extension for this job, or null when no DryRunDir is configured. A
    /// relative DryRunDir lies under the config directory, like LogDir.
    /// </summary>
    private string? PreviewBase(PrintJobDto job)
    {
        var dir = (_config.Render?.DryRunDir ?? "").Trim();
        if (dir.Length == 0)
            return null;
        // A relative directory is resolved against the config directory, so DryRunDir "dryrun" and
        // job 7 give <ConfigDirectory>/dryrun/job_7, with an extension added by the writer.
        if (!Path.IsPathRooted(dir))
            dir = Path.Combine(_paths.ConfigDirectory, dir);
        return Path.Combine(dir, $"job_{job.Id}");
    }

    private void WritePreview(string? preview, string extension, string content)
    {
        if (preview == null)
            return;
        try
        {
            // GetDirectoryName has a value here because the preview path was built with
            // Path.Combine from a directory.
            Directory.CreateDirectory(Path.GetDirectoryName(preview)!);
            File.WriteAllText(preview + extension, content, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // A preview that cannot be written only logs a warning and never fails the job.
            _log.Warn("Preview export failed: {0}", ex.Message);
        }
    }

    private void LogPrinterEnvironment()
    {
        _environment = _printers.GetEnvironmentSnapshot();
        // Warnings about configured printers the environment cannot see are logged individually
        // after the full report.
        var warnings = PrinterEnvironmentDiagnostics.EvaluateConfiguredPrinterVisibility(_config, _environment);
        _log.Info(PrinterEnvironmentDiagnostics.BuildDiagnosticReport("Printer environment", _environment, _config, warnings));
        foreach (var warning in warnings)
            _log.Warn(warning);
        foreach (var hint in PrinterEnvironmentDiagnostics.AdvisoryHintsForPossiblySessionScopedPrinters(_config))
            _log.Warn(hint);
    }

    private void WriteServiceSnapshot()
    {
        try
        {
            // The environment is re-read only if startup did not store one.
            _environment ??= _printers.GetEnvironmentSnapshot();
            var s = _state.GetSnapshot();
            ServiceDiagnosticsSnapshotStore.Write(new ServiceDiagnosticsSnapshot
            {
                TimestampUtc = DateTime.UtcNow,
                ServiceAccount = _environment.IdentityName,
                Status = s.State.ToString(),
                LastPollUtc = s.LastPollUtc,
                LastSuccessfulJobId = s.LastSuccessfulJobId,
                LastSuccessfulJobUtc = s.LastSuccessfulJobUtc,
                LastError = s.LastError,
                VisiblePrinters = _environment.InstalledPrinters,
            });
        }
        catch (Exception ex)
        {
            // A snapshot that cannot be written is only logged, so the cycle still returns its
            // delay.
            _log.Warn("Service status snapshot not written: {0}", ex.Message);
        }
    }
}
