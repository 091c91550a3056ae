/*
 * Defines the shared colour palette used by the forms, plus a colour table that turns tool strips
 * and menus into flat, single-colour surfaces. Every gradient's begin, middle and end return the
 * same colour, so the professional renderer paints solid fills. Selected and hovered items use a
 * light hover colour, while pressed and checked items use the palette's border colour with a muted
 * outline.
 */
using System.Drawing;
using System.Windows.Forms;
namespace ElraVel.UI;
public static class ModernUi
{
    /// <summary>
    /// Ink serves as the text colour and also as the fill and border of the primary OK button in
    /// the options dialog, which puts white text on it.
    /// </summary>
    public static readonly Color Ink = Color.FromArgb(11, 61, 32);
    public static readonly Color Muted = Color.FromArgb(84, 110, 96);
    public static readonly Color Disabled = Color.FromArgb(150, 170, 158);
    /// <summary>
    /// Surface backs forms and headers, while Card backs group boxes, drop-downs, image margins and
    /// secondary buttons.
    /// </summary>
    public static readonly Color Surface = Color.FromArgb(243, 248, 245);
    public static readonly Color Card = Color.White;
    public static readonly Color Border = Color.FromArgb(205, 222, 212);
    public static readonly Color Danger = Color.FromArgb(176, 0, 32);
    public static readonly Color Success = Color.FromArgb(18, 133, 95);
}
public sealed class MonochromeToolStripColors : ProfessionalColorTable
{
    private static readonly Color Hover = Color.FromArgb(226, 238, 231);
    /// <summary>
    /// Pressed reuses the palette border colour, so pressed and checked buttons show the same shade
    /// as borders elsewhere.
    /// </summary>
    private static readonly Color Pressed = ModernUi.Border;
    /// <summary>
    /// Returns a renderer built on this table; turning off rounded edges leaves the strip corners
    /// square.
    /// </summary>
    public static ToolStripProfessionalRenderer CreateRenderer() => new(new MonochromeToolStripColors()) { RoundedEdges = false };
    /// <summary>
    /// Turns off UseSystemColors so the base table does not fall back to system colours in place of
    /// these overrides.
    /// </summary>
    public MonochromeToolStripColors() { UseSystemColors = false; }
    public override Color ToolStripGradientBegin => ModernUi.Surface;
    public override Color ToolStripGradientMiddle => ModernUi.Surface;
    public override Color ToolStripGradientEnd => ModernUi.Surface;
    public override Color ToolStripBorder => ModernUi.Border;
    public override Color MenuStripGradientBegin => ModernUi.Surface;
    public override Color MenuStripGradientEnd => ModernUi.Surface;
    public override Color ToolStripDropDownBackground => ModernUi.Card;
    public override Color ImageMarginGradientBegin => ModernUi.Card;
    public override Color ImageMarginGradientMiddle => ModernUi.Card;
    public override Color ImageMarginGradientEnd => ModernUi.Card;
    public override Color MenuBorder => ModernUi.Border;
    public override Color MenuItemBorder => ModernUi.Border;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color MenuItemPressedGradientBegin => Hover;
    public override Color MenuItemPressedGradientMiddle => Hover;
    public override Color MenuItemPressedGradientEnd => Hover;
    public override Color ButtonSelectedHighlight => Hover;
    public override Color ButtonSelectedHighlightBorder => ModernUi.Border;
    public override Color ButtonSelectedBorder => ModernUi.Border;
    public override Color ButtonSelectedGradientBegin => Hover;
    public override Color ButtonSelectedGradientMiddle => Hover;
    public override Color ButtonSelectedGradientEnd => Hover;
    public override Color ButtonPressedHighlight => Pressed;
    public override Color ButtonPressedHighlightBorder => ModernUi.Muted;
    public override Color ButtonPressedBorder => ModernUi.Muted;
    public override Color ButtonPressedGradientBegin => Pressed;
    public override Color ButtonPressedGradientMiddle => Pressed;
    public override Color ButtonPressedGradientEnd => Pressed;
    public override Color ButtonCheckedHighlight => Pressed;
    public override Color ButtonCheckedHighlightBorder => ModernUi.Muted;
    public override Color ButtonCheckedGradientBegin => Pressed;
    public override Color ButtonCheckedGradientMiddle => Pressed;
    public override Color ButtonCheckedGradientEnd => Pressed;
    public override Color CheckBackground => Hover;
    public override Color CheckSelectedBackground => Pressed;
    public override Color CheckPressedBackground => Pressed;
    public override Color SeparatorDark => ModernUi.Border;
    /// <summary>
    /// Separators pair the border colour for the dark stroke with white for the light one.
    /// </summary>
    public override Color SeparatorLight => ModernUi.Card;
}
