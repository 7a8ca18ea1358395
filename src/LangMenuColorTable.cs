/*
 * Colour table whose overrides each return one of three colours fixed at construction; every
 * gradient's begin, middle and end get the same colour, so menu surfaces paint flat instead of
 * shaded.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Colours of the language drop-down: the button's background for the menu body, the open-menu
/// colour for borders and the hovered item, and the text colour for the hovered item's outline.
/// </summary>
internal class LangMenuColorTable : ProfessionalColorTable
{
    private readonly Color _btnBg;
    private readonly Color _menuBg;
    private readonly Color _text;

    public LangMenuColorTable(Color btnBg, Color menuBg, Color text)
    {
        _btnBg  = btnBg;
        _menuBg = menuBg;
        _text   = text;
        // Makes colours this table does not override come from the table's own palette rather than
        // the system's.
        UseSystemColors = false;
    }

    public override Color ToolStripDropDownBackground     => _btnBg;
    /// <summary>
    /// The image margin takes the body colour, so no separate strip shows beside the items.
    /// </summary>
    public override Color ImageMarginGradientBegin        => _btnBg;
    public override Color ImageMarginGradientMiddle       => _btnBg;
    public override Color ImageMarginGradientEnd          => _btnBg;
    public override Color MenuBorder                      => _menuBg;
    public override Color MenuItemBorder                  => _text;
    public override Color MenuItemSelected                => _menuBg;
    public override Color MenuItemSelectedGradientBegin   => _menuBg;
    public override Color MenuItemSelectedGradientEnd     => _menuBg;
    public override Color MenuItemPressedGradientBegin    => _menuBg;
    public override Color MenuItemPressedGradientMiddle   => _menuBg;
    public override Color MenuItemPressedGradientEnd      => _menuBg;
    public override Color CheckBackground                 => _menuBg;
    public override Color CheckSelectedBackground         => _menuBg;
    public override Color CheckPressedBackground          => _menuBg;
    public override Color SeparatorDark                   => _menuBg;
    /// <summary>
    /// The light half of each separator matches the body, leaving only the dark line in the menu
    /// colour visible.
    /// </summary>
    public override Color SeparatorLight                  => _btnBg;
}
