/*
 * Runs Program's command-line modes through its private Run method, found by reflection, and
 * checks each exit code, the captured console line and what the mode left behind: configuration
 * values, rows the management server's database gets, a firewall rule file and forwarded event log
 * entries. Each test instance gets a fresh temporary folder, and the constructor points
 * environment variables at it. Dispose uninstalls the service, restores the saved variables,
 * deletes the folder and only then runs the inherited cleanup.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ElraVel.Core;
using ElraVel.Services;
using Xunit;

namespace ElraVel.Tests;

/// <summary>Program's modes through their real classes, with the stand-ins (the SCM in a folder of this test's own) and the gateway stand-in.</summary>
public class CommandLineModeTests : RegistryFixture, IClassFixture<ManagementServerFixture>, IDisposable
{
    private readonly ManagementServerFixture _server;
    /// <summary>
    /// A new folder named by a GUID, so tests never share service, firewall or event log state.
    /// </summary>
    private readonly string _state = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before the
    /// test changed anything; a variable that was unset is saved as null, and restoring null
    /// removes it again.
    /// </summary>
    private readonly Dictionary<string, string> _saved = new[] { "ELRAVEL_WIN32_STATE", "MONO_EVENTLOG_TYPE", "PATH" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    /// <summary>The stand-ins keep their state, and the event log its entries, in this test's folder; netsh's stand-in is on PATH.</summary>
    public CommandLineModeTests(ManagementServerFixture server)
    {
        _server = server;
        Environment.SetEnvironmentVariable("ELRAVEL_WIN32_STATE", _state);
        // With the "local:" prefix, Mono keeps its event log as files under the given path, so
        // entries written by a test stay inside its own folder.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_state, "eventlog"));
        // Prepended with ':' as the Unix path separator, so programs in the fixture's bin folder
        // are found ahead of any of the same name.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(server.Stubs, "bin") + ":" + _saved["PATH"]);
    }

    void IDisposable.Dispose()
    {
        // Runs even when the test installed nothing, and before the variables are restored, so it
        // still acts on this test's folder; its message is discarded.
        ServiceControl.Uninstall(out _);
        foreach (var pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        Directory.Delete(_state, true);
        // The explicit IDisposable.Dispose hides no other member here, so this call reaches the
        // inherited Dispose.
        Dispose();
    }

    /// <summary>
    /// A join code alone sets the URL and secret but no relay; explicit options also set host:port;
    /// relay port 70000 is above the TCP limit of 65535, so the run exits 1 and all three stay
    /// empty; a damaged join code also exits 1.
    /// </summary>
    [Theory]
    [InlineData("--join-code JOIN", 0, "https://gw.example/site", "")]
    [InlineData("--api-url https://gw.example/site --api-secret s3cret --relay-host relay.example --relay-port 5700", 0, "https://gw.example/site", "relay.example:5700")]
    [InlineData("--api-url https://gw.example/site --api-secret s3cret --relay-host relay.example --relay-port 70000", 1, "", "")]
    [InlineData("--join-code PD1.damaged", 1, "", "")]
    public void ConfigureWritesValidSettingsAndNothingOtherwise(string options, int exit, string url, string relay)
    {
        // Splitting on spaces works only because no option value, the built join code included,
        // contains a space.
        var args = ("--configure " + options.Replace("JOIN", JoinCode.Build("https://gw.example/site", "s3cret"))).Split(' ');
        Assert.Equal(exit, Run(args).Exit);
        var written = ConfigManager.ResolveRelaySettings();
        // One tuple comparison shows URL, secret and relay together on failure; the secret is
        // expected only when the run exited 0.
        Assert.Equal((url, exit == 0 ? "s3cret" : "", relay), (ConfigManager.ReadValue("Setup", "ApiUrl"),
            ConfigManager.ReadApiSecret(), written.IsConfigured ? $"{written.Host}:{written.Port}" : ""));
    }

    [Fact]
    public void TheServiceIsInstalledRunsTheAgentSoTheTrayStandsAsideAndIsRemoved()
    {
        // A random eight-character suffix, so the heartbeat query below matches only this run's
        // host.
        var host = "svc-" + Guid.NewGuid().ToString("N")[..8];
        ConfigManager.WriteValue("Setup", "ApiUrl", _server.Url);
        ConfigManager.WriteApiSecret(_server.Secret);
        ConfigManager.WriteValue("Host", "Name", host);
        Assert.Equal((0, "The service is not installed."), Run("--service-status"));
        Assert.Equal((0, "Service installed. Service started."), Run("--install-service"));
        Assert.False(AgentRole.TrayApplicationIsTheAgent(RunMode.Application));
        var heartbeat = $"SELECT COUNT(*) FROM hosts WHERE hostname = '{host}'";
        // Polls up to 100 times at 200 ms, about 20 seconds, for the running service's first
        // heartbeat to add the host row.
        for (var i = 0; i < 100 && _server.Sql(heartbeat) == "0"; i++) Thread.Sleep(200);
        Assert.Equal("1", _server.Sql(heartbeat));
        Assert.Contains("localport=5600", File.ReadAllText(Path.Combine(_state, "firewall-rules")));
        Assert.Equal((0, "The service is installed and running."), Run("--service-status"));
        Assert.Equal((0, "Service removed."), Run("--uninstall-service"));
        Assert.Equal(ServiceState.NotInstalled, ServiceControl.GetState());
    }

    [Theory]
    [InlineData("--unattended-setup", "UnattendedAccessForm")]
    [InlineData("--session-helper", "MainForm")]
    public void WindowModesOpenTheirWindow(string mode, string window)
    {
        ConfigManager.WriteValue("Setup", "ApiUrl", _server.Url);
        Form? shown = null;
        // The timer ticks on the message loop that the mode starts; once a form is open it records
        // the first one and ExitThread ends the loop, so Run can return.
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Count == 0) return;
            timer.Stop();
            shown = Application.OpenForms[0];
            Application.ExitThread();
        };
        timer.Start();
        Assert.Equal(0, Run(mode).Exit);
        Assert.Equal(window, shown!.GetType().Name);
        shown.Dispose();
    }

    [Fact]
    public async Task AnErrorEventIsForwardedOnce()
    {
        // Port 1 on loopback refuses the connection, so the first poll cannot deliver anything.
        ConfigManager.WriteValue("Setup", "ApiUrl", "http://127.0.0.1:1"); // not reached at first
        ConfigManager.WriteApiSecret(_server.Secret);
        var id = Guid.NewGuid().ToString("N");
        // The GUID makes both messages unique, so the LIKE below matches only this test's entries;
        // only the Error entry is expected, and the Information one is not.
        EventLog.WriteEntry("ElraVelTest", "Disk failed " + id, EventLogEntryType.Error);
        EventLog.WriteEntry("ElraVelTest", "Disk fine " + id, EventLogEntryType.Information);
        await new WindowsLogMonitor(new ApiService()).PollLogsAsync();
        ConfigManager.WriteValue("Setup", "ApiUrl", _server.Url);
        // Each poll uses a new monitor, so no single instance's fields can record what was already
        // sent; the single expected row shows the entry arrives after the failed poll and is not
        // repeated.
        await new WindowsLogMonitor(new ApiService()).PollLogsAsync();
        await new WindowsLogMonitor(new ApiService()).PollLogsAsync();
        Assert.Equal("WIN-ERR [Application] ElraVelTest: Disk failed " + id,
            _server.Sql($"SELECT CONCAT(level, ' ', message) FROM logs WHERE message LIKE '%{id}'"));
    }

    /// <summary>Program's dispatch of <paramref name="args"/>: its exit code and the line it printed.</summary>
    private static (int Exit, string Output) Run(params string[] args)
    {
        // Standard output and error go into one writer, and the finally block restores both even
        // when the invoked method throws.
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            var run = typeof(MainForm).Assembly.GetType("ElraVel.Program")!.GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!;
            // Trim drops the trailing newline, so tests compare a single bare line.
            return ((int)run.Invoke(null, new object[] { args, CommandLine.Parse(args) })!, output.ToString().Trim());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }
}
