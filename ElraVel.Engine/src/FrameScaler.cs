using System.Drawing.Drawing2D;

namespace ElraVel.Engine;

/// <summary>
/// Resolution scaling at the host: a captured screen is shrunk before it is compressed, which is where
/// the bandwidth saving comes from. The viewer offers exactly these sizes.
/// </summary>
public static class FrameScaler
{
    public static readonly int[] AllowedPercentages = { 100, 75, 50, 25 };

    /// <summary>
    /// The frame at <paramref name="percent"/> of its size, as a new bitmap; the frame itself at 100 or at
    /// a size the viewer does not offer.
    /// </summary>
    public static Bitmap Scale(Bitmap frame, int percent)
    {
        if (percent == 100 || Array.IndexOf(AllowedPercentages, percent) < 0)
            return frame;
        var scaled = new Bitmap(Math.Max(1, frame.Width * percent / 100), Math.Max(1, frame.Height * percent / 100));
        using var graph = Graphics.FromImage(scaled);
        graph.InterpolationMode = InterpolationMode.HighQualityBilinear;
        graph.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graph.DrawImage(frame, new Rectangle(Point.Empty, scaled.Size));
        return scaled;
    }
}
