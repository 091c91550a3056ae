using ElraVel.Core;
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
            if (mode != RunMode.Application)
            {
                Console.WriteLine(CommandLine.Usage);
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var start = TrayStart(args, mode);
            if (start.Join)
            {
                // Not connected to a server yet: nothing works until it is, so joining comes first.
                using var join = new JoinForm();
                if (join.ShowDialog() != DialogResult.OK) return 0;
            }
            Application.Run(new MainForm(startHidden: start.StartHidden, isAgent: start.IsAgent));
            return 0;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// How the tray application starts: with the join window first when this computer is not
    /// connected to a server; then the main window, in the tray unless <c>--show</c>, and as the
    /// agent unless the service is (<see cref="AgentRole"/>).
    /// </summary>
    internal static (bool Join, bool StartHidden, bool IsAgent) TrayStart(string[] args, RunMode mode)
        => (!ConfigManager.IsConfigured(), !CommandLine.ShowWindow(args), AgentRole.TrayApplicationIsTheAgent(mode));
}
