using Microsoft.Extensions.Hosting;

namespace PrintAgentWin;

/// <summary>
/// Runs the worker until the host stops. A failure that escapes the worker is logged, makes the
/// process exit with code 1 and stops the host.
/// </summary>
public sealed class WorkerHostedService : BackgroundService
{
    private readonly Worker _worker;
    private readonly ILogger _logger;
    private readonly IHostApplicationLifetime _lifetime;

    public WorkerHostedService(Worker worker, ILogger logger, IHostApplicationLifetime lifetime)
    {
        _worker = worker;
        _logger = logger;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _worker.RunAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.Error("Worker failed: {0}", ex);
            Environment.ExitCode = 1;
            _lifetime.StopApplication();
        }
    }
}
