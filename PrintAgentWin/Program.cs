/*
 * Parses command-line switches and either runs one of two test commands directly or starts the
 * long-running print worker. For the worker, a startup policy first decides whether this launch is
 * allowed, then a single-instance guard is acquired and held while RunAgentHostAsync runs.
 * RunAgentHostAsync loads and checks the config file and the token, then builds a generic host
 * that registers the shared state, the API client, the printer service and the worker as
 * singletons. Each failure returns its own exit code: 1 for a bad token or a host crash, 2 for a
 * missing or unreadable config, 4 when the instance guard refuses, 0 for a refused direct launch.
 * Every step is written to StartupDiagnostics, because a service has no console.
 */
using EldeZa.PrintAgent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrintAgentWin;
using PrintAgentWin.Commands;
using Microsoft.Extensions.Hosting;
using System.Windows.Forms;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Guards against a null args array so the lookups below can loop over it.
        var argsList = args ?? Array.Empty<string>();
        var payloadFile = GetArgValue(argsList, "payload-file");
        var dryRunDir = GetArgValue(argsList, "dry-run-dir");
        var paperWidthRaw = GetArgValue(argsList, "paper-width") ?? "";
        // A missing or non-numeric value, such as "--paper-width=abc", falls back to 42.
        var paperWidth = int.TryParse(paperWidthRaw, out var pw) ? pw : 42;

        // The test commands are matched on the first argument only. They run before the startup
        // policy and the instance guard are checked.
        if (argsList.Length >= 1 && string.Equals(argsList[0], "test-render", StringComparison.OrdinalIgnoreCase))
        {
            // Falls back to a folder named dryrun, relative to the working directory.
            var outDir = !string.IsNullOrWhiteSpace(dryRunDir) ? dryRunDir! : "dryrun";
            return TestRenderCommand.Run(payloadFile ?? "", outDir, paperWidth);
        }

        if (argsList.Length >= 1 && string.Equals(argsList[0], "test-print-operational", StringComparison.OrdinalIgnoreCase))
        {
            var printerName = GetArgValue(argsList, "printer");
            var configPath = GetArgValue(argsList, "config");
            return TestOperationalPrintCommand.Run(
                payloadFile ?? "",
                printerName,
                configPath);
        }

        var startupMode = WorkerStartupPolicy.Resolve(argsList, WorkerStartupPolicy.IsWindowsService());
        if (startupMode == WorkerStartupMode.RefuseDirectLaunch)
        {
            StartupDiagnostics.Append(
                "Direct interactive worker launch refused; " +
                "use the Settings app or explicit --console developer mode.");
            const string notice =
                "EvvoRia runs as a Windows Service. " +
                "Open EvvoRia Settings to configure or manage it.";
            // Shows a message box when a user can see it; otherwise writes to stderr.
            if (Environment.UserInteractive)
            {
                MessageBox.Show(notice, "EvvoRia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                Console.Error.WriteLine(notice);
            }

            return 0;
        }

        // Only one worker may run at a time. A second one logs why it was refused and exits with
        // 4.
        if (!WorkerInstanceGuard.TryAcquire(out var instanceRef, out var refusal))
        {
            StartupDiagnostics.Append("WARN Worker startup refused: " + refusal);
            if (startupMode == WorkerStartupMode.DeveloperConsole)
            {
                Console.Error.WriteLine(refusal);
            }

            return 4;
        }

        // The guard handle stays alive until the host has stopped and is disposed afterwards.
        using (instanceRef!)
        {
            return await RunAgentHostAsync(argsList, startupMode).ConfigureAwait(false);
        }
    }

    internal static async Task<int> RunAgentHostAsync(
        string[] argsList,
        WorkerStartupMode startupMode)
    {
        // Service mode is headless, so the messages below go only to StartupDiagnostics and not to
        // the console.
        var headless = startupMode == WorkerStartupMode.WindowsService;
        StartupDiagnostics.Append(
            $"RunAgentHostAsync begin; mode={startupMode}; baseDir={AppContext.BaseDirectory}");

        var (configDir, path) = AgentConfigDocument.ResolveConfigLocation(AppContext.BaseDirectory);
        StartupDiagnostics.Append($"configDir={configDir}; configPath={path}");

        if (!File.Exists(path))
        {
            var missing = "ERROR: appsettings.json not found at: " + path;
            StartupDiagnostics.Append(missing);
            if (!headless)
            {
                Console.Error.WriteLine(missing);
            }

            return 2;
        }

        AgentConfigDocument document;
        AgentConfig cfg;
        try
        {
            document = AgentConfigDocument.Load(path);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Append("Config load failed: " + ex.Message);
            if (!headless)
            {
                Console.Error.WriteLine("ERROR: Failed to load appsettings.json at: " + path);
                Console.Error.WriteLine(ex.Message);
            }

            return 2;
        }

        // Normalize runs before the values are logged, so the log shows the settings the agent
        // actually uses.
        cfg = document.Settings;
        cfg.Normalize();

        StartupDiagnostics.Append(
            $"Config schema={document.SchemaKind}; " +
            $"DefaultPrinter='{cfg.DefaultPrinter}'; " +
            $"PrinterMapCount={cfg.PrinterMap?.Count ?? 0}; " +
            $"DryRunEnabled={!string.IsNullOrWhiteSpace(cfg.Render?.DryRunDir)}");
        StartupDiagnostics.Append(
            $"EffectiveRender configPath='{path}'; " +
            $"RenderingMode='{cfg.Render?.RenderingMode}'; " +
            $"FontName='{cfg.Render?.FontName}'; " +
            $"PaperWidthChars={cfg.Render?.PaperWidthChars ?? 0}; " +
            $"DryRunDir='{cfg.Render?.DryRunDir}'");
        if (cfg.PrinterMap == null || cfg.PrinterMap.Count == 0)
        {
            StartupDiagnostics.Append("PrinterMap is empty.");
        }

        // Only the token's length is shown or logged, never its value.
        var token = cfg.Token?.Trim() ?? "";
        var tokenDisplay = token.Length == 0 ? "<empty>" : $"<configured> (len={token.Length})";
        if (headless)
        {
            StartupDiagnostics.Append($"Config OK; token {tokenDisplay}");
        }
        else
        {
            Console.WriteLine("Config path: " + path);
            Console.WriteLine("Token: " + tokenDisplay);
        }

        // Rejects a token that is empty or still holds a placeholder value, with exit code 1,
        // before any host is built.
        if (string.IsNullOrWhiteSpace(token)
            || token == "PUT_TOKEN_HERE"
            || token == "PUT_REAL_TOKEN_HERE")
        {
            var bad = "ERROR: Token missing/empty in appsettings.json at: " + path;
            StartupDiagnostics.Append(bad);
            if (!headless)
            {
                Console.WriteLine(bad);
            }

            return 1;
        }

        var mode = new AgentRunMode(headless);
        StartupDiagnostics.Append("Building host; ContentRootPath=" + configDir);
        // Sets the content root to the config folder, so paths the host resolves relative to its
        // content root start there and not in the working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = argsList,
            ContentRootPath = configDir
        });

        // Removes the default log providers; logging goes through the registered
        // PrintAgentWin.Logger instead.
        builder.Logging.ClearProviders();

        // Lets the host work with the Windows service control manager when the process runs as a
        // service.
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "EvvoRia";
        });

        builder.Services.AddSingleton(mode);
        builder.Services.AddSingleton<IAgentWritablePaths>(_ => new AgentWritablePaths(configDir));
        builder.Services.AddSingleton(cfg);
        builder.Services.AddSingleton<PrintAgentWin.ILogger, PrintAgentWin.Logger>();
        // Trailing slashes are trimmed, so a base URL ending in "/" is stored without it.
        builder.Services.AddSingleton(new AgentState(cfg.BaseUrl.TrimEnd('/')));
        builder.Services.AddSingleton<ConsoleDashboard>();
        builder.Services.AddSingleton<ConsoleStatus>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<PrinterService>();
        builder.Services.AddSingleton<Worker>();
        builder.Services.AddHostedService<WorkerHostedService>();

        try
        {
            using var host = builder.Build();
            StartupDiagnostics.Append("Host built; RunAsync");
            await host.RunAsync().ConfigureAwait(false);
            StartupDiagnostics.Append("Host exited; exitCode=" + Environment.ExitCode);
            // Returns any non-zero exit code set while the host ran, and 0 otherwise.
            return Environment.ExitCode != 0 ? Environment.ExitCode : 0;
        }
        catch (Exception ex)
        {
            // Logs the full exception text, not only its message, and exits with 1.
            StartupDiagnostics.Append("Host fatal: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Accepts only the "--name=value" form, matches the name in any case and returns the first
    /// match, trimmed. A bare "--printer" with no "=" returns null.
    /// </summary>
    internal static string? GetArgValue(string[] a, string name)
    {
        var prefix = "--" + name + "=";
        foreach (var s in a)
        {
            if (s != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return s.Substring(prefix.Length).Trim();
            }
        }

        return null;
    }
}
