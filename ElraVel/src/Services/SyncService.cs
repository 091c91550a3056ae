using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using ElraVel.Core;
using ElraVel.Core.Interfaces;

namespace ElraVel.Services;

/// <summary>
/// Coordinates the background heartbeat, log upload and
/// software inventory loops.
///
/// Which process runs it is decided by AgentRole, not by this class.
/// </summary>
public class SyncService : IDisposable
{
    // ---------------------------------------------------------------- schedule
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(AppConstants.HeartbeatIntervalMs);
    public static readonly TimeSpan SoftwareScanInterval = TimeSpan.FromMinutes(60);
    public static readonly TimeSpan LogFlushInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(5);

    private readonly IApiClient _api;
    private readonly SystemInfoCollector _collector = new();
    private CancellationTokenSource? _cts;
    private Task? _loops;

    /// <summary>In-memory support-request flag, re-sent with every heartbeat while set.</summary>
    public bool IsSupportRequested { get; set; }

    public SyncService() : this(new ApiService()) { }
    public SyncService(IApiClient api) { _api = api; }

    /// <summary>Start all background loops. Calling Start() while already running is a
    /// no-op, so there is exactly one copy of each loop.</summary>
    public void Start()
    {
        if (_loops != null && !_loops.IsCompleted) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loops = Task.WhenAll(
            Task.Run(() => HeartbeatLoopAsync(token), token),
            Task.Run(() => SoftwareLoopAsync(token), token),
            Task.Run(() => LogFlushLoopAsync(token), token));
        Log.Information("Background sync service started.");
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _loops?.Wait(TimeSpan.FromSeconds(2)); } catch { /* best effort */ }
        Log.Information("Background sync service stopped.");
    }

    /// <summary>Immediately collect and upload host info.</summary>
    public async Task<bool> SyncNowAsync()
    {
        if (!ConfigManager.IsConfigured()) return false;
        return await _api.SyncHostInfoAsync(_collector.Collect()).ConfigureAwait(false);
    }

    /// <summary>Every 30 s: ensure enrollment, push metadata, keep the support flag set.</summary>
    private async Task HeartbeatLoopAsync(CancellationToken token)
    {
        var hostname = ConfigManager.ThisHostName();
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (ConfigManager.IsConfigured())
                {
                    await _api.EnsureEnrolledAsync().ConfigureAwait(false);
                    await _api.SyncHostInfoAsync(_collector.Collect()).ConfigureAwait(false);
                    if (IsSupportRequested)
                        await _api.SetSupportStatusAsync(hostname, true).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { Log.Error(ex, "Heartbeat loop iteration failed"); }
            if (!await DelayAsync(HeartbeatInterval, token).ConfigureAwait(false)) return;
        }
    }

    /// <summary>Every 60 min: full installed-software inventory scan.</summary>
    private async Task SoftwareLoopAsync(CancellationToken token)
    {
        var hostname = ConfigManager.ThisHostName();
        if (!await DelayAsync(StartupDelay, token).ConfigureAwait(false)) return;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (ConfigManager.IsConfigured())
                {
                    Log.Information("Starting scheduled software inventory scan...");
                    var software = _collector.CollectInstalledSoftware();
                    var ok = await _api.SyncSoftwareInventoryAsync(hostname, software).ConfigureAwait(false);
                    Log.Information("Software inventory scan finished: {Count} entries, uploaded={Uploaded}",
                        software.Count, ok);
                }
            }
            catch (Exception ex) { Log.Error(ex, "Software sync loop iteration failed"); }
            if (!await DelayAsync(SoftwareScanInterval, token).ConfigureAwait(false)) return;
        }
    }

    /// <summary>Every 5 s: flush the in-memory log buffer to the server in batch.</summary>
    private async Task LogFlushLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (ConfigManager.IsConfigured() && LogBuffer.Count > 0)
                {
                    var logs = LogBuffer.DequeueAll();
                    var written = logs.Count > 0 && await _api.WriteLogsBatchAsync(logs).ConfigureAwait(false);
                    if (logs.Count > 0 && !written)
                        LogBuffer.Requeue(logs);   // offline: retry next round
                }
            }
            catch (Exception) { /* don't spam Serilog inside the flusher */ }
            if (!await DelayAsync(LogFlushInterval, token).ConfigureAwait(false)) return;
        }
    }

    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken token)
    {
        try { await Task.Delay(delay, token).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { return false; }
    }

    public void Dispose() { Stop(); _cts?.Dispose(); }
}
