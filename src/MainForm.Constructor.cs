/*
 * Builds the borderless, fixed-size main window of MainForm and holds the per-account, per-symbol
 * and per-terminal fields that other parts of the class read and write. The constructor creates
 * the tray icon, a header with status labels (plus a trial banner when 1–3 days remain), and a
 * custom draggable title bar with tray, maximize and language buttons. A background thread waits
 * on Program.ShowEvent and marshals ShowFromTray onto the UI thread, so a second launch brings
 * this window forward. Heavier work waits for the Shown event: BuildBody creates the body, then
 * history sync, update checks and a six-hour update timer run on background tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;

partial class MainForm : Form
{
    private AutoSizeSettings _autoSizeSettings = new AutoSizeSettings();
    private DateTime _lastSubscriptionCheck = DateTime.MinValue;

    private string _killMt5TargetPath = "";
    private string _lastFocusedFilesFolder = "";
    private string _lastFocusedBrokerName  = "";

    private string _mt5LockedInstallDir = "";
    private string _mt5LockedBroker     = "";
    private string _mt5LockedUntil      = "";

    // ─── RISK GUARD STATE ──────────────────────────────────────────
    private string _riskHaltReason  = "";
    private string _riskHaltAccount = "";

    // ─── CURRENT ACCOUNT STATE ─────────────────────────────────────
    private string   _currentAccountNumber = "";
    private string   _currentBrokerDate    = "";
    private readonly Dictionary<string, string>   _lastAccountPerTerminal = new Dictionary<string, string>();

    // ─── CURRENT SYMBOL STATE ──────────────────────────────────────
    private string _mt5Symbol      = "------";
    private string _tfLabel        = "";
    private readonly Dictionary<string, SymbolSettings> _symbolSettings = new Dictionary<string, SymbolSettings>();
    private string _currentSymbol  = "";
    private string _currentBroker  = "";
    private string _currentTerminalId = "";
    private readonly Dictionary<string, bool> _terminalEnabled = new Dictionary<string, bool>();
    /// <summary>
    /// Starts as a one-character NUL string rather than empty, so it is unequal both to "" and to
    /// any ordinary terminal key.
    /// </summary>
    private string _lastTerminalKey = "\0";

    private string _journalBeforeDoneDate = "";

    private readonly Dictionary<string, DateTime> _lastCommandTime = new Dictionary<string, DateTime>();

    /// <summary>
    /// Maps an int key to a card panel, its badge panel and the list of key names shown on that
    /// card.
    /// </summary>
    private readonly Dictionary<int, (Panel Card, Panel Badge, List<string> Keys)> _hotkeyCards
        = new Dictionary<int, (Panel, Panel, List<string>)>();
    /// <summary>
    /// Both sets compare paths case-insensitively, so two paths that differ only in letter case
    /// count as one entry.
    /// </summary>
    private readonly HashSet<string> _symbolMapWrittenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _autoSltpWrittenPaths  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// trialDaysLeft defaults to 0; the trial banner appears only for values 1 to 3, so 0 or
    /// anything above 3 shows no banner.
    /// </summary>
    public MainForm(int trialDaysLeft = 0)
    {
        _trialDaysLeft = trialDaysLeft;
        // Layout stays suspended while the header and title bar are built; ResumeLayout(false) and
        // PerformLayout at the end run a single layout pass.
        SuspendLayout();

        // AllPaintingInWmPaint plus OptimizedDoubleBuffer paint through an off-screen buffer to
        // cut flicker; UpdateStyles applies the new style bits to the window.
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        UpdateStyles();

        Text = "CybeNo";
        FormBorderStyle = FormBorderStyle.None;
        Size = new Size(840, 752);
        // Setting MinimumSize and MaximumSize to the same Size locks the window at 840×752.
        MinimumSize = Size;
        MaximumSize = Size;
        BackColor = Color.FromArgb(8, 10, 15);
        TopMost = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false; // we have our own titlebar

        // Tray icon
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add(Loc.T("app.tray.show"), null, (_, __) => ShowFromTray());

        _trayIcon = new NotifyIcon
        {
            Icon = CreateTrayIcon(),
            Text = Loc.T("app.tray.running"),
            ContextMenuStrip = trayMenu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, __) => ShowFromTray();

        // Second instance signals us to come to front
        if (Program.ShowEvent != null)
        {
            // WaitOne blocks until another instance signals the event; Invoke runs ShowFromTray on
            // the UI thread. If Invoke throws, for example once the form is gone, the loop breaks
            // and the thread ends. IsBackground keeps it from holding the process open.
            new Thread(() =>
            {
                while (Program.ShowEvent.WaitOne())
                {
                    try { Invoke((Action)ShowFromTray); } catch { break; }
                }
            }) { IsBackground = true, Name = "SingleInstanceListener" }.Start();
        }

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = Color.FromArgb(8, 10, 15)
        };

        header.Controls.Add(new Label
        {
            Text = "// execution terminal",
            ForeColor = Dim,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = true,
            Location = new Point(15, 10)
        });

        header.Controls.Add(new Label
        {
            Text = "CybeNo",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 28f, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize = true,
            Location = new Point(15, 18)
        });

        var lblConnected = new Label
        {
            Text = Loc.T("status.connected"),
            ForeColor = Green,
            Font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = true,
            BackColor = Color.Transparent
        };

        _lblMt5Status = new Label
        {
            Text = Loc.T("status.mt5_waiting"),
            ForeColor = Dim,
            Font = new Font("Courier New", 12f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = true,
            BackColor = Color.Transparent
        };

        // Dashboard status block — identifies which account is linked.
        // Click opens sign-in form (when signed out) or shows a quick context menu (when signed in).
        bool isSignedIn = FirebaseService.IsEmailSignedIn;
        // When signed in, the label shows the connected email after MaskEmail and turns green;
        // otherwise it shows the not-connected text in the dim color.
        _lblDashboardHeader = new Label
        {
            Text = isSignedIn
                ? string.Format(Loc.T("status.dashboard_connected"), MaskEmail(FirebaseService.ConnectedEmail))
                : Loc.T("status.dashboard_not_connected"),
            ForeColor = isSignedIn ? Green : Dim,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = true,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };
        _lblDashboardHeader.Click += (_, __) =>
        {
            if (FirebaseService.IsEmailSignedIn)
                ShowDashboardContextMenu();
            else
            {
                // The dialog is modal and disposed by using; RefreshDashboardStatus runs after it
                // closes whatever the outcome, so the label reflects any sign-in that happened.
                using (var lf = new FirebaseLoginForm())
                {
                    lf.ShowDialog(this);
                    RefreshDashboardStatus();
                }
            }
        };

        header.Controls.Add(lblConnected);
        header.Controls.Add(_lblMt5Status);
        header.Controls.Add(_lblDashboardHeader);

        // Runs on every header layout, so right alignment holds even after AutoSize labels change
        // width. Example: header width 840 and label width 100 give x = 840 − 100 − 15 = 725. The
        // three labels sit at y 14, 32 and 52.
        header.Layout += (_, __) =>
        {
            lblConnected.Location = new Point(header.Width - lblConnected.Width - 15, 14);
            _lblMt5Status.Location = new Point(header.Width - _lblMt5Status.Width - 15, 32);
            _lblDashboardHeader.Location = new Point(
                header.Width - _lblDashboardHeader.Width - 15,
                52
            );
        };

        _headerPanel = header;

        // Example: 1 day left gives the "TOMORROW" text; 2 or 3 give the day-count text.
        if (_trialDaysLeft >= 1 && _trialDaysLeft <= 3)
        {
            string bannerText = _trialDaysLeft == 1
                ? "⚠  Trial expires TOMORROW · Subscribe now!"
                : $"⚠  Trial expires in {_trialDaysLeft} days · Subscribe at subscribe.example";

            _lblTrialBanner = new Label
            {
                Text      = bannerText,
                ForeColor = Amber,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
                AutoSize  = false,
                Cursor    = Cursors.Hand,
            };
            // Opens the link through the shell; any failure to start the process is swallowed, so
            // a click never throws.
            _lblTrialBanner.Click += (_, __) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                        { FileName = "https://subscribe.example", UseShellExecute = true });
                }
                catch { }
            };
            header.Controls.Add(_lblTrialBanner);

            // A second Layout handler on the same header; it keeps the banner 15 px in from each
            // side at y 60.
            header.Layout += (_, __) =>
            {
                _lblTrialBanner.Location = new Point(15, 60);
                _lblTrialBanner.Width    = header.Width - 30;
            };
        }

        // Poll MT5 symbol
        _symTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _symTimer.Tick += (_, __) => PollMt5Symbol();

        Controls.Add(header);

        // ── DRAGGABLE MINI-TITLEBAR ──────────────────────────────
        // This is necessary because FormBorderStyle.None doesn't include a native titlebar
        var pnlTitleBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 32,
            BackColor = Color.FromArgb(8, 10, 15)
        };
        _titleBarPanel = pnlTitleBar;

        // Technical Icon
        var lblTitleIcon = new Label
        {
            Text = "■",
            ForeColor = Green,
            Font = new Font("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = true,
            BackColor = Color.Transparent
        };

        var lblTitleName = new Label
        {
            Text = Loc.T("app.titlebar"),
            ForeColor = Color.FromArgb(42, 53, 69), // Simple dim gray
            Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize = true,
            BackColor = Color.Transparent
        };

        pnlTitleBar.Controls.Add(lblTitleIcon);
        pnlTitleBar.Controls.Add(lblTitleName);

        pnlTitleBar.Layout += (_, __) =>
        {
            lblTitleIcon.Location = new Point(10, (pnlTitleBar.Height - lblTitleIcon.Height) / 2);
            lblTitleName.Location = new Point(24, (pnlTitleBar.Height - lblTitleName.Height) / 2);
        };

        // Close Button (Flat + custom hover)
        var btnClose = new Button
        {
            Text = "✕",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(44, 32),
            Dock = DockStyle.Right,
            ForeColor = Dim,
            BackColor = Color.FromArgb(8, 10, 15), // bg3
            Font = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.MouseEnter += (_, __) => btnClose.ForeColor = Color.White;
        btnClose.MouseLeave += (_, __) => btnClose.ForeColor = Dim;
        // Closing hides to the tray instead of closing the form, so the process keeps running;
        // minimize at 318 does the same.
        btnClose.Click += (_, __) => HideToTray();

        // Maximize Button (Flat + custom hover)
        var btnMaximize = new Button
        {
            Text = "□",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(44, 32),
            Dock = DockStyle.Right,
            ForeColor = Dim,
            BackColor = Color.FromArgb(8, 10, 15),
            Font = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnMaximize.FlatAppearance.BorderSize = 0;
        btnMaximize.FlatAppearance.MouseOverBackColor = Color.FromArgb(26, 32, 48); // --border2
        btnMaximize.MouseEnter += (_, __) => btnMaximize.ForeColor = Color.FromArgb(232, 244, 255);
        btnMaximize.MouseLeave += (_, __) => btnMaximize.ForeColor = Dim;
        btnMaximize.Click += OnMaximizeClick;

        // Minimize Button
        var btnMinimize = new Button
        {
            Text = "─",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(44, 32),
            Dock = DockStyle.Right,
            ForeColor = Dim,
            BackColor = Color.FromArgb(8, 10, 15),
            Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnMinimize.FlatAppearance.BorderSize = 0;
        btnMinimize.FlatAppearance.MouseOverBackColor = Color.FromArgb(26, 32, 48);
        btnMinimize.MouseEnter += (_, __) => btnMinimize.ForeColor = Color.FromArgb(232, 244, 255);
        btnMinimize.MouseLeave += (_, __) => btnMinimize.ForeColor = Dim;
        btnMinimize.Click += (_, __) => HideToTray();

        // Language switcher fixed 105px dropdown settings
        var langBtnBg = Color.FromArgb(8, 10, 15);
        var langMenuBg = Color.FromArgb(26, 32, 48);
        var langText = Amber;
        var langFont = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Pixel);

        var btnLang = new Button
        {
            Text = "",
            FlatStyle = FlatStyle.Flat,
            BackColor = langBtnBg,
            ForeColor = langText,
            Font = langFont,
            Dock = DockStyle.Right,
            Width = 105,
            Cursor = Cursors.Hand,
            TabStop = false,
            TextAlign = ContentAlignment.MiddleCenter
        };
        btnLang.FlatAppearance.BorderSize = 0;
        btnLang.FlatAppearance.MouseOverBackColor = langMenuBg;
        btnLang.FlatAppearance.MouseDownBackColor = langMenuBg;

        var langMenu = new ContextMenuStrip();
        langMenu.ShowImageMargin = false;
        // The custom color table makes the professional renderer paint the menu in the dark button
        // and menu colors instead of the system defaults.
        langMenu.Renderer = new ToolStripProfessionalRenderer(new LangMenuColorTable(langBtnBg, langMenuBg, langText));
        langMenu.BackColor = langBtnBg;
        langMenu.ForeColor = langText;
        langMenu.Font = langFont;

        var langNames = new[] { "🌐 English", "🌐 Русский", "🌐 Română" };
        var langCodes = new[] { "en", "ru", "ro" };

        // IndexOf returns −1 for a language code not in the list, and that case falls back to
        // index 0. Example: a current code of "de" gives −1, so the button shows the English
        // label.
        int currentLangIdx = Array.IndexOf(langCodes, Loc.CurrentLanguage);
        if (currentLangIdx < 0) currentLangIdx = 0;

        btnLang.Text = langNames[currentLangIdx] + " ▾";

        for (int _i = 0; _i < langNames.Length; _i++)
        {
            // The loop variable is a single variable shared by every iteration, so each click
            // handler needs its own copy. Without it, every handler would see the final value 3
            // and index past the arrays.
            int capturedIdx = _i;
            var item = new ToolStripMenuItem(langNames[_i])
            {
                BackColor = langBtnBg,
                ForeColor = langText,
                Font = langFont
            };
            if (_i == currentLangIdx) item.Checked = true;
            // Picking the current language does nothing. Any other choice stores the language,
            // updates the button text and check marks, informs the user, then restarts the
            // application.
            item.Click += (_, __) =>
            {
                var newCode = langCodes[capturedIdx];
                if (newCode == Loc.CurrentLanguage) return;
                Loc.SetLanguage(newCode);
                btnLang.Text = langNames[capturedIdx] + " ▾";
                // The cast in foreach is valid because every item added to this menu is a
                // ToolStripMenuItem.
                foreach (ToolStripMenuItem mi in langMenu.Items)
                    mi.Checked = false;
                item.Checked = true;
                MessageBox.Show(Loc.T("lang.restart_msg"), Loc.T("lang.restart_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Release mutex in-process (before restart) — so the new process sees it free immediately
                // since parent process exit may race with child process startup
                try { Program._appMutex?.ReleaseMutex(); } catch {}
                Program._appMutex?.Dispose();
                Program.ShowEvent?.Dispose();
                // Hiding the tray icon first keeps a stale icon from lingering, because
                // Environment.Exit ends the process without normal form disposal.
                _trayIcon.Visible = false;
                Application.Restart();
                // Application.Restart starts the new instance; Exit(0) then ends this process at
                // once.
                Environment.Exit(0);
            };
            langMenu.Items.Add(item);
        }

        btnLang.Click += (_, __) =>
        {
            // The point is in button coordinates, so (0, Height) opens the menu just below the
            // button's left edge.
            langMenu.Show(btnLang, new Point(0, btnLang.Height));
        };

        pnlTitleBar.Controls.Add(btnClose);
        pnlTitleBar.Controls.Add(btnMaximize);
        pnlTitleBar.Controls.Add(btnMinimize);
        pnlTitleBar.Controls.Add(btnLang);

        // Allow dragging the borderless window natively by clicking or grabbing the mini titlebar
        pnlTitleBar.MouseDown += OnPanelDown;
        pnlTitleBar.MouseMove += OnPanelMove;
        pnlTitleBar.MouseUp   += OnPanelUp;
        // Mouse events on a child label do not reach the panel, so the icon and name labels are
        // wired to the same drag handlers to make them draggable too.
        lblTitleIcon.MouseDown += OnPanelDown;
        lblTitleIcon.MouseMove += OnPanelMove;
        lblTitleIcon.MouseUp   += OnPanelUp;
        lblTitleName.MouseDown += OnPanelDown;
        lblTitleName.MouseMove += OnPanelMove;
        lblTitleName.MouseUp   += OnPanelUp;

        Controls.Add(pnlTitleBar);

        ResumeLayout(false);
        // This forced pass raises the header and title bar Layout handlers, which place the
        // right-aligned labels and the banner.
        PerformLayout();

        // Shown fires the first time the form is displayed, so BuildBody and the startup checks
        // run only once the window is on screen.
        Shown += (_, __) =>
        {
            BuildBody();
            UpdateSyncStatus(FirebaseService.IsSignedIn ? Loc.T("footer.sync_connected") : Loc.T("footer.sync_offline"),
                FirebaseService.IsSignedIn ? Green : Dim);
            if (_autoSizeSettings.ClickSlEnabled) SendClickModeCommand(true);

            // Example: a last sync 7 hours ago gives 7 > 6, so needsReset is true; no recorded
            // sync also sets it. Folders are handled one after another, clearing markers before
            // each upload. The task is fire-and-forget, so nothing waits for it.
            _ = Task.Run(async () =>
            {
                DateTime? lastSync = FirebaseService.GetLastHistorySyncTime();
                bool needsReset = lastSync == null || (DateTime.UtcNow - lastSync.Value).TotalHours > 6;
                var paths = GetAllRunningCybeNoPaths();
                foreach (var filesFolder in paths)
                {
                    FirebaseService.ClearHistorySyncedMarkers(filesFolder, needsReset);
                    await FirebaseService.CheckAndUploadHistorySync(filesFolder, null);
                }
            });
            UpdateRiskButtonState();

            // If integrity check failed, skip trial check (manifest verified in Main)
            // Start mandatory update and block all other commands
            if (IntegrityFailedNeedsUpdate)
            {
                // Disarming happens before the update lookup starts, so it applies while the
                // mandatory update is pending.
                _armed = false;
                _ = Task.Run(async () =>
                {
                    // The fourth tuple element is discarded. The dialog opens only if a version
                    // string came back and IsNewerVersion says it is newer than APP_VERSION;
                    // Invoke is needed because this code runs off the UI thread.
                    var (version, url, notes, _, hash) = await FirebaseService.GetLatestVersion();
                    if (!string.IsNullOrEmpty(version) && IsNewerVersion(version, APP_VERSION))
                    {
                        Invoke((Action)(() => ShowMandatoryUpdate(version, url, notes, hash)));
                    }
                });
            }
            else
            {
                // Normal startup: check updates silently in background
                _ = Task.Run(async () =>
                {
                    // The 5-second delay lets startup settle before the silent update check.
                    await Task.Delay(5000);
                    await CheckForUpdates();
                });
            }

            // Recheck for updates every 6 hours — only starts AFTER the initial update check above.
            // The Timer is created inside Shown to guarantee execution order.
            var updateTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
            // Tick runs on the UI thread, so the check is pushed onto the thread pool to keep the
            // window responsive.
            updateTimer.Tick += (_, __) => _ = Task.Run(async () => await CheckForUpdates());
            updateTimer.Start();
        };
    }

    /// <summary>
    /// DoubleBuffered is protected on Control, so it is set through reflection with NonPublic |
    /// Instance; the null-conditional call does nothing if the property lookup returns null.
    /// </summary>
    private static void SetPanelDoubleBuffered(Panel p)
    {
        typeof(Panel).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(p, true, null);
    }
}
