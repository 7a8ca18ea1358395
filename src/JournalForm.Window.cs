// Daily journal: a "before trading" mode (numbers, 8 commitments + signature)
// and an "after trading" mode.
internal sealed partial class JournalForm : Form
{
    /// <summary>
    /// Set once in the constructor: the caller's broker date, or today's local date as "yyyy-MM-dd"
    /// when the caller passes null or an empty string.
    /// </summary>
    private readonly string _brokerDate;

    // Called when the "before" side is saved.
    private readonly Action<bool> _onBeforeSaved;
    private bool _beforeCompleted;
    private bool _afterCompleted;
    private bool _loading;
    private Panel _pnlBefore = null!;
    private Panel _pnlAfter = null!;
    private Button _btnTabBefore = null!;
    private Button _btnTabAfter = null!;
    /// <summary>
    /// 0 selects the "before" tab and 1 the "after" tab; each tab button's Paint handler compares
    /// against its own index and draws the amber underline only when they match, and the tab
    /// buttons pass these same values to SwitchTab.
    /// </summary>
    private int _activeTab;
    private TextBox _txt1R = null!, _txtMaxRisk = null!, _txtSoftStop = null!;
    private TextBox _txtHardStop = null!, _txtMaxAttempts = null!, _txtEmotion = null!;
    /// <summary>
    /// Filled in BuildBeforePanel in the same order as its preKeys array, one checkbox per key;
    /// every change of any of them reruns UpdatePreStatus.
    /// </summary>
    private readonly CheckBox[] _preChecks = new CheckBox[8];
    private TextBox _txtSignature = null!;
    private Label _lblPreStatus = null!;
    private DataGridView _grid = null!;
    private TextBox _txtNetR = null!, _txtValidX = null!, _txtValidY = null!;
    private readonly CheckBox[] _violations = new CheckBox[10];
    private readonly Button[] _gradeButtons = new Button[4];
    private string _selectedGrade = "";
    private Label _lblResult = null!, _lblStreak = null!;
    private TextBox _txtChangeTomorrow = null!;
    private int _streakValue;
    private Button _btnSave = null!;
    private Label _lblStatus = null!;
    // Account this journal belongs to.
    private string _accountId;

