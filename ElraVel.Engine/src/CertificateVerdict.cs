namespace ElraVel.Engine;

/// <summary>What the viewer made of the certificate a host presented.</summary>
public enum CertificateVerdict
{
    // Matched the published pin, or trusted by the platform.
    Accepted,
    // No pin to check; the agent's own self-signed certificate on a direct connection.
    TrustedByName,
    // A pin was published and this certificate is not it.
    Mismatch,
    // Through the relay with no pin: the relay could be answering in the host's place.
    UnverifiableRelayedHost,
    // Neither trusted nor the agent's own certificate.
    Untrusted,
}
