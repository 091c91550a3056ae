namespace ElraVel.Engine.Video;

/// <summary>
/// The picture format decoders hand back: NV12, a full-size luma plane followed by one plane of
/// interleaved U,V samples at half the size in both directions.
/// </summary>
public static class VideoFormat
{
    /// <summary>Bytes of one tightly packed NV12 frame (stride = width).</summary>
    public static int FrameBytes(int width, int height) => width * height + (width + 1) / 2 * 2 * ((height + 1) / 2);

    /// <summary>
    /// NV12 (BT.601, video range) to 32-bit BGRA, opaque. The chroma plane starts right after
    /// <paramref name="height"/> rows of <paramref name="stride"/> bytes and has the same stride.
    /// </summary>
    public static unsafe void Nv12ToBgra(byte* nv12, int stride, int width, int height, byte* bgra, int bgraStride)
    {
        var chroma = nv12 + stride * height;
        for (var y = 0; y < height; y++)
        {
            var luma = nv12 + stride * y;
            var uv = chroma + stride * (y / 2);
            var pixel = bgra + bgraStride * y;
            for (var x = 0; x < width; x++, pixel += 4)
            {
                var c = 298 * (luma[x] - 16);
                var d = uv[x & ~1] - 128;
                var e = uv[x | 1] - 128;
                pixel[0] = Clamp((c + 516 * d + 128) >> 8);
                pixel[1] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
                pixel[2] = Clamp((c + 409 * e + 128) >> 8);
                pixel[3] = 255;
            }
        }
    }

    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
}
