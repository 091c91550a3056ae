/*
 * Round-trips session messages through FrameProtocol over in-memory streams and exercises the
 * helpers a session uses. These are ProtocolReader's length and screen checks,
 * CertificatePinning's verdicts, and RemoteFileSystem's path handling, listing and file actions.
 * Sent runs a host-side Write method, checks the command byte it wrote first and returns a reader
 * placed just after that byte. AtEnd then confirms that reading used up exactly what was written.
 */
using System.Drawing;
using System.IO;
using ElraVel.Engine;
using Xunit;

namespace ElraVel.Tests;

public class SessionProtocolTests
{
    // Writes one message as the host would and hands back a reader past its command byte, as the viewer's loop.
    private static BinaryReader Sent(byte command, Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        // Every Write method has to put its command byte first, and it has to be the one expected.
        Assert.Equal(command, reader.ReadByte());
        return reader;
    }

    /// <summary>
    /// A position short of the length means unread bytes were left, and one past it cannot occur.
    /// </summary>
    private static void AtEnd(BinaryReader reader) => Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

    [Fact]
    public void TilesOfAScaledCaptureArriveAsDecodableJpeg()
    {
        // The capture is 128x64 with its right half blue, so at 50% the 64x32 frame's right half
        // runs from x 32 to 64.
        using var capture = new Bitmap(128, 64);
        using (var graph = Graphics.FromImage(capture))
        {
            graph.Clear(Color.Red);
            graph.FillRectangle(Brushes.Blue, 64, 0, 64, 64);
        }
        using var frame = FrameScaler.Scale(capture, 50);
        Assert.Equal(new Size(64, 32), frame.Size);
        // This rectangle covers the whole blue half of the scaled frame.
        var right = new Rectangle(32, 0, 32, 32);

        var reader = Sent(12, w => FrameProtocol.WriteTiled(w, new[] { (right, FrameProtocol.EncodeTile(frame, right, 90)) }));
        var (bounds, bytes) = Assert.Single(FrameProtocol.ReadTiled(reader));
        AtEnd(reader);
        Assert.Equal(right, bounds);
        using var tile = new Bitmap(new MemoryStream(bytes));
        // JPEG is lossy, so the tile's centre is checked against thresholds (blue above 200, red
        // below 50) rather than exact values.
        Assert.True(tile.GetPixel(16, 16).B > 200 && tile.GetPixel(16, 16).R < 50);

        // Message 10 carries a single rectangle, and its bytes have to come back unchanged.
        var delta = FrameProtocol.ReadSingle(Sent(10, w => FrameProtocol.WriteSingle(w, right, bytes)), true, frame.Size);
        Assert.Equal(right, delta.Bounds);
        Assert.Equal(bytes, delta.Bytes);
    }

    [Fact]
    public void EachMessageReadsBackAsWritten()
    {
        var reader = Sent(13, w => FrameProtocol.WriteCursor(w, new Point(10, 20), true, new byte[] { 1, 2 }, new Point(3, 4)));
        var cursor = FrameProtocol.ReadCursor(reader);
        Assert.Equal((new Point(10, 20), true, new Point(3, 4)), (cursor.Position, cursor.Visible, cursor.Hotspot));
        Assert.Equal(new byte[] { 1, 2 }, cursor.ShapePng);

        // A name with a non-ASCII letter checks that text survives encoding.
        var monitors = new[] { new MonitorInfo(0, "Monitor 1"), new MonitorInfo(1, "Écran 2") };
        reader = Sent(15, w => FrameProtocol.WriteMonitors(w, monitors, 1));
        var (readMonitors, current) = FrameProtocol.ReadMonitors(reader);
        Assert.Equal(monitors, readMonitors);
        Assert.Equal(1, current);

        // A folder entry with size 0 and a default date, and a file with a UTC date; both must
        // come back equal.
        var entries = new[] { new RemoteEntry("docs", true, 0, default), new RemoteEntry("a.txt", false, 12, new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc)) };
        reader = Sent(16, w => FrameProtocol.WriteDirectory(w, new DirectoryListing("/home/u", true, "", entries)));
        var listing = FrameProtocol.ReadDirectory(reader);
        Assert.Equal(("/home/u", true, ""), (listing.Path, listing.IsOk, listing.Message));
        Assert.Equal(entries, listing.Entries);

        reader = Sent(20, w => FrameProtocol.WriteFileActionResult(w, new FileActionResult(false, "denied", "")));
        Assert.Equal(new FileActionResult(false, "denied", ""), FrameProtocol.ReadFileActionResult(reader));

