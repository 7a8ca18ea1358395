/*
 * Builds a borderless, always-on-top panel that edits the copier settings loaded at construction
 * and writes them back after each change. The constructor makes sure every running terminal has a
 * settings entry. It then lays out one row of role, lot mode, value, risk-eq, slippage and age
 * controls per terminal and wires each row's handler to copy its controls into that terminal's
 * settings object. Every edit, the ON/OFF toggle and KILL all go through ApplyAndSave, which
 * validates before saving; turning ON also requires a clean validation and a confirmed preflight.
 * A one-second timer rebuilds the status line from the master's heartbeat and the followers'
 * latency and pending-stop data.
 */
using System.Globalization;

/// <summary>
/// Copier control panel — borderless: per-terminal role/lot-mode/value/risk-eq/slippage/age,
/// a global ON/OFF button, KILL, PREFLIGHT CHECK, and a live status line (heartbeat age, last latency,
/// pending stop retries). Reads/writes CopierConfig.
/// </summary>
internal class CopierForm : Form
{
    private static readonly Color BgForm    = Color.FromArgb(8, 10, 15);
    private static readonly Color BgBox     = Color.FromArgb(13, 16, 24);
    private static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    private static readonly Color Green = Color.FromArgb(0, 255, 136), Red = Color.FromArgb(255, 51, 85),
                                  Amber = Color.FromArgb(255, 179, 0), Dim = Color.FromArgb(74, 90, 112),
                                  White = Color.FromArgb(232, 244, 255);
    /// <summary>
    /// The one settings object that every row handler, button and status refresh reads and mutates;
    /// ApplyAndSave is what persists it.
    /// </summary>
    private readonly CopierSettings _s;
    private readonly List<(string login, string label)> _terminals;
    private readonly Button _btnOnOff;
    private readonly Label _lblError, _lblStatus;
    private readonly System.Windows.Forms.Timer _statusTimer;
    /// <summary>
    /// True while the constructor sets each control's initial index or value, so the row handlers
    /// return early and opening the form triggers no save.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Cursor position inside the pressed control at mouse-down; moves are applied as offsets from
    /// this point.
    /// </summary>
    private Point _dragStart;

    public event Action? SettingsChanged;

    public CopierForm(List<(string login, string label)> runningAccounts)
    {
        _terminals = runningAccounts;
        // Falls back to default settings when Load returns null.
        _s = CopierConfig.Load() ?? new CopierSettings();
        // make sure every running terminal has an entry (label kept fresh for display)
        foreach (var (login, label) in _terminals)
        {
            // Existing entries keep their saved settings and only get a refreshed label; entries
            // for logins not running now are left untouched.
            if (!_s.Accounts.TryGetValue(login, out var t)) _s.Accounts[login] = t = new CopierTerminalSettings();
            t.Label = label;
        }

        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        // Height grows by 34 px per terminal row, with at least one row reserved so the
        // no-terminals notice fits; for example, 3 terminals give 236 + 102 = 338.
        int rows = Math.Max(1, _terminals.Count);
        ClientSize = new Size(800, 236 + rows * 34);
        BackColor = BgForm;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        // With no system border, this 1-px rectangle is the form's only outline.
        Paint += (_, e) => { using var pen = new Pen(BorderCol); e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };
        // Without a title bar, the form background and the title label are the drag handles.
        MouseDown += DragForm;

        var title = new Label { Text = Loc.T("copier.title"), ForeColor = Green, Font = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true, Location = new Point(16, 12), BackColor = Color.Transparent };
        title.MouseDown += DragForm;
        var subtitle = new Label { Text = Loc.T("copier.subtitle"), ForeColor = Dim, Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel), Location = new Point(16, 34), Size = new Size(768, 16), BackColor = Color.Transparent };
        Controls.Add(title); Controls.Add(subtitle);

