/*
 * Closes a chosen MT5 terminal once its positions are confirmed flat, then keeps that terminal
 * closed until the next day. StepAwayClicked asks the user to type LOCK, then drops a RISK_HALT
 * command file into the terminal's queue folder and sets _stepAwayPending.
 * StartKillMt5TimerIfEnabled and StartKillMt5ForStepAway each arm a single delayed call to
 * ExecuteKillMt5, and both share the _killMt5TimerStarted guard. ExecuteKillMt5 checks the flat
 * flag, kills the matching process and calls ActivateMt5Lock. ActivateMt5Lock fills the shared
 * lock fields, saves them through PersistMt5Lock and starts a timer that kills any reopened
 * terminal64 from the same install folder until the lock date is reached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal partial class MainForm : Form
{
    /// <summary>
    /// Arms the kill only when the risk settings enable both kill_mt5_on_limit and
    /// close_positions_on_limit. Any read, parse or cast error is swallowed by the catch, which
    /// leaves the timer unarmed.
    /// </summary>
    private void StartKillMt5TimerIfEnabled(string mt5Path)
    {
        // _killMt5TimerStarted is reset only inside ExecuteKillMt5, so a second call before the
        // delay expires is ignored, even when it passes a different path.
        if (_killMt5TimerStarted) return;
        try
        {
            if (!File.Exists(RiskSettingsFile)) return;
            var json = File.ReadAllText(RiskSettingsFile);
            dynamic s = JsonConvert.DeserializeObject(json);
            if (s == null) return;
            // Missing keys fall back to false through ??. A value that is present but not a
            // boolean makes the cast throw, which lands in the catch.
            bool kill = (bool)(s.kill_mt5_on_limit ?? false);
            bool close = (bool)(s.close_positions_on_limit ?? false);
            if (!kill || !close) return;
            // Defaults to 60 seconds; any value below 5 is raised to 5, so a setting of 2 waits
            // 5000 ms.
            int delaySec = (int)(s.kill_mt5_delay_seconds ?? 60);
            if (delaySec < 5) delaySec = 5;
            _killMt5TimerStarted = true;
            // ExecuteKillMt5 later reads the halt file inside this path and matches the path's
            // parent against the terminal cache.
            _killMt5TargetPath = mt5Path;

            Console.WriteLine($"[HKB] Kill MT5 timer started: {delaySec}s delay, target={mt5Path}");
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "KILL", "-", Red, Amber,
                $"MT5 will be closed in {delaySec}s if positions are flat");

            // Fire once after delaySec seconds
            Task.Run(async () =>
            {
                // The wait cannot be cancelled, so once armed the call fires even if the settings
                // change in the meantime.
                await Task.Delay(delaySec * 1000);
                if (IsDisposed) return;   // form closed
                // Invoke runs the kill on the UI thread, because ExecuteKillMt5 changes fields and
                // the log that the form also uses.
                Invoke(new Action(() => ExecuteKillMt5()));
            });
        }
        catch { /* settings not available */ }
    }

    // ─── Step Away: show confirmation dialog, send close-all command ───
    private void StepAwayClicked()
    {
        // The focused terminal's files folder decides both the queue folder and the install folder
        // that is checked against the lock.
        if (string.IsNullOrEmpty(_lastFocusedFilesFolder))
        {
            MessageBox.Show(Loc.T("stepaway.focus_first"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Check if this terminal is currently locked by Step Away
        if (_mt5Locked)
        {
            // The lock fields hold a single install folder, so this refuses only a repeat lock of
            // that same terminal.
            string installDir = ResolveInstallDir(_lastFocusedFilesFolder);
            if (!string.IsNullOrEmpty(installDir) && installDir.Equals(_mt5LockedInstallDir, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(Loc.T("stepaway.already_locked"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        // Falls back to "MT5" for an empty broker name; the field must not be null, since .Length
        // is read directly.
        string brokerName = _lastFocusedBrokerName.Length > 0 ? _lastFocusedBrokerName : "MT5";

        using var confirmForm = new Form
        {
            Text = Loc.T("stepaway.confirm_title"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(440, 220),
            MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.FromArgb(24, 26, 31)
        };
        var lblMsg = new Label
        {
            Text = string.Format(Loc.T("stepaway.confirm_msg"), brokerName),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11),
            AutoSize = false,
            Size = new Size(400, 100),
            Location = new Point(15, 15)
        };
        var txtLock = new TextBox
        {
            Location = new Point(15, 120),
            Size = new Size(160, 26),
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 38, 44),
            ForeColor = Color.White
        };
        var btnOk = new Button
        {
            Text = Loc.T("stepaway.btn_confirm"), Location = new Point(220, 118), Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(140, 20, 20),
            DialogResult = DialogResult.OK
        };
        var btnCancel = new Button
        {
            Text = Loc.T("stepaway.btn_cancel"), Location = new Point(310, 118), Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(60, 60, 60),
            DialogResult = DialogResult.Cancel
        };
        confirmForm.Controls.AddRange(new Control[] { lblMsg, txtLock, btnOk, btnCancel });
        confirmForm.AcceptButton = btnOk;
        confirmForm.CancelButton = btnCancel;

        // Any result other than OK, including closing with the title-bar button, aborts before any
        // command is written.
        if (confirmForm.ShowDialog(this) != DialogResult.OK) return;

        string lockText = txtLock.Text.Trim();
        // After trimming, the text is compared without case, so " lock " passes; any other text
        // shows a warning and sends nothing.
        if (!lockText.Equals("LOCK", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(Loc.T("stepaway.failed"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Send RISK_HALT command to MT5 via file queue
        string queueDir = GetQueueFolder(_lastFocusedFilesFolder);
        // Millisecond timestamps keep file names distinct and time-ordered; two calls within the
        // same millisecond would share a name, and the overwriting Move would replace the first
        // file.
        string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        string cmdFileName = $"cmd_{ts}_RISKHALT.txt";
        string cmdContent = "RISK_HALT|ALL|0|0|0";
        try
        {
            Directory.CreateDirectory(queueDir);
            string dest = Path.Combine(queueDir, cmdFileName);
            string tmp = dest + ".tmp";
            // Writing to a .tmp name first means the final cmd_ name appears only once its content
            // is complete.
            File.WriteAllText(tmp, cmdContent, System.Text.Encoding.ASCII);
            File.Move(tmp, dest, true);
        }
        catch (Exception ex)
        {
            // Returns before _stepAwayPending is set, so a failed write starts no lock-out.
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "STEP AWAY", "-", Red, Red, "✗ Failed to send command: " + ex.Message);
            return;
        }

        // The flag is raised only after the command file is in place; this method itself arms no
        // kill timer.
        _stepAwayPending = true;
        AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "STEP AWAY", "-", Red, Amber,
            $"Lock-out initiated: {brokerName} — waiting for EA to close positions");

        UpdateSyncStatus("⚑ STEPPING AWAY", Red);
    }

    /// <summary>
    /// Start the kill-MT5 timer specifically for step-away (not dependent on the risk settings file).
    /// After executing, step-away lock is activated persistently.
    /// </summary>
    private void StartKillMt5ForStepAway(string mt5Path)
    {
        // Shares the guard with the risk-settings timer, so whichever is armed first wins, and
        // this 10-second delay does not replace a pending 60-second one.
        if (_killMt5TimerStarted) return;
        int delaySec = 10;
        _killMt5TimerStarted = true;
        _killMt5TargetPath = mt5Path;

        Console.WriteLine($"[HKB] Step-away kill timer started: {delaySec}s delay, target={mt5Path}");
        AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "KILL", "-", Red, Amber,
            $"MT5 will be closed in {delaySec}s if positions are flat");

        Task.Run(async () =>
        {
            await Task.Delay(delaySec * 1000);
            if (IsDisposed) return;
            Invoke(new Action(() => ExecuteKillMt5()));
        });
    }

    /// <summary>
    /// Kill the MT5 process identified by _killMt5TargetPath.
    /// Checks the per-terminal halt file for positions_flat before killing.
    /// </summary>
    private void ExecuteKillMt5()
    {
        // Reset before any check, so the aborted paths below (not flat, not running) still allow a
        // later arm.
        _killMt5TimerStarted = false;   // one-shot: allow new activation next session
        string targetPath = _killMt5TargetPath;
        if (string.IsNullOrEmpty(targetPath)) return;

        // ─── Safety: verify positions are flat before killing ───
        bool positionsFlat = false;
        try
        {
            string perHaltFile = Path.Combine(targetPath, "hkb_risk_halt_ea.json");
            if (File.Exists(perHaltFile))
            {
                var json = File.ReadAllText(perHaltFile);
                dynamic ea = JsonConvert.DeserializeObject(json);
                // A null document, a missing key or any exception all leave positionsFlat false,
                // which means the kill is skipped rather than forced.
                positionsFlat = (bool)(ea?.positions_flat ?? false);
            }
        }
        catch { }

        if (!positionsFlat)
        {
            Console.WriteLine("[HKB] Kill MT5 ABORTED — positions NOT confirmed flat");
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "KILL", "-", Red, Red,
                "✗ MT5 kill ABORTED — positions still open, manage manually");
            return;
        }

        // The parent of targetPath is what the cache stores as FilesFolder; for example, a
        // targetPath of D:\T\Files is matched against D:\T.
        string terminalDataDir = Path.GetDirectoryName(targetPath) ?? "";
        // Zero marks "no match": it stays zero if no cache entry has that folder.
        uint matchedPid = 0;
        string matchedBroker = "";

        // Look up the running terminal in the metadata cache
        foreach (var (pid, info) in GetTerminalCache())
        {
            if (info.FilesFolder.Equals(terminalDataDir, StringComparison.OrdinalIgnoreCase))
            {
                matchedPid = pid;
                matchedBroker = info.BrokerName;
                break;
            }
        }

        if (matchedPid == 0)
        {
            Console.WriteLine("[HKB] Kill MT5 — terminal not running (already closed)");
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "KILL", "-", Red, Dim, "MT5 already closed");
            return;
        }

        try
        {
            using var process = Process.GetProcessById((int)matchedPid);
            // The install folder is read before Kill. If MainModule throws (for example, access
            // denied), the catch runs and neither the kill nor the lock happens. Trailing
            // separators are trimmed so the value compares equal to the folders built in
            // Mt5LockWatcherTick.
            string installDir = Path.GetDirectoryName(process.MainModule?.FileName ?? "")?.TrimEnd('\\', '/') ?? "";
            process.Kill();
            // The wait result is ignored, so the lock is activated even if the process has not
            // exited within 5 seconds.
            process.WaitForExit(5000);
            Console.WriteLine($"[HKB] MT5 killed: PID={matchedPid} broker={matchedBroker}");
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "KILL", "-", Red, Green, $"✓ MT5 killed: {matchedBroker} — positions confirmed flat");

            // Activate step-away lock: persist to disk
            ActivateMt5Lock(installDir, matchedBroker);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HKB] Kill MT5 failed: {ex.Message}");
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "KILL", "-", Red, Amber, $"MT5 kill failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Lock MT5 reopening until the next daily reset.
    /// Activates a periodic watcher that kills any reopened instance of the target terminal.
    /// </summary>
    private void ActivateMt5Lock(string installDir, string brokerName)
    {
        // An empty install folder (MainModule gave no file name) leaves no lock in place.
        if (string.IsNullOrEmpty(installDir)) return;

        _mt5Locked = true;
        _mt5LockedInstallDir = installDir;
        _mt5LockedBroker = brokerName;
        // Lock until the day after the current broker date; fall back to the system date.
        string brokerDate = _currentBrokerDate;
        DateTime baseDate;
        // TryParse uses the current culture; an empty or unparseable broker date falls back to the
        // local date.
        if (string.IsNullOrEmpty(brokerDate) || !DateTime.TryParse(brokerDate, out baseDate))
            baseDate = DateTime.Today;
        // The lock lasts until the day after the base date, stored as yyyy-MM-dd so that
        // Mt5LockWatcherTick can compare it as a string.
        _mt5LockedUntil = baseDate.AddDays(1).ToString("yyyy-MM-dd");

        PersistMt5Lock();
        StartMt5LockWatcher();

        Console.WriteLine($"[HKB] MT5 lock activated: {brokerName} ({installDir}) until {_mt5LockedUntil}");
        AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "LOCK", "-", Red, Amber,
            $"MT5 locked: {brokerName} — reopening blocked until daily reset");
    }

    /// <summary>
    /// Clear the MT5 lock and persist the change to disk.
    /// </summary>
    private void ClearMt5Lock()
    {
        // Does nothing when already unlocked, so no file write happens.
        if (!_mt5Locked) return;
        _mt5Locked = false;
        _mt5LockedInstallDir = "";
        _mt5LockedBroker = "";
        _mt5LockedUntil = "";
        // Disposing a System.Threading.Timer does not wait for a callback already running, so one
        // in-flight tick may still finish.
        _mt5LockWatcher?.Dispose();
        _mt5LockWatcher = null;
        PersistMt5Lock();
        Console.WriteLine("[HKB] MT5 lock cleared");
    }

    /// <summary>
    /// Start a periodic watcher that checks for any reopened terminal instances
    /// matching the locked install dir and kills them.
    /// </summary>
    private void StartMt5LockWatcher()
    {
        _mt5LockWatcher?.Dispose();
        // The first tick comes after 2 s, then every 3 s, on thread-pool threads that can overlap
        // if a tick runs long.
        _mt5LockWatcher = new System.Threading.Timer(_ => Mt5LockWatcherTick(), null, 2000, 3000);
    }

    private void Mt5LockWatcherTick()
    {
        if (!_mt5Locked || string.IsNullOrEmpty(_mt5LockedInstallDir)) return;

        // Check if daily reset should clear the lock
        string brokerDate = _currentBrokerDate;
        // When the broker date is unknown, today's local date is used in the same yyyy-MM-dd form.
        if (string.IsNullOrEmpty(brokerDate))
            brokerDate = DateTime.Today.ToString("yyyy-MM-dd");
        // Ordinal comparison orders dates correctly only because both strings are yyyy-MM-dd. With
        // a lock until day D+1, a tick on day D compares lower and keeps enforcing; a tick on D+1
        // compares equal and clears the lock.
        if (!string.IsNullOrEmpty(_mt5LockedUntil) && string.Compare(brokerDate, _mt5LockedUntil, StringComparison.Ordinal) >= 0)
        {
            // Clearing runs on the UI thread because it disposes this timer and changes shared
            // state; exceptions such as a disposed form are swallowed.
            try { Invoke(new Action(() => { ClearMt5Lock(); AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "UNLOCK", "-", Amber, Green, "MT5 lock expired — daily reset"); })); }
            catch { }
            return;
        }

        try
        {
            // Only processes named terminal64 are checked, and only the one whose executable sits
            // in the locked folder is killed; terminals from other folders keep running.
            foreach (var proc in Process.GetProcessesByName("terminal64"))
            using (proc)
            {
                try
                {
                    // Reading MainModule can throw for processes that cannot be inspected; the
                    // inner catch skips that process and moves to the next.
                    string? fp = proc.MainModule?.FileName;
                    if (fp == null) continue;
                    string installDir = Path.GetDirectoryName(fp)?.TrimEnd('\\', '/') ?? "";
                    if (installDir.Equals(_mt5LockedInstallDir, StringComparison.OrdinalIgnoreCase))
                    {
                        proc.Kill();
                        proc.WaitForExit(3000);
                        Console.WriteLine($"[HKB] MT5 re-killed: PID={proc.Id} ({_mt5LockedBroker}) — locked until reset");
                        try { Invoke(new Action(() => AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "LOCK", "-", Red, Amber, $"MT5 re-killed: {_mt5LockedBroker} — locked until daily reset"))); }
                        catch { }
                        // At most one kill per tick; any further instance is caught on a later
                        // tick, 3 s apart.
                        return;   // kill at most one per tick
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Persist MT5 lock state to the risk halt file.
    /// Called when lock state changes (activate or clear).
    /// </summary>
    private void PersistMt5Lock()
    {
        try
        {
            // With no file and no lock there is nothing to record, so no file is created.
            if (!File.Exists(RiskHaltFile))
            {
                if (!_mt5Locked) return;
                Directory.CreateDirectory(Path.GetDirectoryName(RiskHaltFile)!);
                File.WriteAllText(RiskHaltFile, JsonConvert.SerializeObject(new
                {
                    mt5_locked = true,
                    mt5_locked_terminal = _mt5LockedInstallDir,
                    mt5_locked_broker = _mt5LockedBroker,
                    mt5_locked_until = _mt5LockedUntil,
                }, Formatting.Indented));
                return;
            }
            // The existing JSON is edited in place, so keys other than the lock keys are kept.
            var root = JObject.Parse(File.ReadAllText(RiskHaltFile));
            // The plural key is always dropped, so only the single-terminal lock keys remain.
            root.Remove("mt5_locked_terminals");
            if (_mt5Locked)
            {
                root["mt5_locked"] = true;
                root["mt5_locked_terminal"] = _mt5LockedInstallDir;
                root["mt5_locked_broker"] = _mt5LockedBroker;
                root["mt5_locked_until"] = _mt5LockedUntil;
            }
            else
            {
                root.Remove("mt5_locked");
                root.Remove("mt5_locked_terminal");
                root.Remove("mt5_locked_broker");
                root.Remove("mt5_locked_until");
            }
            // Errors such as malformed JSON are swallowed, so the lock in memory stays in force
            // even when the file is not updated.
            File.WriteAllText(RiskHaltFile, root.ToString(Formatting.Indented));
        }
        catch { }
    }
}
