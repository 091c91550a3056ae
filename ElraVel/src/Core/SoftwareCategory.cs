namespace ElraVel.Core;

/// <summary>What kind of entry an uninstall-registry row is; see <see cref="SoftwareCatalog"/>.</summary>
public enum SoftwareCategory
{
    Application,
    Update,
    Driver,
    Component
}
