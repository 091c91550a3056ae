namespace ElraVel.Core;

/// <summary>The agent service as the service control manager reports it.</summary>
public enum ServiceState
{
    Unknown,
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running
}
