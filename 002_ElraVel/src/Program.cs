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
            Console.WriteLine(CommandLine.Usage);
            return 0;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
