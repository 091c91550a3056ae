using System.IO;
using System.Text;

namespace ElraVel.Engine;

/// <summary>
/// Reads the length-prefixed pieces of a session stream. Every length and size comes from the other
/// machine, so each is held to a limit before anything is allocated for it.
/// </summary>
public static class ProtocolReader
{
    /// <summary>The widest or tallest screen a host may report, in pixels.</summary>
    public const int MaxScreenSide = 16384;

    public static int CheckLength(int length, int max, string what)
    {
        if (length < 0 || length > max)
            throw new InvalidDataException($"{what}: {length} is outside the 0..{max} limit");
        return length;
    }

    /// <summary>[length:4][UTF-8 bytes]</summary>
    public static string ReadText(BinaryReader reader, int maxBytes, string what)
        => Encoding.UTF8.GetString(ReadBlob(reader, maxBytes, what));

    /// <summary>[length:4][bytes]</summary>
    public static byte[] ReadBlob(BinaryReader reader, int maxBytes, string what)
    {
        var length = CheckLength(reader.ReadInt32(), maxBytes, what);
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException(what + ": stream ended early");
        return bytes;
    }

    public static bool IsPlausibleScreen(int width, int height)
        => width is > 0 and <= MaxScreenSide && height is > 0 and <= MaxScreenSide;
}