    public JournalForm(string brokerDate, string accountId, Action<bool> onBeforeSaved)
    {
        // An empty or null brokerDate falls back to the machine's local date in ISO form, so the
        // journal always has a date key to work with.
        _brokerDate = string.IsNullOrEmpty(brokerDate) ? DateTime.Today.ToString("yyyy-MM-dd") : brokerDate;
        _accountId = accountId ?? "";
        _onBeforeSaved = onBeforeSaved;
        // Layout is suspended while the title bar and body are built, so adding dozens of controls
        // doesn't trigger a layout pass each; ResumeLayout(false) then PerformLayout runs one pass
        // at the end.
        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(520, 780);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgForm;
        // The title bar and tab strip are placed at fixed coordinates rather than docked, so this
        // top padding is what keeps the Fill host from sliding underneath them.
        Padding = new Padding(0, 68, 0, 0); // 68 px: 32 title bar + 36 tabs
        KeyPreview = true;
        // KeyPreview makes the form see Escape before the focused text box or checkbox does, so
        // Escape closes the form from anywhere inside it.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // With no system border, a 1 px frame is drawn by hand; Width - 1 and Height - 1 are
        // needed because DrawRectangle also covers the right and bottom edge pixels.
        Paint += (_, e) => { using var p = new Pen(BorderCol); e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); };
        BuildTitleBar();
        BuildBody();
        ResumeLayout(false);
        PerformLayout();
        // Loading waits until the form is shown. _loading is true while the stored values are
        // filled in, so handlers that check it can tell them apart from user edits; the load
        // clears it before its status updates, and changes count as edits again.
        Shown += async (_, _) =>
        {
            _loading = true;
            await LoadJournal();
            _loading = false;
        };
    }

    // ── Chrome ───────────────────────────────────────────────────────
    private void BuildTitleBar()
    {
        // 32 px high, matching the title-bar share of the form's top padding and the height of the
        // close button.
        var bar = new Panel { BackColor = BgForm, Location = new Point(0, 0), Size = new Size(520, 32) };
        var icon = new Label
        {
            Text = "📓",
            ForeColor = Amber,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 13f, GraphicsUnit.Point),
            AutoSize = true
        };
        var title = new Label
        {
            Text = Loc.T("journal.title"),
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 11f, GraphicsUnit.Point),
            AutoSize = true
        };
        var close = new Button
        {
            Text = "✕", FlatStyle = FlatStyle.Flat, Size = new Size(44, 32), Location = new Point(476, 0),
            BackColor = BgForm, ForeColor = Dim, Font = new Font("Segoe UI", 14f, GraphicsUnit.Point),
            Cursor = Cursors.Hand, TabStop = false
        };
        close.FlatAppearance.BorderSize = 0;
        close.FlatAppearance.MouseOverBackColor = Red;
        close.MouseEnter += (_, _) => close.ForeColor = Color.White;
        close.MouseLeave += (_, _) => close.ForeColor = Dim;
        close.Click += (_, _) => Close();
        // Icon and title are AutoSize, so their heights are only known at layout time; each is
        // centred in the 32 px bar, e.g. a 24 px label lands at y = (32 - 24) / 2 = 4, and the
        // title starts 4 px right of the icon.
        bar.Layout += (_, _) =>
        {
            icon.Location = new Point(12, (32 - icon.Height) / 2);
            title.Location = new Point(icon.Right + 4, (32 - title.Height) / 2);
        };
        // Drag state captured by the closures of all three controls, so a drag that starts on the
        // icon and continues over the bar behaves as one drag.
        var dragPt = Point.Empty;
        bool dragging = false;
        foreach (var c in new Control[] { bar, icon, title })
        {
            // The start point is stored in screen coordinates, not control-local ones, so the
            // moving form and the different source controls don't distort the offset.
            c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; dragPt = ((Control)s!).PointToScreen(e.Location); } };
            c.MouseMove += (s, e) =>
            {
                if (!dragging) return;
                var p = ((Control)s!).PointToScreen(e.Location);
                // Moves the form by the mouse delta since the last event: with dragPt (100,100)
                // and p (110,95) the form moves 10 px right and 5 px up; storing p as the new
                // dragPt keeps each move incremental.
                Location = new Point(Left + p.X - dragPt.X, Top + p.Y - dragPt.Y);
                dragPt = p;
            };
            c.MouseUp += (_, _) => dragging = false;
        }
        bar.Controls.AddRange(new Control[] { icon, title, close });
        Controls.Add(bar);
    }

    /// <summary>
    /// The footer, the absolutely placed tab strip and the Fill host are added in that order. Docking
    /// runs from the last control added, so the host is brought to the front: it is docked after
    /// the footer and takes only the space between the padding and the footer.
    /// </summary>
    private void BuildBody()
    {
        // Docked to the bottom and 52 px high; the 36 px save button at y = 8 leaves 8 px above
        // and below it.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = BgForm };
        footer.Controls.Add(new Panel { BackColor = BorderCol, Location = new Point(0, 0), Size = new Size(520, 1) });
        _btnSave = MakeBtn(Loc.T("journal.save_before"), new Point(16, 8), new Size(320, 36), BgBox, Green, Green);
        // SaveJournal is awaited inside the handler, so the form stays responsive while it runs.
        _btnSave.Click += async (_, _) => await SaveJournal();
        _lblStatus = new Label
        {
            Text = "",
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(344, 18)
        };
        footer.Controls.AddRange(new Control[] { _btnSave, _lblStatus });
        Controls.Add(footer);

        // Before trading / After trading (tabs)
        var tabs = new Panel { Location = new Point(0, 32), Size = new Size(520, 36), BackColor = BgForm };
        // 1 px separator on the strip's last row (y = 35); the 35 px tab buttons stop just above
        // it.
        tabs.Controls.Add(new Panel { BackColor = BorderCol, Location = new Point(0, 35), Size = new Size(520, 1) });
        _btnTabBefore = new Button
        {
            Text = "▸ " + Loc.T("journal.tab_before"), FlatStyle = FlatStyle.Flat, Size = new Size(260, 35),
            Location = new Point(0, 0), ForeColor = Amber, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Cursor = Cursors.Hand, TabStop = false, TextAlign = ContentAlignment.MiddleCenter
        };
        _btnTabBefore.FlatAppearance.BorderSize = 0;
        // Alpha 15 gives a faint amber tint on hover over the transparent tab.
        _btnTabBefore.FlatAppearance.MouseOverBackColor = Color.FromArgb(15, 255, 179, 0);
        _btnTabBefore.Paint += (s, e) =>
        {
            // Draws the 2 px underline at y = 33, the last two rows of the 35 px button, and only
            // while this tab is active.
            if (_activeTab != 0) return;
            using var amber = new SolidBrush(Amber);
            e.Graphics.FillRectangle(amber, 0, 33, 260, 2); // amber line under the active tab
        };
        _btnTabBefore.Click += (_, _) => SwitchTab(0);
        _btnTabAfter = new Button
        {
            Text = "▸ " + Loc.T("journal.tab_after"), FlatStyle = FlatStyle.Flat, Size = new Size(260, 35),
            Location = new Point(260, 0), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Cursor = Cursors.Hand, TabStop = false, TextAlign = ContentAlignment.MiddleCenter
        };
        _btnTabAfter.FlatAppearance.BorderSize = 0;
        _btnTabAfter.FlatAppearance.MouseOverBackColor = Color.FromArgb(15, 255, 179, 0);
        _btnTabAfter.Paint += (s, e) =>
        {
            if (_activeTab != 1) return;
            using var amber = new SolidBrush(Amber);
            e.Graphics.FillRectangle(amber, 0, 33, 260, 2);
        };
        _btnTabAfter.Click += (_, _) => SwitchTab(1);
        tabs.Controls.AddRange(new Control[] { _btnTabBefore, _btnTabAfter });
        Controls.Add(tabs);

        // Panels (scrolling) — order: a Fill control added earlier stays behind
        var host = new Panel { Dock = DockStyle.Fill, BackColor = BgForm };
        // Both panels fill the host and scroll on their own; only one is meant to be visible at a
        // time.
        _pnlBefore = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BgForm };
        // Starts hidden so the "before" panel shows first, matching _activeTab's initial value of
        // 0.
        _pnlAfter = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BgForm, Visible = false };
        BuildBeforePanel();
        BuildAfterPanel();
        host.Controls.Add(_pnlAfter);
        host.Controls.Add(_pnlBefore);
        Controls.Add(host);
        host.BringToFront();
    }

    private void BuildBeforePanel()
    {
        // Running vertical cursor for the "before" panel: sections add at y and then advance it,
        // and helpers that take ref y advance it themselves.
        int y = 0;
        // ── [01] Your numbers ──
        _pnlBefore.Controls.Add(new Label
        {
            Text = Loc.T("journal.numbers_title"), ForeColor = Amber, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 16f, FontStyle.Bold), AutoSize = true,
            Location = new Point(16, y + 10)
        });
        _pnlBefore.Controls.Add(new Label
        {
            Text = Loc.T("journal.numbers_subtitle"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, GraphicsUnit.Point), AutoSize = true,
            Location = new Point(16, y + 32)
        });
        // 50 px covers the title (at y + 10) and subtitle (at y + 32); the following steps add 1
        // px for the divider and an 8 px gap.
        y += 50;
        DividerOn(_pnlBefore, y);
        y += 1;
        y += 8;
        // Each InputPair call builds one row of two labelled inputs, returning the left box and
        // handing back the right one through out; three calls give the six number fields.
        _txt1R = InputPair(_pnlBefore, ref y, Loc.T("journal.one_r"), "$", Green, Loc.T("journal.max_risk"), "$", Green, out _txtMaxRisk);
        _txtSoftStop = InputPair(_pnlBefore, ref y, Loc.T("journal.soft_stop"), "$", Amber, Loc.T("journal.hard_stop"), "$", Red, out _txtHardStop);
        _txtMaxAttempts = InputPair(_pnlBefore, ref y, Loc.T("journal.max_attempts"), "", Blue, Loc.T("journal.no_trade_emo"), "", Red, out _txtEmotion);
        y += 4;
        DividerOn(_pnlBefore, y);
        y += 1;

        // ── [02] Pre-Trading Checklist ──
        y += 8;
        _pnlBefore.Controls.Add(new Label
        {
            Text = Loc.T("journal.pre_title"), ForeColor = Green, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true,
            Location = new Point(16, y)
        });
        _pnlBefore.Controls.Add(new Label
        {
            Text = Loc.T("journal.pre_subtitle"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, GraphicsUnit.Point), AutoSize = true,
            Location = new Point(16, y + 20)
        });
        y += 40;
        string[] preKeys =
        {
            "journal.pre_slept", "journal.pre_calm", "journal.pre_not_recovering", "journal.pre_no_pressure",
            "journal.pre_clear_plan", "journal.pre_know_stops", "journal.pre_accept_red", "journal.pre_accept_zero"
        };
        // The bound of 8 must match both preKeys and the _preChecks array length, or indexing
        // would fail.
        for (int i = 0; i < 8; i++)
        {
            _preChecks[i] = MakeCheckbox(_pnlBefore, ref y, Loc.T(preKeys[i]), false, Amber);
            _preChecks[i].CheckedChanged += (_, _) => UpdatePreStatus();
        }
        y += 6;
        DividerOn(_pnlBefore, y);
        y += 1;

        // ── Commitment ──
        y += 8;
        _pnlBefore.Controls.Add(new Label
        {
            Text = Loc.T("journal.commitment"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Italic), AutoSize = true,
            Location = new Point(20, y)
        });
        y += 18;
        _pnlBefore.Controls.Add(new Label
        {
            Text = Loc.T("journal.signature"), ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold), AutoSize = true,
            Location = new Point(20, y + 6)
        });
        // The input sits at y + 22, below the signature label at y + 6; the later y += 66 leaves
        // room for both before the divider.
        _txtSignature = MakeInput(_pnlBefore, new Point(20, y + 22), 240, Green);
        // Signature edits also trigger UpdatePreStatus, so the status label reacts to the
        // checklist and the signature alike.
        _txtSignature.TextChanged += (_, _) => UpdatePreStatus();
        y += 66;
        DividerOn(_pnlBefore, y);
        y += 1;

        // Checklist status
        y += 8;
        _lblPreStatus = new Label
        {
            Text = string.Format(Loc.T("journal.pre_incomplete_fmt"), 0), ForeColor = Amber,
            BackColor = Color.Transparent, Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            AutoSize = true, Location = new Point(20, y)
        };
        _pnlBefore.Controls.Add(_lblPreStatus);
        y += 30;
    }
}
