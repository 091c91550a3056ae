namespace ElraVel.Engine;

/// <summary>A change the viewer asks the host to make in its file system.</summary>
public enum FileAction : byte
{
    CreateFolder = 1,
    Rename = 2,
    Delete = 3,
}
