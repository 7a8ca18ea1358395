using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;

/// <summary>
/// Customer-facing UI for Prop Firm CybeNo.
/// Single top strip: accent strip + ARM/DISARM button +
/// status label + log count.
/// </summary>
partial class MainForm : Form
{
    /// <summary>Read the daily stats file, update all risk UI elements.</summary>
    private void CheckRiskLimits(string mt5Path)
    {
        // Every failure in this cycle is swallowed, so a bad read only skips this pass and the
        // next call tries again.
        try
        {
            if (!File.Exists(RiskSettingsFile)) return;
            dynamic settings = JsonConvert.DeserializeObject(File.ReadAllText(RiskSettingsFile));
            // The casts force the dynamic comparison to bool so a null or JSON-null document
            // returns early instead of reaching member access.
            if (!(bool)(settings != null)) return;

            string statsPath = Path.Combine(mt5Path, "hkb_daily_stats.json");
            if (!File.Exists(statsPath)) return;
            dynamic s = JsonConvert.DeserializeObject(File.ReadAllText(statsPath));
            if (!(bool)(s != null)) return;

            // Missing fields read as zero; a value that cannot be converted throws and is
            // swallowed by the outer catch, skipping the whole cycle.
            double pnl    = (double)(s.daily_pnl ?? 0d);
            int    trades = (int)(s.total_trades ?? 0);
            int    streak = (int)(s.consecutive_losses ?? 0);

            // ── Account switch detection ─────────────────────────────────────
            // Must run BEFORE UpdateRiskBars so the correct account
            // is in context.
            // Check per-terminal: if this terminal's account changed since last read,
            // it's an account switch on this terminal.
            string newAccount = "";
            try
            {
                // An account value that cannot be cast to long is swallowed here, leaving
                // newAccount blank so it is treated like a missing value.
                if (s.account != null)
                    newAccount = ((long)s.account).ToString();
            }
            catch { }

            // Track account switches per-terminal — skip blank values
            string prevAccount;
            _lastAccountPerTerminal.TryGetValue(mt5Path, out prevAccount);
            // Blank reads leave the stored account untouched, so a missing or unreadable account
            // field cannot later look like a switch.
            if (!string.IsNullOrEmpty(newAccount))
                _lastAccountPerTerminal[mt5Path] = newAccount;
            // A switch needs both a previous and a new non-blank account that differ; the first
            // read for a terminal only seeds the map and never counts as a switch.
            if (!string.IsNullOrEmpty(newAccount) && !string.IsNullOrEmpty(prevAccount) && newAccount != prevAccount)
            {
                // This terminal's account changed — new account
                Console.WriteLine($"[HKB] Account switch on terminal: {prevAccount}→{newAccount} | {mt5Path}");
                _currentAccountNumber = newAccount;

                // Read halt state for the new account
                bool newHalted = ReadHaltForAccount(newAccount);
                // The halt state is replaced by the new account's persisted state, so a halt on
                // the previous account does not carry over to this one.
                _riskHalted     = newHalted;
                _riskHaltAccount = newHalted ? newAccount : "";
                _riskHaltReason  = newHalted ? GetHaltReasonForAccount(newAccount) : "";
                Console.WriteLine($"[HKB] SetRiskHaltedUI({newHalted}) — account switch on terminal");
                SetRiskHaltedUI(newHalted);
                _riskManagerForm?.UpdateProgress(pnl, trades, streak, newHalted);
            }
            else if (!string.IsNullOrEmpty(newAccount))
            {
                // Update tracking but do NOT act on it — same account
                _currentAccountNumber = newAccount;
            }

            // Fire on startup when account + date are first determined
            if (!_journalStartupChecked && !string.IsNullOrEmpty(_currentAccountNumber)
                && !string.IsNullOrEmpty(_currentBrokerDate))
            {
                // Set before the call so the startup journal check runs at most once, even if it
                // throws into the outer catch.
                _journalStartupChecked = true;
                CheckTodayJournalOnStartup();
            }

            _lastKnownPnl    = pnl;
            _lastKnownTrades = trades;
            _lastKnownStreak = streak;
            UpdateRiskBars(settings, pnl, trades, streak);
            _riskManagerForm?.UpdateProgress(pnl, trades, streak, _riskHalted);

            if (_riskHalted)
            {
                // BROKER-DATE AUTO-CLEAR — broker date is preferred over the local clock.
                string statsDate = s.date ?? "";
                // Update cache immediately so next HALT cycle uses correct date.
                if (!string.IsNullOrEmpty(statsDate))
                    _currentBrokerDate = statsDate;
                DateTime effectiveDate = DateTime.Today; // default to local — broker date takes priority

                // Cross-validate: broker date more than 1 day behind local date is stale — reject it.
                bool parsedBrokerDate = false;
                if (!string.IsNullOrEmpty(statsDate) && DateTime.TryParse(statsDate, out DateTime parsedDate))
                {
                    int dayGap = (DateTime.Today.Date - parsedDate.Date).Days; // broker behind local time = positive
                    // A gap of 0 or 1 day is accepted, so a broker running one day behind local
                    // time still sets the effective date; a negative gap (broker ahead) is also
                    // accepted.
                    if (dayGap > 1)
                    {
                        Console.WriteLine($"[HKB] Runtime: stale broker date {statsDate}, using local {DateTime.Today:yyyy-MM-dd}");
                        effectiveDate = DateTime.Today;
                    }
                    else
                    {
                        effectiveDate = parsedDate.Date;
                    }
                    parsedBrokerDate = true;
                }

                bool autoCleared = false;
                // effectiveDate is always later than DateTime.MinValue, so this block runs even
                // when no broker date was parsed, falling back to the local date.
                if (parsedBrokerDate || effectiveDate > DateTime.MinValue)
                {
                    string haltedAtForAuto = GetHaltedAtForAccount(_currentAccountNumber);
                    if (!string.IsNullOrEmpty(haltedAtForAuto)
                        && DateTime.TryParse(haltedAtForAuto, null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime halt))
                    {
                        // Compares calendar dates only: a halt stamped 23:59 yesterday clears on
                        // the first read of the next effective day, and a halt from earlier today
                        // stays.
                        if (halt.Date < effectiveDate.Date)
                        {
                            Console.WriteLine($"[HKB] Risk halt auto-cleared: halt date {halt.Date:d} < effective date {effectiveDate:d}");
                            _riskHalted      = false;
                            _riskHaltReason  = "";
                            _riskHaltAccount = "";
                            // As the cleared signal does: the next halt alerts again and may
                            // start its own kill, and a kill still pending for this one is dropped.
                            _alertShownForCurrentHalt = false;
                            _killMt5TimerStarted    = false;
                            _killMt5TargetPath      = "";
                            PruneStaleHalts(effectiveDate);
                            SetRiskHaltedUI(false);
                            WriteEaHaltFile(_currentAccountNumber, false);
                            autoCleared = true;
                        }
                    }
                }

                // Still halted for today — skip remaining flow
                if (!autoCleared) return;
            }

            // ── Per-account risk halt signal ──────────────────────────────
            // Only act if this signal is for the CURRENT MT5 account.
            if (!string.IsNullOrEmpty(_currentAccountNumber))
            {
                // Null means the signal could not be read; neither the halt nor the clear branch
                // below runs for null.
                bool? haltSignal = ReadEaHaltSignalSafe(mt5Path, _currentAccountNumber, out string haltReason);

                // Only a transition from not halted to halted triggers the alert, log, persist and
                // terminal kill; a repeated true only resets the debounce.
                if (haltSignal == true && !_riskHalted)
                {
                    // Reset debounce counter — fresh halt asserted this cycle
                    _haltClearCount  = 0;
                    _riskHalted       = true;
                    // SET ACCOUNT NUMBER — binds this halt to the current account.
                    _riskHaltAccount  = _currentAccountNumber;
                    _riskHaltReason   = haltReason;
                    // UI state is set before persisting, so the display shows the halt even if
                    // persisting fails and the outer catch swallows it.
                    SetRiskHaltedUI(true);   // ← UI first

                    PersistHaltState(_currentAccountNumber, haltReason);   // ← Then persist
                    WriteEaHaltFile(_currentAccountNumber, true);

                    // Re-read settings for the alert preference
                    dynamic alertSettings = null;
                    // A failed re-read leaves alertSettings null, and the alert then defaults to
                    // shown.
                    try { alertSettings = JsonConvert.DeserializeObject(File.ReadAllText(RiskSettingsFile)); } catch { }

                    // At most one alert per halt; the flag is reset when the halt clears (the
                    // debounced clear, the next day's auto-clear or RESET HALT).
                    if (!_alertShownForCurrentHalt)
                    {
                        if ((bool)(alertSettings?.show_alert_on_limit ?? true))
                        {
                            ShowRiskNotification(haltReason);
                            _alertShownForCurrentHalt = true;
                        }
                    }

                    AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK",
                              "HALT", "-", Red, Red, haltReason);
                    UpdateSyncStatus("⚑ RISK HALTED", Red);

                    // Update risk manager form if open
                    _riskManagerForm?.UpdateProgress(_lastKnownPnl, _lastKnownTrades, _lastKnownStreak, true);

                    // Step-away kill when STEPAWAY is pending, otherwise the regular kill timer
                    if (_stepAwayPending)
                    {
                        _stepAwayPending = false;
                        StartKillMt5ForStepAway(mt5Path);
                    }
                    else
                    {
                        StartKillMt5TimerIfEnabled(mt5Path);
                    }
                }
                else if (haltSignal == true)
                {
                    // Halt still asserted for an already halted account — reset debounce counter
                    _haltClearCount  = 0;
                }
                else if (haltSignal == false
                         && _riskHalted && _riskHaltAccount == _currentAccountNumber)
                {
                    // Halt signal cleared for the bound account.
                    // Debounce: require 3 consecutive cleared signals before clearing.
                    _haltClearCount++;
                    // A halt clears only after three consecutive reads with the signal false for
                    // the bound account; any true read in between resets the count to 0.
                    if (_haltClearCount >= 3)
                    {
                        _haltClearCount = 0;
                        _riskHalted      = false;
                        _riskHaltAccount = "";
                        _riskHaltReason   = "";
                        _alertShownForCurrentHalt = false;
                        _killMt5TimerStarted    = false;
                        _killMt5TargetPath      = "";
                        ClearMt5Lock();
                        SetRiskHaltedUI(false);
                        PruneStaleHalts(null);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>Set risk halted visual state: red strip, RISK HALTED label, ARM disabled.</summary>
    private void SetRiskHaltedUI(bool halted)
    {
        // Marshals to the UI thread; CheckRiskLimits may call this from another thread.
        if (InvokeRequired) { Invoke(new Action(() => SetRiskHaltedUI(halted))); return; }
        Console.WriteLine($"[HKB] SetRiskHaltedUI({halted}) — stack: {new StackTrace(true).ToString().Split('\n')[1].Trim()}");

        if (halted)
        {
            // Halting also disarms; clearing does not re-arm and leaves the button on ARM for the
            // user.
            _armed                = false;
            _accentStrip.BackColor = Red;            // accent strip
            _lblArmed.Text         = Loc.T("armed.risk_halted");
            _lblArmed.ForeColor    = Red;            // label text red
            _btnToggle.Enabled      = false;
            _btnToggle.Text         = Loc.T("btn.halted");
            _btnToggle.ForeColor    = Red;            // ● HALTED text red
            _btnToggle.FlatAppearance.BorderColor = Red;
            _btnRisk.Text           = Loc.T("btn.risk_halted");
            _btnRisk.ForeColor      = Red;             // ● RISK HALTED text red
            _btnRisk.BackColor      = Color.FromArgb(40, 0xFF, 0x33, 0x55);
            _btnRisk.FlatAppearance.BorderColor = Red;
            _btnRisk.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 0xFF, 0x33, 0x55);
        }
        else
        {
            _accentStrip.BackColor = Amber;          // accent strip
            _lblArmed.Text         = Loc.T("armed.disarmed");
            _lblArmed.ForeColor    = Amber;           // label DISARMED amber
            _btnToggle.Enabled     = true;
            _btnToggle.Text         = Loc.T("btn.arm");
            _btnToggle.ForeColor   = Amber;
            _btnToggle.FlatAppearance.BorderColor = Amber;
            _btnRisk.Text           = Loc.T("btn.risk");
            _btnRisk.ForeColor      = Amber;
            _btnRisk.BackColor      = Color.Transparent;
            _btnRisk.FlatAppearance.BorderColor = Amber;
            _btnRisk.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0xFF, 0xB3, 0x00);
        }
    }

    /// <summary>Update RISK button appearance based on current lock state.
    /// RISK HALT state: always red regardless of locked status —
    /// lockout is triggered by EA kill, so locked would always win if checked first.</summary>
    private void UpdateRiskButtonState()
    {
        if (InvokeRequired) { Invoke(new Action(UpdateRiskButtonState)); return; }
        // Returns while halted so the lock colours cannot overwrite the red halt state.
        if (_riskHalted) return;  // SetRiskHaltedUI owns red state

        if (RiskManagerForm.IsCurrentlyLocked(_currentBrokerDate))
        {
            _btnRisk.ForeColor = ColorTranslator.FromHtml("#4A5878");
            _btnRisk.BackColor = Color.Transparent;
            _btnRisk.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#4A5878");
            _btnRisk.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0x4A, 0x58, 0x78);
            _btnRisk.Cursor = Cursors.Default;
        }
        else
        {
            _btnRisk.ForeColor = Amber;
            _btnRisk.BackColor = Color.Transparent;
            _btnRisk.FlatAppearance.BorderColor = Amber;
            _btnRisk.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0xFF, 0xB3, 0x00);
            _btnRisk.Cursor = Cursors.Hand;
        }
    }
}
