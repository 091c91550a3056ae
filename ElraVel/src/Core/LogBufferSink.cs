using Serilog.Core;
using Serilog.Events;

namespace ElraVel.Core;

/// <summary>
/// Feeds <see cref="LogBuffer"/>, which the sync service uploads: warnings and errors of this
/// process become log rows for this host.
/// </summary>
public sealed class LogBufferSink : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        if (logEvent.Level < LogEventLevel.Warning) return;
        LogBuffer.Enqueue(new LogEntry
        {
            Hostname = ConfigManager.ThisHostName(),
            Level = logEvent.Level >= LogEventLevel.Error ? "ERROR" : "WARNING",
            Message = logEvent.RenderMessage(),
            Exception = logEvent.Exception?.ToString(),
            Timestamp = logEvent.Timestamp.UtcDateTime
        });
    }
}
