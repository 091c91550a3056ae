using System.ServiceProcess;
using ElraVel.Core;
using ElraVel.Engine;
using ElraVel.Services;
using Serilog;
using Serilog.Events;

namespace ElraVel;

internal static class Program
{
    /// <summary>Where this machine's log files go: the common application data folder.</summary>
    public static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Mellavo", "ElraVel", "Logs");

    [STAThread]
    private static int Main(string[] args)
    {
        var mode = CommandLine.Parse(args);
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(LogFolder, "elravel-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .WriteTo.Sink(new LogBufferSink(), LogEventLevel.Warning)
            .CreateLogger();
        try
        {
            Log.Information("{App} {Version} starting ({Mode}).", AppConstants.AppTitle, AppConstants.AppVersion, mode);
            ConfigManager.MigrateUserConfigToMachine();
            return Run(args, mode);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>Does what <paramref name="mode"/> asks for; 0 on success. Each system action prints one line.</summary>
    internal static int Run(string[] args, RunMode mode)
    {
        switch (mode)
        {
            case RunMode.Service:
                ServiceBase.Run(new AgentService());
                return 0;
            case RunMode.InstallService:
                if (!ServiceControl.Install(typeof(Program).Assembly.Location, out var installMessage)) return Report(false, installMessage);
                var started = ServiceControl.Start(out var startMessage);
                FirewallManager.EnsureFirewallRules();
                return Report(started, installMessage + " " + startMessage);
            case RunMode.UninstallService:
                return Report(ServiceControl.Uninstall(out var uninstallMessage), uninstallMessage);
            case RunMode.ServiceStatus:
                var state = ServiceControl.GetState();
                return Report(state != ServiceState.Unknown, state switch
                {
                    ServiceState.Unknown => "The service control manager could not be asked.",
                    ServiceState.NotInstalled => "The service is not installed.",
                    ServiceState.Running => "The service is installed and running.",
                    _ => $"The service is installed and not running ({state}).",
                });
            case RunMode.Configure:
                return Configure(args);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (mode == RunMode.UnattendedSetup)
        {
            Application.Run(new UnattendedAccessForm());
            return 0;
        }
        var tray = TrayStart(args, mode);
        if (tray.Join)
        {
            // Not connected to a server yet: nothing works until it is, so joining comes first.
            using var join = new JoinForm();
            if (join.ShowDialog() != DialogResult.OK) return 0;
        }
        Application.Run(new MainForm(startHidden: tray.StartHidden, isAgent: tray.IsAgent));
        return 0;
    }

    /// <summary>
    /// <c>--configure</c>: the server from a join code, or from <c>--api-url</c> and <c>--api-secret</c>, and the
    /// relay when given, checked as the join and setup windows check them; nothing is written unless all of it is valid.
    /// </summary>
    private static int Configure(string[] args)
    {
        var joinCode = CommandLine.Option(args, "--join-code");
        var url = CommandLine.Option(args, "--api-url");
        var secret = CommandLine.Option(args, "--api-secret");
        var relayHost = CommandLine.Option(args, "--relay-host");
        var relayPort = CommandLine.Option(args, "--relay-port");
        if (joinCode != null)
        {
            if (!JoinCode.TryParse(joinCode, out var code, out var problem)) return Report(false, Strings.Get("Join_" + problem));
            (url, secret) = (code.ServerUrl, code.Secret);
        }
        if (url == null || secret == null) return Report(false, "Give --join-code, or --api-url and --api-secret.");
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed) || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            return Report(false, "Server URL must start with http:// or https://");
        if (!RelaySettings.TryParse(relayHost, relayPort, "", out var relay, out var relayProblem)) return Report(false, relayProblem);

        ConfigManager.WriteValue("Setup", "ApiUrl", url.Trim());
        ConfigManager.WriteApiSecret(secret);
        if (relayHost != null || relayPort != null) ConfigManager.WriteRelaySettings(relay.Host, relay.Port);
        return Report(true, "Configured for " + url.Trim() + (relay.IsConfigured ? $", relay {relay.Host}:{relay.Port}." : "."));
    }

    private static int Report(bool success, string message)
    {
        Log.Information("{Message}", message);
        (success ? Console.Out : Console.Error).WriteLine(message);
        return success ? 0 : 1;
    }

    /// <summary>
    /// How the tray application starts: with the join window first when this computer is not
    /// connected to a server; then the main window, in the tray unless <c>--show</c>, and as the
    /// agent unless the service is (<see cref="AgentRole"/>).
    /// </summary>
    internal static (bool Join, bool StartHidden, bool IsAgent) TrayStart(string[] args, RunMode mode)
        => (!ConfigManager.IsConfigured(), !CommandLine.ShowWindow(args), AgentRole.TrayApplicationIsTheAgent(mode));
}
