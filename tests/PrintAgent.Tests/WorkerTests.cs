/*
 * These tests run one Worker.RunCycleAsync call at a time against FakePrintServer and the capture
 * print queues. They check what is printed, what the server is told and what AgentState records.
 * NewWorker joins the config, logger, state, console status, dashboard, API client and printer
 * service as the host does, with all writable paths under a per-test temporary folder. Dry-run
 * previews land in its dryrun subfolder. The value each cycle returns is the wait in seconds
 * before the next poll, and the backoff checks rest on it.
 */
using EldeZa.PrintAgent;
using PrintAgentWin;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>
/// The worker's branches, one poll cycle at a time, with the parts joined as the host joins them,
/// against a loopback server and the CUPS stand-in.
/// </summary>
public class WorkerTests
{
    private readonly string _dir = Repo.TempDir();

    private (Worker Worker, AgentState State) NewWorker(string baseUrl, string renderingMode = "styled_receipt")
    {
        // The "kitchen" and "bar" routes map to those queues, and anything else falls back to
        // Receipt.
        var config = new AgentConfig
        {
            BaseUrl = baseUrl,
            Token = "tok",
            PollingSeconds = 5,
            DefaultPrinter = "Receipt",
            PrinterMap = new(StringComparer.OrdinalIgnoreCase) { ["kitchen"] = "Kitchen", ["bar"] = "Bar" },
            LogDir = "logs",
            Render = new RenderConfig { RenderingMode = renderingMode, DryRunDir = "dryrun" },
        };
        // Normalize brings the settings into the same form a loaded config has before the parts
        // use them.
        config.Normalize();
        var mode = new AgentRunMode(headless: true);
        var paths = new AgentWritablePaths(_dir);
        var log = new Logger(config, paths, mode);
        var state = new AgentState(config.BaseUrl);
        var worker = new Worker(
            config, log, state, new ConsoleStatus(config, mode), new ConsoleDashboard(state, mode),
            new ApiClient(config), new PrinterService(config, log), paths);
        return (worker, state);
    }

    private static FakePrintServer ServerWith(string jobsJson)
    {
        // The first GET hands out the given jobs and every later GET returns an empty list, so
        // each job is claimed only once. Every POST, whether done or fail, is answered with ok.
        var handedOut = false;
        return new FakePrintServer((request, _) =>
        {
            if (request.HttpMethod == "GET")
            {
                var reply = handedOut ? FakePrintServer.Jobs() : jobsJson;
                handedOut = true;
                return (200, reply, null);
            }

            return (200, """{"ok":true}""", null);
        });
    }

    /// <summary>
    /// This is where the dry-run copies of a job's output are written.
    /// </summary>
    private string Preview(string name) => Path.Combine(_dir, "dryrun", name);

    [Fact]
    public async Task TextRenderingMode_PrintsReceiptsAndTicketsAsText()
    {
        var receipt = """{"type":"receipt","meta":{"order_no":"9"},"items":[{"name":"Tea","qty":1}]}""";
        using var server = ServerWith(FakePrintServer.Jobs(
            (1, "kitchen", "application/json", receipt),
            (2, "bar", "application/json", CommandTests.Ticket)));
        var (worker, state) = NewWorker(server.BaseUrl, "text");
        var kitchen = Queues.Count("Kitchen");
        var bar = Queues.Count("Bar");

        // A cycle that printed both jobs returns the normal 5-second polling interval.
        Assert.Equal(5, await worker.RunCycleAsync(CancellationToken.None));

        // Text mode writes job_<id>.txt previews, and no styled PNG is made even for the ticket.
        Assert.Contains("BESTELLNR: #9", File.ReadAllText(Preview("job_1.txt")));
        Assert.Contains("NEW ORDER", File.ReadAllText(Preview("job_2.txt")));
        Assert.False(File.Exists(Preview("job_2.styled-preview.png")));
        Queues.WaitForJobs("Kitchen", kitchen + 1);
        Queues.WaitForJobs("Bar", bar + 1);
        // Each job is acknowledged with a POST to its own done path, in claim order. Every
        // request, GETs included, carries the bearer token.
        Assert.Equal(new[] { "/api/print-agent/jobs/1/done", "/api/print-agent/jobs/2/done" },
            server.Requests.Where(r => r.Method == "POST").Select(r => r.Path));
        Assert.All(server.Requests, r => Assert.Equal("Bearer tok", r.Auth));
        Assert.Equal(2, state.GetSnapshot().PrintedOkToday);
    }

