/*
 * Builds a borderless dark dialog for editing an AutoSizeSettings object and writes the result as
 * indented JSON to SettingsFile before handing it to the caller's callback. Rows are laid out by
 * hand with a running vertical cursor. The constructor builds the title bar and the scrolling
 * body, then copies the incoming settings into the controls through LoadSettings. Only after that
 * does it attach the handlers that mark the form dirty, so loading does not count as an edit.
 * Value changes funnel into UpdatePreview, which reads the controls back through GetSlTf and uses
 * the balance that LoadBalance read once from a stats file. Closing by any route passes through
 * OnFormClosing, which offers to save unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

/// <summary>
/// Controls are kept in fields because the event handlers, LoadSettings, BuildSettings and
/// UpdatePreview all read them after BuildBody returns. They are null until BuildBody has run.
/// </summary>
class AutoSizeForm : Form
{
    /// <summary>
    /// Receives the settings after each save attempt; a null callback is tolerated by the ?. call
    /// at the end of OnSaveClick.
    /// </summary>
    private readonly Action<AutoSizeSettings> _onSave;
    private Panel _scrollPanel;
    private ToggleSwitch _chkEnabled, _chkClickSL;
    private NumericUpDown _nudRisk;
    private Label _lblRiskDollar;
    private RadioButton _rb5M, _rb15M, _rb1H, _rbCustom;
    private NumericUpDown _nudCustomTf, _nudLookback, _nudBuffer, _nudMaxLot, _nudMaxRisk;
    private ToggleSwitch _chkTpR;
    private RadioButton _rbR1, _rbR15, _rbR2, _rbR3, _rbRCustom;
    private NumericUpDown _nudRCustom;
    private Label _lblPreviewRisk, _lblPreviewSL, _lblPreviewLots, _lblStatus;
    /// <summary>
    /// Stays 0 when no stats file is found or it cannot be parsed; UpdatePreview treats any value
    /// not above zero as an unknown balance and shows no dollar amount.
    /// </summary>
    private double _balance = 0;
    /// <summary>
    /// Set by any input change once the constructor has wired MarkDirty, cleared only by a
    /// successful write, and checked by OnFormClosing to decide whether to prompt.
    /// </summary>
    private bool _dirty = false;
    /// <summary>
    /// Holds the timeframe, lookback and buffer inputs, which UpdateCandleControlsEnabled greys out
    /// together while the click toggle is on.
    /// </summary>
    private readonly List<Control> _candleOnlyControls = new List<Control>();

    private static readonly Color BgForm = Color.FromArgb(8, 10, 15);
    private static readonly Color BgBox  = Color.FromArgb(13, 16, 23);
    private static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    private static readonly Color Blue  = Color.FromArgb(0, 170, 255);
    private static readonly Color Green = Color.FromArgb(0, 255, 136);
    private static readonly Color Dim   = Color.FromArgb(74, 90, 112);
    private static readonly Color Amber = Color.FromArgb(255, 179, 0);
    private static readonly Color Red   = Color.FromArgb(255, 51, 85);
    private static readonly Color LabelCol = Color.FromArgb(130, 150, 180);

    /// <summary>
    /// The settings file lives in a subfolder of the user's roaming application data folder;
    /// OnSaveClick creates that folder on demand before writing.
    /// </summary>
    internal static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CybeNo", "auto_size_settings.json");

    public AutoSizeForm(AutoSizeSettings current, Action<AutoSizeSettings> onSave)
    {
        _onSave = onSave;
        // Layout is suspended while the whole control tree is built and resumed at the end, so the
        // docked footer and fill panel are arranged once with all their children in place.
        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(460, 580);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgForm;
        // The 32 pixel top padding keeps the docked footer and scroll panel below the hand-placed
        // title bar, which is not docked and sits in that strip.
        Padding = new Padding(0, 32, 0, 0);
        // KeyPreview lets the form see Escape before the focused child does; Close still goes
        // through OnFormClosing, so unsaved edits trigger the prompt.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // With no system border the form paints its own one pixel frame; the minus one keeps the
        // right and bottom edges inside the form, since DrawRectangle covers width plus one
        // pixels.
        Paint += (_, e) => {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };
        BuildTitleBar();
        BuildBody();
        // Must run after BuildBody, because it writes into controls that BuildBody creates, and
        // before the dirty handlers below are attached.
        LoadSettings(current);

        // Each input that feeds BuildSettings marks the form dirty here; a new input needs its own
        // line or edits to it will not trigger the close prompt.
        _chkEnabled.CheckedChanged  += (_, __) => MarkDirty();
        _chkClickSL.CheckedChanged  += (_, __) => MarkDirty();
        _nudRisk.ValueChanged       += (_, __) => MarkDirty();
        _nudLookback.ValueChanged   += (_, __) => MarkDirty();
        _nudBuffer.ValueChanged     += (_, __) => MarkDirty();
        _nudMaxLot.ValueChanged     += (_, __) => MarkDirty();
        _nudMaxRisk.ValueChanged    += (_, __) => MarkDirty();
        _nudCustomTf.ValueChanged   += (_, __) => MarkDirty();
        _rb5M.CheckedChanged        += (_, __) => MarkDirty();
        _rb15M.CheckedChanged       += (_, __) => MarkDirty();
        _rb1H.CheckedChanged        += (_, __) => MarkDirty();
        _rbCustom.CheckedChanged    += (_, __) => MarkDirty();
        _chkTpR.CheckedChanged      += (_, __) => MarkDirty();
        _rbR1.CheckedChanged        += (_, __) => MarkDirty();
        _rbR15.CheckedChanged       += (_, __) => MarkDirty();
        _rbR2.CheckedChanged        += (_, __) => MarkDirty();
        _rbR3.CheckedChanged        += (_, __) => MarkDirty();
        _rbRCustom.CheckedChanged   += (_, __) => MarkDirty();
        _nudRCustom.ValueChanged    += (_, __) => MarkDirty();

        // Guarantees the dialog opens clean, whatever the load steps above did.
        _dirty = false;
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Builds the 32 pixel title strip that replaces the system caption: icon, localized title,
    /// close button and window dragging.
    /// </summary>
    private void BuildTitleBar()
    {
        var bar = new Panel
        {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(460, 32)
        };

        var icon = new Label
        {
            Text      = "⚡",
            ForeColor = Blue,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true
        };

        var lbl = new Label
        {
            Text      = Loc.T("autosize.title"),
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true
        };

        var btnClose = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(416, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            TabStop   = false
        };
        btnClose.FlatAppearance.BorderSize        = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.MouseEnter += (_, __) => btnClose.ForeColor = Color.White;
        btnClose.MouseLeave += (_, __) => btnClose.ForeColor = Dim;
        btnClose.Click      += (_, __) => Close();

        // Positions are recomputed on layout because both labels auto size; each is centred
        // vertically in the 32 pixel strip, so a 24 pixel tall label lands at y 4.
        bar.Layout += (_, __) => {
            icon.Location = new Point(12, (32 - icon.Height) / 2);
            lbl.Location  = new Point(icon.Right + 4, (32 - lbl.Height) / 2);
        };

        // Shared by the three handlers below, which are attached to the bar and both labels so a
        // drag can start on any of them.
        var dragPt = Point.Empty;
        bool dragging = false;
        MouseEventHandler md = (s, e) => {
            if (e.Button == MouseButtons.Left)
            {
                dragging = true;
                dragPt = ((Control)s).PointToScreen(e.Location);
            }
        };
        // Moves the form by the screen-space distance since the last move, then makes the current
        // point the new reference; going from (500,300) to (510,295) shifts the form 10 right and
        // 5 up. Screen coordinates are used because the control under the cursor moves along with
        // the form.
        MouseEventHandler mm = (s, e) => {
            if (dragging)
            {
                var cur  = ((Control)s).PointToScreen(e.Location);
                Location = new Point(Left + cur.X - dragPt.X, Top + cur.Y - dragPt.Y);
                dragPt   = cur;
            }
        };
        MouseEventHandler mu = (_, __) => dragging = false;
        foreach (var c in new Control[] { bar, icon, lbl })
        {
            c.MouseDown += md;
            c.MouseMove += mm;
            c.MouseUp   += mu;
        }

        bar.Controls.AddRange(new Control[] { icon, lbl, btnClose });
        Controls.Add(bar);
    }

    /// <summary>
    /// Builds everything below the title bar: a fixed footer with Save and Cancel, and a scroll
    /// panel whose sections are stacked with the running y cursor, each followed by a Divider.
    /// Order matters here: the preview labels must exist before any handler that calls
    /// UpdatePreview can fire.
    /// </summary>
    private void BuildBody()
    {
        // Fixed footer
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = BgForm };
        // One pixel separator line along the top edge of the footer.
        footer.Controls.Add(new Panel { BackColor = BorderCol, Location = new Point(0, 0), Size = new Size(460, 1) });
        var btnSave   = MakeBtn(Loc.T("autosize.btn_save"),   new Point(16,  8), new Size(204, 36), BgBox, Blue,  Blue);
        var btnCancel = MakeBtn(Loc.T("autosize.btn_cancel"), new Point(228, 8), new Size(216, 36), BgBox, Dim,   Dim);
        // Cancel only calls Close, so unsaved edits still reach the prompt in OnFormClosing.
        btnSave.Click   += (_, __) => OnSaveClick();
        btnCancel.Click += (_, __) => Close();
        footer.Controls.AddRange(new Control[] { btnSave, btnCancel });
        Controls.Add(footer);

        // Scrollable fields panel. Docking runs from the last control added, so the fill panel is
        // brought to the front to be docked after the footer and stop above it.
        _scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BgForm };
        Controls.Add(_scrollPanel);
        _scrollPanel.BringToFront();

        // Top of the next row in scroll panel coordinates; each block adds its own height, so
        // resizing a block means adjusting the increments after it.
        int y = 0;

        // Header
        _scrollPanel.Controls.Add(new Label
        {
            Text      = "⚡  " + Loc.T("autosize.header"),
            ForeColor = Blue,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(16, y + 8)
        });
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("autosize.subtitle"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(16, y + 32)
        });
        y += 52;
        Divider(y); y += 1;

        // Enable toggle
        _chkEnabled = new ToggleSwitch { OnColor = Blue, Location = new Point(24, y + 6), Size = new Size(40, 20) };
        var lblAutoToggle = new Label
        {
            Text      = Loc.T("autosize.enable"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(72, y + 6)
        };
        // The two mode toggles exclude each other: turning this one on forces the click toggle off
        // and greys it out, and turning it off enables the click toggle again.
        _chkEnabled.CheckedChanged += (_, __) =>
        {
            lblAutoToggle.ForeColor = _chkEnabled.Checked ? Blue : Dim;
            if (_chkEnabled.Checked && _chkClickSL.Checked) _chkClickSL.Checked = false;
            _chkClickSL.Enabled = !_chkEnabled.Checked;
            UpdateCandleControlsEnabled();
            UpdatePreview();
        };
        _scrollPanel.Controls.Add(_chkEnabled);
        _scrollPanel.Controls.Add(lblAutoToggle);
        y += 28;

        // Click SL/TP toggle
        _chkClickSL = new ToggleSwitch { OnColor = Red, Location = new Point(24, y + 6), Size = new Size(40, 20) };
        var lblClickToggle = new Label
        {
            Text      = Loc.T("autosize.click_sl"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(72, y + 6)
        };
        // Mirror of the handler above. While the click toggle is on, the candle inputs are
        // disabled as well, because UpdateCandleControlsEnabled keys only on this toggle.
        _chkClickSL.CheckedChanged += (_, __) =>
        {
            lblClickToggle.ForeColor = _chkClickSL.Checked ? Red : Dim;
            if (_chkClickSL.Checked && _chkEnabled.Checked) _chkEnabled.Checked = false;
            _chkEnabled.Enabled = !_chkClickSL.Checked;
            UpdateCandleControlsEnabled();
            UpdatePreview();
        };
        _scrollPanel.Controls.Add(_chkClickSL);
        _scrollPanel.Controls.Add(lblClickToggle);
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("autosize.click_sl_hint"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 9, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(72, y + 20)
        });
        y += 40;
        Divider(y); y += 1;

        // Risk
        AddSectionLabel(Loc.T("autosize.section_risk"), y + 6); y += 22;
        // The risk box is a BorderCol wrapper holding a 3 pixel accent strip on the left and an
        // inner panel inset by one pixel at top, right and bottom (3 + 176 = 179 of 180 wide). The
        // wrapper's colour shows as a thin frame that turns blue while the field has focus.
        var riskWrapper = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(20, y + 4),
            Size      = new Size(180, 36)
        };
        var riskAccent = new Panel { BackColor = Blue, Location = new Point(0, 0), Size = new Size(3, 36) };
        var riskInner = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(3, 1),
            Size      = new Size(176, 34)
        };
        // Risk per trade in percent, 0.1 to 10 in steps of 0.1; LoadSettings clamps stored values
        // into this range.
        _nudRisk = new NumericUpDown { Minimum=0.1M, Maximum=10.0M, Value=1.0M, Increment=0.1M, DecimalPlaces=1, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.None, Font=new Font("Courier New",12,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center };
        var pctLabel = new Label
        {
            Text = "%", ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 12, FontStyle.Regular, GraphicsUnit.Point), AutoSize = true
        };
        // With the inner panel 176 wide, the field gets 146 pixels and the percent sign sits at x
        // 154, both centred vertically.
        riskInner.Layout += (_, __) => {
            _nudRisk.Width = riskInner.Width - 30;
            _nudRisk.Location = new Point(4, (riskInner.Height - _nudRisk.Height) / 2);
            pctLabel.Location = new Point(riskInner.Width - 22, (riskInner.Height - pctLabel.Height) / 2);
        };
        riskInner.Controls.AddRange(new Control[]{ _nudRisk, pctLabel });
        riskWrapper.Controls.AddRange(new Control[]{ riskAccent, riskInner });
        _scrollPanel.Controls.Add(riskWrapper);
        _nudRisk.ValueChanged += (_, __) => UpdatePreview();
        _nudRisk.Enter += (_, __) => riskWrapper.BackColor = Blue;
        _nudRisk.Leave += (_, __) => riskWrapper.BackColor = BorderCol;
        // Placeholder text; UpdatePreview replaces it with the dollar amount or the unknown
        // balance message.
        _lblRiskDollar = new Label { Text="= $0.00 per trade", ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(210,y+13) };
        _scrollPanel.Controls.Add(_lblRiskDollar);
        y += 52; Divider(y); y += 1;

        // SL Timeframe
        AddSectionLabel(Loc.T("autosize.section_sl_tf"), y + 6); y += 22;
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.sl_hint"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(20,y) }); y += 18;
        _rb5M  = MakeRadio(Loc.T("autosize.tf_5m"),     new Point(24,  y));
        _rb15M = MakeRadio(Loc.T("autosize.tf_15m"),    new Point(130, y));
        _rb1H  = MakeRadio(Loc.T("autosize.tf_1h"),     new Point(240, y));
        _scrollPanel.Controls.AddRange(new Control[]{ _rb5M, _rb15M, _rb1H });
        y += 26;
        // The custom option sits in its own panel, so WinForms radio grouping does not link it to
        // the three presets; the handlers below uncheck the other side by hand.
        var customPanel = new Panel { BackColor=Color.Transparent, Location=new Point(24,y), Size=new Size(300,28) };
        _rbCustom  = MakeRadio(Loc.T("autosize.tf_custom"), Point.Empty);
        _rbCustom.Size = new Size(76,22);
        // Custom stop-loss timeframe in whole minutes, 1 to 1440.
        _nudCustomTf = new NumericUpDown { Minimum=1, Maximum=1440, Value=5, Increment=1, DecimalPlaces=0, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.Fixed3D, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center, Size=new Size(60,22), Location=new Point(80,2) };
        customPanel.Controls.AddRange(new Control[]{ _rbCustom, _nudCustomTf, new Label{Text=Loc.T("autosize.min"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(146,6)} });
        _scrollPanel.Controls.Add(customPanel);
        // Set before the handlers below are attached, so only the colour handler from MakeRadio
        // runs and UpdatePreview is not reached yet.
        _rb5M.Checked = true;
        foreach (var rb in new[] { _rb5M, _rb15M, _rb1H })
            rb.CheckedChanged += (_, __) => { if (rb.Checked) _rbCustom.Checked = false; UpdatePreview(); };
        _rbCustom.CheckedChanged += (_, __) => { if (_rbCustom.Checked) { _rb5M.Checked=false; _rb15M.Checked=false; _rb1H.Checked=false; } UpdatePreview(); };
        _nudCustomTf.ValueChanged += (_, __) => UpdatePreview();
        y += 34; Divider(y); y += 1;

        // Lookback
        AddSectionLabel(Loc.T("autosize.section_lookback"), y + 6); y += 22;
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.lookback_hint"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(20,y) }); y += 18;
        // Number of candles to look back, 1 to 20.
        _nudLookback = new NumericUpDown { Minimum=1, Maximum=20, Value=1, Increment=1, DecimalPlaces=0, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.Fixed3D, Font=new Font("Courier New",12,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center, Size=new Size(80,26), Location=new Point(20,y) };
        _nudLookback.ValueChanged += (_, __) => UpdatePreview();
        _scrollPanel.Controls.Add(_nudLookback);
        y += 38; Divider(y); y += 1;

        // Buffer
        AddSectionLabel(Loc.T("autosize.section_buffer"), y + 6); y += 22;
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.buffer_hint"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(20,y) }); y += 18;
        // Buffer in points, 0 to 50000 in steps of 10.
        _nudBuffer = new NumericUpDown { Minimum=0, Maximum=50000, Value=0, Increment=10, DecimalPlaces=0, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.Fixed3D, Font=new Font("Courier New",12,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center, Size=new Size(80,26), Location=new Point(20,y) };
        _scrollPanel.Controls.Add(_nudBuffer);
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.points"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(108,y+4) });
        y += 38; Divider(y); y += 1;

        // Registered only once all of these controls exist; the list drives
        // UpdateCandleControlsEnabled.
        _candleOnlyControls.AddRange(new Control[] { _rb5M, _rb15M, _rb1H, _nudLookback, _nudBuffer });
        _candleOnlyControls.Add(_rbCustom);
        _candleOnlyControls.Add(_nudCustomTf);

        // Safety
        AddSectionLabel(Loc.T("autosize.section_safety"), y + 6); y += 22;
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.max_lot"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(20,y+4) });
        // Lot cap 0.01 to 100 with two decimals; the max risk field below allows 0.1 to 50
        // percent.
        _nudMaxLot = new NumericUpDown { Minimum=0.01M, Maximum=100M, Value=5M, Increment=0.5M, DecimalPlaces=2, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.Fixed3D, Font=new Font("Courier New",11,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center, Size=new Size(80,26), Location=new Point(200,y) };
        _nudMaxLot.ValueChanged += (_, __) => UpdatePreview();
        _scrollPanel.Controls.Add(_nudMaxLot);
        y += 34;
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.max_risk"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(20,y+4) });
        _nudMaxRisk = new NumericUpDown { Minimum=0.1M, Maximum=50M, Value=10M, Increment=0.5M, DecimalPlaces=1, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.Fixed3D, Font=new Font("Courier New",11,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center, Size=new Size(80,26), Location=new Point(200,y) };
        _scrollPanel.Controls.Add(_nudMaxRisk);
        y += 34; Divider(y); y += 1;

        // TP
        AddSectionLabel(Loc.T("autosize.section_tp"), y + 6); y += 22;
        _chkTpR = new ToggleSwitch { OnColor=Green, Location=new Point(24,y+6), Size=new Size(40,20) };
        var lblTpToggle = new Label { Text=Loc.T("autosize.tp_enable"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Segoe UI",11,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(72,y+6) };
        // The R choices are only usable while this toggle is on; all six controls are switched
        // together, matching the initial disabled state set further down.
        _chkTpR.CheckedChanged += (_, __) => { lblTpToggle.ForeColor = _chkTpR.Checked ? Green : Dim; _rbR1.Enabled=_chkTpR.Checked; _rbR15.Enabled=_chkTpR.Checked; _rbR2.Enabled=_chkTpR.Checked; _rbR3.Enabled=_chkTpR.Checked; _rbRCustom.Enabled=_chkTpR.Checked; _nudRCustom.Enabled=_chkTpR.Checked; UpdatePreview(); };
        _scrollPanel.Controls.Add(_chkTpR);
        _scrollPanel.Controls.Add(lblTpToggle);
        y += 28;
        _scrollPanel.Controls.Add(new Label { Text=Loc.T("autosize.tp_hint"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Courier New",9,FontStyle.Regular,GraphicsUnit.Point), AutoSize=true, Location=new Point(24,y) });
        y += 16;
        // The R presets sit in a panel of their own, so the automatic radio grouping of the
        // scroll panel does not uncheck the timeframe presets when one is picked.
        var rPresetPanel = new Panel { BackColor=Color.Transparent, Location=new Point(0,y), Size=new Size(300,26) };
        _rbR1  = MakeRadio("1R",  new Point(24,  0));
        _rbR15 = MakeRadio("1.5R",new Point(80,  0));
        _rbR2  = MakeRadio("2R",  new Point(140, 0));
        _rbR3  = MakeRadio("3R",  new Point(195, 0));
        // Default R choice, set before its handlers are attached for the same reason as the 5M
        // default.
        _rbR2.Checked = true;
        rPresetPanel.Controls.AddRange(new Control[]{ _rbR1, _rbR15, _rbR2, _rbR3 });
        _scrollPanel.Controls.Add(rPresetPanel);
        y += 26;
        var rCustomPanel = new Panel { BackColor=Color.Transparent, Location=new Point(24,y), Size=new Size(300,28) };
        _rbRCustom  = MakeRadio(Loc.T("autosize.tp_custom"), Point.Empty);
        _rbRCustom.Size = new Size(76,22);
        _nudRCustom = new NumericUpDown { Minimum=0.1M, Maximum=20M, Value=2M, Increment=0.1M, DecimalPlaces=1, ForeColor=Color.White, BackColor=BgBox, BorderStyle=BorderStyle.Fixed3D, Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point), TextAlign=HorizontalAlignment.Center, Size=new Size(60,22), Location=new Point(80,2) };
        rCustomPanel.Controls.AddRange(new Control[]{ _rbRCustom, _nudRCustom, new Label{Text="R",ForeColor=Dim,BackColor=Color.Transparent,Font=new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Point),AutoSize=true,Location=new Point(146,6)} });
        _scrollPanel.Controls.Add(rCustomPanel);
        foreach (var rb in new[] { _rbR1, _rbR15, _rbR2, _rbR3 })
            rb.CheckedChanged += (_, __) => { if (rb.Checked) _rbRCustom.Checked = false; UpdatePreview(); };
        // The four presets are cleared by hand because they live in another panel; clearing them
        // fires their own handlers, which run UpdatePreview as well.
        _rbRCustom.CheckedChanged += (_, __) => { if (_rbRCustom.Checked) { _rbR1.Checked=false; _rbR15.Checked=false; _rbR2.Checked=false; _rbR3.Checked=false; } UpdatePreview(); };
        _nudRCustom.ValueChanged += (_, __) => UpdatePreview();
        // Starts disabled to match the toggle's off state; LoadSettings enables these when the
        // stored settings have TP enabled.
        _rbR1.Enabled=false; _rbR15.Enabled=false; _rbR2.Enabled=false; _rbR3.Enabled=false;
        _rbRCustom.Enabled=false; _nudRCustom.Enabled=false;
        y += 34; Divider(y); y += 1;

        // Preview
        AddSectionLabel(Loc.T("autosize.section_preview"), y + 6); y += 22;
        // StatLine returns the value label so UpdatePreview can rewrite it; the initial texts are
        // placeholders.
        _lblPreviewRisk = StatLine(ref y, Loc.T("autosize.preview_risk"), Loc.T("autosize.calculating"), Dim);
        _lblPreviewSL   = StatLine(ref y, Loc.T("autosize.preview_sl"),   "5M candle", Dim);
        _lblPreviewLots = StatLine(ref y, Loc.T("autosize.preview_lots"), "—", Blue);
        y += 4;
        _lblStatus = new Label { Text=Loc.T("autosize.status_configure"), ForeColor=Dim, BackColor=Color.Transparent, Font=new Font("Segoe UI",12,FontStyle.Bold,GraphicsUnit.Point), AutoSize=true, Location=new Point(20,y) };
        _scrollPanel.Controls.Add(_lblStatus);

        // Read once while building, so the balance is in place by the time LoadSettings calls
        // UpdatePreview; a changed stats file is only seen by a newly built form.
        LoadBalance();
    }

    // ── Load / Save ────────────────────────────────────────────────────────────
    private void LoadSettings(AutoSizeSettings s)
    {
        // Assigning these runs the toggle handlers' exclusion logic when CheckedChanged is raised;
        // the explicit Enabled lines grey out the opposite toggle directly as well.
        _chkEnabled.Checked  = s.Enabled;
        _chkClickSL.Checked  = s.ClickSlEnabled;
        if (s.ClickSlEnabled) _chkEnabled.Enabled = false;
        if (s.Enabled) _chkClickSL.Enabled = false;
        UpdateCandleControlsEnabled();
        // NumericUpDown.Value throws when set outside Minimum..Maximum, so each stored number is
        // clamped first; a RiskPercent of 25 loads as 10.0.
        _nudRisk.Value      = Clamp((decimal)s.RiskPercent,   _nudRisk.Minimum,      _nudRisk.Maximum);
        _nudLookback.Value  = Clamp((decimal)s.CandleLookback, _nudLookback.Minimum,  _nudLookback.Maximum);
        _nudBuffer.Value    = Clamp((decimal)s.BufferPoints,   _nudBuffer.Minimum,    _nudBuffer.Maximum);
        _nudMaxLot.Value    = Clamp((decimal)s.MaxLotCap,      _nudMaxLot.Minimum,    _nudMaxLot.Maximum);
        _nudMaxRisk.Value   = Clamp((decimal)s.MaxRiskPercent, _nudMaxRisk.Minimum,   _nudMaxRisk.Maximum);
        // Only 5, 15 and 60 map to presets. Any other value selects Custom: 30 shows Custom with
        // 30, while 0 or 5000 is clamped to 1 or 1440.
        switch (s.SlTimeframe)
        {
            case 5:  _rb5M.Checked = true;  break;
            case 15: _rb15M.Checked = true; break;
            case 60: _rb1H.Checked = true;  break;
            default:
                // Presets are cleared by hand because the custom option lives in another panel.
                _rb5M.Checked = false; _rb15M.Checked = false; _rb1H.Checked = false;
                _rbCustom.Checked = true;
                _nudCustomTf.Value = Clamp((decimal)s.SlTimeframe, 1, 1440);
                break;
        }
        _chkTpR.Checked = s.TpREnabled;
        if (s.TpREnabled)
        {
            _rbR1.Enabled=true; _rbR15.Enabled=true; _rbR2.Enabled=true; _rbR3.Enabled=true;
            _rbRCustom.Enabled=true; _nudRCustom.Enabled=true;
        }
        // Matched with a 0.01 tolerance so a stored 1.999 still picks the 2R preset; anything
        // else, such as 2.5, selects Custom with the value clamped to 0.1..20.
        double r = s.TpRMultiple;
        if      (Math.Abs(r - 1.0) < 0.01) _rbR1.Checked = true;
        else if (Math.Abs(r - 1.5) < 0.01) _rbR15.Checked = true;
        else if (Math.Abs(r - 2.0) < 0.01) _rbR2.Checked = true;
        else if (Math.Abs(r - 3.0) < 0.01) _rbR3.Checked = true;
        else { _rbRCustom.Checked = true; _nudRCustom.Value = Clamp((decimal)r, 0.1M, 20M); }
        UpdatePreview();
    }

    /// <summary>
    /// Builds settings from the controls, writes them as indented JSON, reports the outcome in the
    /// status line, then hands the settings to the callback.
    /// </summary>
    private void OnSaveClick()
    {
        var s = BuildSettings();
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every save after the first.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
            _lblStatus.Text      = Loc.T("autosize.saved");
            _lblStatus.ForeColor = Green;
            // Clearing _dirty only on success is what OnFormClosing relies on to keep the form
            // open after a failed write.
            _dirty = false;
            // Shows the saved message for 1.5 seconds, then RestoreStatus puts back the mode text;
            // the timer stops and disposes itself on its first tick.
            var restoreTimer = new System.Windows.Forms.Timer { Interval = 1500 };
            restoreTimer.Tick += (_, __) =>
            {
                restoreTimer.Stop();
                restoreTimer.Dispose();
                RestoreStatus();
            };
            restoreTimer.Start();
        }
        catch (Exception ex)
        {
            // Any IO or serialization error is shown in the status line instead of propagating.
            _lblStatus.Text      = "✗ " + ex.Message;
            _lblStatus.ForeColor = Red;
        }
        // Runs after the try/catch, so the callback receives the settings whether or not the file
        // write succeeded.
        _onSave?.Invoke(s);
    }

    /// <summary>
    /// The IsDisposed check covers the timer firing after the dialog has closed, for example when
    /// Yes in the close prompt saved and the form went away.
    /// </summary>
    private void RestoreStatus()
    {
        if (IsDisposed) return;
        if (_chkClickSL.Checked)
        {
            _lblStatus.Text = "🎯 " + Loc.T("autosize.status_click_sl");
            _lblStatus.ForeColor = Red;
        }
        else
        {
            _lblStatus.Text      = _chkEnabled.Checked ? Loc.T("autosize.status_active") : Loc.T("autosize.status_off");
            _lblStatus.ForeColor = _chkEnabled.Checked ? Blue : Dim;
        }
    }

    /// <summary>
    /// Reads the controls back into the same shape LoadSettings consumes, so saving and reloading
    /// returns to the same selections; the timeframe and R multiple come from the radio helpers
    /// below.
    /// </summary>
    private AutoSizeSettings BuildSettings() => new AutoSizeSettings
    {
        Enabled        = _chkEnabled.Checked,
        ClickSlEnabled = _chkClickSL.Checked,
        RiskPercent    = (double)_nudRisk.Value,
        SlTimeframe    = GetSlTf(),
        CandleLookback = (int)_nudLookback.Value,
        BufferPoints   = (int)_nudBuffer.Value,
        MaxLotCap      = (double)_nudMaxLot.Value,
        MaxRiskPercent = (double)_nudMaxRisk.Value,
        TpREnabled     = _chkTpR.Checked,
        TpRMultiple    = GetRMultiple()
    };

    /// <summary>
    /// Presets are checked in order and the custom field is the fallback whenever none of the four
    /// is checked.
    /// </summary>
    private double GetRMultiple()
    {
        if (_rbR1.Checked)  return 1.0;
        if (_rbR15.Checked) return 1.5;
        if (_rbR2.Checked)  return 2.0;
        if (_rbR3.Checked)  return 3.0;
        return (double)_nudRCustom.Value;
    }

    /// <summary>
    /// The custom field is the fallback; a custom 60 yields 60 and is shown as the 1H preset on the
    /// next load.
    /// </summary>
    private int GetSlTf()
    {
        if (_rb5M.Checked)  return 5;
        if (_rb15M.Checked) return 15;
        if (_rb1H.Checked)  return 60;
        return (int)_nudCustomTf.Value;
    }

    /// <summary>
    /// Rebuilds all preview texts and the status line from the current control values; called by
    /// most input handlers and at the end of LoadSettings.
    /// </summary>
    private void UpdatePreview()
    {
        double risk     = (double)_nudRisk.Value;
        int slMin       = GetSlTf();
        int lookback    = (int)_nudLookback.Value;
        // For example, 5 gives 5M, 60 gives 1H and a custom 30 gives 30M.
        string tfStr    = slMin == 5 ? "5M" : slMin == 15 ? "15M" : slMin == 60 ? "1H" : $"{slMin}M";
        _lblPreviewSL.Text      = string.Format(Loc.T("autosize.preview_sl_fmt"), tfStr, lookback);
        _lblPreviewSL.ForeColor = Dim;

        _lblPreviewLots.Text      = Loc.T("autosize.preview_set_by_candle");
        _lblPreviewLots.ForeColor = Blue;

        // With a balance of 2000 and risk 1.5, the amount is 2000 × 0.015 = 30, shown as "=
        // $30.00" and "$30.00  (1.5% of $2000)".
        if (_balance > 0)
        {
            double d = _balance * (risk / 100.0);
            _lblRiskDollar.Text      = $"= ${d:0.00} {Loc.T("autosize.per_trade")}";
            _lblPreviewRisk.Text     = $"${d:0.00}  ({risk:0.0}% of ${_balance:0})";
        }
        else
        {
            _lblRiskDollar.Text  = Loc.T("autosize.balance_unknown");
            _lblPreviewRisk.Text = $"{risk:0.0}% {Loc.T("autosize.balance_unknown")}";
        }
        _lblPreviewRisk.ForeColor = Dim;

        // Click mode takes precedence when choosing the status text; otherwise the auto-size
        // toggle picks between the active and off messages.
        if (_chkClickSL.Checked)
        {
            _lblStatus.Text      = "🎯 " + Loc.T("autosize.status_click_sl");
            _lblStatus.ForeColor = Red;
        }
        else
        {
            _lblStatus.Text      = _chkEnabled.Checked ? "⚡ " + Loc.T("autosize.status_active") : "○ " + Loc.T("autosize.status_off");
            _lblStatus.ForeColor = _chkEnabled.Checked ? Blue : Dim;
        }
    }

    /// <summary>
    /// Looks for the stats file in the parent of the queue folder and reads "balance", falling back
    /// to "account_balance". Any error, including a property that GetDouble cannot read as a
    /// number, is swallowed and leaves _balance at 0.
    /// </summary>
    private void LoadBalance()
    {
        try
        {
            // When the queue path has no parent directory, the ?? leaves an empty folder part and
            // the bare file name is resolved against the working directory.
            string statsFile = Path.Combine(Path.GetDirectoryName(MainForm.QueueFolderPath) ?? "", "hkb_daily_stats.json");
            if (File.Exists(statsFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(statsFile));
                var root = doc.RootElement;
                if (root.TryGetProperty("balance",         out var b)) _balance = b.GetDouble();
                else if (root.TryGetProperty("account_balance", out var a)) _balance = a.GetDouble();
            }
        }
        catch { }
    }

    /// <summary>
    /// Only the click toggle matters here: the candle inputs are enabled whenever click mode is
    /// off, whatever the auto-size toggle says.
    /// </summary>
    private void UpdateCandleControlsEnabled()
    {
        bool enabled = !_chkClickSL.Checked;
        foreach (var c in _candleOnlyControls) c.Enabled = enabled;
    }

    // ── UI helpers ─────────────────────────────────────────────────────────────
    private void Divider(int y) => _scrollPanel.Controls.Add(new Panel { BackColor = BorderCol, Location = new Point(0,y), Size = new Size(460,1) });

    private void AddSectionLabel(string text, int y) => _scrollPanel.Controls.Add(new Label
    { Text=text, ForeColor=LabelCol, BackColor=Color.Transparent,
      Font=new Font("Courier New",10,FontStyle.Bold,GraphicsUnit.Point),
      AutoSize=true, Location=new Point(20,y) });

    /// <summary>
    /// Adds a key label at x 20 and a bold value label at x 160 on the same row, advances the
    /// caller's y by 20, and returns the value label for later updates.
    /// </summary>
    private Label StatLine(ref int y, string key, string val, Color valColor)
    {
        _scrollPanel.Controls.Add(new Label
        { Text=key, ForeColor=Dim, BackColor=Color.Transparent,
          Font=new Font("Courier New",11,FontStyle.Regular,GraphicsUnit.Point),
          AutoSize=true, Location=new Point(20,y) });
        var lbl = new Label
        { Text=val, ForeColor=valColor, BackColor=Color.Transparent,
          Font=new Font("Courier New",11,FontStyle.Bold,GraphicsUnit.Point),
          AutoSize=true, Location=new Point(160,y) };
        _scrollPanel.Controls.Add(lbl);
        y += 20;
        return lbl;
    }

    /// <summary>
    /// Each radio tints itself blue while checked; callers add the cross-panel exclusion, since
    /// WinForms supplies it only among radios in the same container.
    /// </summary>
    private RadioButton MakeRadio(string text, Point loc)
    {
        var rb = new RadioButton
        {
            Text=text, ForeColor=Dim, BackColor=Color.Transparent,
            Font=new Font("Segoe UI",10,FontStyle.Regular,GraphicsUnit.Point),
            AutoSize=true, Location=loc, Cursor=Cursors.Hand
        };
        rb.CheckedChanged += (_, __) => rb.ForeColor = rb.Checked ? Blue : Dim;
        return rb;
    }

    /// <summary>
    /// The hover background is the text colour at alpha 30, a faint tint over the dark footer, for
    /// example blue for Save.
    /// </summary>
    private Button MakeBtn(string text, Point loc, Size size, Color bg, Color fg, Color border)
    {
        var btn = new Button
        {
            Text=text, FlatStyle=FlatStyle.Flat, Location=loc, Size=size,
            BackColor=bg, ForeColor=fg,
            Font=new Font("Segoe UI",12,FontStyle.Bold,GraphicsUnit.Point),
            Cursor=Cursors.Hand, TabStop=false
        };
        btn.FlatAppearance.BorderColor       = border;
        btn.FlatAppearance.BorderSize         = 1;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, fg.R, fg.G, fg.B);
        return btn;
    }

    private void MarkDirty() => _dirty = true;

    /// <summary>
    /// Yes saves and then closes (a failed save keeps it open), No closes and discards the edits,
    /// and Cancel keeps the dialog open.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a dirty form prompts. No falls through with e.Cancel untouched, so the form closes
        // and the edits are lost.
        if (_dirty)
        {
            var result = MessageBox.Show(
                Loc.T("autosize.unsaved_prompt"),
                Loc.T("autosize.unsaved_title"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                OnSaveClick();
                // A failed write leaves the form dirty: it stays open with the error in its status.
                e.Cancel = _dirty;
            }
            else if (result == DialogResult.Cancel)
                e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Returns v bounded to min..max, so Clamp(0.05, 0.1, 10) gives 0.1; min must not exceed max.
    /// </summary>
    private static decimal Clamp(decimal v, decimal min, decimal max) =>
        v < min ? min : v > max ? max : v;
}
