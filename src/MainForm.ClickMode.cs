/*
 * Restores a saved MT5 terminal lock at startup and switches click-SL mode on or off. Switching
 * picks target terminals from _terminalCache, hands each folder to SendClickModeCommandTo, which
 * queues a command file and then calls WriteClickModeStateFile. Both the command and the state
 * file read risk, lot cap, buffer and TP multiple from _autoSizeSettings, so they carry the same
 * numbers. The rest drives risk UI: a single toast popup, inline loss and profit bars, and a
 * periodic subscription check that disables hotkeys when it fails. Methods that touch controls
 * re-enter themselves on the UI thread through InvokeRequired.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Http;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

internal partial class MainForm : Form
{
    /// <summary>
    /// Re-arms the lock only when the halt file records mt5_locked with a terminal folder and an
    /// end date that is still ahead; a missing file, bad JSON or missing fields return quietly, so
    /// startup continues unlocked.
    /// </summary>
    private void RestoreMt5LockOnStartup()
    {
        try
        {
            if (!File.Exists(RiskHaltFile)) return;
            // Parsed as dynamic, so absent properties come back null and the ?? defaults below
            // supply false or empty strings.
            dynamic? j = JsonConvert.DeserializeObject(File.ReadAllText(RiskHaltFile));
            if (j == null || !(bool)(j.mt5_locked ?? false)) return;

            string installDir = (string)(j.mt5_locked_terminal ?? "");
            string broker     = (string)(j.mt5_locked_broker   ?? "");
            string until      = (string)(j.mt5_locked_until     ?? "");

            // The broker name may be empty, but the folder and end date are both required to
            // restore a lock.
            if (string.IsNullOrEmpty(installDir) || string.IsNullOrEmpty(until)) return;

            // Check if still valid (broker date hasn't passed)
            string brokerDate = string.IsNullOrEmpty(_currentBrokerDate) ? DateTime.Today.ToString("yyyy-MM-dd") : _currentBrokerDate;
            // Ordinal comparison orders correctly only because both sides use yyyy-MM-dd; equal
            // strings give 0, so the lock clears on its end day itself, and today's local date
            // stands in when no broker date is known yet.
            if (string.Compare(brokerDate, until, StringComparison.Ordinal) >= 0)
            {
                // Lock expired — clear it
                ClearMt5Lock();
                return;
            }

            _mt5Locked           = true;
            _mt5LockedInstallDir = installDir;
            _mt5LockedBroker     = broker;
            _mt5LockedUntil      = until;
            StartMt5LockWatcher();
            Console.WriteLine($"[HKB] MT5 lock restored on startup: {broker} until {until}");
        }
        catch {}
    }

    void SendClickModeCommand(bool enable)
    {
        // With several terminals running, "default to the first one" would flip the wrong
        // terminal. So:
        //   - several terminals and none picked  -> refuse, say which click
        //   - several terminals, one picked       -> that one only
        //   - one terminal                        -> it
        // Off is always applied to every terminal, so turning
        // the mode off can never leave another terminal stuck in it.
        List<string> all;
        // The cache is snapshotted under its lock; Distinct ignores case so a folder reached
        // through two cache entries gets one command.
        lock (_terminalCache)
            all = _terminalCache.Values.Select(v => v.FilesFolder)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (!enable)
        {
            foreach (string f in all) SendClickModeCommandTo(f, false);
            // With no known terminals the off state still reaches the default MT5 Files path.
            if (all.Count == 0) WriteClickModeStateFile(false, null);
            return;
        }

        // A null target with at most one terminal writes only the default state file; with
        // several, only the warning is logged and nothing is written.
        string? target = PickDefaultTerminalFolder();
        if (target == null)
        {
            if (all.Count > 1)
                AppendLog(DateTime.Now.ToString("HH:mm:ss"), "SYSTEM", "CLICK_MODE_ON", "-", Amber, Amber,
                    "⚠ Click-SL mode NOT sent - several MT5 terminals: click the one to trade in, then turn it on again");
            else
                WriteClickModeStateFile(true, null);
            return;
        }
        SendClickModeCommandTo(target, true);
    }

    /// <summary>
    /// Queues one command file for the terminal, logs it, then writes the state file into the same
    /// folder; the state file is written even when the queue write throws, since that call sits
    /// outside the try.
    /// </summary>
    private void SendClickModeCommandTo(string filesFolder, bool enable)
    {
        if (string.IsNullOrEmpty(filesFolder)) return;
        string action = enable ? "CLICK_MODE_ON" : "CLICK_MODE_OFF";
        // Params included so EA can sync from bridge command, not from separate state file.
        // Format: "CLICK_MODE_ON||{riskPct}|{maxLotCap}|{buffer}|{tpR}"
        double riskPct  = _autoSizeSettings.RiskPercent;
        double maxCap   = _autoSizeSettings.MaxLotCap;
        int    buffer   = _autoSizeSettings.BufferPoints;
        // When TP is disabled the multiple is sent as 0.0.
        double tpR      = _autoSizeSettings.TpREnabled ? _autoSizeSettings.TpRMultiple : 0.0;
        // Example: risk 1.5, cap 2, buffer 30, TP 2 gives "CLICK_MODE_ON||1.5|2.00|30|2.0";
        // Invariant keeps dot decimals, and the off command carries no numbers.
        string fullAction = enable
            ? FormattableString.Invariant($"{action}||{riskPct:0.0}|{maxCap:0.00}|{buffer}|{tpR:0.0}")
            : action;

        // Millisecond timestamps make file names sort in the order they were sent.
        string ts   = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        string name = $"cmd_{ts}_{action}.txt";
        string queueFolder = GetQueueFolder(filesFolder);
        try
        {
            Directory.CreateDirectory(queueFolder);
            string dest = Path.Combine(queueFolder, name);
            // Writing to .tmp and then renaming means the final name appears only once the content
            // is complete, so a folder poller never reads a partial command.
            string tmp  = dest + ".tmp";
            File.WriteAllText(tmp, fullAction, Encoding.ASCII);
            File.Move(tmp, dest, overwrite: true);
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "SYSTEM", action, "-",
                enable ? Red : Dim, enable ? Red : Dim,
                enable ? $"Click-SL mode ON ({riskPct:0.0}% risk)" : "Click-SL mode OFF");
        }
        catch (Exception ex) { Console.WriteLine($"[HKB] SendClickMode failed: {ex.Message}"); }

        WriteClickModeStateFile(enable, filesFolder);
    }

    // Instant-effect state file — Desktop cascade picks this up within ~400ms instead of waiting for command queue poll.
    // If a target folder is given it is written under that terminal's Files folder,
    // otherwise to the default MT5 Files path.
    private void WriteClickModeStateFile(bool enable, string? filesFolder)
    {
        try
        {
            double riskPct = _autoSizeSettings.RiskPercent;
            double maxCap  = _autoSizeSettings.MaxLotCap;
            int    buffer  = _autoSizeSettings.BufferPoints;
            // Example output for on, 1.5, 2, 30, TP off:
            // {"click_mode":true,"risk_pct":1.5,"max_lot_cap":2.00,"buffer":30,"tp_r":0.0}.
            double tpR     = _autoSizeSettings.TpREnabled ? _autoSizeSettings.TpRMultiple : 0.0;
            // The numbers are written invariantly, so 1.5 stays "1.5" (valid JSON) under a
            // comma-decimal culture.
            string json = $"{{\"click_mode\":{(enable ? "true" : "false")}," +
                          FormattableString.Invariant($"\"risk_pct\":{riskPct:0.0},\"max_lot_cap\":{maxCap:0.00},\"buffer\":{buffer},") +
                          FormattableString.Invariant($"\"tp_r\":{tpR:0.0}}}");

            List<string> paths = new List<string>();
            // The list always holds one path: the terminal's AppName subfolder, or the default
            // path when no folder is given; failures on it are swallowed.
            paths.Add(filesFolder != null ? Path.Combine(filesFolder, AppName) : GetMT5FilesPath());

            foreach (string p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                try
                {
                    Directory.CreateDirectory(p);
                    File.WriteAllText(Path.Combine(p, "hkb_click_mode.json"), json);
                }
                catch {}
            }
        }
        catch {}
    }

    private void AppendLogSafe(string time, string symbol, string action, string lots,
                               Color actionColor, Color statusColor, string status)
    {
        // Invoke is synchronous, so a background caller waits until the UI thread has appended the
        // entry.
        if (InvokeRequired)
        {
            Invoke(new Action(() => AppendLog(time, symbol, action, lots, actionColor, statusColor, status)));
            return;
        }
        AppendLog(time, symbol, action, lots, actionColor, statusColor, status);
    }

    private void ShowRiskNotification(string reason)
    {
        // Only one popup at a time; further calls are dropped until FormClosed clears the field.
        if (_riskNotificationPopup != null && !_riskNotificationPopup.IsDisposed) return;

        var popup = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            BackColor       = Color.FromArgb(8, 10, 15),
            Size            = new Size(320, 140),
            TopMost         = true,
            ShowInTaskbar   = false,
        };

        var screen = Screen.PrimaryScreen;
        var area   = screen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        // Bottom-right with a 16 px margin; with the fallback area, x = 1920-320-16 = 1584 and y =
        // 1080-140-16 = 924.
        popup.Location = new Point(area.Right - popup.Width - 16, area.Bottom - popup.Height - 16);

        popup.Paint += (_, e) => {
            using var outerPen = new Pen(Red, 2f);
            // The 2 px pen is drawn 1 px in, so the whole border stays inside the borderless form.
            e.Graphics.DrawRectangle(outerPen, 1, 1, popup.Width-2, popup.Height-2);
        };

        var lblTitle = new Label
        {
            Text      = "⚠ RISK LIMIT REACHED",
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(12, 10),
        };

        var lblReason = new Label
        {
            Text      = reason,
            ForeColor = Color.FromArgb(200, 200, 200),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = false,
            Size      = new Size(296, 28),
            Location  = new Point(12, 32),
            AutoEllipsis = true,
        };

        var lblInfo = new Label
        {
            Text      = "All positions closed  ·  Trading disabled",
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(12, 62),
        };

        var btnOpen = new Button
        {
            Text      = "View Risk Manager",
            FlatStyle = FlatStyle.Flat,
            Location  = new Point(12, 94),
            Size      = new Size(148, 30),
            BackColor = BgPanel,
            ForeColor = Amber,
            Font      = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnOpen.FlatAppearance.BorderColor        = Amber;
        btnOpen.FlatAppearance.BorderSize         = 1;
        btnOpen.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 255, 179, 0);
        // The popup closes before the risk manager opens, so the two are not on screen together.
        btnOpen.Click += (_, _) => { popup.Close(); OpenRiskManager(); };

        popup.Controls.AddRange(new Control[] { lblTitle, lblReason, lblInfo, btnOpen });
        popup.FormClosed += (_, _) => { _riskNotificationPopup = null; };
        _riskNotificationPopup = popup;
        popup.Show();

        var dismiss = new Timer { Interval = 30000 };
        // The timer stops and disposes itself on its first tick; the IsDisposed check covers a
        // popup already closed by the user or the button.
        dismiss.Tick += (_, _) => { dismiss.Stop(); dismiss.Dispose(); if (!popup.IsDisposed) popup.Close(); };
        dismiss.Start();
    }

    // ── Risk progress bars ──────────────────────────────
    // Updates the two inline risk status bars below the connection status row.
    // Marshals itself onto the UI thread when called from elsewhere.
    private void UpdateRiskBars(dynamic cfg, double pnl, int trades, int streak)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => UpdateRiskBars(cfg, pnl, trades, streak)));
            return;
        }

        bool hasLoss   = (bool)(cfg.daily_loss_enabled   ?? false);
        bool hasProfit = (bool)(cfg.daily_profit_enabled ?? false);
        bool hasAny    = hasLoss || hasProfit;

        // Height: 0 = hidden, 18 = one bar, 34 = two bars
        _riskBarsPanel.Height = hasAny ? (hasLoss && hasProfit ? 34 : 18) : 0;

        if (hasLoss)
        {
            double limit = (double)(cfg.daily_loss_limit ?? 100.0);
            // Only losses count, capped at the limit. Example: pnl -45, limit 100 gives used 45,
            // ratio 0.45, and Math.Round's default to-even rounding makes 4.5 into 4 filled
            // blocks.
            double used  = Math.Min(Math.Abs(Math.Min(pnl, 0)), limit);
            // A zero or negative limit shows an empty bar instead of dividing by zero.
            double ratio = limit > 0 ? used / limit : 0;
            int filled   = (int)Math.Round(ratio * 10);
            _lblRiskLossBar.Text     = $"LOSS:   {new string('█', filled)}{new string('░', 10 - filled)}  ${used:0.##} / ${limit:0.##}";
            _lblRiskLossBar.ForeColor = ratio >= 0.8 ? Red : Color.FromArgb(180, 60, 80);
            _lblRiskLossBar.Visible  = true;
        }
        else { _lblRiskLossBar.Visible = false; }

        if (hasProfit)
        {
            double target = (double)(cfg.daily_profit_target ?? 200.0);
            double gained = Math.Max(pnl, 0);
            // The ratio is clamped to 1 so 10 - filled never goes negative; pnl 250 against 200
            // shows ten blocks while the text still says $250.
            double ratio  = target > 0 ? Math.Min(gained / target, 1.0) : 0;
            int filled    = (int)Math.Round(ratio * 10);
            _lblRiskProfitBar.Text     = $"PROFIT: {new string('█', filled)}{new string('░', 10 - filled)}  ${gained:0.##} / ${target:0.##}";
            _lblRiskProfitBar.ForeColor = ratio >= 0.8 ? Green : Color.FromArgb(0, 180, 100);
            _lblRiskProfitBar.Visible  = true;
        }
        else { _lblRiskProfitBar.Visible = false; }

        // Forces a relayout after the height and visibility changes.
        _riskBarsPanel.PerformLayout();
    }

    // ── Subscription Periodic Check ────────────────

    private async Task CheckSubscriptionPeriodic()
    {
        try
        {
            // When the token cannot be refreshed, hotkeys stay enabled only while a cached status
            // exists and its grace window is still valid.
            if (!await FirebaseService.TryRefreshToken())
            {
                var cached = CachedStatus.Load();
                if (cached == null || !cached.IsGraceWindowValid(0.167))
                    DisableHotkeysExpired("offline_grace_expired");
                return;
            }

            var info = await FirebaseService.CheckSubscriptionStatus();
            // A network error leaves hotkeys and the cache untouched.
            if (info.Status == "network_error") return;

            // A trial counts only when its end date is at least one day after today; a trial
            // ending today gives Days 0 and is treated as expired.
            bool isActive = (info.Status == "active") ||
                (info.Status == "trial" && info.TrialEnd.HasValue && (info.TrialEnd.Value.Date - DateTime.Today).Days > 0);

            if (isActive)
            {
                // Each successful check refreshes the cache that the offline path above falls back
                // on.
                CachedStatus.Save(new CachedStatus
                {
                    Status      = info.Status == "trial" ? "trial" : "active",
                    HardwareId  = LicenseForm.GetHardwareId(),
                    Uid         = FirebaseService.UserId,
                    CachedAt    = DateTime.UtcNow,
                });
            }
            else
            {
                // The raw status is passed as the reason; any exception in the check leaves the
                // current state unchanged.
                DisableHotkeysExpired(info.Status);
            }
        }
        catch {}
    }
}
