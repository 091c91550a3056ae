/*
 * Runs SyncService against the management-server fixture and checks the results through the same
 * API an operator reads. The host must report online, its software list must include an uninstall
 * entry planted in the registry for this run, and a warning logged beforehand must show up among
 * the host's logs. A unique host name ties each assertion to this run. The global logger and the
 * registry key are restored in finally.
 */
using ElraVel.Core;
using ElraVel.Services;
using Microsoft.Win32;
using Serilog;
using Serilog.Events;
using Xunit;

namespace ElraVel.Tests;

/// <summary>The agent's background sync against the management-server stand-in, as an operator then sees it.</summary>
public class SyncServiceTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    /// <summary>
    /// The path is relative to HKLM, opened below in the 64-bit view.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ElraVelSyncTestEntry";

    public SyncServiceTests(ManagementServerFixture server)
    {
        ConfigManager.WriteValue("Setup", "ApiUrl", server.Url);
        ConfigManager.WriteApiSecret(server.Secret);
        ConfigManager.WriteOperatorToken(server.OperatorToken);
    }

    [Fact]
    public async Task TheHeartbeatSoftwareAndWarningsReachTheOperator()
    {
        // A fresh name keeps rows left by other runs from matching.
        var host = "PC-" + Guid.NewGuid().ToString("N")[..8];
        ConfigManager.WriteValue("Host", "Name", host);
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The display name carries the host name, so only this run's entry can match.
        using (var key = machine.CreateSubKey(Uninstall)) key.SetValue("DisplayName", "Contoso Tool " + host);
        // The global logger is saved so that finally can put it back.
        var logger = Log.Logger;
        // The logging Program sets up: warnings go to the buffer the sync service uploads.
        using var buffered = new LoggerConfiguration().WriteTo.Sink(new LogBufferSink(), LogEventLevel.Warning).CreateLogger();
        Log.Logger = buffered;
        var api = new ApiService();
        try
        {
            // The warning is logged before the service starts, so it is already buffered for the
            // first upload.
            Log.Warning("Disk {Percent}% full", 91);
            using (var sync = new SyncService())
            {
                sync.Start();
                // Up to 60 polls 250 ms apart (15 seconds) wait for the software list. Leaving the
                // using block then stops the service before the checks.
                for (var i = 0; i < 60 && (await api.GetHostSoftwareAsync(host)).Count == 0; i++) await Task.Delay(250);
            }

            Assert.Equal("online", (await new HostRepository(api).GetAvailableHostsAsync()).Single(h => h.Hostname == host).Status);
            Assert.Contains(await api.GetHostSoftwareAsync(host), s => s.SoftwareName == "Contoso Tool " + host);
            // The level arrives as "WARNING" and the message with 91 filled in.
            Assert.Contains(await api.GetLogsAsync(host), l => (l.Level, l.Message) == ("WARNING", "Disk 91% full"));
        }
        finally
        {
            Log.Logger = logger;
            // Passing false keeps the cleanup from throwing if the key is already gone.
            machine.DeleteSubKeyTree(Uninstall, false);
        }
    }
}
