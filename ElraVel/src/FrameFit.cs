namespace ElraVel;

/// <summary>How the remote screen fills the viewer: kept in proportion, or stretched to the window.</summary>
public enum FrameFit
{
    Fit,
    Stretch
}
