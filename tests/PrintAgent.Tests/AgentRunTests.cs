/*
 * Runs the built agent under mono with --console inside a detached tmux session, against a Python
 * print server script that serves sample jobs on a random local port. It checks the server's done
 * and fail reports, the job counts on each printer queue, the dry-run previews, the service status
 * file and the log. Finally it stops the agent with Ctrl+C and checks the exit code and the
 * startup log.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using EldeZa.PrintAgent;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>
/// The whole agent as a user runs it: the built program in a terminal (tmux) against the stand-in
/// print server (stubs/print_server.py) and the CUPS stand-in, stopped with Ctrl+C.
/// </summary>
public class AgentRunTests
{
    [Fact]
    public void ConsoleAgent_PrintsEachJobOnItsRoutedQueueAndStopsOnCtrlC()
    {
        using var config = new MachineConfig();
        var dir = Repo.TempDir();
        // The port is picked from 40000 to 49999; the upper bound of Next is exclusive.
        var port = new Random().Next(40000, 50000);
        MachineConfig.Write(new JsonObject
        {
            ["Agent"] = new JsonObject
            {
                ["BaseUrl"] = $"http://127.0.0.1:{port}/",
                ["Token"] = "run-token",
                ["PollingSeconds"] = 1,
                ["DefaultPrinter"] = "Receipt",
                ["PrinterMap"] = new JsonObject { ["kitchen"] = "Kitchen", ["bar"] = "Bar" },
                ["LogDir"] = Path.Combine(dir, "logs"),
                ["Render"] = new JsonObject { ["DryRunDir"] = Path.Combine(dir, "dryrun") },
            },
        }.ToJsonString());
        // Queue counts are taken first, so later checks are relative to jobs already present.
        var before = new[] { "Kitchen", "Bar", "Receipt" }.ToDictionary(q => q, Queues.Count);

        var serverOut = new StringBuilder();
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{Repo.Path("stubs", "print_server.py")}\" {port} run-token \"{Repo.Path("stubs", "sample-jobs.json")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        server.OutputDataReceived += (_, e) => { lock (serverOut) serverOut.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        var session = "agent-" + port;
        var rcFile = Path.Combine(dir, "rc");
        try
        {
            Repo.WaitUntil(() => serverOut.ToString().Contains("print server stand-in"), "the print server");
            // After mono exits, the session writes its exit status into rcFile, which the test
            // polls when stopping.
            Repo.Run("tmux", $"new-session -d -s {session} -x 160 -y 50 \"mono '{Repo.Exe}' --console; echo \\$? > '{rcFile}'\"");

            // Job 5 is reported last, so this wait, up to 60000 ms, covers every job.
            Repo.WaitUntil(() => serverOut.ToString().Contains("fail job 5"), "the agent to report every job", 60000);
            var report = serverOut.ToString();
            foreach (var id in new[] { 1, 2, 3, 4 })
                Assert.Contains($"done job {id}", report);
            Assert.Contains("fail job 5: Unreadable JSON payload", report);

            Queues.WaitForJobs("Kitchen", before["Kitchen"] + 1);
            Queues.WaitForJobs("Bar", before["Bar"] + 1);
            // Receipt gets two jobs. One is job 4, whose target "terrace" is not in PrinterMap and
            // so falls back to DefaultPrinter, as the log check below confirms.
            Queues.WaitForJobs("Receipt", before["Receipt"] + 2);
            // Job 1 took the plain text path and its preview holds the exact text; jobs 2 to 4
            // produced styled previews.
            Assert.Equal("Plain text job\nLine 2", File.ReadAllText(Path.Combine(dir, "dryrun", "job_1.txt")));
            foreach (var id in new[] { 2, 3, 4 })
                Assert.True(File.Exists(Path.Combine(dir, "dryrun", $"job_{id}.styled-preview.png")));
            // Waits until the status file records job 4 as the last successful job.
            Repo.WaitUntil(() => ServiceDiagnosticsSnapshotStore.TryRead()?.LastSuccessfulJobId == 4, "service-status.json");
            // Single also asserts that the run produced exactly one log file.
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs")).Single());
            Assert.Contains("Job #3 target 'bar' -> printer 'Bar' (printer-map)", log);
            Assert.Contains("Job #4 target 'terrace' -> printer 'Receipt' (default-printer)", log);

            Repo.Run("tmux", $"send-keys -t {session} C-c");
            Repo.WaitUntil(() => File.Exists(rcFile) && File.ReadAllText(rcFile).Trim().Length > 0, "the agent to stop");
            // The Ctrl+C stop must end with exit code 0.
            Assert.Equal("0", File.ReadAllText(rcFile).Trim());
            Assert.Contains("Host exited; exitCode=0", File.ReadAllLines(MachineConfig.StartupLog).Last());
        }
        finally
        {
            Repo.Run("tmux", $"kill-session -t {session}");
            server.Kill();
        }
    }
}