        reader = Sent(19, w => FrameProtocol.WriteFileAction(w, FileAction.Rename, @"C:\a", "b"));
        Assert.Equal((FileAction.Rename, @"C:\a", "b"), FrameProtocol.ReadFileAction(reader));
        // AtEnd is checked only after the last message here.
        AtEnd(reader);
    }

    [Fact]
    public void OversizedLengthsAndImplausibleScreensAreRefused()
    {
        var stream = new MemoryStream();
        // Only a length of 5000 is written, with no text. ReadText has to refuse it for exceeding
        // the 4096 limit before reading any content.
        new BinaryWriter(stream).Write(5000);
        stream.Position = 0;
        Assert.Throws<InvalidDataException>(() => ProtocolReader.ReadText(new BinaryReader(stream), 4096, "chat"));
        // A negative length is refused like one that is too large.
        Assert.Throws<InvalidDataException>(() => ProtocolReader.CheckLength(-1, 256, "host name"));
        Assert.True(ProtocolReader.IsPlausibleScreen(1920, 1080));
        Assert.False(ProtocolReader.IsPlausibleScreen(0, 1080));
        Assert.False(ProtocolReader.IsPlausibleScreen(1920, 100000));
    }

    [Theory]
    [InlineData("ab:cd:ef", "ABCDEF", true, "CN=x", CertificateVerdict.Accepted)]
    [InlineData("ab:cd:ef", "ABCDE0", false, "CN=ElraVel-SelfSigned", CertificateVerdict.Mismatch)]
    [InlineData("", "ABCDEF", true, "CN=ElraVel-SelfSigned", CertificateVerdict.UnverifiableRelayedHost)]
    [InlineData("", "ABCDEF", false, "CN=ElraVel-SelfSigned", CertificateVerdict.TrustedByName)]
    [InlineData("", "ABCDEF", false, "CN=other", CertificateVerdict.Untrusted)]
    public void PinningVerdicts(string pin, string actual, bool viaRelay, string subject, CertificateVerdict expected)
    {
        // The chain result is always false here. A pin in colon form matches bare upper-case hex,
        // and a set pin that differs is a Mismatch even for the self-signed name. With no pin, the
        // self-signed name is trusted on a direct link but unverifiable through the relay, and any
        // other name is Untrusted.
        var verdict = CertificatePinning.Decide(pin, actual, subject, subject, viaRelay, false);
        Assert.Equal(expected, verdict);
        // Explain returns an empty text exactly for accepted verdicts.
        Assert.Equal(CertificatePinning.IsAccepted(verdict), CertificatePinning.Explain(verdict, "host").Length == 0);
    }

    [Theory]
    [InlineData(@"C:\Users\bob", @"C:\Users", "x", @"C:\Users\bob\x")]
    [InlineData(@"C:\Users", @"C:\", "..", "")]
    [InlineData(@"C:\", "", "a/b", "")]
    [InlineData("/home/bob/", "/home", "x", "/home/bob/x")]
    [InlineData("/home", "/", "x", "/home/x")]
    [InlineData("/", "", "", "")]
    [InlineData("", "", @"D:\", @"D:\")]
    public void RemotePathsClimbAndJoinInTheirOwnStyle(string path, string parent, string name, string combined)
    {
        // Windows and slash-style paths keep their own separators. A root's parent is empty. Names
        // such as ".." or ones holding a separator give an empty combination, and an empty path
        // joined with a drive gives the drive.
        Assert.Equal(parent, RemoteFileSystem.Parent(path));
        Assert.Equal(combined, RemoteFileSystem.Combine(path, name));
    }

    [Fact]
    public void TheHostListsChangesAndResumesFilesAndStartsAtHome()
    {
        // An empty path lists the user's profile folder.
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), RemoteFileSystem.List("").Path);
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "f.txt"), "hello");

        Assert.True(RemoteFileSystem.Apply(FileAction.CreateFolder, root, "sub").Ok);
        // A rename reports the new full path in its message and names the folder that holds it.
        Assert.Equal(new FileActionResult(true, "Renamed to " + Path.Combine(root, "g.txt"), root),
            RemoteFileSystem.Apply(FileAction.Rename, Path.Combine(root, "f.txt"), "g.txt"));
        // A new name that climbs out with ".." is refused.
        Assert.False(RemoteFileSystem.Apply(FileAction.Rename, Path.Combine(root, "g.txt"), "../h").Ok);
        // The folder comes before the file even though "g" sorts before "s".
        Assert.Equal(new[] { "sub", "g.txt" }, RemoteFileSystem.List(root).Entries.Select(e => e.Name));
        using (var fetch = RemoteFileSystem.OpenForFetch(Path.Combine(root, "g.txt"), 3))
            Assert.Equal("lo", new StreamReader(fetch).ReadToEnd());

        // An empty name with a folder path deletes that folder, even though it still holds a file
        // and a subfolder.
        Assert.True(RemoteFileSystem.Apply(FileAction.Delete, root, "").Ok);
        Assert.False(Directory.Exists(root));
    }
}