        // ON/OFF + KILL + PREFLIGHT
        _btnOnOff = MakeButton("", 140);
        _btnOnOff.Location = new Point(16, 58);
        _btnOnOff.Click += (_, _) =>
        {
            // Switching off skips validation so a stop can always be issued.
            if (_s.Enabled) { _s.Enabled = false; ApplyAndSave(); }
            else
            {
                // Order matters: a validation error is shown and the copier stays off, then the
                // preflight must be confirmed, and only after both is Enabled set.
                var err = CopierConfig.Validate(_s);
                if (err.Length > 0) { _lblError.Text = err; return; }
                if (!ConfirmPreflight(confirmForOn: true)) return;
                _s.Enabled = true; ApplyAndSave();
            }
        };
        var btnKill = MakeButton(Loc.T("copier.kill"), 190);
        btnKill.ForeColor = Red; btnKill.FlatAppearance.BorderColor = Red;
        btnKill.Location = new Point(164, 58);
        btnKill.Click += (_, _) =>
        {
            // Defaults to No (Button2), so pressing Enter does not kill by accident.
            if (MessageBox.Show(this, Loc.T("copier.kill_confirm"), "CybeNo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // KillSeq is bumped on every confirmed kill, so each one yields a new value in the
            // saved settings even when the copier was already off.
            _s.Enabled = false; _s.KillSeq++; ApplyAndSave();
        };
        var btnPre = MakeButton(Loc.T("copier.preflight_btn"), 130);
        btnPre.ForeColor = Amber; btnPre.FlatAppearance.BorderColor = Amber;
        btnPre.Location = new Point(362, 58);
        // The result is ignored: with confirmForOn false, ConfirmPreflight never returns true, and
        // the button only shows the dialog.
        btnPre.Click += (_, _) => ConfirmPreflight(false);
        Controls.Add(_btnOnOff); Controls.Add(btnKill); Controls.Add(btnPre);

        // terminal table
        int y = 100;
        AddHeader(Loc.T("copier.col_terminal"), 16, y, 200);
        AddHeader(Loc.T("copier.col_role"),     220, y, 90);
        AddHeader(Loc.T("copier.col_lots"),     316, y, 120);
        AddHeader(Loc.T("copier.col_value"),    442, y, 64);
        AddHeader(Loc.T("copier.col_riskeq"),   512, y, 80);
        AddHeader(Loc.T("copier.col_slip"),     598, y, 90);
        AddHeader(Loc.T("copier.col_age"),      694, y, 90);
        y += 20;

        _loading = true;
        if (_terminals.Count == 0)
        {
            Controls.Add(new Label { Text = Loc.T("copier.no_terminals"), ForeColor = Amber, AutoSize = false, Size = new Size(768, 30), Location = new Point(16, y + 4), Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel) });
        }
        foreach (var (login, label) in _terminals)
        {
            // The entry is guaranteed here because the constructor loop above added any missing
            // login.
            var t = _s.Accounts[login];
            Controls.Add(new Label { Text = label, ForeColor = White, Location = new Point(16, y + 6), Size = new Size(200, 18), AutoEllipsis = true, Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel), BackColor = Color.Transparent });
            var cboRole = MakeCombo(220, y, 90, new[] { Loc.T("copier.role_off"), Loc.T("copier.role_master"), Loc.T("copier.role_follower") });
            // Any role string other than MASTER or FOLLOWER selects index 0. The first later save
            // of that row then writes it back as "OFF"; lot mode and risk-eq default the same way,
            // to MULT and AUTO.
            cboRole.SelectedIndex = t.Role == "MASTER" ? 1 : t.Role == "FOLLOWER" ? 2 : 0;
            var cboMode = MakeCombo(316, y, 120, new[] { Loc.T("copier.lot_mult"), Loc.T("copier.lot_fixed"), Loc.T("copier.lot_balance") });
            cboMode.SelectedIndex = t.LotMode == "FIXED" ? 1 : t.LotMode == "BALANCE" ? 2 : 0;
            // MakeNum clamps the stored value into range; a saved LotValue of 0, for example,
            // shows as 0.01 and is saved as 0.01 on the next edit.
            var numVal = MakeNum(442, y, 64, 0.01M, 1000M, 2, 0.01M, t.LotValue);
            var cboReq = MakeCombo(512, y, 80, new[] { Loc.T("copier.riskeq_auto"), Loc.T("copier.riskeq_on"), Loc.T("copier.riskeq_off") });
            cboReq.SelectedIndex = t.RiskEq == "ON" ? 1 : t.RiskEq == "OFF" ? 2 : 0;
            var numSlip = MakeNum(598, y, 90, 0, 10000, 0, 5, t.MaxSlipPts);
            var numAge  = MakeNum(694, y, 90, 100, 60000, 0, 100, t.MaxAgeMs);
            // Reads all six controls on every change, so any single edit rewrites the whole row.
            // It captures this row's t and controls, so each row updates only its own terminal.
            EventHandler rowChanged = (_, _) =>
            {
                if (_loading) return;
                t.Role = cboRole.SelectedIndex == 1 ? "MASTER" : cboRole.SelectedIndex == 2 ? "FOLLOWER" : "OFF";
                t.LotMode = cboMode.SelectedIndex == 1 ? "FIXED" : cboMode.SelectedIndex == 2 ? "BALANCE" : "MULT";
                t.LotValue = numVal.Value;
                t.RiskEq = cboReq.SelectedIndex == 1 ? "ON" : cboReq.SelectedIndex == 2 ? "OFF" : "AUTO";
                t.MaxSlipPts = (int)numSlip.Value; t.MaxAgeMs = (int)numAge.Value;
                // Only followers use lot, risk-eq, slippage and age settings; for master or off
                // rows, the controls are disabled but their values are kept.
                bool follower = t.Role == "FOLLOWER";
                (cboMode.Enabled, numVal.Enabled, cboReq.Enabled, numSlip.Enabled, numAge.Enabled) = (follower, follower, follower, follower, follower);
                ApplyAndSave();
            };
            cboRole.SelectedIndexChanged += rowChanged;
            cboMode.SelectedIndexChanged += rowChanged;
            cboReq.SelectedIndexChanged += rowChanged;
            numVal.ValueChanged += rowChanged;
            numSlip.ValueChanged += rowChanged;
            numAge.ValueChanged += rowChanged;
            // Sets the initial enabled state directly, because rowChanged is suppressed while
            // _loading is true.
            bool followerRow = t.Role == "FOLLOWER";
            (numSlip.Enabled, numAge.Enabled, cboReq.Enabled, numVal.Enabled, cboMode.Enabled) = (followerRow, followerRow, followerRow, followerRow, followerRow);
            y += 34;
        }
        _loading = false;

