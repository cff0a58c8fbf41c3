/*
 * These are the helpers the test classes share. Repo finds the solution root, makes temporary
 * folders, runs external processes and calls the program's Main in this process. Queues asks
 * lpstat where each capture print queue writes its jobs and counts the job files there.
 * MachineConfig snapshots the machine-wide config and the diagnostics snapshot file and puts both
 * back on Dispose. FakePrintServer is a loopback HTTP server that answers through a callback and
 * records every request it gets.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using EldeZa.PrintAgent;
using Xunit;

// The tests share the machine-wide config, the CUPS queues and the console: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintAgent.Tests;

internal static class Repo
{
    /// <summary>
    /// The root is computed once, when the class is first used, by walking up from the test
    /// binaries.
    /// </summary>
    public static readonly string Root = FindRoot();

    /// <summary>The program's own build (same configuration as the tests), as a user runs it with mono.</summary>
    public static string Exe => Path("PrintAgentWin", "bin", new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent!.Name, "net48", "PrintAgentWin.exe");

    /// <summary>
    /// Parts are joined onto Root. System.IO.Path is spelled out because this method hides the name
    /// Path.
    /// </summary>
    public static string Path(params string[] parts) => System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public static string TempDir()
    {
        // Each call makes a new GUID-named folder under printagent-tests in the system temp
        // folder. Nothing here deletes it.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "printagent-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // If no folder up to the filesystem root holds PrintAgent.sln, dir ends as null and the
        // method throws.
        while (dir != null && !File.Exists(System.IO.Path.Combine(dir.FullName, "PrintAgent.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("PrintAgent.sln not found above the test folder.");
    }

    /// <summary>Runs Program.Main in this process, the way the program dispatches its arguments.</summary>
    public static (int Exit, string Out) RunMain(params string[] args)
    {
        // The real stdout is kept here so it can be restored after the run.
        var stdout = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            // The program's assembly is found through Worker, and its entry point is invoked with
            // the argument array wrapped as its single parameter. The result is cast to the int
            // exit code.
            var exit = (int)typeof(PrintAgentWin.Worker).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
            return (exit, writer.ToString());
        }
        finally
        {
            // The restore runs in finally, so a Main that throws cannot leave later tests writing
            // into the capture writer.
            Console.SetOut(stdout);
        }
    }

    public static (int Exit, string Out, string Err) Run(string file, string args, int timeoutMs = 60000)
    {
        var info = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(info)!;
        // Both pipes are read asynchronously before the wait. A child that fills one pipe
        // therefore cannot stall while the test waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMs))
        {
            // A child that overruns the timeout is killed before the exception, so it does not
            // outlive the test.
            process.Kill();
            throw new TimeoutException($"{file} {args} did not finish.");
        }

        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 20000)
    {
        var watch = Stopwatch.StartNew();
        // The condition is polled every 100 ms and checked before the timeout test, so a condition
        // met at the deadline still passes.
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}

/// <summary>The CUPS stand-in queues (stubs/setup-printers.sh) and the folders they capture into.</summary>
internal static class Queues
{
    public static string Folder(string queue)
    {
        // lpstat -v prints each queue's device URI. The capture queues use a "capture:" URI whose
        // remainder is the folder the jobs go to.
        var (_, output, _) = Repo.Run("lpstat", "-v " + queue);
        var at = output.IndexOf("capture:", StringComparison.Ordinal);
        Assert.True(at >= 0, $"Queue {queue} is not the capture stand-in; run stubs/setup-printers.sh first. lpstat: {output}");
        return output.Substring(at + "capture:".Length).Trim();
    }

    /// <summary>
    /// A missing folder counts as zero jobs, and only the job-*.ps files are counted.
    /// </summary>
    public static int Count(string queue) => Directory.Exists(Folder(queue)) ? Directory.GetFiles(Folder(queue), "job-*.ps").Length : 0;

    public static void WaitForJobs(string queue, int count)
        => Repo.WaitUntil(() => Count(queue) >= count, $"{count} captured job(s) on {queue}");
}

/// <summary>
/// Puts the machine-wide config (and the status file the agent writes beside it) back as it was.
/// </summary>
internal sealed class MachineConfig : IDisposable
{
    /// <summary>
    /// A null value records that the file did not exist, so Dispose deletes the file instead of
    /// writing one back.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _saved = new();

    public MachineConfig()
    {
        // The snapshot is taken at construction, so the object must be created before a test
        // writes either file.
        foreach (var file in new[] { Path, ServiceDiagnosticsSnapshotStore.GetPath() })
            _saved[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    public static string Path => ConfigPaths.GetProgramDataConfigFilePath();

    public static string StartupLog => System.IO.Path.Combine(ConfigPaths.GetProgramDataProductDirectory(), StartupDiagnostics.LogFileName);

    public static void Write(string json)
    {
        // The product folder may not exist yet on a fresh machine, so it is created before the
        // write.
        Directory.CreateDirectory(ConfigPaths.GetProgramDataProductDirectory());
        File.WriteAllText(Path, json);
    }

    public void Dispose()
    {
        foreach (var pair in _saved)
        {
            if (pair.Value == null)
                File.Delete(pair.Key);
            else
                File.WriteAllBytes(pair.Key, pair.Value);
        }
    }
}

/// <summary>
/// A loopback print server for the worker tests: answers each request with the next canned reply
/// for its path and records what the agent sent.
/// </summary>
internal sealed class FakePrintServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// The callback gets the request and its already-read body. It returns the status, the body and
    /// an optional redirect Location.
    /// </summary>
    private readonly Func<HttpListenerRequest, string, (int Status, string Body, string? Location)> _reply;

    public FakePrintServer(Func<HttpListenerRequest, string, (int Status, string Body, string? Location)> reply)
    {
        _reply = reply;
        // The port is picked at random between 20000 and 39999. HttpListener requires a prefix
        // that ends in "/".
        Port = new Random().Next(20000, 40000);
        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The accept loop runs in the background until Dispose closes the listener.
        Task.Run(Loop);
    }

    public int Port { get; }
    public string BaseUrl { get; }
    /// <summary>
    /// Loop adds entries under a lock on this list, and tests read it after a worker cycle has
    /// finished.
    /// </summary>
    public List<(string Method, string Path, string Auth, string Body)> Requests { get; } = new();

    /// <summary>
    /// This builds a claim reply in the server's job-list shape, with order_id set to 500 plus the
    /// job id. With no arguments it is an empty list with count 0.
    /// </summary>
    public static string Jobs(params (long Id, string Target, string ContentType, string Payload)[] jobs)
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            ok = true,
            count = jobs.Length,
            jobs = jobs.Select(j => new { id = j.Id, order_id = 500 + j.Id, target = j.Target, content_type = j.ContentType, payload = j.Payload }),
        });

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose has closed the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            // The body is read in full first, so it can be both recorded and passed to the
            // callback.
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (Requests)
                Requests.Add((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"] ?? "", body));
            var (status, reply, location) = _reply(context.Request, body);
            context.Response.StatusCode = status;
            // A Location header is sent only when the callback gives one, as the redirect test
            // does.
            if (location != null)
                context.Response.RedirectLocation = location;
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Close sends the response and frees the connection for the next request.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
