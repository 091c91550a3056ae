/*
 * Forwards error and failure-audit entries from the Windows Application and System event logs to
 * the API client in one batch per poll. The constructor loads a saved watermark from
 * configuration, or uses 24 hours ago when the saved value does not parse. Each poll reads entries
 * newer than the watermark, uploads them oldest-first, and only then advances and saves the
 * watermark, so a failed upload leaves those entries to be read again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using ElraVel.Core;
using ElraVel.Core.Interfaces;

namespace ElraVel.Services;

/// <summary>
/// Reads Windows Application/System event logs and uploads error-level entries.
/// The watermark is persisted in the configuration so that entries already forwarded
/// are not re-forwarded after a restart.
/// </summary>
public class WindowsLogMonitor
{
    private static readonly string[] LogNames = ["Application", "System"];
    private const int MaxEntriesPerScan = 200;

    private readonly IApiClient _api;
    private readonly string _machineName = Environment.MachineName;
    private DateTime _lastReadTime;
    private bool _isRunning;

    public WindowsLogMonitor() : this(new ApiService()) { }

    public WindowsLogMonitor(IApiClient api)
    {
        _api = api;
        _lastReadTime = DateTime.TryParse(
            ConfigManager.ReadValue("Monitoring", "LastLogSyncUtc", ""), out var saved)
            ? saved
            : DateTime.UtcNow.AddHours(-24);
    }

    public async Task PollLogsAsync()
    {
        // Overlapping polls return at once instead of reading and uploading the same entries
        // twice.
        if (_isRunning) return;
        _isRunning = true;
        try
        {
            // This is taken before the logs are read, so entries written during the scan stay
            // newer than the new watermark and are picked up by the next poll.
            var readTime = DateTime.UtcNow;
            var newLogs = LogNames.SelectMany(ReadEventLog)
                                   .OrderBy(l => l.Timestamp)
                                   .ToList();

            // With no new entries nothing is sent and execution falls through, so the watermark
            // still advances to readTime.
            var uploaded = newLogs.Count > 0 && await _api.WriteLogsBatchAsync(newLogs).ConfigureAwait(false);
            if (uploaded)
                Log.Information("Uploaded {Count} Windows event log entries.", newLogs.Count);
            else if (newLogs.Count > 0)
                return; // not delivered: read them again next time

            _lastReadTime = readTime;
            ConfigManager.WriteValue("Monitoring", "LastLogSyncUtc", _lastReadTime.ToString("o"));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to poll Windows event logs");
        }
        finally
        {
            _isRunning = false;
        }
    }

    private List<LogEntry> ReadEventLog(string logName)
    {
        var entries = new List<LogEntry>();
        try
        {
            using var log = new EventLog(logName);
            // Walk newest-first so only new entries are inspected, up to the batch cap.
            for (int i = log.Entries.Count - 1, seen = 0; i >= 0 && seen < MaxEntriesPerScan; i--, seen++)
            {
                // seen counts every inspected entry, not only errors, so each log contributes at
                // most 200 entries per poll.
                var entry = log.Entries[i];
                // Both sides are converted to UTC so the entry's local stamp and the stored
                // watermark compare on one clock. Because the walk is newest-first, the first
                // entry that is not newer marks the end of the new ones.
                if (entry.TimeGenerated.ToUniversalTime() <= _lastReadTime.ToUniversalTime())
                    break;

                if (entry.EntryType is EventLogEntryType.Error or EventLogEntryType.FailureAudit)
                {
                    entries.Add(new LogEntry
                    {
                        Hostname = _machineName,
                        Level = "WIN-ERR",
                        Message = $"[{logName}] {entry.Source}: {entry.Message}",
                        Timestamp = entry.TimeGenerated
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // A read failure is logged, and the entries gathered before it are still returned.
            Log.Warning("Could not read event log {LogName}: {Message}", logName, ex.Message);
        }
        return entries;
    }
}
