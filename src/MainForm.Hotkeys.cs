/*
 * Drives the hotkey and settings side of the main trading window. Global hotkeys are registered
 * against the form's window handle under fixed ids, and _hotkeyCards ties each id to a card whose
 * key badge must match that registration. A right-click rebind or a LoadHotkeys pass unregisters
 * the id, registers the new combination and relabels the badge; the rebind also saves every
 * binding as a JSON map of names to text such as Ctrl+Shift+B. The labels BuildKeyLabels writes
 * are the same forms TryParseKeyName reads back, so saved combinations round-trip. Symbol
 * switching normalizes the raw terminal symbol, saves the old symbol's lot, stop loss and take
 * profit, and loads the new symbol's values; user symbol mappings are kept as JSON and copied as a
 * text file into each running terminal folder. When the licence state ends, DisableHotkeysExpired
 * drops the hotkeys, locks the arm button and closes the application after a delay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

internal partial class MainForm : Form
{
    /// <summary>
    /// Disarms hotkeys for the rest of the session: it unregisters the hotkeys, turns the arm
    /// indicator and toggle button into a red EXPIRED state that cannot be clicked, reports the
    /// reason in the footer and log, and then schedules a closing dialog and exit.
    /// </summary>
    private void DisableHotkeysExpired(string status)
    {
        // Invoke blocks until the UI thread has run this method with the same status, so the
        // calling thread only continues once the form is disarmed.
        if (InvokeRequired)
        {
            Invoke(new Action(() => DisableHotkeysExpired(status)));
            return;
        }

        // Hotkey ids 1 to 6 are released from this window, whatever combination was bound to each.
        for (int i = 1; i <= 6; i++)
            UnregisterHotKey(Handle, i);

        Console.WriteLine($"[HKB] DisableHotkeysExpired: status={status} — disarming");
        // Clearing _armed is what stops card clicks from sending commands, because the click
        // handler returns early while it is false.
        _armed           = false;
        _accentStrip.BackColor = Red;
        _lblArmed.Text         = "EXPIRED";
        _lblArmed.ForeColor    = Red;
        _btnToggle.Enabled       = false;
        _btnToggle.Text          = "EXPIRED";
        _btnToggle.ForeColor     = Red;
        _btnToggle.FlatAppearance.BorderColor = Red;

        // Any status other than the three named ones, null included, falls through to the
        // subscription-expired text.
        string message = status == "trial"
            ? "Trial period has ended. Hotkeys disabled."
            : status == "offline_grace_expired"
                ? "Offline grace expired. Hotkeys disabled."
                : status == "license_revoked"
                    ? "License revoked. Hotkeys disabled."
                    : "Subscription has expired. Hotkeys disabled.";

        UpdateSyncStatus("⚠ " + message, Red);
        AppendLog(DateTime.Now.ToString("HH:mm:ss"), "SYSTEM", "EXPIRED", "-", Red, Red, message);

        // A WinForms timer raises Tick on the UI thread, so the dialog can use this form as its
        // owner. The 30000 ms interval leaves the expired state on screen for 30 seconds before
        // the final prompt.
        var countdown = new System.Windows.Forms.Timer { Interval = 30000 };
        countdown.Tick += (_, __) =>
        {
            // Stopping and disposing the timer on its first tick makes it fire only once.
            countdown.Stop();
            countdown.Dispose();

            // An expired offline grace period skips the subscription dialog and just asks the user
            // to reconnect before exiting.
            if (status == "offline_grace_expired")
            {
                MessageBox.Show("Your offline session has expired.\n\nPlease reconnect to the internet to continue trading.",
                    "CybeNo — Reconnection Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Application.Exit();
                return;
            }

            // The heading, body and button text follow the same status split as the earlier
            // message, again treating unknown statuses as a lapsed subscription.
            string heading = status == "trial" ? "TRIAL ENDED"
                           : status == "license_revoked" ? "LICENSE REVOKED"
                           : "SUBSCRIPTION ENDED";
            string body = status == "trial" ? "Your 7-day trial has ended.\nSubscribe for £18.99/month to continue."
                        : status == "license_revoked" ? "Your license has been revoked.\nContact support@vendor.example to resolve."
                        : "Your subscription has expired.\nRenew at vendor.example to continue.";
            // Every status except a revoked licence passes a null button text. Only the revoked
            // case also gets a support contact link instead of the plans page.
            string btnText = status == "license_revoked" ? "CONTACT SUPPORT" : null;
            string url = status == "license_revoked"
                ? "mailto:support@vendor.example"
                : "https://vendor.example/choose-plan.html";

            // ShowDialog blocks until the dialog closes, and the application exits straight
            // afterwards, whichever button was used.
            using var frm = new FrozenForm(heading, body, url, btnText);
            frm.ShowDialog(this);
            Application.Exit();
        };
        countdown.Start();
    }

    /// <summary>
    /// Marshals to the UI thread if needed, then sets the footer sync label's text and colour.
    /// </summary>
    private void UpdateSyncStatus(string text, Color color)
    {
        if (InvokeRequired) { Invoke(new Action(() => UpdateSyncStatus(text, color))); return; }
        _lblSyncStatus.Text      = text;
        _lblSyncStatus.ForeColor = color;
        // The label is AutoSize, so new text changes its width. Re-running the parent's layout
        // lets the footer's Layout handler place every label again from the right edge.
        _lblSyncStatus.Parent?.PerformLayout();
    }
    /// <summary>
    /// Finds this app's folder inside a terminal's files area. Sources are tried in a fixed order,
    /// and an empty string comes back when none of them gives a path.
    /// </summary>
    private static string GetMT5FilesPath()
    {
        // A terminal chosen by PickDefaultTerminalFolder wins outright, and its folder is returned
        // without checking that it exists.
        string picked = PickDefaultTerminalFolder();
        if (picked is not null)
            return Path.Combine(picked, AppName);

        var terminals = GetTerminalCache();

        // Second choice is the first cached terminal whose app folder already has an "in"
        // subfolder.
        foreach (var (_, terminal) in terminals)
        {
            string candidate = Path.Combine(terminal.FilesFolder, AppName);
            if (Directory.Exists(Path.Combine(candidate, "in")))
                return candidate;
        }

        // If no terminal has that folder, the first cached terminal is used anyway. This loop
        // returns on its first pass and only runs when the cache is not empty.
        foreach (var (_, terminal) in terminals)
            return Path.Combine(terminal.FilesFolder, AppName);

        // As a last resort, the code scans the terminal data folders under the user's roaming
        // application data and takes the first one that contains an MQL5 folder. GetDirectories
        // does not guarantee an order, so with several terminals the pick is not fixed.
        string terminalRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal");

        if (Directory.Exists(terminalRoot))
        {
            foreach (string dir in Directory.GetDirectories(terminalRoot))
            {
                if (Directory.Exists(Path.Combine(dir, "MQL5")))
                    return Path.Combine(dir, "MQL5", "Files", AppName);
            }
        }

        // Callers get an empty string, not null, when no terminal is found.
        return "";
    }

    /// <summary>
    /// Returns the text after the first LICENSE_KEY= line in the licence file, trimmed, so
    /// "LICENSE_KEY= AB12 " yields AB12. A missing file, a missing line or any read error gives an
    /// empty string.
    /// </summary>
    private static string ReadLicenseKey()
    {
        try
        {
            if (!File.Exists(LicenseForm.LicenseFile)) return "";
            var line = Array.Find(File.ReadAllLines(LicenseForm.LicenseFile), l => l.StartsWith("LICENSE_KEY="));
            return line?.Substring("LICENSE_KEY=".Length).Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Builds the 30-pixel bottom bar. The left side holds a trial countdown or status text; the
    /// right side holds sync, latency and trades labels, and the value labels are stored in fields
    /// for later updates.
    /// </summary>
    private Panel BuildFooter()
    {
        var footerBg   = Color.FromArgb(8, 10, 15);
        var footerBorder = Color.FromArgb(26, 32, 48);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = footerBg };
        // Draws a one-pixel border along the top edge, using a pen that is created and disposed on
        // each paint.
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(footerBorder);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width - 1, 0);
        };
        // Invalidating on resize repaints the whole panel, so the border line always spans the
        // current width.
        footer.Resize += (_, __) => footer.Invalidate();

        // Left: trial watermark (or live/copyright text when not on trial)
        if (_trialDaysLeft <= 0)
        {
            // With no trial days left, the left-hand text depends only on whether an email sign-in
            // is active.
            if (FirebaseService.IsEmailSignedIn)
            {
                footer.Controls.Add(new Label
                {
                    Text = Loc.T("footer.live"),
                    ForeColor = Green,
                    Font = new Font("Courier New", 9f, FontStyle.Bold, GraphicsUnit.Point),
                    AutoSize = true,
                    Location  = new Point(10, 7)
                });
            }
            else
            {
                footer.Controls.Add(new Label
                {
                    Text = "CYBENO © 2026 · ALL RIGHTS RESERVED",
                    ForeColor = Dim,
                    Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Point),
                    AutoSize = true,
                    Location  = new Point(10, 7)
                });
            }
        }
        else
        {
            // More than 3 days shows green, 2 or 3 shows amber, and 1 shows red. For example, 1
            // day gives the red text "FREE TRIAL · 1 day remaining" with the singular word.
            Color trialColor = _trialDaysLeft > 3 ? Green : _trialDaysLeft > 1 ? Amber : Red;
            _lblTrialWatermark = new Label
            {
                Text = $"FREE TRIAL · {_trialDaysLeft} {(_trialDaysLeft == 1 ? "day" : "days")} remaining",
                ForeColor = trialColor,
                Font = new Font("Courier New", 9f, FontStyle.Bold, GraphicsUnit.Point),
                AutoSize = true,
                Location = new Point(10, 7)
            };
            footer.Controls.Add(_lblTrialWatermark);
        }

        // Right-aligned system monitor — positions computed after AutoSize settles
        var lblLatency   = new Label { Text = Loc.T("footer.latency"),
            ForeColor = Dim, Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Point), AutoSize = true };
        // Only the value labels and the sync label are stored in fields; the caption labels stay
        // local and are captured by the Layout handler below.
        _lblLatencyVal   = new Label { Text = "0ms",
            ForeColor = Green, Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point), AutoSize = true };
        var lblTrades    = new Label { Text = Loc.T("footer.trades"),
            ForeColor = Dim, Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Point), AutoSize = true };
        _lblTradesVal    = new Label { Text = "0",
            ForeColor = Green, Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point), AutoSize = true };

        _lblSyncStatus = new Label { Text = Loc.T("footer.sync_offline"),
            ForeColor = Dim, Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Point), AutoSize = true };

        footer.Controls.Add(lblLatency);
        footer.Controls.Add(_lblLatencyVal);
        footer.Controls.Add(lblTrades);
        footer.Controls.Add(_lblTradesVal);
        footer.Controls.Add(_lblSyncStatus);

        // Lays the labels out right to left. The trade count ends 15 pixels from the right edge,
        // each earlier label ends 20 pixels before the left edge of the next one, and all of them
        // are centred on half the footer height. Each position reads the one placed just before
        // it, so the statement order matters.
        footer.Layout += (_, __) =>
        {
            int cy = footer.Height / 2;
            _lblTradesVal.Location    = new Point(footer.Width - 15 - _lblTradesVal.Width, cy - _lblTradesVal.Height / 2);
            lblTrades.Location   = new Point(_lblTradesVal.Left - 20 - lblTrades.Width, cy - lblTrades.Height / 2);
            _lblLatencyVal.Location   = new Point(lblTrades.Left - 20 - _lblLatencyVal.Width, cy - _lblLatencyVal.Height / 2);
            lblLatency.Location  = new Point(_lblLatencyVal.Left - 20 - lblLatency.Width, cy - lblLatency.Height / 2);
            _lblSyncStatus.Location  = new Point(lblLatency.Left - 20 - _lblSyncStatus.Width, cy - _lblSyncStatus.Height / 2);
        };

        return footer;
    }
    // ── Logging ───────────────────────────────────────────────────────────────
    public void AppendLog(string time, string symbol, string action,
                          string lots, Color actionColor, Color statusColor, string status)
    {
        // Writes one coloured row at the very top of the log, so the newest entry shows first.
        // Nothing is written while the log box does not exist yet.
        if (_rtbLog is null) return;
        // A zero-length selection at the start makes each SelectedText assignment insert text
        // there in the current SelectionColor. Each assignment leaves the caret after the inserted
        // text, so the five parts land in order on one row.
        _rtbLog.SelectionStart = 0; _rtbLog.SelectionLength = 0;

        // Fixed widths of 10, 12, 14 and 8 characters line up the columns. Longer values are not
        // cut; they push the rest of the row to the right.
        _rtbLog.SelectionColor = Dim;       _rtbLog.SelectedText = time.PadRight(10);
        _rtbLog.SelectionColor = Blue;      _rtbLog.SelectedText = symbol.PadRight(12);
        _rtbLog.SelectionColor = actionColor; _rtbLog.SelectedText = action.PadRight(14);
        _rtbLog.SelectionColor = Dim;       _rtbLog.SelectedText = lots.PadRight(8);
        _rtbLog.SelectionColor = statusColor; _rtbLog.SelectedText = status + "\n";
    }
    // ── Custom hotkey per card ────────────────────────────────────────────────
    private void WireCardClick(Panel card, string cmdAction)
    {
        // The handler is attached to the card's whole control tree, because any child of the card
        // can receive the click.
        AttachClickRecursive(card, (sender, e) =>
        {
            // While disarmed, a click does nothing at all: no flash and no log entry. Click fires
            // for every button; the right click belongs to the hotkey dialog.
            if (!_armed || e is MouseEventArgs { Button: not MouseButtons.Left }) return;

            // The command runs only when the foreground window is a terminal, and it goes to that
            // terminal's folder. Otherwise the card flashes dark amber and the block is logged
            // instead.
            var (focusedFolder, _, isTerminal) = GetFocusedTerminal();
            if (!isTerminal)
            {
                FlashCard(card, Color.FromArgb(55, 42, 0));
                AppendLog(DateTime.Now.ToString("HH:mm:ss"), "──────", "CLICK", "----", Amber, Amber,
                    "⚠ Click blocked - switch to MT5 first");
                return;
            }

            FlashCard(card);
            ExecuteCommand(cmdAction, focusedFolder);
        });
    }

    /// <summary>
    /// Hooks Click on the control and on every descendant that exists at call time, because a click
    /// on a child label does not raise the parent's Click. Controls added later get no handler.
    /// Every hooked control also gets a hand cursor.
    /// </summary>
    private static void AttachClickRecursive(Control root, EventHandler handler)
    {
        root.Click += handler;
        root.Cursor = Cursors.Hand;
        foreach (Control child in root.Controls)
            AttachClickRecursive(child, handler);
    }

    /// <summary>
    /// Lets the user rebind a card's hotkey with a right click. The chosen combination is
    /// registered under the id for the card's display name, shown on the badge, logged, and saved
    /// along with all other bindings.
    /// </summary>
    private void WireCardRightClick(Panel card, string displayName)
    {
        AttachRightClickRecursive(card, (sender, e) =>
        {
            // MouseClick is raised for every mouse button, so only the right button opens the
            // dialog.
            if (e.Button != MouseButtons.Right) return;
            using var dlg = new HotkeyDialog(displayName, "");
            // Cancelling leaves the current registration and the badge untouched.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            int newId = ActionToHotkeyId(displayName);
            // The previous combination for this id is released before the new one is registered
            // under the same id.
            UnregisterHotKey(Handle, newId);
            RegisterHotKey(Handle, newId, dlg.WinApiModifiers, dlg.VirtualKey);

            // The badge list is replaced with labels built from the same modifiers and key that
            // were registered, then the badge is resized and the card is redrawn at once.
            if (_hotkeyCards.TryGetValue(newId, out var entry))
            {
                var newKeys = BuildKeyLabels(dlg.WinApiModifiers, dlg.VirtualKey);
                entry.Keys.Clear();
                entry.Keys.AddRange(newKeys);
                ResizeBadge(entry.Badge, entry.Keys);
                entry.Card.PerformLayout();
                entry.Card.Refresh();
            }

            string comboText = string.Join("+", BuildKeyLabels(dlg.WinApiModifiers, dlg.VirtualKey));
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), displayName, "HOTKEY", "----",
                Amber, Green, $"✓ {comboText}");
            // SaveHotkeys writes every card's current labels, not just the card that changed.
            SaveHotkeys();
        });
    }

    /// <summary>
    /// Maps card display names, which use spaces, to hotkey ids. The JSON names in
    /// JsonKeyToHotkeyId use underscores instead, and any other name gives -1.
    /// </summary>
    private static int ActionToHotkeyId(string action) => action switch
    {
        "BUY"          => HK_BUY,
        "SELL"         => HK_SELL,
        "BREAKEVEN"    => HK_BREAKEVEN,
        "HALF CLOSE"   => HK_HALF_CLOSE,
        "CLOSE SYMBOL" => HK_CLOSE_SYMBOL,
        "FLATTEN ALL"  => HK_FLATTEN_ALL,
        _              => -1
    };

    /// <summary>
    /// Turns Win32 modifier flags and a virtual key into badge labels in the fixed order Ctrl, Alt,
    /// Shift, then the key. For example, control plus shift with the top-row 5 gives Ctrl, Shift,
    /// 5, and numpad 3 gives Num3. Other flags, such as no-repeat, are not shown, and a key outside
    /// letters, digits, numpad digits and F1 to F24 adds no key label.
    /// </summary>
    private static List<string> BuildKeyLabels(uint modifiers, uint vk)
    {
        var keys = new List<string>();
        if ((modifiers & MOD_CONTROL) != 0) keys.Add("Ctrl");
        if ((modifiers & MOD_ALT)     != 0) keys.Add("Alt");
        if ((modifiers & MOD_SHIFT)   != 0) keys.Add("Shift");
        var k = (Keys)vk;
        if (k >= Keys.A && k <= Keys.Z)                   keys.Add(k.ToString());
        else if (k >= Keys.D0 && k <= Keys.D9)            keys.Add((k - Keys.D0).ToString());
        else if (k >= Keys.NumPad0 && k <= Keys.NumPad9)  keys.Add("Num" + (k - Keys.NumPad0));
        else if (k >= Keys.F1 && k <= Keys.F24)           keys.Add(k.ToString());
        return keys;
    }
    /// <summary>
    /// Appends a UTC-timestamped line to settings_error.log in the app's roaming data folder, then
    /// shows a warning box naming the file and the error.
    /// </summary>
    private static void NotifySettingsSaveError(string fileName, Exception ex)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppName);
            Directory.CreateDirectory(logDir);
            File.AppendAllText(
                Path.Combine(logDir, "settings_error.log"),
                $"[{DateTime.UtcNow:o}] Failed to save {fileName}: {ex.GetType().Name}: {ex.Message}\n");
        }
        catch { }

        // A failure while writing the log is ignored, so the warning box is still shown.
        MessageBox.Show(
            string.Format(Loc.T("error.settings_save"), fileName, ex.Message),
            Loc.T("error.settings_save_title"),
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // ── Settings persistence ──────────────────────────────────────────────────
    private void SaveHotkeys()
    {
        // Saves a map from JSON name to the badge's joined labels, such as BUY to Ctrl+Shift+B;
        // ids with no JSON name are skipped. Any failure, including creating the folder, is
        // reported to the user instead of thrown.
        try
        {
            var json = new Dictionary<string, string>();
            foreach (var (id, entry) in _hotkeyCards)
            {
                string key = JsonKeyByHotkeyId(id);
                if (key.Length > 0)
                    json[key] = string.Join("+", entry.Keys);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile,
                JsonSerializer.Serialize(json,
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { NotifySettingsSaveError("hotkeys.json", ex); }
    }

    /// <summary>
    /// Applies saved bindings over whatever is currently registered; with no file, the current
    /// bindings stay. An entry with an unknown name, or a combination TryParseCombo rejects, is
    /// skipped on its own, but unreadable JSON or any other exception silently stops the whole
    /// load.
    /// </summary>
    private void LoadHotkeys()
    {
        if (!File.Exists(SettingsFile)) return;
        try
        {
            var json = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(SettingsFile));
            if (json is null) return;

            foreach (var (key, combo) in json)
            {
                int id = JsonKeyToHotkeyId(key);
                if (id < 0 || !TryParseCombo(combo, out uint mods, out uint vk)) continue;

                // Releasing the id first lets the saved combination replace the one registered
                // earlier under the same id.
                UnregisterHotKey(Handle, id);
                RegisterHotKey(Handle, id, mods, vk);

                if (_hotkeyCards.TryGetValue(id, out var entry))
                {
                    var keys = BuildKeyLabels(mods, vk);
                    entry.Keys.Clear();
                    entry.Keys.AddRange(keys);
                    ResizeBadge(entry.Badge, entry.Keys);
                    entry.Card.PerformLayout();
                    // Only the badge is invalidated here, so it repaints on the next paint pass
                    // rather than immediately, as happens after a right-click rebind.
                    entry.Badge.Invalidate();
                }
            }
        }
        catch { }
    }

    // ── Key name parsing ──────────────────────────────────────────────────────
    private static bool TryParseCombo(string combo, out uint modifiers, out uint vk)
    {
        // Every parsed combination starts with the no-repeat flag, so holding the keys down does
        // not fire the hotkey again through keyboard auto-repeat.
        modifiers = MOD_NOREPEAT; vk = 0;
        // Tokens are trimmed, so "Ctrl + B" also parses. A modifier name continues the loop, while
        // a key token that TryParseKeyName rejects fails the whole combination. If there are
        // several key tokens, the last one wins.
        foreach (string raw in combo.Split('+'))
        {
            switch (raw.Trim())
            {
                case "Ctrl":  modifiers |= MOD_CONTROL;  continue;
                case "Alt":   modifiers |= MOD_ALT;      continue;
                case "Shift": modifiers |= MOD_SHIFT;    continue;
                default:
                    if (!TryParseKeyName(raw.Trim(), out Keys k)) return false;
                    vk = (uint)k; break;
            }
        }
        // A combination of only modifiers, such as Ctrl+Alt, leaves the key at 0 and is rejected.
        // An empty string splits into one empty token, which also fails.
        return vk != 0;
    }

    /// <summary>
    /// Reads the key forms BuildKeyLabels writes: one upper-case letter, one top-row digit, Num
    /// plus a digit, or F1 to F24. Lower-case letters and any other names fail.
    /// </summary>
    private static bool TryParseKeyName(string s, out Keys key)
    {
        if (s.Length == 1 && s[0] >= 'A' && s[0] <= 'Z')
        { key = (Keys)Enum.Parse(typeof(Keys), s); return true; }
        if (s.Length == 1 && s[0] >= '0' && s[0] <= '9')      { key = Keys.D0 + (s[0] - '0'); return true; }
        if (s.Length == 4 && s.StartsWith("Num") && s[3] >= '0' && s[3] <= '9') { key = Keys.NumPad0 + (s[3] - '0'); return true; }
        // An F key maps by its offset from F1, so F13 gives F1 plus 12. F0, F25 and F with no
        // number all fail.
        if (s.StartsWith("F") && int.TryParse(s[1..], out int fn) && fn >= 1 && fn <= 24) { key = Keys.F1 + fn - 1; return true; }
        key = 0; return false;
    }

    /// <summary>
    /// JsonKeyByHotkeyId and JsonKeyToHotkeyId are inverses over the six ids. An unknown id gives
    /// an empty name, which SaveHotkeys skips.
    /// </summary>
    private static string JsonKeyByHotkeyId(int id) => id switch
    {
        HK_BUY          => "BUY",          HK_SELL        => "SELL",
        HK_BREAKEVEN    => "BREAKEVEN",    HK_HALF_CLOSE  => "HALF_CLOSE",
        HK_CLOSE_SYMBOL => "CLOSE_SYMBOL", HK_FLATTEN_ALL => "FLATTEN_ALL",
        _ => ""
    };

    private static int JsonKeyToHotkeyId(string key) => key switch
    {
        "BUY"          => HK_BUY,           "SELL"        => HK_SELL,
        "BREAKEVEN"    => HK_BREAKEVEN,     "HALF_CLOSE"  => HK_HALF_CLOSE,
        "CLOSE_SYMBOL" => HK_CLOSE_SYMBOL,  "FLATTEN_ALL" => HK_FLATTEN_ALL,
        _              => -1
    };


    /// <summary>
    /// Hooks MouseClick on the whole control tree, like AttachClickRecursive, but without changing
    /// the cursor.
    /// </summary>
    private static void AttachRightClickRecursive(Control root, MouseEventHandler handler)
    {
        root.MouseClick += handler;
        foreach (Control child in root.Controls)
            AttachRightClickRecursive(child, handler);
    }

    // ── Auto symbol detection ─────────────────────────────────────────────────
    private void SwitchToSymbol(string rawSymbol)
    {
        // Suffix-strip then look up in user mappings.
        // Result is the broker's native symbol — no hardcoded translation.
        string resolved = NormalizeSymbol(rawSymbol);
        // An empty or placeholder symbol changes nothing: the current symbol, its values and the
        // log all stay as they are.
        if (resolved.Length == 0) return;

        // Save current symbol's settings before switching away — but not when
        // the broker just changed, because the UI numbers at that moment belong
        // to the previous broker (e.g. IBKR) and would corrupt the new broker's file.
        if (_currentSymbol.Length > 0 && !_brokerChangedInThisPoll)
            SaveCurrentSymbolSettings();

        _currentSymbol = resolved;

        // Saved settings are looked up from the terminal id, login, broker and resolved symbol;
        // lookupKey is only used in the console trace.
        bool loaded = TerminalIdentity.TryResolve(_symbolSettings, _currentTerminalId, _currentLogin, _currentBroker, resolved,
                                                  out var saved, out var lookupKey);
        Console.WriteLine($"[HKB] SwitchToSymbol: '{resolved}' | terminal='{_currentTerminalId}' login={_currentLogin} broker='{_currentBroker}' key='{lookupKey}' loaded={loaded} lots={saved?.LotSize}");
        // A symbol with no saved entry gets 0.01 lots and zero stop loss and take profit, each
        // then clamped to its control's range.
        if (loaded)
            ApplySymbolSettings(saved!.LotSize, saved!.StopLoss, saved!.TakeProfit, flash: true);
        else
            ApplySymbolSettings(0.01m, 0, 0, flash: true);

        UpdateSettingsSectionLabel();

        AppendLog(DateTime.Now.ToString("HH:mm:ss"), resolved, "SYMBOL", "----",
            Blue, loaded ? Green : Dim, loaded ? "→ settings loaded" : "→ new symbol – defaults used");
    }

    /// <summary>
    /// For example, " gold.i " becomes GOLD.I, loses the listed .I suffix and yields GOLD.
    /// EURUSD.X.Y has no listed suffix, so it is cut at the first dot to EURUSD. Empty input and
    /// the dashed placeholder give an empty string.
    /// </summary>
    private static string NormalizeSymbol(string symbol)
    {
        if (string.IsNullOrEmpty(symbol) || symbol == "------") return "";
        string upper = symbol.Trim().ToUpperInvariant();

        // Strip known broker suffixes independent of the user mapping dict.
        // Covers FBS (.I/.M/.PRO/.ECN…), IC Markets (.r/.raw), Exness (.a), Pepperstone (.a/.a1)
        // and generic account-type markers (.m/.micro/.mini/.cash).
        // Must run BEFORE user mapping lookup, otherwise "GOLD.I" ≠ "GOLD" in the dict.
        foreach (string sfx in new[] { ".I", ".M", ".PRO", ".ECN", ".STP", ".RAW", ".CASH",
                                       ".MICRO", ".MINI", ".B", ".A", ".C" })
        {
            // The break means only the first matching suffix is removed; the dot cut below handles
            // whatever is left.
            if (upper.EndsWith(sfx, StringComparison.Ordinal))
            {
                upper = upper[..^sfx.Length];
                break;
            }
        }

        // Fallback: strip any remaining suffix — anything after the first dot is branding.
        int dotIdx = upper.IndexOf('.');
        // Requiring dotIdx > 0 keeps a name that starts with a dot whole.
        if (dotIdx > 0) upper = upper[..dotIdx];

        // 1) User-defined mapping beats built-in.
        if (_userSymbolMappings.TryGetValue(upper, out string? userMapped))
            return userMapped;
        // If the stripped name has no mapping, the full trimmed upper-case name is tried, so a
        // mapping keyed on a suffixed name still applies.
        if (_userSymbolMappings.TryGetValue(symbol.Trim().ToUpperInvariant(), out string? userMappedFull))
            return userMappedFull;

        return upper;
    }
    /// <summary>
    /// Sets lot size, stop loss and take profit on the three numeric controls, then optionally
    /// flashes the settings panels.
    /// </summary>
    private void ApplySymbolSettings(decimal lots, int sl, int tp, bool flash)
    {
        // NudChanged handlers call SaveCurrentSymbolSettings() on every assignment,
        // writing a flood of 0-value entries to disk. Suppress that here: a symbol
        // switch reloads existing values, it does not edit them.
        _suppressSettingsSave = true;
        try
        {
            // Each value is clamped into the control's Minimum to Maximum range, because setting
            // Value outside it throws. A saved stop loss above the control's maximum is shown as
            // that maximum.
            _nudLot.Value = Math.Max(_nudLot.Minimum, Math.Min(_nudLot.Maximum, lots));
            _nudSL.Value  = Math.Max(_nudSL.Minimum,  Math.Min(_nudSL.Maximum, sl));
            _nudTP.Value  = Math.Max(_nudTP.Minimum,  Math.Min(_nudTP.Maximum, tp));
        }
        finally
        {
            // The flag is reset in finally, so a failed assignment cannot leave saving switched
            // off.
            _suppressSettingsSave = false;
        }

        if (flash) FlashSettingsPanels();
    }

    // ── Auto Size helpers ─────────────────────────────────────────────────────
    private void LoadAutoSizeSettings()
    {
        // A missing file keeps the current settings, a file holding null gives fresh defaults, and
        // any read or parse error is ignored. The auto-size button and greyed-out controls are
        // refreshed in every case.
        try
        {
            string path = AutoSizeForm.SettingsFile;
            if (File.Exists(path))
                _autoSizeSettings = JsonSerializer
                    .Deserialize<AutoSizeSettings>(File.ReadAllText(path))
                    ?? new AutoSizeSettings();
        }
        catch { }
        RefreshAutoSizeButton();
        UpdateAutoSizeGrayout();
    }

    /// <summary>
    /// Opens the auto-size window without blocking. The callback runs whenever the window hands
    /// back settings, and it replaces the current settings object with them.
    /// </summary>
    private void OpenAutoSizeForm()
    {
        new AutoSizeForm(_autoSizeSettings, settings =>
        {
            // The old Click SL flag must be read before the settings are replaced, because the
            // command sent depends on the change: off to on sends true, on to off sends false, on
            // to on resends true, and off to off sends nothing.
            bool wasClickSl = _autoSizeSettings.ClickSlEnabled;
            _autoSizeSettings = settings;
            RefreshAutoSizeButton();
            UpdateAutoSizeGrayout();

            // Live-sync Click SL mode to EA: Off → Protective, On → Active
            if (settings.ClickSlEnabled && !wasClickSl)
            {
                _clickSlEnabled = true;
                SendClickModeCommand(true);
            }
            else if (!settings.ClickSlEnabled && wasClickSl)
            {
                _clickSlEnabled = false;
                SendClickModeCommand(false);
            }
            else if (settings.ClickSlEnabled && wasClickSl)
            {
                // Settings changed while Click SL is already active — re-arm EA
                SendClickModeCommand(true);
            }

        }).Show(this);
    }

    /// <summary>
    /// Only an OK result replaces the mappings, saves them to disk and pushes them into the running
    /// terminal folders; cancelling changes nothing.
    /// </summary>
    private void OpenSymbolMappingForm()
    {
        using var dlg = new SymbolMappingForm(_userSymbolMappings);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _userSymbolMappings = dlg.Mappings;
            SaveSymbolMappings();
            WriteSymbolMapToEa();
        }
    }

    /// <summary>
    /// Write the current symbol mappings to hkb_symbol_map.txt in every
    /// running terminal's CybeNo folder.
    /// </summary>
    private void WriteSymbolMapToEa()
    {
        // The payload is built once and written as ASCII, so any non-ASCII character becomes a
        // question mark. Each folder is added to _symbolMapWrittenPaths before its write is tried,
        // and a write error in one folder does not stop the others.
        string payload = TerminalIdentity.BuildEaSymbolMap(_userSymbolMappings);
        foreach (string folder in GetAllRunningCybeNoPaths())
        {
            _symbolMapWrittenPaths.Add(folder);
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "hkb_symbol_map.txt"), payload,
                    System.Text.Encoding.ASCII);
            }
            catch { /* EA folder locked or write-protected */ }
        }
    }

    /// <summary>
    /// Resends the map when a running terminal folder appears that has not been written yet.
    /// IntersectWith first drops folders that are no longer running, so a terminal that closes and
    /// restarts counts as new. Example: written A and B, running B and C leaves B; C is unwritten,
    /// so the map is written to both B and C.
    /// </summary>
    private void WriteSymbolMapToNewTerminals()
    {
        var current = GetAllRunningCybeNoPaths();
        _symbolMapWrittenPaths.IntersectWith(current);
        if (current.Any(p => !_symbolMapWrittenPaths.Contains(p)))
            WriteSymbolMapToEa();
    }

    /// <summary>
    /// A missing or unreadable file leaves the current mappings in place. A loaded map is copied
    /// into a dictionary that ignores case, so the upper-case names NormalizeSymbol looks up still
    /// match keys saved in any case.
    /// </summary>
    private static void LoadSymbolMappings()
    {
        if (!File.Exists(SymbolMappingsFile)) return;
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(SymbolMappingsFile));
            if (loaded is not null)
                _userSymbolMappings = new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    /// <summary>
    /// Writes the mappings as indented JSON, creating the folder first. Any failure is reported
    /// through NotifySettingsSaveError under the file name symbol_mappings.json.
    /// </summary>
    private static void SaveSymbolMappings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SymbolMappingsFile)!);
            File.WriteAllText(SymbolMappingsFile,
                JsonSerializer.Serialize(_userSymbolMappings,
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { NotifySettingsSaveError("symbol_mappings.json", ex); }
    }
}
