/*
 * Shows a borderless, draggable window where a trader edits daily risk limits, blocked symbols and
 * breach actions, watches today's progress, and can lock the settings for a number of days. The
 * constructor builds the controls up front. When the window is first shown, it fills them from the
 * settings JSON, applies the locked look if the lock file says so, starts treating edits as
 * unsaved, and starts a five-second timer that re-reads the daily stats file. Edits keep _dirty
 * set until SaveSettings writes the JSON and calls the host's save callback, and closing with
 * unsaved edits asks first. Locking needs a chosen duration and a typed confirmation, saves
 * pending edits, and writes a separate lock file whose expiry is counted from the broker date.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

// ─── Risk Manager Window ───────────────────────────────────────────────────
class RiskManagerForm : Form
{
    /// <summary>
    /// Shared palette: form background, input boxes, borders, and the green, amber and red accents
    /// used for enabled, warning and halted states.
    /// </summary>
    static readonly Color BgForm    = Color.FromArgb(8,  10, 15);
    static readonly Color BgBox     = Color.FromArgb(13, 16, 23);
    static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    static readonly Color Green     = Color.FromArgb(0,  255, 136);
    static readonly Color Dim       = Color.FromArgb(74,  90, 112);
    static readonly Color Amber     = Color.FromArgb(255, 179,   0);
    static readonly Color Red       = Color.FromArgb(255,  51,  85);
    static readonly Color LabelCol  = Color.FromArgb(130, 150, 180);

    /// <summary>
    /// Settings live under the user's roaming AppData, in the CybeNo folder.
    /// </summary>
    internal static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CybeNo", "risk_settings.json");

    /// <summary>
    /// Host callback run after the user confirms clearing the halt flag.
    /// </summary>
    readonly Action _onReset;
    /// <summary>
    /// Host callback run after each successful settings write, before the form marks itself clean.
    /// </summary>
    readonly Action _onSettingsSaved;

    /// <summary>
    /// Scrolling area that holds every body control; all y positions laid out in BuildBody are in
    /// its unscrolled coordinates.
    /// </summary>
    Panel _scrollPanel;

    /// <summary>
    /// Last progress snapshot shown in the Progress section; UpdateProgress overwrites all four
    /// values.
    /// </summary>
    double _pnl;
    int    _trades;
    int    _streak;
    /// <summary>
    /// Kept between refreshes, because RefreshProgressFromFile passes it back unchanged and does
    /// not read a halt flag from the stats file.
    /// </summary>
    bool   _halted;

    /// <summary>
    /// Each limit pairs an amount box with its enable checkbox, both returned together by
    /// LimitSection.
    /// </summary>
    TextBox  _txtLoss;    CheckBox _chkLoss;
    TextBox  _txtProfit;  CheckBox _chkProfit;
    TextBox  _txtTrades;  CheckBox _chkTrades;
    TextBox  _txtStreak;  CheckBox _chkStreak;
    TextBox  _txtTrail;   CheckBox _chkTrail;
    TextBox  _txtMaxLots; CheckBox _chkMaxLots;
    CheckBox _chkClosePos, _chkDisarm;
    CheckBox _chkAlert, _chkEmail;
    CheckBox _chkKillMt5;
    TextBox  _txtKillDelay;
    // Blocked symbols UI
    readonly List<string> _blockedSymbols = new List<string>();
    /// <summary>
    /// The list above holds normalized, unique symbols and is the single source for both the list
    /// rows and the saved CSV.
    /// </summary>
    TextBox  _txtBlockedAdd;
    Button   _btnBlockedAdd;
    Panel    _pnlBlockedList;
    CheckBox _chkBlockedAutoClose;
    Label    _lblBlockedWarning;
    CheckBox _chkRequireJournal;
    Panel    _divBlockedEnd;
    Label    _lblWhenHit;
    /// <summary>
    /// Unscrolled y where the blocked list currently ends; RebuildBlockedListUI compares the new
    /// end with it to decide how far the controls below must move.
    /// </summary>
    int      _blockedSectionEndY;
    Label    _lblPnlVal, _lblTradesVal, _lblStreakVal, _lblStatus;
    Timer    _refreshTimer;
    /// <summary>
    /// Set once any watched control changes after loading; cleared only by a successful
    /// SaveSettings or by the reset at the end of the Shown handler.
    /// </summary>
    bool     _dirty;
    /// <summary>
    /// Broker calendar date as yyyy-MM-dd, or empty; when empty, the lock reads as active whenever
    /// the lock file says locked.
    /// </summary>
    readonly string _brokerDate;
    Button _btnSave, _btnReset, _btnLock;
    /// <summary>
    /// Shown only while locked; ApplyLockUI sets its wording.
    /// </summary>
    Label  _lblLockBanner;

    /// <summary>
    /// Takes the current progress, the host callbacks and the broker date; nothing is read from
    /// disk until the Shown event.
    /// </summary>
    public RiskManagerForm(double pnl, int trades, int streak, bool halted,
                           Action onReset, Action onSettingsSaved, string brokerDate = "")
    {
        _pnl             = pnl;
        _trades          = trades;
        _streak          = streak;
        _halted          = halted;
        _onReset         = onReset;
        _onSettingsSaved = onSettingsSaved;
        _brokerDate      = brokerDate;

        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(480, 700);
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = BgForm;
        // With no system border, the 32 px top padding keeps the docked body panels below the
        // custom title bar, which sits at the top-left and is not docked.
        Padding         = new Padding(0, 32, 0, 0);
        // KeyPreview lets the form see Escape even when a text box has focus; Close still goes
        // through the unsaved-changes prompt in OnFormClosing.
        KeyPreview      = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Paint   += (_, e) =>
        {
            // Draws the one-pixel frame that the missing system border would otherwise give.
            using var border = new Pen(BorderCol);
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        };

        BuildTitleBar();
        BuildBody();
        ResumeLayout(false);
        PerformLayout();

        Shown += (_, __) =>
        {
            // Settings are loaded before the dirty handlers below are attached, so filling the
            // boxes from disk does not count as an edit.
            LoadSettings();
            // The lock is checked against the broker date passed to the constructor.
            if (IsCurrentlyLocked(_brokerDate)) ApplyLockUI();

            // Every amount box and action checkbox now marks the form dirty; _chkRequireJournal is
            // not listed because its own handler in BuildBody sets _dirty directly.
            _txtLoss.TextChanged   += (_, e) => MarkDirty();
            _txtProfit.TextChanged += (_, e) => MarkDirty();
            _txtTrades.TextChanged += (_, e) => MarkDirty();
            _txtStreak.TextChanged += (_, e) => MarkDirty();
            _txtTrail.TextChanged  += (_, e) => MarkDirty();
            _txtMaxLots.TextChanged   += (_, e) => MarkDirty();
            _txtKillDelay.TextChanged += (_, e) => MarkDirty();
            _chkLoss.CheckedChanged   += (_, e) => MarkDirty();
            _chkProfit.CheckedChanged += (_, e) => MarkDirty();
            _chkTrades.CheckedChanged += (_, e) => MarkDirty();
            _chkStreak.CheckedChanged += (_, e) => MarkDirty();
            _chkTrail.CheckedChanged  += (_, e) => MarkDirty();
            _chkMaxLots.CheckedChanged  += (_, e) => MarkDirty();
            _chkClosePos.CheckedChanged += (_, e) => MarkDirty();
            _chkDisarm.CheckedChanged   += (_, e) => MarkDirty();
            _chkAlert.CheckedChanged    += (_, e) => MarkDirty();
            _chkEmail.CheckedChanged    += (_, e) => MarkDirty();
            _chkKillMt5.CheckedChanged      += (_, e) => MarkDirty();
            _chkBlockedAutoClose.CheckedChanged += (_, e) => MarkDirty();
            // Cleared because LoadSettings can tick _chkRequireJournal, whose handler sets _dirty
            // even before these handlers exist.
            _dirty = false;

            // A WinForms timer ticks on the UI thread, so RefreshProgressFromFile can update
            // labels without marshalling; OnFormClosed stops and disposes it.
            _refreshTimer = new Timer { Interval = 5000 };
            _refreshTimer.Tick += (_, __) => RefreshProgressFromFile();
            _refreshTimer.Start();
        };
    }

    // ── Title bar with icon ────────────────────────────────────────────────
    void BuildTitleBar()
    {
        // Builds the 32 px custom title bar: a flag glyph, the localized title, a close button at
        // the right edge, and drag-to-move handling, because the form has no system caption.
        var bar = new Panel
        {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(480, 32),
        };

        // Flag icon on the left
        var icon = new Label
        {
            Text      = "⚑",
            ForeColor = Amber,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        var lbl = new Label
        {
            Text      = Loc.T("risk.title"),
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // The close button fills the last 44 px of the 480 px width (436 + 44) and turns red on
        // hover.
        var btnClose = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(436, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnClose.FlatAppearance.BorderSize        = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.MouseEnter += (_, __) => btnClose.ForeColor = Color.White;
        btnClose.MouseLeave += (_, __) => btnClose.ForeColor = Dim;
        btnClose.Click      += (_, __) => Close();

        // Vertical centring is redone on each layout pass because the AutoSize labels know their
        // height only once measured; for example, a 17 px label gets y = (32 - 17) / 2 = 7.
        bar.Layout += (_, __) =>
        {
            icon.Location = new Point(12, (32 - icon.Height) / 2);
            lbl.Location  = new Point(icon.Right + 4, (32 - lbl.Height) / 2);
        };

        // The three handlers below capture this drag state, which the bar, icon and title label
        // share, so grabbing any of them moves the window.
        Point dragPt = Point.Empty;
        bool dragging = false;
        MouseEventHandler down = (s, e) => {
            if (e.Button == MouseButtons.Left)
            {
                dragging = true;
                // Stored in screen coordinates, so the delta stays correct even though the form
                // moves under the cursor.
                dragPt   = ((Control)s).PointToScreen(e.Location);
            }
        };
        MouseEventHandler move = (s, e) => {
            if (dragging)
            {
                var cur = ((Control)s).PointToScreen(e.Location);
                // Moves the form by the cursor's movement since the last event; a move from screen
                // (500, 300) to (510, 305) shifts the window 10 right and 5 down, and that point
                // becomes the new reference.
                Location = new Point(Left + cur.X - dragPt.X, Top + cur.Y - dragPt.Y);
                dragPt   = cur;
            }
        };
        MouseEventHandler up = (_, __) => dragging = false;
        // The close button is left out, so pressing it does not start a drag.
        foreach (var c in new Control[] { bar, icon, lbl })
        {
            c.MouseDown += down; c.MouseMove += move; c.MouseUp += up;
        }

        bar.Controls.AddRange(new Control[] { icon, lbl, btnClose });
        Controls.Add(bar);
    }

    // ── Body ──────────────────────────────────────────────────────────────
    void BuildBody()
    {
        // Button bar — Save, Lock and Reset always visible at the bottom
        var btnBar = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 52,
            BackColor = BgForm,
        };
        // Lays out the body: a bottom bar for Save, Lock and Reset, and a scrolling panel filled
        // top to bottom by a running y cursor that each helper advances. This one-pixel panel is
        // the top edge line of the button bar.
        btnBar.Controls.Add(new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, 0),
            Size      = new Size(480, 1),
        });

        // MakeBtn gives each button a flat 1 px border in its accent colour; Save writes the JSON
        // at once, with no confirmation.
        _btnSave = MakeBtn(Loc.T("risk.btn_save"), new Point(16, 8), new Size(136, 36),
            BgBox, Green, Green);
        _btnSave.Click += (_, __) => SaveSettings();

        // Amber Lock button — free at expiry so user can lock settings and
        // leave for the day; orange when free, flips to LOCKED with red banner.
        _btnLock = MakeBtn(Loc.T("risk.btn_lock"), new Point(160, 8), new Size(148, 36),
            Color.FromArgb(40, 30, 0), Amber, Amber);
        _btnLock.Font = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel);
        // OnLockClick runs the duration picker and the typed confirmation before it writes the
        // lock file.
        _btnLock.Click += OnLockClick;

        _btnReset = MakeBtn(Loc.T("risk.btn_reset"), new Point(316, 8), new Size(148, 36),
            BgBox, Amber, Amber);
        _btnReset.Click += (_, __) => OnResetClick();

        btnBar.Controls.AddRange(new Control[] { _btnSave, _btnLock, _btnReset });
        Controls.Add(btnBar);

        // The fill panel holds everything between the title bar and the button bar, and it scrolls
        // when the content is taller than the space left.
        _scrollPanel = new Panel
        {
            Dock       = DockStyle.Fill,
            AutoScroll = true,
            BackColor  = BgForm,
        };
        Controls.Add(_scrollPanel);

        // Running vertical cursor in unscrolled scroll-panel coordinates; helpers that take it by
        // ref add their own height. Traced through: header 52 plus divider 1 gives 53, six limit
        // sections of 85 each reach 563, the divider makes 564, and the blocked-symbol header rows
        // end at 649.
        int y = 0;

        // ── Header ────────────────────────────────────────────────────────
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.header"),
            ForeColor = Amber,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(16, y + 8),
        });
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.subtitle"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(16, y + 32),
        });
        // The header block takes 52 px: title at +8, subtitle at +32.
        y += 52;

        Divider(y); y += 1;

        // ── Per-limit sections ────────────────────────────────────────────
        (_txtLoss, _chkLoss)       = LimitSection(ref y, Loc.T("risk.limit_loss"),
                                         Loc.T("risk.limit_loss_hint"), "$", Red);
        (_txtProfit, _chkProfit)   = LimitSection(ref y, Loc.T("risk.limit_profit"),
                                         Loc.T("risk.limit_profit_hint"), "$", Green);
        (_txtTrades, _chkTrades)   = LimitSection(ref y, Loc.T("risk.limit_trades"),
                                         Loc.T("risk.limit_trades_hint"), "", Dim);
        (_txtStreak, _chkStreak)   = LimitSection(ref y, Loc.T("risk.limit_streak"),
                                         Loc.T("risk.limit_streak_hint"), "", Dim);
        (_txtTrail, _chkTrail)     = LimitSection(ref y, Loc.T("risk.limit_trail"),
                                         Loc.T("risk.limit_trail_hint"), "$", Amber);

        (_txtMaxLots, _chkMaxLots) = LimitSection(ref y, Loc.T("risk.limit_max_lots"),
                                         Loc.T("risk.limit_max_lots_hint"), "", Dim);

        Divider(y); y += 1;

        // ── Blocked symbols (multi-symbol) ────────────────────────────────
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.blocked_title"),
            ForeColor = LabelCol,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y + 14),
        });
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.blocked_hint"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y + 28),
        });

        // Add row: input wrapper + ADD button
        var addWrapper = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(20, y + 44),
            Size      = new Size(200, 36),
        };
        // Three-panel input frame, as in LimitSection: the wrapper's colour shows as a 1 px border
        // around the inner box, with a 3 px red strip on the left.
        var addBar = new Panel
        {
            BackColor = Red,
            Location  = new Point(0, 0),
            Size      = new Size(3, 36),
        };
        var addInner = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(3, 1),
            Size      = new Size(196, 34),
        };
        _txtBlockedAdd = new TextBox
        {
            Font            = new Font("Courier New", 13, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor       = Color.White,
            BackColor       = BgBox,
            BorderStyle     = BorderStyle.None,
            PlaceholderText = "e.g. NAS100",
            Width           = 180,
        };
        // Centres the text box vertically inside the 34 px inner panel on every layout pass.
        addInner.Layout += (_, __) =>
            _txtBlockedAdd.Location = new Point(8, (addInner.Height - _txtBlockedAdd.Height) / 2);
        // The border turns red while the box has focus and returns to the plain border when focus
        // leaves.
        _txtBlockedAdd.Enter += (_, __) => addWrapper.BackColor = Red;
        _txtBlockedAdd.Leave += (_, __) => addWrapper.BackColor = BorderCol;
        addInner.Controls.Add(_txtBlockedAdd);
        addWrapper.Controls.AddRange(new Control[] { addBar, addInner });

        _btnBlockedAdd = MakeBtn(Loc.T("risk.blocked_add"), new Point(228, y + 44), new Size(70, 36), BgBox, Red, Red);
        _btnBlockedAdd.Font = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel);
        _btnBlockedAdd.Click += OnBlockedAddClick;
        // Enter adds the symbol just as the ADD button does; SuppressKeyPress keeps the key press
        // from being passed on to the text box.
        _txtBlockedAdd.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnBlockedAddClick(null, EventArgs.Empty); }
        };

        _scrollPanel.Controls.AddRange(new Control[] { addWrapper, _btnBlockedAdd });
        // The add row reserves 85 px, matching a limit section, so the list starts at y = 649.
        y += 85;

        // List panel — starts with height 0, grows as symbols are added
        _pnlBlockedList = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(20, y),
            Size      = new Size(280, 0),
            AutoSize  = false,
        };
        _scrollPanel.Controls.Add(_pnlBlockedList);
        _blockedSectionEndY = y; // controls below this will be shifted when list grows
        // Starts at the same y as the empty list, so it is among the first controls moved down
        // when rows are added.
        _divBlockedEnd = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, y),
            Size      = new Size(480, 1),
        };
        _scrollPanel.Controls.Add(_divBlockedEnd);
        y += 1;

        // When breached
        _lblWhenHit = SectionLabel(Loc.T("risk.when_hit"), y + 6);
        _scrollPanel.Controls.Add(_lblWhenHit);
        y += 22;

        // Close, disarm and alert default to ticked and email to unticked; LoadSettings overrides
        // these when the settings file exists.
        _chkClosePos = ActionCheckbox(ref y, Loc.T("risk.action_close"), true);
        _chkDisarm   = ActionCheckbox(ref y, Loc.T("risk.action_disarm"), true);
        _chkAlert    = ActionCheckbox(ref y, Loc.T("risk.action_alert"), true);
        _chkEmail    = ActionCheckbox(ref y, Loc.T("risk.action_email"), false);

        _chkKillMt5 = new CheckBox
        {
            Text      = Loc.T("risk.action_kill_mt5"),
            Checked   = false,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(24, y),
            Cursor    = Cursors.Hand,
        };
        // Ticking the kill option also ticks close-positions if it was off, but unticking it
        // leaves close-positions as it is. SetChk here fires _chkClosePos's own handler, so once
        // the Shown handlers are attached this also marks the form dirty.
        _chkKillMt5.CheckedChanged += (_, __) =>
        {
            _chkKillMt5.ForeColor = _chkKillMt5.Checked ? Red : Dim;
            if (_chkKillMt5.Checked && !_chkClosePos.Checked) SetChk(_chkClosePos, true);
        };
        _scrollPanel.Controls.Add(_chkKillMt5);
        y += 22;

        // Kill MT5 delay row
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.kill_delay_label"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(44, y + 2),
        });
        // Defaults to 60 seconds; SaveSettings raises anything under 5 to 5 and falls back to 60
        // when the text is not an integer.
        _txtKillDelay = new TextBox
        {
            Font        = new Font("Courier New", 12, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor   = Color.White,
            BackColor   = BgBox,
            BorderStyle = BorderStyle.None,
            Text        = "60",
            Width       = 40,
            Location    = new Point(264, y),
        };
        _scrollPanel.Controls.Add(_txtKillDelay);
        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.kill_delay_unit"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(310, y + 2),
        });
        y += 24;

        // Auto-close blocked symbol trades on arrival
        _chkBlockedAutoClose = new CheckBox
        {
            Text      = Loc.T("risk.blocked_autoclose"),
            Checked   = false,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(24, y),
            Cursor    = Cursors.Hand,
        };
        _chkBlockedAutoClose.CheckedChanged += (_, __) =>
            _chkBlockedAutoClose.ForeColor = _chkBlockedAutoClose.Checked ? Red : Dim;
        _scrollPanel.Controls.Add(_chkBlockedAutoClose);
        y += 22;

        _lblBlockedWarning = new Label
        {
            Text      = Loc.T("risk.blocked_warning"),
            ForeColor = Amber,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 9, FontStyle.Regular, GraphicsUnit.Pixel),
            Size      = new Size(430, 28),
            Location  = new Point(24, y),
        };
        _scrollPanel.Controls.Add(_lblBlockedWarning);
        y += 30;

        y += 4;
        Divider(y); y += 1;

        // ── Trading Discipline ───────────────────────────────────────────
        _scrollPanel.Controls.Add(SectionLabel(Loc.T("risk.discipline_title"), y + 6));
        y += 22;

        _chkRequireJournal = new CheckBox
        {
            Text      = Loc.T("risk.require_journal"),
            Checked   = false,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(24, y),
            Cursor    = Cursors.Hand,
        };
        // This handler sets _dirty itself, so it also fires while LoadSettings fills the box; the
        // Shown handler clears _dirty afterwards.
        _chkRequireJournal.CheckedChanged += (_, __) =>
        {
            _chkRequireJournal.ForeColor = _chkRequireJournal.Checked ? Amber : Dim;
            _dirty = true;
        };
        _scrollPanel.Controls.Add(_chkRequireJournal);
        y += 22;

        _scrollPanel.Controls.Add(new Label
        {
            Text      = Loc.T("risk.require_journal_hint"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 9, FontStyle.Regular, GraphicsUnit.Pixel),
            Size      = new Size(430, 28),
            Location  = new Point(24, y),
        });
        y += 30;

        Divider(y); y += 1;

        // ── Progress ──────────────────────────────────────────────────────
        _scrollPanel.Controls.Add(SectionLabel(Loc.T("risk.progress_title"), y + 6));
        y += 22;

        // StatLine returns the value label so UpdateProgress can rewrite it. The first text and
        // colour come from the constructor arguments; for example, _pnl = -12.5 shows '-$12.50' in
        // red.
        _lblPnlVal    = StatLine(ref y, Loc.T("risk.progress_pnl"),
                           PnlStr(_pnl), _pnl >= 0 ? Green : Red);
        _lblTradesVal = StatLine(ref y, Loc.T("risk.progress_trades"),
                           _trades.ToString(), Dim);
        _lblStreakVal = StatLine(ref y, Loc.T("risk.progress_streak"),
                           _streak.ToString(), _streak > 0 ? Red : Dim);

        y += 4;
        // Starts from the halted flag passed in; SaveSettings, OnResetClick and UpdateProgress
        // also rewrite this label.
        _lblStatus = new Label
        {
            Text      = _halted ? Loc.T("risk.status_halted") : Loc.T("risk.status_allowed"),
            ForeColor = _halted ? Red : Green,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y),
        };
        _scrollPanel.Controls.Add(_lblStatus);
        y += 32;

        // Hidden until ApplyLockUI sets its wording and shows it.
        _lblLockBanner = new Label
        {
            Text      = Loc.T("risk.lock_banner_midnight"),
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y),
            Visible   = false,
        };
        _scrollPanel.Controls.Add(_lblLockBanner);
    }

    // ── Limit section: amount + checkbox ──────────────────────────────────
    (TextBox, CheckBox) LimitSection(ref int y, string title, string hint, string prefix, Color accent)
    {
        // Adds one 85 px limit block at the cursor: bold title at +14, hint at +28, a 36 px amount
        // box at +44, and the enable checkbox at +52 to its right. It then advances y by 85 and
        // returns the box and checkbox for the caller to keep.
        _scrollPanel.Controls.Add(new Label
        {
            Text      = title,
            ForeColor = LabelCol,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y + 14),
        });
        _scrollPanel.Controls.Add(new Label
        {
            Text      = hint,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y + 28),
        });

        // Clean border box with accent strip inside (no awkward nested panels)
        var wrapper = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(20, y + 44),
            Size      = new Size(240, 36),
        };
        var bar = new Panel
        {
            BackColor = accent,
            Location  = new Point(0, 0),
            Size      = new Size(3, 36),
        };
        var inner = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(3, 1),
            Size      = new Size(236, 34),
        };

        // An optional prefix such as '$' sits left of the amount, and its presence moves the text
        // box to the right.
        if (!string.IsNullOrEmpty(prefix))
        {
            var pre = new Label
            {
                Text      = prefix,
                ForeColor = Dim,
                BackColor = Color.Transparent,
                Font      = new Font("Courier New", 12, FontStyle.Regular, GraphicsUnit.Pixel),
                AutoSize  = true,
            };
            inner.Layout += (_, __) =>
                pre.Location = new Point(6, (inner.Height - pre.Height) / 2);
            inner.Controls.Add(pre);
        }

        var txt = new TextBox
        {
            Font        = new Font("Courier New", 13, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor   = Color.White,
            BackColor   = BgBox,
            BorderStyle = BorderStyle.None,
            PlaceholderText = "0",
        };
        inner.Layout += (_, __) =>
        {
            // Text starts at x = 24 with a prefix and at 8 without; in the 236 px inner panel that
            // gives widths of 236 - 24 - 4 = 208 and 236 - 8 - 4 = 224.
            int xOff = string.IsNullOrEmpty(prefix) ? 8 : 24;
            txt.Width    = inner.Width - xOff - 4;
            txt.Location = new Point(xOff, (inner.Height - txt.Height) / 2);
        };
        // Focus recolours the wrapper, which shows as the box border, in this section's accent.
        txt.Enter += (_, __) => wrapper.BackColor = accent;
        txt.Leave += (_, __) => wrapper.BackColor = BorderCol;
        inner.Controls.Add(txt);
        wrapper.Controls.AddRange(new Control[] { bar, inner });

        var chk = new CheckBox
        {
            Text      = Loc.T("risk.enable"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(268, y + 52),
            Cursor    = Cursors.Hand,
        };
        // Green text marks an enabled limit whatever the section's accent is.
        chk.CheckedChanged += (_, __) =>
            chk.ForeColor = chk.Checked ? Green : Dim;

        _scrollPanel.Controls.AddRange(new Control[] { wrapper, chk });
        y += 85;
        return (txt, chk);
    }

    /// <summary>
    /// Adds a full-width 1 px line at y; callers then add 1 to their cursor.
    /// </summary>
    void Divider(int y)
    {
        _scrollPanel.Controls.Add(new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, y),
            Size      = new Size(480, 1),
        });
    }

    /// <summary>
    /// Creates a bold heading at x = 20 but does not add it; the caller adds it to the panel.
    /// </summary>
    Label SectionLabel(string text, int y) => new Label
    {
        Text      = text,
        ForeColor = LabelCol,
        BackColor = Color.Transparent,
        Font      = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel),
        AutoSize  = true,
        Location  = new Point(20, y),
    };

    /// <summary>
    /// Adds an action checkbox at x = 24 with its default state and matching colour, and advances y
    /// by 22.
    /// </summary>
    CheckBox ActionCheckbox(ref int y, string text, bool def)
    {
        var chk = new CheckBox
        {
            Text      = text,
            Checked   = def,
            ForeColor = def ? Green : Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(24, y),
            Cursor    = Cursors.Hand,
        };
        chk.CheckedChanged += (_, __) =>
            chk.ForeColor = chk.Checked ? Green : Dim;
        _scrollPanel.Controls.Add(chk);
        y += 22;
        return chk;
    }

    /// <summary>
    /// Adds a key label at x = 20 and a bold value label at x = 160 on one 20 px row, and returns
    /// the value label.
    /// </summary>
    Label StatLine(ref int y, string key, string val, Color valColor)
    {
        _scrollPanel.Controls.Add(new Label
        {
            Text      = key,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, y),
        });
        var lbl = new Label
        {
            Text      = val,
            ForeColor = valColor,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(160, y),
        };
        _scrollPanel.Controls.Add(lbl);
        y += 20;
        return lbl;
    }

    /// <summary>
    /// Builds a flat, bold button with a 1 px border; the hover background is the foreground colour
    /// at alpha 30, a faint tint of the accent.
    /// </summary>
    Button MakeBtn(string text, Point loc, Size size,
                   Color bg, Color fg, Color border)
    {
        var btn = new Button
        {
            Text      = text,
            FlatStyle = FlatStyle.Flat,
            Location  = loc,
            Size      = size,
            BackColor = bg,
            ForeColor = fg,
            Font      = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btn.FlatAppearance.BorderColor          = border;
        btn.FlatAppearance.BorderSize           = 1;
        btn.FlatAppearance.MouseOverBackColor   = Color.FromArgb(30, fg.R, fg.G, fg.B);
        return btn;
    }

    /// <summary>
    /// Sign and dollar sign come first, then the absolute value to two places: 5 gives '+$5.00',
    /// -3.456 gives '-$3.46', and zero counts as positive.
    /// </summary>
    static string PnlStr(double pnl) =>
        (pnl >= 0 ? "+$" : "-$") + Math.Abs(pnl).ToString("0.00");

    // ── Blocked-symbol list add/remove ────────────────────────────────────
    void OnBlockedAddClick(object sender, EventArgs e)
    {
        // The typed text is trimmed and upper-cased, then its suffixes are stripped. A result that
        // is empty or already listed only clears the box and does not mark the form dirty. For
        // example, 'eurusd.pro' becomes 'EURUSD', and adding it twice leaves one entry.
        string raw = _txtBlockedAdd.Text.Trim().ToUpperInvariant();
        // A blank box returns before any clearing, so nothing changes.
        if (string.IsNullOrEmpty(raw)) return;
        string sym = StripSuffixes(raw);
        if (sym.Length == 0 || _blockedSymbols.Contains(sym)) { _txtBlockedAdd.Text = ""; return; }
        _blockedSymbols.Add(sym);
        _txtBlockedAdd.Text = "";
        // Rebuilding the list also moves the sections below it to fit the new height.
        RebuildBlockedListUI();
        MarkDirty();
    }

    /// <summary>
    /// Removes the symbol by value; entries are unique, so this drops exactly the clicked row.
    /// </summary>
    void OnBlockedRemoveClick(string sym)
    {
        _blockedSymbols.Remove(sym);
        RebuildBlockedListUI();
        MarkDirty();
    }

    /// <summary>
    /// Redraws the blocked list from _blockedSymbols and sizes it at 26 px per symbol. It then
    /// moves every scroll-panel control below the old list end by the change in height, so nothing
    /// overlaps and no gap is left.
    /// </summary>
    void RebuildBlockedListUI()
    {
        _pnlBlockedList.Controls.Clear();
        const int rowH = 26;
        // Zero symbols gives height 0, so on the first call the end is unchanged and the method
        // returns before moving anything.
        int totalH     = _blockedSymbols.Count * rowH;
        _pnlBlockedList.Height = totalH;

        for (int i = 0; i < _blockedSymbols.Count; i++)
        {
            // Copied into a loop-local variable so each remove button's lambda captures its own
            // symbol rather than a shared index.
            string sym = _blockedSymbols[i];
            int rowY   = i * rowH;

            var lbl = new Label
            {
                Text      = sym,
                ForeColor = Red,
                BackColor = Color.Transparent,
                Font      = new Font("Courier New", 12, FontStyle.Bold, GraphicsUnit.Pixel),
                AutoSize  = true,
                Location  = new Point(8, rowY + 4),
            };

            // The remove button sits at x = 240 inside the 280 px list panel.
            var btnRm = new Button
            {
                Text      = "✕",
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(28, 22),
                Location  = new Point(240, rowY + 2),
                BackColor = BgBox,
                ForeColor = Dim,
                Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
                Cursor    = Cursors.Hand,
                TabStop   = false,
            };
            btnRm.FlatAppearance.BorderSize         = 0;
            btnRm.FlatAppearance.MouseOverBackColor = Red;
            btnRm.MouseEnter += (_, __) => btnRm.ForeColor = Color.White;
            btnRm.MouseLeave += (_, __) => btnRm.ForeColor = Dim;
            btnRm.Click      += (_, __) => OnBlockedRemoveClick(sym);

            _pnlBlockedList.Controls.Add(lbl);
            _pnlBlockedList.Controls.Add(btnRm);
        }

        // Shift all controls below the list by the difference in height. Tops are taken in
        // unscrolled panel coordinates (AutoScrollPosition.Y is minus the scroll offset).
        int scrollY   = _scrollPanel.AutoScrollPosition.Y;
        int freshEnd  = _pnlBlockedList.Bottom - scrollY;
        int oldEnd    = _blockedSectionEndY;
        // No change in height means no controls move, which is the case when an empty list is
        // loaded.
        if (freshEnd == oldEnd) return;
        // Worked example: with the list at unscrolled y 649, adding two symbols gives height 52
        // and freshEnd 701, so every control whose top was at or below 649 moves down 52. Removing
        // one later gives freshEnd 675, which moves the controls at or below 701 up 26.
        int shift = freshEnd - oldEnd;
        // The list panel itself is skipped because its top equals the old end and must stay where
        // it is.
        foreach (Control c in _scrollPanel.Controls)
            if (c != _pnlBlockedList && c.Top - scrollY >= oldEnd)
                c.Top += shift;
        // Stored so the next rebuild measures its shift from this end.
        _blockedSectionEndY = freshEnd;
    }

    // Strips .i .m .pro .ecn .stp .raw .cash .micro .mini .b .a .c suffixes.
    static string StripSuffixes(string sym)
    {
        // Upper-cases the symbol, removes at most one listed suffix (the first match in list
        // order), then cuts at the first dot after position 0. 'US30.cash' becomes 'US30',
        // 'GER40.X' loses '.X' through the dot rule, and '.M' on its own becomes empty, which
        // callers reject. A leading dot, as in '.X', is kept because the dot index must be greater
        // than 0.
        string s = sym.Trim().ToUpperInvariant();
        foreach (var suf in new[] { ".I",".M",".PRO",".ECN",".STP",".RAW",".CASH",".MICRO",".MINI",".B",".A",".C" })
            if (s.EndsWith(suf, StringComparison.Ordinal)) { s = s[..^suf.Length]; break; }
        int dot = s.IndexOf('.');
        if (dot > 0) s = s[..dot];
        return s;
    }

    // ── Lock ──────────────────────────────────────────────────────────────
    // brokerDate = server calendar date from hkb_daily_stats.json.
    // Passing the same date used for daily PnL/trade count resets keeps the lock
    // aligned with what the dashboard calls "today", eliminating local-clock skew.
    static void SaveLockState(bool locked, string brokerDate, int durationDays = 1)
    {
        // Writes the lock file with the start date, expiry and duration; any failure, such as an
        // unwritable folder, is swallowed and reported nowhere.
        try
        {
            // Falls back to the local calendar date when no broker date was given. An unparseable
            // broker date is still stored as locked_date, while the expiry is then counted from
            // the local date.
            string effective = !string.IsNullOrEmpty(brokerDate)
                ? brokerDate
                : DateTime.Today.ToString("yyyy-MM-dd");
            DateTime srvDate = DateTime.TryParseExact(effective, "yyyy-MM-dd",
                null, System.Globalization.DateTimeStyles.None, out var parsed)
                ? parsed : DateTime.Today;
            // The expiry is the start date plus durationDays. Starting from day D with 7 days
            // gives D+7, and LoadLockState treats that day as already unlocked.
            string expDate = srvDate.AddDays(durationDays).ToString("yyyy-MM-dd");
            // The CybeNo folder may not exist yet on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(LockFile)!);
            // The keys written here (locked, locked_date, locked_until and duration_days) are the
            // ones LoadLockState reads back.
            File.WriteAllText(LockFile, JsonConvert.SerializeObject(new
                { locked, locked_date = effective, locked_until = expDate, duration_days = durationDays },
                Newtonsoft.Json.Formatting.Indented));
        }
        catch { }
    }

    /// <summary>
    /// Lock state has its own file beside the settings JSON, so saving settings never touches it.
    /// </summary>
    static readonly string LockFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CybeNo", "risk_lock.json");

    /// <summary>
    /// Reads the lock file and decides whether the lock is active for the given broker date,
    /// returning the expiry or lock date and the duration for the UI. A missing or empty file,
    /// locked false, no usable date, or any read or cast error all give (false, "", 0).
    /// </summary>
    static (bool active, string untilDate, int durationDays) LoadLockState(string currentBrokerDate)
    {
        try
        {
            if (!File.Exists(LockFile))
                return (false, "", 0);

            dynamic? data = JsonConvert.DeserializeObject(File.ReadAllText(LockFile));
            if (data == null)
                return (false, "", 0);

            if (!(bool)(data.locked ?? false))
                return (false, "", 0);

            string? untilDate = (string)data.locked_until;
            // When duration_days is missing, the duration reads as 1, which makes ApplyLockUI use
            // the one-day wording.
            int durDays = (int)(data.duration_days ?? 1);

            if (untilDate != null)
            {
                // Dates are compared as ordinal strings, which orders them correctly because
                // yyyy-MM-dd is zero-padded; the lock holds while the current date sorts before
                // the expiry.
                bool active = string.IsNullOrEmpty(currentBrokerDate)
                    ? true  // no broker date – fail locked for safety
                    : string.Compare(currentBrokerDate, untilDate, StringComparison.Ordinal) < 0;
                return (active, untilDate, durDays);
            }

            // Files without an expiry carry only the lock date; the lock holds through that day.
            string? lockedDate = (string)data.locked_date;
            if (lockedDate != null)
            {
                // This check uses <=, so the lock date itself is still locked, and it reports a
                // duration of 1 so ApplyLockUI uses the midnight wording.
                bool active = string.IsNullOrEmpty(currentBrokerDate)
                    ? true
                    : string.Compare(currentBrokerDate, lockedDate, StringComparison.Ordinal) <= 0;
                return (active, lockedDate, 1);
            }

            return (false, "", 0);
        }
        catch
        {
            return (false, "", 0);
        }
    }

    /// <summary>
    /// Returns only the active flag; an empty date counts as locked whenever the file says locked.
    /// </summary>
    public static bool IsCurrentlyLocked(string currentBrokerDate = "")
        => LoadLockState(currentBrokerDate).active;

    /// <summary>
    /// Greys out the limit boxes, the blocked-symbol controls, the kill option, Save and Reset. It
    /// also turns the Lock button into a disabled red label that states how long the lock lasts, as
    /// read back from the lock file.
    /// </summary>
    void ApplyLockUI()
    {
        _txtLoss.Enabled    = false;
        _txtProfit.Enabled  = false;
        _txtTrades.Enabled  = false;
        _txtStreak.Enabled  = false;
        _txtTrail.Enabled   = false;
        _chkLoss.Enabled    = false;
        _chkProfit.Enabled  = false;
        _chkTrades.Enabled  = false;
        _chkStreak.Enabled  = false;
        _chkTrail.Enabled   = false;
        _txtBlockedAdd.Enabled       = false;
        _btnBlockedAdd.Enabled       = false;
        _chkBlockedAutoClose.Enabled = false;
        _chkKillMt5.Enabled          = false;
        _txtKillDelay.Enabled        = false;
        _btnSave.Enabled             = false;
        _btnReset.Enabled            = false;
        _btnReset.BackColor = ColorTranslator.FromHtml("#1A2038");
        _btnReset.ForeColor = ColorTranslator.FromHtml("#4A5878");

        // Button and banner show the days remaining until the lock expires.
        var lockInfo = LoadLockState(_brokerDate);
        string? until = lockInfo.untilDate;
        // One-day locks, and lock files with no duration_days, use the until-midnight wording.
        if (lockInfo.durationDays <= 1)
        {
            _btnLock.Text       = Loc.T("risk.lock_btn_midnight");
            _lblLockBanner.Text = Loc.T("risk.lock_banner_midnight");
        }
        else
        {
            int daysLeft = 0;
            // Days left are counted from the local date to the expiry and clamped at 0; a lock
            // expiring seven local days ahead shows 7 with the plural ending, and an unparseable
            // date shows 0.
            if (DateTime.TryParseExact(until, "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.None, out var untilDt))
                daysLeft = Math.Max(0, (int)(untilDt - DateTime.Today).TotalDays);
            // The last argument supplies the plural ending: upper-case S for the button,
            // lower-case s for the banner, and empty when exactly one day is left.
            _btnLock.Text       = string.Format(Loc.T("risk.lock_btn_days"), daysLeft, daysLeft == 1 ? "" : "S");
            _lblLockBanner.Text = string.Format(Loc.T("risk.lock_banner_days"), until, daysLeft, daysLeft == 1 ? "" : "s");
        }

        _btnLock.BackColor = Red;
        _btnLock.ForeColor = Color.White;
        _btnLock.FlatAppearance.BorderColor = Red;
        _btnLock.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, Red.R, Red.G, Red.B);
        _btnLock.Enabled   = false;   // already locked; can't re-lock while locked
        _lblLockBanner.Visible = true;
    }

    /// <summary>
    /// Reverses ApplyLockUI for the same controls, restores the Lock button's amber look and text,
    /// and hides the banner.
    /// </summary>
    void RemoveLockUI()
    {
        _txtLoss.Enabled    = true;
        _txtProfit.Enabled  = true;
        _txtTrades.Enabled  = true;
        _txtStreak.Enabled  = true;
        _txtTrail.Enabled   = true;
        _chkLoss.Enabled    = true;
        _chkProfit.Enabled  = true;
        _chkTrades.Enabled  = true;
        _chkStreak.Enabled  = true;
        _chkTrail.Enabled   = true;
        _txtBlockedAdd.Enabled       = true;
        _btnBlockedAdd.Enabled       = true;
        _chkBlockedAutoClose.Enabled = true;
        _chkKillMt5.Enabled          = true;
        _txtKillDelay.Enabled        = true;
        _btnSave.Enabled             = true;
        _btnReset.Enabled            = true;
        _btnLock.Text      = Loc.T("risk.btn_lock");
        _btnLock.BackColor = Color.FromArgb(40, 30, 0);
        _btnLock.ForeColor = Amber;
        _btnLock.FlatAppearance.BorderColor = Amber;
        _btnLock.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 255, 179, 0);
        _btnLock.Enabled   = true;   // free — user can lock to end the day
        _lblLockBanner.Visible = false;
    }

    /// <summary>
    /// Locks the current settings in two dialogs: a duration picker with sanity warnings, then a
    /// typed CONFIRM. Only after both does it save pending edits, write the lock file, show the
    /// locked look and close.
    /// </summary>
    void OnLockClick(object sender, EventArgs e)
    {
        // ── Step 1: Pick duration: 1 day / 7 days / 30 days / custom ──
        int days;
        using (var pickForm = new Form())
        {
            pickForm.Text            = Loc.T("risk.lock_picker_title");
            pickForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            pickForm.StartPosition   = FormStartPosition.CenterParent;
            pickForm.Size            = new Size(340, 210);
            pickForm.MaximizeBox     = false;
            pickForm.MinimizeBox     = false;
            pickForm.BackColor       = Color.FromArgb(24, 26, 31);

            var lblDays = new Label
            {
                Text      = Loc.T("risk.lock_picker_prompt"),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel),
                AutoSize  = true,
                Location  = new Point(15, 12),
            };

            // Durations run from 1 to 365 days; the preset buttons below only set this value.
            var nudDays = new NumericUpDown
            {
                Minimum     = 1,
                Maximum     = 365,
                Value       = 1,
                Location    = new Point(15, 42),
                Size        = new Size(80, 28),
                Font        = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel),
                BackColor   = Color.FromArgb(36, 38, 44),
                ForeColor   = Color.White,
            };

            int bx = 110;
            // Presets are laid out 70 px apart starting at x = 110, and each click captures its
            // own dur value.
            foreach (var (lbl, dur) in new[] { ("1 Day", 1), ("7 Days", 7), ("30 Days", 30) })
            {
                // Only the first preset has its own localized label; the others format their day
                // count into a shared string.
                var btn = new Button
                {
                    Text      = lbl == "1 Day" ? Loc.T("risk.lock_picker_1day") : string.Format(Loc.T("risk.lock_picker_ndays"), dur),
                    FlatStyle = FlatStyle.Flat,
                    Size      = new Size(64, 28),
                    Location  = new Point(bx, 42),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(50, 50, 55),
                    Font      = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel),
                    Cursor    = Cursors.Hand,
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
                btn.Click += (_, __) => nudDays.Value = dur;
                pickForm.Controls.Add(btn);
                bx += 70;
            }

            var btnNext = new Button
            {
                Text      = Loc.T("risk.lock_picker_next"),
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(80, 30),
                Location  = new Point(130, 130),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(140, 20, 20),
                DialogResult = DialogResult.OK,
            };

            var btnPickCancel = new Button
            {
                Text      = Loc.T("risk.lock_picker_cancel"),
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(80, 30),
                Location  = new Point(220, 130),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 60, 60),
                DialogResult = DialogResult.Cancel,
            };

            pickForm.Controls.AddRange(new Control[] { lblDays, nudDays, btnNext, btnPickCancel });
            pickForm.AcceptButton = btnNext;
            pickForm.CancelButton = btnPickCancel;

            // Closing or cancelling the picker leaves everything unchanged.
            if (pickForm.ShowDialog(this) != DialogResult.OK) return;
            // Read before the picker is disposed at the end of the using block.
            days = (int)nudDays.Value;

            // ── Validation: warn on dangerous settings ──
            var warnings = new List<string>();
            // The checks read the boxes as they are now, saved or not. Text that fails to parse
            // counts as 0, so an enabled but empty box gets the halt-immediately warning.
            if (_chkLoss.Checked)
            {
                double lossV = double.TryParse(_txtLoss.Text, out var lv) ? lv : 0;
                // A loss limit of 0 or less is flagged as halting at once, and anything under 5 as
                // very small.
                if (lossV <= 0)
                    warnings.Add($"Daily loss limit is ${lossV:0.##} (will halt immediately)");
                else if (lossV < 5)
                    warnings.Add($"Daily loss limit is only ${lossV:0.##} (very small)");
            }
            if (_chkProfit.Checked)
            {
                double profitV = double.TryParse(_txtProfit.Text, out var pv) ? pv : 0;
                if (profitV <= 0)
                    warnings.Add($"Daily profit target is ${profitV:0.##} (will halt immediately)");
            }
            if (_chkTrades.Checked)
            {
                int tradesV = int.TryParse(_txtTrades.Text, out var tv) ? tv : 0;
                if (tradesV <= 0)
                    warnings.Add($"Max trades is {tradesV} (will halt immediately)");
            }
            if (_chkStreak.Checked)
            {
                int streakV = int.TryParse(_txtStreak.Text, out var sv) ? sv : 0;
                if (streakV <= 0)
                    warnings.Add($"Max losing streak is {streakV} (will halt immediately)");
            }
            if (_chkTrail.Checked)
            {
                double trailV = double.TryParse(_txtTrail.Text, out var trv) ? trv : 0;
                if (trailV <= 0)
                    warnings.Add($"Trailing drawdown is ${trailV:0.##} (will halt immediately)");
            }
            // Counts only the loss, profit, trades, streak and trailing checkboxes.
            if (!_chkLoss.Checked && !_chkProfit.Checked && !_chkTrades.Checked && !_chkStreak.Checked && !_chkTrail.Checked)
                warnings.Add("No risk limits are enabled (locking empty settings)");

            // Warnings are shown only for locks longer than one day, so a one-day lock skips this
            // prompt even when there are warnings; answering No cancels the lock.
            if (warnings.Count > 0 && days > 1)
            {
                var warnMsg = "WARNING — these settings look wrong:\n\n" + string.Join("\n", warnings.Select(w => "  • " + w))
                            + $"\n\nYou are about to lock these for {days} days.\nContinue anyway?";
                if (MessageBox.Show(warnMsg, "Settings Validation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
        }

        // ── Step 2: Final confirmation with typed CONFIRM ──
        DateTime srv = string.IsNullOrEmpty(_brokerDate)
            ? DateTime.Today
            : (DateTime.TryParseExact(_brokerDate, "yyyy-MM-dd", null,
                System.Globalization.DateTimeStyles.None, out var p) ? p : DateTime.Today);
        // The unlock date is computed from the broker date in the same way SaveLockState computes
        // locked_until, so the dialog shows the date that will be written; a 30-day lock shows the
        // broker date plus 30 days.
        srv = srv.AddDays(days);
        string unlockDate = srv.ToString("yyyy-MM-dd");

        using var form = new Form();
        form.Text            = Loc.T("risk.lock_confirm_title");
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition   = FormStartPosition.CenterParent;
        form.Size            = new Size(440, 200);
        form.MaximizeBox     = false;
        form.MinimizeBox     = false;
        form.BackColor       = Color.FromArgb(24, 26, 31);

        // One-day locks show the midnight wording; longer locks show the day count and the unlock
        // date.
        string untilLabel = days == 1
            ? Loc.T("risk.lock_confirm_midnight")
            : string.Format(Loc.T("risk.lock_confirm_days"), days, unlockDate);
        var lblMsg = new Label
        {
            Text      = string.Format(Loc.T("risk.lock_confirm_msg"), untilLabel),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = false,
            Size      = new Size(400, 85),
            Location  = new Point(15, 12),
        };

        var txtConfirm = new TextBox
        {
            Location  = new Point(15, 102),
            Size      = new Size(160, 26),
            Font      = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel),
            BackColor = Color.FromArgb(36, 38, 44),
            ForeColor = Color.White,
        };

        var btnOk = new Button
        {
            Text      = Loc.T("risk.lock_confirm_btn"),
            Location  = new Point(220, 100),
            Size      = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(140, 20, 20),
            DialogResult = DialogResult.OK,
        };

        var btnCancel = new Button
        {
            Text      = Loc.T("risk.lock_confirm_cancel"),
            Location  = new Point(310, 100),
            Size      = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(60, 60, 60),
            DialogResult = DialogResult.Cancel,
        };

        form.Controls.AddRange(new Control[] { lblMsg, txtConfirm, btnOk, btnCancel });
        form.AcceptButton = btnOk;
        form.CancelButton = btnCancel;

        // Cancelling here also leaves everything unchanged.
        if (form.ShowDialog(this) != DialogResult.OK) return;

        // The word is matched after trimming and ignoring case, so ' confirm ' passes; anything
        // else shows a warning and locks nothing.
        if (!txtConfirm.Text.Trim().Equals("CONFIRM", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(Loc.T("risk.lock_failed"), "CybeNo",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The values checked above are the ones locked: unsaved edits are saved first, and a
        // failed save (shown in the status line) locks nothing. The lock file is written next,
        // then the locked look is applied, then the window closes. ApplyLockUI re-reads the file
        // to word its banner.
        if (_dirty) SaveSettings();
        if (_dirty) return;
        SaveLockState(true, _brokerDate, days);
        ApplyLockUI();
        // Closing here goes through OnFormClosing, which raises no unsaved prompt because the form
        // is clean and now locked.
        Close();
    }

    /// <summary>
    /// Fills the controls from the settings JSON, using built-in defaults for missing keys; a
    /// missing or empty file leaves the controls as built. An exception stops loading where it
    /// happens and is swallowed, so controls set before the bad value keep what was loaded and
    /// later ones keep their defaults.
    /// </summary>
    void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return;
            dynamic? s = JsonConvert.DeserializeObject(File.ReadAllText(SettingsFile));
            if (s == null) return;
            // Amounts show up to two decimals with no trailing zeros: 100 shows '100' and 12.5
            // shows '12.5'.
            _txtLoss.Text   = ((double)(s.daily_loss_limit         ?? 100d)).ToString("0.##");
            _txtProfit.Text = ((double)(s.daily_profit_target      ?? 200d)).ToString("0.##");
            _txtTrades.Text = ((int)   (s.max_trades_per_day       ?? 20)).ToString();
            _txtStreak.Text = ((int)   (s.max_losing_streak         ?? 3)).ToString();
            _txtTrail.Text  = ((double)(s.trailing_loss_amount     ?? 50d)).ToString("0.##");
            _txtMaxLots.Text = ((double)(s.max_total_lots_amount   ?? 10d)).ToString("0.##");
            // SetChk also sets the colour; the enable flags default to off, so a file without them
            // shows every limit disabled.
            SetChk(_chkLoss,    (bool)(s.daily_loss_enabled        ?? false));
            SetChk(_chkProfit,  (bool)(s.daily_profit_enabled      ?? false));
            SetChk(_chkTrades,  (bool)(s.max_trades_enabled        ?? false));
            SetChk(_chkStreak,  (bool)(s.max_losing_streak_enabled ?? false));
            SetChk(_chkTrail,   (bool)(s.trailing_loss_enabled     ?? false));
            SetChk(_chkMaxLots,  (bool)(s.max_total_lots_enabled   ?? false));
            SetChk(_chkClosePos, (bool)(s.close_positions_on_limit  ?? true));
            SetChk(_chkDisarm,   (bool)(s.disable_armed_on_limit    ?? true));
            SetChk(_chkAlert,    (bool)(s.show_alert_on_limit       ?? true));
            SetChk(_chkEmail,       (bool)(s.email_alert_enabled          ?? false));
            bool killMt5Enabled = (bool)(s.kill_mt5_on_limit ?? false);
            // Set after _chkClosePos, so a file with the kill option on and close-positions off
            // ends up with close-positions ticked by the kill checkbox handler.
            _chkKillMt5.Checked = killMt5Enabled;
            _chkKillMt5.ForeColor = killMt5Enabled ? Red : Dim;
            _txtKillDelay.Text = ((int)(s.kill_mt5_delay_seconds ?? 60)).ToString();
            bool baEnabled = (bool)(s.blocked_autoclose_enabled ?? false);
            _chkBlockedAutoClose.Checked   = baEnabled;
            _chkBlockedAutoClose.ForeColor = baEnabled ? Red : Dim;
            // Ticking this fires the handler that sets _dirty, which the Shown handler clears
            // after loading.
            bool requireJournal = (bool)(s.require_journal_before_trade ?? false);
            _chkRequireJournal.Checked   = requireJournal;
            _chkRequireJournal.ForeColor = requireJournal ? Amber : Dim;

            // The CSV is split on commas, each entry is normalized with StripSuffixes, and empty
            // or repeated results are dropped: 'nas100.cash, NAS100,,us30' loads as NAS100 and
            // US30.
            _blockedSymbols.Clear();
            string blockedCsv = (string)(s.blocked_symbols_csv ?? "");
            if (!string.IsNullOrWhiteSpace(blockedCsv))
                foreach (string sym in blockedCsv.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string normalized = StripSuffixes(sym.Trim());
                    if (normalized.Length > 0 && !_blockedSymbols.Contains(normalized))
                        _blockedSymbols.Add(normalized);
                }

            // Rebuilt even when the list is empty; with no rows the height stays 0 and nothing
            // moves.
            RebuildBlockedListUI();
        }
        catch { }
    }

    /// <summary>
    /// Colours the box Green when ticked and Dim when not.
    /// </summary>
    static void SetChk(CheckBox chk, bool value)
    {
        // Assigning a different value fires the box's CheckedChanged handlers, so linked behaviour
        // such as dirty marking still runs.
        chk.Checked   = value;
        chk.ForeColor = value ? Green : Dim;
    }

    /// <summary>
    /// Parses every box, substituting defaults for unparseable text, writes the full settings JSON,
    /// then tells the host and marks the form clean. On failure, the exception message goes to the
    /// status line in red and _dirty stays set, which OnLockClick relies on.
    /// </summary>
    void SaveSettings()
    {
        try
        {
            // The fallbacks match the LoadSettings defaults: an empty loss box saves 100 and an
            // empty trades box saves 20. Parsing uses the current culture.
            double dailyLoss   = double.TryParse(_txtLoss.Text,    out var d) ? d : 100;
            double dailyProfit = double.TryParse(_txtProfit.Text,  out var p) ? p : 200;
            int    maxTrades   = int.TryParse(_txtTrades.Text,     out var tc) ? tc : 20;
            int    maxStreak   = int.TryParse(_txtStreak.Text,     out var s) ? s : 3;
            double trail       = double.TryParse(_txtTrail.Text,   out var tr) ? tr : 50;
            double maxLots      = double.TryParse(_txtMaxLots.Text,    out var ml) ? ml : 10;
            int    killDelay    = int.TryParse(_txtKillDelay.Text,    out var kd) ? kd : 60;
            // The kill delay is never saved below 5 seconds: '2' and '0' both save as 5.
            if (killDelay < 5) killDelay = 5;

            // Symbols are normalized and deduplicated again before joining, so the list NAS100,
            // US30 saves as 'NAS100,US30'.
            string blockedCsv = string.Join(",", _blockedSymbols.Select(s => StripSuffixes(s)).Where(s => s.Length > 0).Distinct());

            // Creates the settings folder on first save; a folder that already exists is fine.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(new
            {
                daily_loss_limit                = dailyLoss,
                daily_loss_enabled              = _chkLoss.Checked,
                daily_profit_target             = dailyProfit,
                daily_profit_enabled            = _chkProfit.Checked,
                max_trades_per_day              = maxTrades,
                max_trades_enabled              = _chkTrades.Checked,
                max_losing_streak               = maxStreak,
                max_losing_streak_enabled       = _chkStreak.Checked,
                trailing_loss_amount            = trail,
                trailing_loss_enabled           = _chkTrail.Checked,
                max_total_lots_amount           = maxLots,
                max_total_lots_enabled          = _chkMaxLots.Checked,
                close_positions_on_limit        = _chkClosePos.Checked,
                disable_armed_on_limit          = _chkDisarm.Checked,
                show_alert_on_limit             = _chkAlert.Checked,
                email_alert_enabled             = _chkEmail.Checked,
                email_recipient                 = "",
                blocked_symbols_csv             = blockedCsv,
                blocked_autoclose_enabled       = _chkBlockedAutoClose.Checked,
                kill_mt5_on_limit               = _chkKillMt5.Checked,
                kill_mt5_delay_seconds          = killDelay,
                require_journal_before_trade    = _chkRequireJournal.Checked,
            }, Newtonsoft.Json.Formatting.Indented));

            // The host callback runs before _dirty is cleared, so an exception thrown by it lands
            // in the catch below and leaves the form dirty.
            _onSettingsSaved?.Invoke();
            _dirty = false;
            _lblStatus.Text      = Loc.T("risk.saved");
            _lblStatus.ForeColor = Green;

            // A one-shot two-second timer restores the halted or allowed text, reading _halted at
            // tick time, and then disposes itself.
            var t = new Timer { Interval = 2000 };
            t.Tick += (_, __) =>
            {
                t.Stop(); t.Dispose();
                _lblStatus.Text      = _halted ? Loc.T("risk.status_halted") : Loc.T("risk.status_allowed");
                _lblStatus.ForeColor = _halted ? Red : Green;
            };
            t.Start();
        }
        catch (Exception ex)
        {
            // Catches failures from parsing the folder path, writing the file, or the host
            // callback alike.
            _lblStatus.Text      = "✗ " + ex.Message;
            _lblStatus.ForeColor = Red;
        }
    }

    /// <summary>
    /// Clears the trading halt after a Yes/No prompt that defaults to No, and does nothing while
    /// locked. Only the local flag and the status label change here; the rest is left to the
    /// _onReset callback.
    /// </summary>
    void OnResetClick()
    {
        // Returns silently while locked, in addition to ApplyLockUI having disabled the Reset
        // button.
        if (IsCurrentlyLocked(_brokerDate))
            return;

        var confirm = MessageBox.Show(
            Loc.T("risk.reset_msg"),
            Loc.T("risk.reset_title"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

        if (confirm != DialogResult.Yes) return;

        // Clear the halt flag in place and signal the host.
        _halted = false;
        _lblStatus.Text      = Loc.T("risk.status_allowed");
        _lblStatus.ForeColor = Green;
        _onReset?.Invoke();
    }

    /// <summary>
    /// Reads today's PnL, trade count and losing streak from hkb_daily_stats.json, in the folder
    /// that contains MainForm.QueueFolderPath, and passes them to UpdateProgress. Missing keys
    /// count as 0, and any read or parse failure skips this tick.
    /// </summary>
    void RefreshProgressFromFile()
    {
        try
        {
            // GetDirectoryName gives the parent of the queue folder path; if it returns null, the
            // empty string makes this a path relative to the working directory.
            string statsFile = Path.Combine(
                Path.GetDirectoryName(MainForm.QueueFolderPath) ?? "",
                "hkb_daily_stats.json");
            if (!File.Exists(statsFile)) return;
            dynamic? stats = JsonConvert.DeserializeObject(File.ReadAllText(statsFile));
            if (stats == null) return;
            double pnl      = (double)(stats.daily_pnl        ?? 0d);
            int    trades   = (int)   (stats.total_trades     ?? 0);
            int    streak   = (int)   (stats.consecutive_losses ?? 0);
            // The halt flag is passed through from _halted, so only a host call to UpdateProgress
            // or OnResetClick changes it.
            UpdateProgress(pnl, trades, streak, _halted);
        }
        catch { }
    }

    /// <summary>
    /// Refreshes the stored snapshot and the progress labels. It can be called from any thread: it
    /// returns early once the form is disposed or before its handle exists, and otherwise re-enters
    /// itself on the UI thread through a blocking Invoke.
    /// </summary>
    public void UpdateProgress(double pnl, int trades, int streak, bool halted)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) { Invoke(() => UpdateProgress(pnl, trades, streak, halted)); return; }
        _pnl    = pnl;
        _trades = trades;
        _streak = streak;
        _halted = halted;

        _lblPnlVal.Text      = PnlStr(pnl);
        // Zero PnL shows green, since PnlStr treats it as positive; a streak above 0 turns red.
        _lblPnlVal.ForeColor = pnl >= 0 ? Green : Red;
        _lblTradesVal.Text   = trades.ToString();
        _lblStreakVal.Text   = streak.ToString();
        _lblStreakVal.ForeColor = streak > 0 ? Red : Dim;
        _lblStatus.Text      = halted ? "● TRADING HALTED" : "● TRADING ALLOWED";
        _lblStatus.ForeColor = halted ? Red : Green;
    }

    /// <summary>
    /// Called by every watched control once the Shown handler has attached them.
    /// </summary>
    void MarkDirty() => _dirty = true;

    /// <summary>
    /// Asks about unsaved edits only when the settings are not locked: Yes saves and then closes,
    /// No discards and closes, and Cancel keeps the window open.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_dirty && !IsCurrentlyLocked(_brokerDate))
        {
            var result = MessageBox.Show(
                Loc.T("risk.unsaved_prompt"),
                Loc.T("risk.unsaved_title"),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                SaveSettings();
            }
            else if (result == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// The refresh timer exists only after Shown, hence the null checks; stopping it here keeps it
    /// from ticking into a closed form.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _refreshTimer?.Stop();
        _refreshTimer?.Dispose();
        base.OnFormClosed(e);
    }
}