        // error / status / disclaimer / close
        _lblError = new Label { ForeColor = Red, Location = new Point(16, y + 6), Size = new Size(768, 18), BackColor = Color.Transparent, Font = new Font("Segoe UI", 10, FontStyle.Bold, GraphicsUnit.Pixel) };
        // Sized for about four lines; RefreshStatus caps the text at four entries plus an overflow
        // count.
        _lblStatus = new Label { ForeColor = Dim, Location = new Point(16, y + 28), Size = new Size(768, 54), BackColor = BgBox, AutoEllipsis = true, Font = new Font("Consolas", 10, FontStyle.Regular, GraphicsUnit.Pixel), Padding = new Padding(6, 4, 6, 4) };
        var lblDisc = new Label { Text = Loc.T("copier.disclaimer"), ForeColor = Dim, Location = new Point(16, y + 88), Size = new Size(560, 16), Font = new Font("Segoe UI", 9, FontStyle.Italic, GraphicsUnit.Pixel), BackColor = Color.Transparent };
        var btnClose = MakeButton(Loc.T("copier.close"), 90);
        btnClose.Location = new Point(694, y + 84);
        btnClose.Click += (_, _) => Close();
        Controls.Add(_lblError); Controls.Add(_lblStatus); Controls.Add(lblDisc); Controls.Add(btnClose);
        UpdateOnOffButton();
        ResumeLayout(false);

