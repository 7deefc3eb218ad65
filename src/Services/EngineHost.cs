using WaCrm.Api.Engine;

namespace WaCrm.Api.Services;

/// <summary>Boots the multi-number WhatsApp engine in the background: bounded per-number
/// Chromium launches (never saturates the host's CPU/RAM at once).</summary>
public class EngineHost : IHostedService
{
    private readonly EngineManager _wa;
    private readonly WaEngineOptions _opt;
    private readonly ILogger<EngineHost> _log;
    // Cancelled at host stop; the startup token only covers startup itself.
    private readonly CancellationTokenSource _stop = new();

    public EngineHost(EngineManager wa, WaEngineOptions opt, ILogger<EngineHost> log) => (_wa, _opt, _log) = (wa, opt, log);

    public Task StartAsync(CancellationToken startup)
    {
        var ct = _stop.Token;
        // Runs in the background so host startup is not held up by a database that is still coming
        // up.
        _ = Task.Run(async () =>
        {
            var attempt = 0;
            while (true)
            {
                try { await _wa.LoadAsync(ct); break; }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // With a 15-second delay, every fourth failure logs, about once a minute.
                    if (attempt % 4 == 0) // roughly once a minute, not every retry
                        _log.LogWarning("Waiting for the database to load WhatsApp numbers: {Error}", ex.GetBaseException().Message);
                    await Task.Delay(TimeSpan.FromSeconds(15), ct);
                }
                attempt++;
            }
            if (!_opt.AutoStart) return;
            // connect numbers that have a saved session, one at a time
            foreach (var eng in _wa.All.Where(e => e.HasSession))
            {
                await eng.StartAsync();
                // Numbers are started one after another with a 3-second pause to bound concurrent
                // launches.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }, ct);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does not wait for the background loader; it cancels its retries and starts, then disposes
    /// the manager.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        _stop.Cancel();
        await _wa.DisposeAsync();
    }
}
