using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    private const int WM_HOTKEY = 0x0312;

    static MainForm()
    {
        Amber   = Color.FromArgb(255, 179, 0);
        Green   = Color.FromArgb(0, 255, 136);
        Dim     = Color.FromArgb(74, 90, 112);
        BgPanel = Color.FromArgb(13, 16, 23);
        Blue    = Color.FromArgb(0, 170, 255);
        Red     = Color.FromArgb(255, 51, 85);

        // Every settings file lives under %APPDATA%\CybeNo, the folder RiskManagerForm and
        // AutoSizeForm use too.
        string appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        SettingsFile         = Path.Combine(appDir, "hotkeys.json");
        SymbolSettingsFile   = Path.Combine(appDir, "symbol_settings.json");
        SymbolMappingsFile   = Path.Combine(appDir, "symbol_mappings.json");
        RiskSettingsFile     = RiskManagerForm.SettingsFile;
        RiskHaltFile         = Path.Combine(appDir, "risk_halt.json");
        AutoSltpSettingsFile = Path.Combine(appDir, "auto_sltp_settings.json");
        UpdateDismissFile    = Path.Combine(appDir, "update_dismissed.txt");

        APP_VERSION = "1.0.0";
        // A scan lists every process, so it is reused for a few polls; a terminal opened in
        // between is found at once by GetFocusedTerminal's forced rescan.
        TerminalCacheLifetime = TimeSpan.FromSeconds(5);

        _terminalCache      = new Dictionary<uint, TerminalInfo>();
        _userSymbolMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _blockedSymbols     = new HashSet<string>();
    }

    // ── Body ─────────────────────────────────────────────────────────
    private void BuildBody()
    {
        SuspendLayout();

        // Data the panels show is read before they are built.
        LoadSymbolMappings();
        LoadBlockedSymbols();
        LoadRequireJournalSetting();
        LoadSymbolSettings();

        _accentStrip = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Amber };
        var armRow   = BuildArmRow();
        _riskBarsPanel = BuildRiskBars();
        var toolsRow = BuildToolsRow();
        var settingsLabel = BuildSettingsSectionLabel(out _lblSettingsSymbol);
        _settingsRow = BuildSettingsRow();
        _nudLot.ValueChanged += NudChanged;
        _nudSL.ValueChanged  += NudChanged;
        _nudTP.ValueChanged  += NudChanged;
        var autoSltpRow = BuildAutoSltpRow();
        var entryCards  = BuildEntryCards();
        var mgmtLabel   = BuildSectionLabel("// position management");
        var mgmtRow1 = BuildManagementRow(
            Blue,  "BREAKEVEN",    Loc.T("card.breakeven_desc"),    new[] { "Ctrl", "Alt", "B" },
            Blue,  "HALF CLOSE",   Loc.T("card.half_close_desc"),   new[] { "Ctrl", "Alt", "H" });
        var mgmtRow2 = BuildManagementRow(
            Amber, "CLOSE SYMBOL", Loc.T("card.close_symbol_desc"), new[] { "Ctrl", "Alt", "W" },
            Red,   "FLATTEN ALL",  Loc.T("card.flatten_all_desc"),  new[] { "Ctrl", "Alt", "X" });
        var logPanel = BuildLogPanel();
        _terminalsPanel = BuildTerminalsPanel();

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(8, 10, 15) };
        SetPanelDoubleBuffered(body);
        var sections = new Control[]
        {
            _accentStrip, armRow, _riskBarsPanel, toolsRow, settingsLabel, _settingsRow, autoSltpRow,
            entryCards, mgmtLabel, mgmtRow1, Spacer(10), mgmtRow2, Spacer(5), logPanel, _terminalsPanel
        };
        // Docking places the last-added top panel highest, so the sections go in bottom first.
        for (int i = sections.Length - 1; i >= 0; i--)
            body.Controls.Add(sections[i]);

        Controls.Add(BuildFooter());
        Controls.Add(body);
        // At the front the body is docked last and fills what the title bar, header and footer
        // leave.
        body.BringToFront();

        ResumeLayout(true);

        // Loaders that restyle controls run once those controls exist.
        LoadAutoSizeSettings();
        LoadAutoSltpSetting();
        // The cards' default combos are registered first; LoadHotkeys then rebinds any id the
        // user changed.
        foreach (var (id, entry) in _hotkeyCards)
            if (TryParseCombo(string.Join("+", entry.Keys), out uint mods, out uint vk))
                RegisterHotKey(Handle, id, mods, vk);
        LoadHotkeys();
        UpdateArmButtonVisual();
        RestoreMt5LockOnStartup();
        CheckRiskHaltOnStartup();
        PublishCopierConfigAtStartup();
        UpdateCopierBadge();

        _symTimer.Start();
        // The dashboard sync pauses its timer while a pass runs, so passes never overlap.
        _firebaseTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        _firebaseTimer.Tick += async (_, __) =>
        {
            _firebaseTimer.Stop();
            try { await SyncToFirebase(); }
            finally { _firebaseTimer.Start(); }
        };
        _firebaseTimer.Start();
    }

    private static Panel Spacer(int height) =>
        new Panel { Dock = DockStyle.Top, Height = height, BackColor = Color.FromArgb(8, 10, 15) };

    // Lot/SL/TP edits are saved as they happen; a symbol switch sets _suppressSettingsSave.
    private void NudChanged(object sender, EventArgs e)
    {
        if (!_suppressSettingsSave) SaveCurrentSymbolSettings();
    }

    private static Button MakeBarButton(string text, Color color)
    {
        var btn = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Height = 28,
            TabStop = false,
        };
        btn.FlatAppearance.BorderColor = color;
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, color.R, color.G, color.B);
        return btn;
    }

    // Text width plus 8 px on each side and the border.
    private static void FitWidth(Button btn) =>
        btn.Width = TextRenderer.MeasureText(btn.Text, btn.Font).Width + 20;

    // ARM state on the left; ARM / RISK / JOURNAL / STEP AWAY on the right.
    private Panel BuildArmRow()
    {
        var row = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(8, 10, 15) };

        _lblArmed = new Label
        {
            Text = Loc.T("armed.disarmed"),
            ForeColor = Amber,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize = true,
            BackColor = Color.Transparent
        };
        _btnToggle   = MakeBarButton(Loc.T("btn.arm"), Amber);
        _btnToggle.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 179, 0);
        _btnRisk     = MakeBarButton(Loc.T("btn.risk"), Amber);
        _btnJournal  = MakeBarButton("📓 " + Loc.T("btn.journal_short"), Blue);
        _btnStepAway = MakeBarButton(Loc.T("btn.step_away"), Red);

        _btnToggle.Click   += (_, __) => ToggleArmed();
        _btnRisk.Click     += (_, __) => OpenRiskManager();
        _btnJournal.Click  += (_, __) => OpenJournal();
        _btnStepAway.Click += (_, __) => StepAwayClicked();

        var buttons = new[] { _btnToggle, _btnRisk, _btnJournal, _btnStepAway };
        row.Controls.Add(_lblArmed);
        row.Controls.AddRange(buttons);
        // A state change rewrites a button's text, and its new width moves its neighbours.
        foreach (var b in buttons) b.TextChanged += (_, __) => row.PerformLayout();

        // Buttons are right-aligned 8 px apart; their widths follow the text and the language.
        row.Layout += (_, __) =>
        {
            _lblArmed.Location = new Point(15, (row.Height - _lblArmed.Height) / 2);
            int x = row.Width - 10;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                FitWidth(buttons[i]);
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, (row.Height - buttons[i].Height) / 2);
                x -= 8;
            }
        };
        return row;
    }

    // Hidden (height 0) until UpdateRiskBars turns on a limit.
    private Panel BuildRiskBars()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Color.FromArgb(8, 10, 15) };
        var font  = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        _lblRiskLossBar   = new Label { AutoSize = true, Font = font, Visible = false, Location = new Point(15, 1) };
        _lblRiskProfitBar = new Label { AutoSize = true, Font = font, Visible = false, Location = new Point(15, 1) };
        panel.Controls.Add(_lblRiskLossBar);
        panel.Controls.Add(_lblRiskProfitBar);
        // The profit bar moves under the loss bar only while both show.
        panel.Layout += (_, __) =>
            _lblRiskProfitBar.Top = _lblRiskLossBar.Visible ? 17 : 1;
        return panel;
    }

    private Panel BuildToolsRow()
    {
        var row = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(8, 10, 15) };
        // RefreshAutoSizeButton sets the text and colour once the settings are loaded.
        _btnAutoSize = MakeBarButton(Loc.T("btn.auto_size"), Dim);
        _btnSymMap   = MakeBarButton(Loc.T("btn.sym_map"), Dim);
        _btnAutoSize.Click += (_, __) => OpenAutoSizeForm();
        _btnSymMap.Click   += (_, __) => OpenSymbolMappingForm();
        row.Controls.Add(_btnAutoSize);
        row.Controls.Add(_btnSymMap);
        _btnAutoSize.TextChanged += (_, __) => row.PerformLayout();
        row.Layout += (_, __) =>
        {
            FitWidth(_btnAutoSize);
            FitWidth(_btnSymMap);
            _btnAutoSize.Location = new Point(10, 3);
            _btnSymMap.Location   = new Point(_btnAutoSize.Right + 8, 3);
        };
        return row;
    }

    // ── Tray ─────────────────────────────────────────────────────────
    private void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    // The window only hides: hotkeys, timers and the tray icon keep running.
    private void HideToTray() => Hide();

    private static Icon CreateTrayIcon()
    {
        // The bitmap is kept in _trayBitmap for as long as the icon made from its handle lives.
        _trayBitmap = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(_trayBitmap))
        using (var b = new SolidBrush(Green))
        {
            g.Clear(Color.FromArgb(8, 10, 15));
            g.FillRectangle(b, 4, 4, 8, 8);
        }
        return Icon.FromHandle(_trayBitmap.GetHicon());
    }

    // ── Title bar ────────────────────────────────────────────────────
    private void OnMaximizeClick(object sender, EventArgs e)
    {
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal
            : FormWindowState.Maximized;
    }

    // The grab offset is kept in screen terms, so the title bar and its labels drag alike.
    private void OnPanelDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _isDragging = true;
        _dragOrigin = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
    }

    private void OnPanelMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        Location = new Point(Cursor.Position.X - _dragOrigin.X, Cursor.Position.Y - _dragOrigin.Y);
    }

    private void OnPanelUp(object sender, MouseEventArgs e) => _isDragging = false;

    // ── Hotkeys ──────────────────────────────────────────────────────
    // A registered hotkey arrives with its id in WParam and goes the way of a card click, to
    // the focused terminal; with no terminal focused ExecuteCommand picks the only one running.
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            int id = m.WParam.ToInt32();
            string action = JsonKeyByHotkeyId(id);
            if (action.Length > 0)
            {
                var (filesFolder, _, _) = GetFocusedTerminal();
                if (_armed && _hotkeyCards.TryGetValue(id, out var entry)) FlashCard(entry.Card);
                ExecuteCommand(action, filesFolder);
            }
            return;
        }
        base.WndProc(ref m);
    }

    // ── Updates ──────────────────────────────────────────────────────
    private void ShowOptionalUpdate(string version, string downloadUrl, string releaseNotes, string installerHash)
    {
        // A dismissed version stays hidden; the next one shows again.
        try
        {
            if (File.Exists(UpdateDismissFile) && File.ReadAllText(UpdateDismissFile).Trim() == version) return;
        }
        catch { }
        if (_updateBanner != null) { Controls.Remove(_updateBanner); _updateBanner.Dispose(); }

        var banner = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = BgPanel };
        banner.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(26, 32, 48));
            e.Graphics.DrawLine(pen, 0, banner.Height - 1, banner.Width - 1, banner.Height - 1);
        };
        var lbl = new Label
        {
            Text = string.Format(Loc.T("update.available"), version)
                   + (string.IsNullOrWhiteSpace(releaseNotes) ? "" : "  ·  " + releaseNotes.Replace('\n', ' ')),
            ForeColor = Blue,
            Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = false,
            AutoEllipsis = true,
            BackColor = Color.Transparent
        };
        var btnUpdate  = MakeBarButton(Loc.T("update.btn_now"), Green);
        var btnDismiss = MakeBarButton("✕", Dim);
        btnDismiss.FlatAppearance.BorderSize = 0;

        btnUpdate.Click += async (_, __) =>
        {
            btnUpdate.Enabled = false;
            await DownloadAndLaunchUpdate(downloadUrl, installerHash, version);
            btnUpdate.Enabled = true;
        };
        btnDismiss.Click += (_, __) =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UpdateDismissFile)!);
                File.WriteAllText(UpdateDismissFile, version);
            }
            catch { }
            Controls.Remove(banner);
            banner.Dispose();
            _updateBanner = null;
        };

        banner.Controls.Add(lbl);
        banner.Controls.Add(btnUpdate);
        banner.Controls.Add(btnDismiss);
        banner.Layout += (_, __) =>
        {
            FitWidth(btnUpdate);
            FitWidth(btnDismiss);
            btnDismiss.Location = new Point(banner.Width - btnDismiss.Width - 6, 3);
            btnUpdate.Location  = new Point(btnDismiss.Left - btnUpdate.Width - 6, 3);
            lbl.Location = new Point(15, 10);
            lbl.Size     = new Size(Math.Max(0, btnUpdate.Left - 25), 16);
        };

        Controls.Add(banner);
        // Taking the header's place in the docking order puts the banner right below it.
        Controls.SetChildIndex(banner, Controls.GetChildIndex(_headerPanel));
        _updateBanner = banner;
    }

    // Downloads the installer, checks its SHA-256 and signature, then starts it and exits.
    // Any failure is shown and nothing is started.
    private async Task DownloadAndLaunchUpdate(string url, string sha256, string version)
    {
        string path = Path.Combine(Path.GetTempPath(), $"CybeNo_Setup_{version}.exe");
        try
        {
            UpdateSyncStatus("⬇ Downloading update " + version, Amber);
            byte[] data;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                data = await http.GetByteArrayAsync(url);

            string actual = Convert.ToHexString(SHA256.HashData(data));
            if (string.IsNullOrWhiteSpace(sha256) || !actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"SHA-256 mismatch: expected {sha256}, got {actual}");
            File.WriteAllBytes(path, data);

            var (ok, _, error) = UpdateVerifier.Verify(path);
            if (!ok) throw new InvalidDataException(error);

            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            Application.Exit();
        }
        catch (Exception ex)
        {
            try { File.Delete(path); } catch { }
            UpdateSyncStatus("⚠ Update failed", Red);
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "SYSTEM", "UPDATE", "-", Amber, Red, "✗ " + ex.Message);
            MessageBox.Show(this, string.Format(Loc.T("update.failed"), ex.Message),
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
