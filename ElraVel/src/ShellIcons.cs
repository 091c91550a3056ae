using System.Drawing.Drawing2D;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// Small icons for the remote file list, drawn in the palette: a disk for a drive ("C:\"), a folder
/// for any other directory and a page for a file.
/// </summary>
public static class ShellIcons
{
    private const int Drive = 0, Folder = 1, File = 2;
    // Declared before List, whose initializer draws with them.
    private static readonly Pen Ink = new(ModernUi.Ink);
    private static readonly Brush Tint = new SolidBrush(Color.FromArgb(231, 241, 235));
    private static readonly Brush Light = new SolidBrush(ModernUi.Success);

    /// <summary>The image list the file list shows, in the order of the indexes above.</summary>
    public static ImageList List { get; } = Build();

    public static int IndexFor(string name, bool isDirectory)
    {
        if (!isDirectory) return File;
        return name.TrimEnd('\\').EndsWith(":", StringComparison.Ordinal) ? Drive : Folder;
    }

    private static ImageList Build()
    {
        var list = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
        list.Images.Add(Draw(g =>
        {
            g.FillRectangle(Brushes.White, 1, 4, 13, 8);
            g.DrawRectangle(Ink, 1, 4, 13, 8);
            g.FillRectangle(Light, 10, 9, 2, 1);
        }));
        list.Images.Add(Draw(g =>
        {
            g.FillPolygon(Tint, [new Point(1, 3), new Point(6, 3), new Point(7, 5), new Point(14, 5), new Point(14, 13), new Point(1, 13)]);
            g.DrawPolygon(Ink, [new Point(1, 3), new Point(6, 3), new Point(7, 5), new Point(14, 5), new Point(14, 13), new Point(1, 13)]);
        }));
        list.Images.Add(Draw(g =>
        {
            g.FillPolygon(Brushes.White, [new Point(3, 1), new Point(10, 1), new Point(13, 4), new Point(13, 14), new Point(3, 14)]);
            g.DrawPolygon(Ink, [new Point(3, 1), new Point(10, 1), new Point(13, 4), new Point(13, 14), new Point(3, 14)]);
            g.DrawLines(Ink, [new Point(10, 1), new Point(10, 4), new Point(13, 4)]);
        }));
        return list;
    }

    private static Bitmap Draw(Action<Graphics> paint)
    {
        var image = new Bitmap(16, 16);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = SmoothingMode.None;
        paint(g);
        return image;
    }
}
