namespace ElraVel.Engine;

/// <summary>
/// What the viewer and the host agree on before the first frame: the one byte that carries the session
/// mode and the viewer's protocol version, the version the host answers with, and what each version can do.
/// The command bytes themselves are written where they are sent and read.
/// </summary>
public static class RemoteProtocol
{
    /// <summary>The protocol this build speaks, on both sides.</summary>
    public const int Version = 9;

    // Mode in the low four bits, version in the high four. A viewer from before versions sent the bare
    // mode byte (0 control, 1 chat), which still decodes, as version 0.
    public static byte EncodeMode(byte mode, int version) => (byte)((version << 4) | (mode & 0x0F));

    public static (byte Mode, int Version) DecodeMode(byte encoded) => ((byte)(encoded & 0x0F), encoded >> 4);

    /// <summary>Scroll wheel, one packet per mouse event, key up/down flags, Unicode text, session options.</summary>
    public static bool SupportsRichInput(int version) => version >= 5;

    /// <summary>Monitor list and selection, and mouse positions in the frame that was sent.</summary>
    public static bool SupportsMonitors(int version) => version >= 6;

    /// <summary>Directory listings and fetching a file from the host.</summary>
    public static bool SupportsFileBrowser(int version) => version >= 7;

    /// <summary>Create, rename and delete on the host, upload into a chosen folder, resumed fetches.</summary>
    public static bool SupportsFileManager(int version) => version >= 8;

    /// <summary>The flags byte of a key packet; the values are SendInput's own KEYEVENTF_ bits.</summary>
    [Flags]
    public enum KeyFlags : byte
    {
        None = 0,
        Extended = 1,
        Up = 2,
    }
}