        // A WinForms timer ticks on the UI thread, so RefreshStatus can touch labels directly; it
        // is disposed when the form closes.
        _statusTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _statusTimer.Tick += (_, _) => RefreshStatus();
        _statusTimer.Start();
        // Runs once immediately so the status line is not blank for the first second.
        RefreshStatus();
        FormClosed += (_, _) => _statusTimer.Dispose();
    }

    /// <summary>
    /// The on-screen error label and the ON/OFF button are refreshed before anything is written, so
    /// they reflect the current settings even when saving is skipped.
    /// </summary>
    private void ApplyAndSave()
    {
        // An invalid config is shown and not saved or written out, leaving the last valid state on
        // disk. A stop (OFF, KILL) still goes out: the saved settings take its enabled flag and
        // kill sequence, and control.txt is rewritten, whatever the roles on screen.
        var err = CopierConfig.Validate(_s);
        _lblError.Text = err;
        UpdateOnOffButton();
        if (err.Length > 0)
        {
            if (!_s.Enabled)
            {
                try
                {
                    // Starts from the file contents, or defaults if nothing loads, and overlays
                    // only the stop fields, so no invalid row edits reach disk.
                    var saved = CopierConfig.Load() ?? new CopierSettings();
                    (saved.Enabled, saved.KillSeq) = (false, _s.KillSeq);
                    CopierConfig.Save(saved);
                    CopierConfig.WriteControl(saved);
                }
                catch (Exception ex) { _lblError.Text = "Save failed: " + ex.Message; }
            }
            return;
        }
        // SettingsChanged fires only after both writes succeed; if Save throws, WriteAll and the
        // event are skipped.
        try { CopierConfig.Save(_s); CopierConfig.WriteAll(_s); SettingsChanged?.Invoke(); }
        catch (Exception ex) { _lblError.Text = "Save failed: " + ex.Message; }
        RefreshStatus();
    }

    /// <summary>Shows the preflight dialog (re-runnable check). Returns true when confirmed-OK (only meaningful
    /// for the ON path).</summary>
    private bool ConfirmPreflight(bool confirmForOn)
    {
        // A login of zero or less means no master is set; preflight also needs at least one
        // follower.
        long master = CopierConfig.MasterLogin(_s);
        var followers = _s.Accounts.Where(a => a.Value.Role == "FOLLOWER").Select(a => a.Key).ToList();
        if (master <= 0 || followers.Count == 0)
        {
            _lblError.Text = Loc.T("copier.pf_need_roles");
            return false;
        }
        if (confirmForOn)
        {
            foreach (var f in followers)
            {
                // A follower key that is not numeric passes null to PreflightReady. The first
                // follower that fails shows a warning and aborts the whole ON attempt.
                bool ok = CopierConfig.PreflightReady(long.TryParse(f, out long fl) ? CopierConfig.LoadPreflight(fl) : null, master);
                if (!ok)
                {
                    MessageBox.Show(this, string.Format(Loc.T("copier.pf_no_data"), f), "CybeNo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
        }
        // ApplyAndSave is handed to the dialog so it can persist changes itself. True comes back
        // only when the dialog returns OK on the ON path.
        using var pf = new PreflightForm(_s, followers, master, confirmForOn, ApplyAndSave);
        return pf.ShowDialog(this) == DialogResult.OK && confirmForOn;
    }

    private void UpdateOnOffButton()
    {
        _btnOnOff.Text = _s.Enabled ? "● " + Loc.T("copier.on") : "○ " + Loc.T("copier.off");
        _btnOnOff.ForeColor = _s.Enabled ? Green : Dim;
        _btnOnOff.FlatAppearance.BorderColor = _s.Enabled ? Green : Dim;
    }

    private void RefreshStatus()
    {
        var lines = new List<string>();
        var warnings = new List<string>();
        long master = CopierConfig.MasterLogin(_s);
        if (master > 0)
        {
            // A negative age means no heartbeat was found. Anything above 3000 ms is flagged stale
            // and shown in seconds; for example, 4200 gives "STALE 4.2 s".
            long age = CopierConfig.HeartbeatAgeMs(master);
            string hb = age < 0 ? "none (EA not running?)" : age > 3000 ? $"STALE {age / 1000.0:0.0} s" : $"{age} ms ago";
            lines.Add(string.Format(Loc.T("copier.status_master"), master, hb));
        }
        foreach (var (login, t) in _s.Accounts.Where(a => a.Value.Role == "FOLLOWER"))
        {
            // A non-numeric login leaves fl at 0, so the fl > 0 checks below skip the stats and
            // pending-stop lookups.
            var lat = long.TryParse(login, out var fl) ? CopierConfig.LastLatency(fl) : null;
            var stats = fl > 0 ? CopierConfig.LatencyStats(fl, 200) : null;
            // A negative latency is left out of the line, and the time, master and status are
            // still shown.
            string s = lat is { } L
                ? $"{L.timeMs}  {L.master}  {L.status}" + (L.latency >= 0 ? $"  {L.latency} ms" : "")
                : Loc.T("copier.no_signal");
            if (stats is { } ST) s += "   " + string.Format(Loc.T("copier.latency"), ST.p50, ST.p95, ST.n);
            lines.Add(string.Format(Loc.T("copier.status_follower"), login, s));
            foreach (var p in fl > 0 ? CopierConfig.LoadPending(fl) : new List<PendingStops>())
            {
                // Invariant culture keeps the decimal point fixed, and "0.#####" drops trailing
                // zeros; for example, 1.10500 prints as "1.105".
                string sl2 = p.Sl.ToString("0.#####", CultureInfo.InvariantCulture);
                warnings.Add(p.Breakeven ? string.Format(Loc.T("copier.pend_be"), p.Ticket, p.Symbol, sl2, p.Since)
                                         : string.Format(Loc.T("copier.pend_sltp"), p.Ticket, p.Symbol, sl2, p.Tp.ToString("0.#####", CultureInfo.InvariantCulture), p.Since));
            }
        }
        // The saved-off note is added only when there is already at least one master or follower
        // line to qualify.
        if (!_s.Enabled && lines.Count > 0) lines.Add(Loc.T("copier.saved_off"));
        // Warnings come first so pending stop retries are never pushed past the four-entry cut;
        // with 6 entries, 4 are shown followed by "  (+2)".
        var all = warnings.Concat(lines).ToList();
        _lblStatus.Text = string.Join(Environment.NewLine, all.Take(4)) + (all.Count > 4 ? $"  (+{all.Count - 4})" : "");
        // Turns amber whenever any pending stop exists, even if those lines are cut off.
        _lblStatus.ForeColor = warnings.Count > 0 ? Amber : Dim;
    }

    private Button MakeButton(string text, int width)
    {
        var btn = new Button { Text = text };
        btn.FlatStyle = FlatStyle.Flat;
        btn.Size = new Size(width, 30);
        btn.ForeColor = Dim;
        btn.BackColor = Color.Transparent;
        btn.Font = new Font("Segoe UI", 10, FontStyle.Bold, GraphicsUnit.Pixel);
        btn.Cursor = Cursors.Hand;
        btn.TabStop = false;
        btn.FlatAppearance.BorderColor = Dim;
        btn.FlatAppearance.BorderSize = 1;
        // A low-alpha (20) tint gives a faint hover highlight over the dark background.
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0, 170, 255);
        return btn;
    }

    private void AddHeader(string text, int x, int y, int w)
    {
        Controls.Add(new Label { Text = text, ForeColor = Dim, Location = new Point(x, y), Size = new Size(w, 16), BackColor = Color.Transparent, Font = new Font("Segoe UI", 9, FontStyle.Bold, GraphicsUnit.Pixel) });
    }

    private ComboBox MakeCombo(int x, int y, int w, string[] items)
    {
        // DropDownList blocks typed text, so SelectedIndex always refers to one of the fixed items
        // the row handler maps.
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Width = w, BackColor = BgBox, ForeColor = White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel) };
        c.Items.AddRange(items);
        Controls.Add(c);
        return c;
    }

    private NumericUpDown MakeNum(int x, int y, int w, decimal min, decimal max, int decimals, decimal step, decimal value)
    {
        var n = new NumericUpDown { Location = new Point(x, y), Width = w, Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = step, BackColor = BgBox, ForeColor = White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel) };
        // The value is clamped first because NumericUpDown.Value throws
        // ArgumentOutOfRangeException for values outside Minimum and Maximum.
        n.Value = Math.Min(max, Math.Max(min, value));
        Controls.Add(n);
        return n;
    }

    private void DragForm(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _dragStart = e.Location;
        // Move and up handlers are attached only to the pressed control and only for this drag.
        if (sender is Control c) { c.MouseMove += Drag; c.MouseUp += EndDrag; }
        void Drag(object? s2, MouseEventArgs e2)
        {
            if (e2.Button == MouseButtons.Left)
                Location = new Point(Location.X + e2.X - _dragStart.X, Location.Y + e2.Y - _dragStart.Y);
        }
        void EndDrag(object? s2, MouseEventArgs e2)
        {
            // Detaches both local handlers on release, so repeated presses do not stack extra move
            // handlers.
            if (sender is Control c2) { c2.MouseMove -= Drag; c2.MouseUp -= EndDrag; }
        }
    }
}
