using System;
using System.Drawing;
using System.Windows.Forms;


// Branding title: "Hotkey" + "Bridge" drawn in two independent colors. The split point is
// measured from the first word, then both words are drawn via TextRenderer.DrawText at
// explicit x positions.
internal sealed class BrandTitle : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    private const string Word1 = "Hotkey";
    private const string Word2 = "Bridge";
    private const int GlyphMargin = 2;

    private readonly Color _color1;
    private readonly Color _color2;

    internal BrandTitle(Font font, Color hotkeyColor, Color bridgeColor)
    {
        // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw both words
        // without flicker; ResizeRedraw repaints on every resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.ResizeRedraw, true);
        // Not selectable and no tab stop, so focus never lands on the title.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        TabStop = false;
        // Text gives the control a non-empty accessible name.
        Text = "CybeNo";
        _color1 = hotkeyColor;
        _color2 = bridgeColor;
        Font = font;
    }

    // Where the second word starts.
    internal int SplitX
    {
        get
        {
            // Uses the same flags as drawing; NoPadding keeps the measured width equal to where
            // the first word's glyphs end.
            return TextRenderer.MeasureText(Word1, Font, Size.Empty, Flags).Width;
        }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Measured at the control's font.
        Size s1 = TextRenderer.MeasureText(Word1, Font, Size.Empty, Flags);
        Size s2 = TextRenderer.MeasureText(Word2, Font, Size.Empty, Flags);
        // GlyphMargin adds 2 px so the last glyph of the second word is not clipped, e.g. widths
        // 60 and 55 give 117.
        return new Size(s1.Width + s2.Width + GlyphMargin, Math.Max(s1.Height, s2.Height));
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Resizing to the preferred size keeps the control tight around the text whenever the font
        // changes.
        Size = GetPreferredSize(Size.Empty);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Recomputed on each paint so the split follows the current font.
        int split = SplitX;
        TextRenderer.DrawText(e.Graphics, Word1, Font, new Point(0, 0), _color1, Flags);
        TextRenderer.DrawText(e.Graphics, Word2, Font, new Point(split, 0), _color2, Flags);
    }
}
