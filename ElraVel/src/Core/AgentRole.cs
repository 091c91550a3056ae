using System;
using System.ServiceProcess;

namespace ElraVel.Core;

/// <summary>
/// Single source of truth for "who runs the background engine on this machine".
///
/// Two shells can host the shared engine: the user tray app and the Windows service.
/// The service wins whenever it is running; the tray app then stands aside.
/// </summary>
public static class AgentRole
{
    /// <summary>True while the Windows service is running.</summary>
    public static bool ServiceIsRunning
    {
        get
        {
            return ServiceControl.GetState() == ServiceState.Running;
        }
    }

    /// <summary>
    /// True when this tray process should start the engine itself, false when
    /// it should stand aside (service is the agent) or is not the agent at all
    /// (it runs as a session helper).
    /// </summary>
    public static bool TrayApplicationIsTheAgent(RunMode mode)
        => mode != RunMode.SessionHelper && !ServiceIsRunning;
}
