/*
 * Checks KeyClassifier's command-key and extended-key tests, and NV12 to BGRA conversion on a tiny
 * frame.
 */
using System.Linq;
using ElraVel.Engine.Input;
using ElraVel.Engine.Video;
using Xunit;

namespace ElraVel.Tests;

public class InputAndVideoTests
{
    [Theory]
    [InlineData(Keys.A, false, false)]
    [InlineData(Keys.Enter, true, false)]
    [InlineData(Keys.F12, true, false)]
    [InlineData(Keys.Delete, true, true)]
    public void KeysAreClassified(Keys key, bool command, bool extended)
    {
        Assert.Equal(command, KeyClassifier.IsCommandKey((int)key));
        Assert.Equal(extended, KeyClassifier.IsExtendedKey((int)key));
    }

    [Fact]
    public unsafe void Nv12BecomesBgraByBt601()
    {
        // 4x2: the left pair has neutral chroma over white and black luma, the right pair is BT.601 red.
        var nv12 = new byte[] { 235, 16, 81, 81, 235, 16, 81, 81, 128, 128, 90, 240 };
        var bgra = new byte[4 * 4 * 2];
        fixed (byte* source = nv12)
        fixed (byte* target = bgra)
            VideoFormat.Nv12ToBgra(source, 4, 4, 2, target, 16);
        // Luma 235 and 16 map to full white and black, and the red block to blue 0, green 0, red
        // 255. Both rows share the chroma, so they come out the same.
        byte[] row = { 255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255, 255 };
        Assert.Equal(row.Concat(row), bgra);
    }
}