    [Fact]
    public async Task UnprintableJobs_AreReportedFailedWithTheirReason()
    {
        // The jobs fail in four different ways. One has an unknown type, one asks for HTML mode
        // with a blank template, one has an HTML bill that cannot be rendered here, and one has
        // truncated JSON.
        using var server = ServerWith(FakePrintServer.Jobs(
            (1, "kitchen", "application/json", """{"type":"label"}"""),
            (2, "kitchen", "application/json", """{"type":"receipt","render_mode":"billing_template_html","template_html":" "}"""),
            (3, "kitchen", "application/json", """{"type":"receipt","render_mode":"billing_template_html","template_html":"<p>Bill</p>"}"""),
            (4, "kitchen", "application/json", "{\"type\":")));
        var (worker, state) = NewWorker(server.BaseUrl);
        var kitchen = Queues.Count("Kitchen");

        await worker.RunCycleAsync(CancellationToken.None);

        var failures = server.Requests.Where(r => r.Method == "POST").ToList();
        Assert.Equal(new[] { 1, 2, 3, 4 }.Select(id => $"/api/print-agent/jobs/{id}/fail"), failures.Select(r => r.Path));
        var reasons = failures.Select(r => System.Text.Json.Nodes.JsonNode.Parse(r.Body)!["error"]!.GetValue<string>()).ToList();
        Assert.Contains("Unsupported payload type 'label'", reasons[0]);
        Assert.Contains("no template_html", reasons[1]);
        // No HTML engine here: the WebBrowser can't be made or never completes loading.
        Assert.Contains("Billing HTML", reasons[2]);
        // The HTML is saved to the dry-run folder before rendering is tried, so it exists even
        // though the job failed.
        Assert.Equal("<p>Bill</p>", File.ReadAllText(Preview("job_3.billing.html")));
        Assert.Contains("Unreadable JSON payload", reasons[3]);
        var snapshot = state.GetSnapshot();
        Assert.Equal(4, snapshot.FailedToday);
        Assert.Equal("failed", snapshot.LastJobStatus);
        // Failed jobs put nothing on the queue.
        Assert.Equal(kitchen, Queues.Count("Kitchen"));
    }

    [Fact]
    public async Task FailedPolls_BackOffDoublingUpToTheCapAndPrintNothing()
    {
        // The callback reads status on each request, so changing it between cycles changes the
        // replies.
        var status = 401;
        using var server = new FakePrintServer((_, _) => (status, """{"ok":false}""", status == 302 ? "http://127.0.0.1:1/elsewhere" : null));
        var (worker, state) = NewWorker(server.BaseUrl);

        var delays = new List<int>();
        // Each failed poll doubles the wait, starting from the 5-second interval and capped at
        // 300. So 160 doubles to 320, which is capped to 300.
        for (var i = 0; i < 8; i++)
            delays.Add(await worker.RunCycleAsync(CancellationToken.None));

        Assert.Equal(new[] { 5, 10, 20, 40, 80, 160, 300, 300 }, delays);
        var snapshot = state.GetSnapshot();
        Assert.Equal(AgentRunState.Backoff, snapshot.State);
        Assert.Contains("401", snapshot.LastError);
        Assert.Equal(0, snapshot.ClaimedToday);
        // Each cycle makes exactly one request: nothing is retried within a cycle and nothing is
        // claimed.
        Assert.Equal(8, server.Requests.Count);

        // A 302 is not followed. The request count rises by one, the error names the refused
        // redirect, and no request goes to the Location.
        status = 302;
        await worker.RunCycleAsync(CancellationToken.None);
        Assert.Contains("Redirect refused", state.GetSnapshot().LastError);
        Assert.Equal(9, server.Requests.Count);

        // One successful poll resets the wait to 5 and the state to Idle.
        status = 200;
        Assert.Equal(5, await worker.RunCycleAsync(CancellationToken.None));
        Assert.Equal(AgentRunState.Idle, state.GetSnapshot().State);
    }

    /// <summary>
    /// This host lifetime only records that StopApplication was called, and its tokens never
    /// cancel.
    /// </summary>
    private sealed class Lifetime : Microsoft.Extensions.Hosting.IHostApplicationLifetime
    {
        public bool Stopped { get; private set; }
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() => Stopped = true;
    }

    [Fact]
    public async Task HostedService_AWorkerFailureSetsExitCode1AndStopsTheHost()
    {
        var config = new AgentConfig { LogDir = _dir };
        var mode = new AgentRunMode(headless: true);
        var paths = new AgentWritablePaths(_dir);
        var log = new Logger(config, paths, mode);
        var state = new AgentState("");
        // No printer service: the worker fails at its first step, the printer environment log.
        var worker = new Worker(config, log, state, new ConsoleStatus(config, mode), new ConsoleDashboard(state, mode), new ApiClient(config), null!, paths);
        var lifetime = new Lifetime();
        var service = new WorkerHostedService(worker, log, lifetime);
        try
        {
            // StartAsync starts the background ExecuteTask. Awaiting that task waits until the
            // worker loop has ended after the failure.
            await service.StartAsync(CancellationToken.None);
            await service.ExecuteTask!;
            Assert.Equal(1, Environment.ExitCode);
            Assert.True(lifetime.Stopped);
            Assert.Contains("[ERROR] Worker failed: System.NullReferenceException", File.ReadAllText(Directory.GetFiles(_dir, "printagent_*.log").Single()));
        }
        finally
        {
            // Environment.ExitCode is process-wide, so it is reset so that it does not carry over
            // to the rest of the test run.
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public async Task UnsafeEndpoint_GetsNoRequestAndBacksOff()
    {
        // Plain http to a non-loopback host fails the endpoint check. The cycle sends nothing and
        // waits the normal 5 seconds.
        var (worker, state) = NewWorker("http://print-server.invalid");
        Assert.Equal(5, await worker.RunCycleAsync(CancellationToken.None));
        Assert.Contains("unsafe endpoint", state.GetSnapshot().LastError);
    }
}
