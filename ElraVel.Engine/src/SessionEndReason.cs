namespace ElraVel.Engine;

/// <summary>Why an incoming support session ended, as the audit reports it.</summary>
public enum SessionEndReason
{
    // The viewer closed the session, or the connection to it dropped.
    Disconnected,
    // The person at this computer pressed Disconnect on the session indicator.
    EndedByUser,
    // Nobody used the session for longer than the idle limit.
    IdleTimeout,
    // The session failed.
    Error,
}
