using System;
using System.ServiceProcess;
using Serilog;
using ElraVel.Core;

namespace ElraVel.Services;

/// <summary>
/// The agent engine as the Windows service (<c>--service</c>): the heartbeat and inventory loops,
/// the session listener and event-log forwarding. While it runs the tray application stands aside
/// (<see cref="AgentRole"/>). A service has no tray, so what the tray would show is logged.
/// </summary>
public sealed class AgentService : ServiceBase
{
    private static readonly TimeSpan LogPollInterval = TimeSpan.FromMinutes(1);

    private SyncService? _sync;
    private SessionHost? _sessions;
    private System.Threading.Timer? _logPoll;

    public AgentService() => ServiceName = ServiceControl.ServiceName;

    protected override void OnStart(string[] args)
    {
        _sync = new SyncService();
        _sync.Start();

        _sessions = new SessionHost((title, message) => Log.Information("{Title}: {Message}", title, message));
        if (!_sessions.Start())
            Log.Error("Could not start the remote session listener, so this computer cannot be reached for now.");

        var monitor = new WindowsLogMonitor();
        _logPoll = new System.Threading.Timer(_ => _ = monitor.PollLogsAsync(), null, TimeSpan.Zero, LogPollInterval);
    }

    protected override void OnStop()
    {
        _logPoll?.Dispose();
        _sessions?.Dispose();
        _sync?.Dispose();
    }
}
