/*
 * Captures a keyboard combination for a named action in a borderless, topmost form and exposes it
 * as Win32 hotkey modifier flags plus a virtual-key code. The constructor builds the controls, a
 * draggable custom title bar and a timer that blinks a fake text cursor. With KeyPreview on,
 * form-level key handlers keep live flags for Ctrl, Alt, Shift and one final key. Each key down or
 * up rebuilds the shown combination, the capture-box border and whether Save is enabled. Save,
 * Cancel, the close button and Escape all stop the timer and set DialogResult, after which a
 * caller can read KeyCount, WinApiModifiers and VirtualKey.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

class HotkeyDialog : Form
{
    static readonly Color BgForm    = Color.FromArgb(0x08,0x0A,0x0F);
    static readonly Color BgBox     = Color.FromArgb(0x0D,0x10,0x18);
    static readonly Color BorderCol = Color.FromArgb(0x1A,0x20,0x30);
    static readonly Color Blue      = Color.FromArgb(0x00,0xAA,0xFF);
    static readonly Color Green     = Color.FromArgb(0x00,0xFF,0x88);
    static readonly Color Red       = Color.FromArgb(0xFF,0x33,0x55);
    static readonly Color Dim       = Color.FromArgb(0x4A,0x5A,0x70);
    static readonly Color White     = Color.FromArgb(0xE8,0xF4,0xFF);

    readonly Label  _lblDisplay;
    readonly Button _btnSave;
    readonly System.Windows.Forms.Timer _cursorTimer;
    bool _cursorOn = true;

    bool _ctrl, _alt, _shift;
    Keys _finalKey = Keys.None;
    bool _hasInput = false;

    /// <summary>
    /// Ranges 0 to 4: one for each held modifier plus one if a final key is held, e.g. Ctrl+Alt+K
    /// gives 3 while Ctrl+K gives 2.
    /// </summary>
    public int  KeyCount =>
        (_ctrl ? 1 : 0) + (_alt ? 1 : 0) + (_shift ? 1 : 0)
        + (_finalKey != Keys.None ? 1 : 0);

    /// <summary>
    /// The bit values match the Win32 hotkey modifier flags (Alt 0x0001, Control 0x0002, Shift
    /// 0x0004), and the no-repeat flag 0x4000 is always set, so Ctrl+Shift yields
    /// 0x0002|0x0004|0x4000 = 0x4006.
    /// </summary>
    public uint WinApiModifiers =>
        (uint)((_ctrl  ? 0x0002 : 0) |
               (_alt   ? 0x0001 : 0) |
               (_shift ? 0x0004 : 0) |
               0x4000);

    /// <summary>
    /// Holds the numeric Keys value of the current final key, which for letters, digits, numpad
    /// digits and F-keys equals the Windows virtual-key code; it drops back to 0 when that key is
    /// released.
    /// </summary>
    public uint VirtualKey { get; private set; }

    public HotkeyDialog(string actionName, string currentCombo = "")
    {
        SuspendLayout();

        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(480, 320);
        BackColor       = BgForm;
        StartPosition   = FormStartPosition.CenterScreen;
        // The 32-pixel top padding matches the height of the title bar panel added by
        // BuildTitleBar.
        Padding         = new Padding(0, 32, 0, 0);
        TopMost         = true;
        // KeyPreview routes keystrokes to the form's handlers before any child control sees them,
        // so the capture works whichever control has focus.
        KeyPreview      = true;
        Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        KeyDown += OnKeyDown;
        KeyUp   += OnKeyUp;

        _cursorTimer          = new System.Windows.Forms.Timer { Interval = 530 };
        // The null-conditional guards against _lblDisplay, which is assigned further down in this
        // constructor; each tick flips _cursorOn and repaints the capture box.
        _cursorTimer.Tick    += (_, __) => { _cursorOn = !_cursorOn; _lblDisplay?.Invalidate(); };
        FormClosed           += (_, __) => _cursorTimer.Stop();

        BuildTitleBar(actionName);

        var mono = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        // Shared by several labels, so it goes with the dialog rather than with any one of them.
        Disposed += (_, __) => mono.Dispose();
        var lblCurrent = new Label
        {
            Text      = string.IsNullOrEmpty(currentCombo)
                            ? Loc.T("hotkeydlg.current") + " —"
                            : Loc.T("hotkeydlg.current") + "  " + currentCombo,
            ForeColor = Dim, BackColor = Color.Transparent, Font = mono,
            AutoSize  = true, Location = new Point(20, 46),
        };

        _lblDisplay = new Label
        {
            Text      = Loc.T("hotkeydlg.press_any_key"),
            ForeColor = Dim,
            BackColor = BgBox,
            Font      = new Font("Courier New", 18f, FontStyle.Bold, GraphicsUnit.Pixel),
            TextAlign = ContentAlignment.MiddleCenter,
            Size      = new Size(440, 70),
            Location  = new Point(20, 70),
            Cursor    = Cursors.IBeam,
        };
        // The border and blinking cursor are drawn on top of the label's own text in
        // PaintCaptureBox.
        _lblDisplay.Paint += PaintCaptureBox;

        var lblInstr = new Label
        {
            Text      = Loc.T("hotkeydlg.instr_hold"),
            ForeColor = Dim, BackColor = Color.Transparent, Font = mono,
            TextAlign = ContentAlignment.MiddleCenter,
            Size      = new Size(440, 16), Location = new Point(20, 152),
        };
        var lblInstr2 = new Label
        {
            Text      = Loc.T("hotkeydlg.instr_modifier"),
            ForeColor = Dim, BackColor = Color.Transparent, Font = mono,
            TextAlign = ContentAlignment.MiddleCenter,
            Size      = new Size(440, 16), Location = new Point(20, 170),
        };

        _btnSave = new Button
        {
            Text = Loc.T("hotkeydlg.btn_save"), FlatStyle = FlatStyle.Flat,
            Size = new Size(208, 44), Location = new Point(20, 232),
            ForeColor = Green, BackColor = Color.Transparent,
            Font = new Font("Courier New", 13f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand, TabStop = false, Enabled = false
        };
        _btnSave.FlatAppearance.BorderColor            = Green;
        _btnSave.FlatAppearance.MouseOverBackColor     = Color.FromArgb(25, 0, 255, 136);
        // Save can only be clicked while UpdateDisplay has enabled it, so the key state is a valid
        // combination at the moment of the click.
        _btnSave.Click += (_, __) => { _cursorTimer.Stop(); DialogResult = DialogResult.OK; };

        var btnCancel = new Button
        {
            Text = Loc.T("hotkeydlg.btn_cancel"), FlatStyle = FlatStyle.Flat,
            Size = new Size(208, 44), Location = new Point(252, 232),
            ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 13f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand, TabStop = false
        };
        btnCancel.FlatAppearance.BorderColor          = BorderCol;
        btnCancel.FlatAppearance.MouseOverBackColor   = Color.FromArgb(18, 26, 30);
        btnCancel.Click += (_, __) => { _cursorTimer.Stop(); DialogResult = DialogResult.Cancel; };

        Controls.AddRange(new Control[] {
            lblCurrent, _lblDisplay, lblInstr, lblInstr2, _btnSave, btnCancel
        });
        ResumeLayout(false);
        // The timer starts only after every control exists, so its first tick always finds
        // _lblDisplay assigned.
        _cursorTimer.Start();
    }

    // ── Custom title bar ──────────────────────────────────────────────────────
    void BuildTitleBar(string actionName)
    {
        var panel = new Panel
        {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(480, 32)
        };

        var lblPrefix = new Label
        {
            Text      = Loc.T("hotkeydlg.title_prefix"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true
        };

        var lblAction = new Label
        {
            Text      = actionName.ToUpperInvariant(),
            ForeColor = ActionColor(actionName),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true
        };

        var btnClose = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(436, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false
        };
        btnClose.FlatAppearance.BorderSize            = 0;
        btnClose.FlatAppearance.MouseOverBackColor    = Red;
        btnClose.MouseEnter += (_, __) => btnClose.ForeColor = Color.White;
        btnClose.MouseLeave += (_, __) => btnClose.ForeColor = Dim;
        btnClose.Click      += (_, __) =>
        {
            _cursorTimer.Stop();
            DialogResult = DialogResult.Cancel;
        };

        // Centers both labels vertically in the 32-pixel bar and places the action name directly
        // after the prefix; for a 14-pixel-high label the top is (32 - 14) / 2 = 9.
        panel.Layout += (_, __) =>
        {
            lblPrefix.Location = new Point(12, (32 - lblPrefix.Height) / 2);
            lblAction.Location = new Point(lblPrefix.Right, (32 - lblAction.Height) / 2);
        };

        // These locals are captured by all three handlers below, so one drag state is shared by
        // the panel and both labels.
        Point dragPt = Point.Empty;
        bool  dragging = false;
        MouseEventHandler onDown = (s, e) =>
        {
            if (e.Button == MouseButtons.Left) { dragging = true; dragPt = ((Control)s).PointToScreen(e.Location); }
        };
        MouseEventHandler onMove = (s, e) =>
        {
            if (!dragging) return;
            var pt = ((Control)s).PointToScreen(e.Location);
            // Moves the form by the mouse's screen-space delta since the last event, e.g. from
            // (100,50) to (110,55) shifts the form 10 right and 5 down; dragPt is then updated so
            // deltas do not accumulate.
            Location = new Point(Left + pt.X - dragPt.X, Top + pt.Y - dragPt.Y);
            dragPt = pt;
        };
        MouseEventHandler onUp = (_, __) => dragging = false;

        // The labels cover parts of the panel, so they get the same handlers to keep the whole bar
        // draggable; the close button is left out.
        foreach (Control c in new Control[] { panel, lblPrefix, lblAction })
        {
            c.MouseDown += onDown;
            c.MouseMove += onMove;
            c.MouseUp   += onUp;
        }

        panel.Controls.AddRange(new Control[] { lblPrefix, lblAction, btnClose });
        Controls.Add(panel);
    }

    // ── Custom painting for capture box ───────────────────────────────────────
    void PaintCaptureBox(object? sender, PaintEventArgs e)
    {
        // The border turns blue as soon as any key counts and falls back to the dim border colour
        // when nothing is held.
        using var pen = new Pen(_hasInput ? Blue : BorderCol);
        e.Graphics.DrawRectangle(pen, 0, 0, _lblDisplay.Width - 1, _lblDisplay.Height - 1);

        // Blinking I-beam cursor inside the text field
        if (!_hasInput && _cursorOn)
        {
            var sz   = e.Graphics.MeasureString(_lblDisplay.Text, _lblDisplay.Font);
            // With centered text the right edge of the text sits at (Width + textWidth) / 2, so
            // for Width 440 and a 200-pixel text the cursor starts at 320 + 3 = 323.
            float cx = (_lblDisplay.Width + sz.Width) / 2f + 3;
            float cy = (_lblDisplay.Height - sz.Height) / 2f + 2;
            using var brush = new SolidBrush(Color.FromArgb(80, Dim));
            e.Graphics.FillRectangle(brush, cx, cy, 2, sz.Height - 4);
        }
    }

    // ── Key handling ──────────────────────────────────────────────────────────
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Suppressing the key press keeps held keys from producing characters or acting on child
        // controls.
        e.SuppressKeyPress = true;
        if (e.KeyCode == Keys.Escape) { _cursorTimer.Stop(); DialogResult = DialogResult.Cancel; return; }

        switch (e.KeyCode)
        {
            // Left and right variants set the same flag, so LShift and RShift are both recorded as
            // Shift.
            case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: _ctrl = true; break;
            case Keys.Menu:       case Keys.LMenu:       case Keys.RMenu:        _alt  = true; break;
            case Keys.ShiftKey:   case Keys.LShiftKey:   case Keys.RShiftKey:    _shift= true; break;
            default:
                // Keys outside the allowed ranges (arrows, Space, etc.) are ignored but still
                // refresh the display; a second valid key replaces the first as the single final
                // key.
                if (IsValidFinalKey(e.KeyCode)) { _finalKey = e.KeyCode; VirtualKey = (uint)e.KeyCode; }
                break;
        }
        _hasInput = KeyCount > 0;
        UpdateDisplay();
    }

    void OnKeyUp(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: _ctrl = false; break;
            case Keys.Menu:       case Keys.LMenu:       case Keys.RMenu:        _alt  = false; break;
            case Keys.ShiftKey:   case Keys.LShiftKey:   case Keys.RShiftKey:    _shift= false; break;
            default:
                // Only releasing the current final key clears it; releasing a key that was already
                // replaced by a newer one changes nothing.
                if (_finalKey == e.KeyCode) { _finalKey = Keys.None; VirtualKey = 0; }
                break;
        }
        _hasInput = KeyCount > 0;
        UpdateDisplay();
    }

    void UpdateDisplay()
    {
        var parts = new List<string>();
        if (_ctrl)              parts.Add("Ctrl");
        if (_alt)               parts.Add("Alt");
        if (_shift)             parts.Add("Shift");
        if (_finalKey != Keys.None) parts.Add(FriendlyKeyName(_finalKey));

        // Parts always appear in the order Ctrl, Alt, Shift, key, e.g. "Ctrl + Shift + Num5"; with
        // nothing held the prompt text returns.
        _lblDisplay.Text      = parts.Count > 0
            ? string.Join(" + ", parts)
            : Loc.T("hotkeydlg.press_any_key");
        _lblDisplay.ForeColor = parts.Count > 0 ? White : Dim;
        // The state is read live. Once any key is released the count drops below 3 and Save is
        // disabled again. The user must click Save while still holding the keys, a final key
        // among them: three modifiers alone are no combination.
        _btnSave.Enabled      = KeyCount >= 3 && _finalKey != Keys.None;
        _lblDisplay.Invalidate();   // triggers PaintCaptureBox to redraw border colour
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant, and any action name not listed falls
    /// back to white.
    /// </summary>
    static Color ActionColor(string action) => action.ToUpperInvariant() switch
    {
        "BUY"        => Green,
        "SELL"       => Red,
        "BREAKEVEN"  => Blue,
        "HALF CLOSE" => Blue,
        "CLOSE SYMBOL"=>Color.FromArgb(0xFF, 0xB3, 0x00),
        "FLATTEN ALL"=> Red,
        _            => White,
    };

    /// <summary>
    /// Each range relies on the Keys enum values being contiguous, so A to Z, D0 to D9, NumPad0 to
    /// NumPad9 and F1 to F24 are accepted.
    /// </summary>
    static bool IsValidFinalKey(Keys k) =>
        (k >= Keys.A && k <= Keys.Z) ||
        (k >= Keys.D0 && k <= Keys.D9) ||
        (k >= Keys.NumPad0 && k <= Keys.NumPad9) ||
        (k >= Keys.F1 && k <= Keys.F24);

    /// <summary>
    /// Digit keys lose their enum prefix by offset from D0 or NumPad0, so D7 shows as "7" and
    /// NumPad3 as "Num3"; letters and F-keys use the enum name, such as "K" or "F5".
    /// </summary>
    static string FriendlyKeyName(Keys k) =>
        k >= Keys.A && k <= Keys.Z             ? k.ToString() :
        k >= Keys.D0 && k <= Keys.D9           ? (k - Keys.D0).ToString() :
        k >= Keys.NumPad0 && k <= Keys.NumPad9 ? "Num" + (k - Keys.NumPad0) :
        k.ToString();
}
