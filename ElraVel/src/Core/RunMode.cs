namespace ElraVel.Core;

/// <summary>What the executable was started to do; see <see cref="CommandLine"/>.</summary>
public enum RunMode
{
    Application,
    Service,
    SessionHelper,
    InstallService,
    UninstallService,
    ServiceStatus,
    UnattendedSetup,
    Configure
}
