/*
 * A custom-drawn on/off switch control: clicking while enabled flips Checked, the setter repaints
 * and raises CheckedChanged only when the value really changes, and OnPaint draws a pill-shaped
 * track with a round knob on the left (off) or right (on), greyed out when the control is
 * disabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class ToggleSwitch : Control
{
    bool _checked;
    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value again returns early, so CheckedChanged fires only on a real
            // change.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    Color _onColor = Color.FromArgb(0, 255, 136);
    public Color OnColor { get => _onColor; set { _onColor = value; Invalidate(); } }
    Color _offColor = Color.FromArgb(40, 46, 58);
    Color _knobColor = Color.FromArgb(200, 210, 220);
    Color _knobOffColor = Color.FromArgb(100, 110, 125);

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(40, 20);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // With the default 40x20 size, knob is 16 and pad is 2, so the checked knob sits at x = 40
        // - 16 - 2 = 22, leaving a 2px margin on both sides.
        int w = Width, h = Height, r = h / 2, knob = h - 4, pad = 2;
        var trackColor = _checked ? _onColor : _offColor;
        if (!Enabled) trackColor = Color.FromArgb(30, 34, 42);
        using var track = new SolidBrush(trackColor);
        using var path = new GraphicsPath();
        // Two half-circle arcs of diameter h at each end, joined by CloseFigure, form the rounded
        // track.
        path.AddArc(0, 0, h, h, 90, 180); path.AddArc(w - h, 0, h, h, 270, 180); path.CloseFigure();
        g.FillPath(track, path);
        int kx = _checked ? (w - knob - pad) : pad;
        using var kb = new SolidBrush(Enabled ? (_checked ? _knobColor : _knobOffColor) : Color.FromArgb(55, 60, 70));
        g.FillEllipse(kb, kx, pad, knob, knob);
    }

    protected override void OnClick(EventArgs e)
    {
        // A disabled switch keeps its state, but base.OnClick still raises Click.
        if (Enabled) Checked = !Checked;
        base.OnClick(e);
    }
}
