namespace ElraVel.Core;

/// <summary>
/// What the server publishes about the newest release: its version, where the installer lies, the
/// installer's SHA-256, release notes, and the release key's signature over those fields.
/// </summary>
public class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
