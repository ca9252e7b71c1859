using DeskInfo.Core.Presets;
using DeskInfo.Core.Sampling;
using DeskInfo.Core.Sessions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DeskInfo.Service;

/// <summary>
/// The running service: serves the pipe and every 2 s samples the machine, picks up preset files
/// changed by others and keeps one agent per session.
/// </summary>
internal sealed class ServiceWorker : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);

    private readonly PipeServer _pipe;
    private readonly PresetStore _store;
    private readonly SystemSampler _sampler;
    private readonly AgentLauncher _agents;
    private readonly ILogger _log;

    public ServiceWorker(PipeServer pipe, PresetStore store, SystemSampler sampler, AgentLauncher agents, ILogger<ServiceWorker> log)
    {
        _pipe = pipe;
        _store = store;
        _sampler = sampler;
        _agents = agents;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Sampled once before the pipe opens, so a snapshot request never finds Latest empty from
        // the very first connection.
        _pipe.Latest = _sampler.Sample();
        // Not awaited here: the pipe loop runs beside the tick loop and is awaited on the way out.
        var serving = _pipe.RunAsync(stoppingToken);
        _log.LogInformation("DeskInfo service running, active preset '{Id}'.", _store.ActiveId);

        while (!stoppingToken.IsCancellationRequested)
        {
            _store.Refresh();
            _agents.EnsureAgents();
            try
            {
                await Task.Delay(Tick, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay leaves at once, without one more sample.
                break;
            }
            // Sampled after the delay, so Latest is about one tick old at most.
            _pipe.Latest = _sampler.Sample();
        }

        // ExecuteAsync completes only after the pipe loop has stopped accepting.
        await serving.ConfigureAwait(false);
    }
}
