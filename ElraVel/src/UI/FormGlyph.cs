/*
 * Paints a small round badge with a line icon chosen by the Glyph string. Every shape is drawn in
 * a fixed 40 by 40 design space that is scaled to the control's actual size. Setting Glyph
 * invalidates the control, and ResizeRedraw repaints it on every resize, so both the icon and its
 * scale stay current.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElraVel.UI;

public sealed class FormGlyph : Control
{
    private string _glyph = "Monitor";

    [DefaultValue("Monitor")]
    public string Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }

    public FormGlyph()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(36, 36);
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Saving the graphics state lets Restore undo the scale transform and smoothing mode
        // before other painting uses the same Graphics.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Width and height scale independently, so at the dialog's 32 by 32 size each design unit
        // is 0.8 pixels, while a non-square control stretches the badge into an oval; the 1.5 pen
        // width scales along with it.
        g.ScaleTransform(Width / 40f, Height / 40f);

        using var bg = new SolidBrush(Color.FromArgb(231, 241, 235));
        using var pen = new Pen(Color.FromArgb(14, 72, 42), 1.5f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.FillEllipse(bg, 0, 0, 40, 40);

        // Names match exactly and case-sensitively; the default value "Monitor" has no case of its
        // own, so it and any unknown name draw the default branch.
        switch (Glyph)
        {
            case "Shield":
                g.DrawPolygon(pen, [new PointF(20, 8), new PointF(30, 12), new PointF(28, 25), new PointF(20, 32), new PointF(12, 25), new PointF(10, 12)]);
                g.DrawLines(pen, [new PointF(15, 20), new PointF(19, 24), new PointF(26, 16)]);
                break;
            case "Chat":
                g.DrawRectangle(pen, 10, 10, 22, 16);
                g.DrawLines(pen, [new PointF(14, 26), new PointF(14, 32), new PointF(21, 26)]);
                g.DrawLine(pen, 15, 16, 27, 16);
                g.DrawLine(pen, 15, 21, 23, 21);
                break;
            case "Settings":
                for (var i = 0; i < 3; i++)
                {
                    var y = 12 + i * 8;
                    g.DrawLine(pen, 9, y, 31, y);
                    // Each box is filled with the badge colour before its outline is drawn, which
                    // hides the line underneath; the boxes sit at x 13, 18 and 23 on lines at y
                    // 12, 20 and 28.
                    g.FillRectangle(bg, 13 + i * 5, y - 3, 5, 6);
                    g.DrawRectangle(pen, 13 + i * 5, y - 3, 5, 6);
                }
                break;
            case "Logs":
                g.DrawRectangle(pen, 11, 8, 19, 25);
                for (var y = 14; y <= 26; y += 6) g.DrawLine(pen, 15, y, 26, y);
                break;
            case "Package":
                g.DrawPolygon(pen, [new PointF(9, 14), new PointF(20, 8), new PointF(31, 14), new PointF(31, 27), new PointF(20, 33), new PointF(9, 27)]);
                g.DrawLines(pen, [new PointF(9, 14), new PointF(20, 20), new PointF(31, 14)]);
                g.DrawLine(pen, 20, 20, 20, 33);
                break;
            case "Info":
                g.DrawEllipse(pen, 9, 9, 22, 22);
                g.DrawLine(pen, 20, 18, 20, 27);
                g.DrawEllipse(pen, 19.5f, 13, 1, 1);
                break;
            default:
                g.DrawRectangle(pen, 8, 10, 24, 17);
                g.DrawLine(pen, 20, 27, 20, 32);
                g.DrawLine(pen, 14, 32, 26, 32);
                g.DrawLine(pen, 11, 23, 29, 23);
                break;
        }
        g.Restore(state);
    }
}
