/*
 * Restores a saved risk halt at startup by filling shared form state: `_currentAccountNumber` and
 * `_currentBrokerDate` come from the MetaQuotes terminal stats files, and `_riskHalted`,
 * `_riskHaltAccount` and `_riskHaltReason` are set before `SetRiskHaltedUI` locks the form. The
 * stats scan runs first because the chosen day and logged-in account decide which halt entries
 * apply. Per-account entries are then checked against each terminal's EA halt file. Entries that
 * end up not applying are handed to `PruneStaleHalts`. Every failure is swallowed, so a bad file
 * leaves the app unhalted.
 */
using System;
using System.Management;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

using Newtonsoft.Json;

partial class MainForm : Form
{
    /// <summary>
    /// Restores a risk halt left on disk from a previous session.
    /// Reads every MT5 data folder's hkb_daily_stats.json to learn the
    /// logged-in account and the latest broker date. A halt from the current
    /// broker day locks the UI again unless the EA has already cleared its own
    /// halt signal for that account; stale entries are pruned, and a stale
    /// legacy single-account halt file is deleted.
    /// </summary>
    private void CheckRiskHaltOnStartup()
    {
        try
        {
            // With no halt file the stats scan is skipped too, so the current account and broker
            // date fields keep their previous values.
            if (!File.Exists(RiskHaltFile)) return;

            // Scan all data folders: remember the account and take the max broker date
            string latestBrokerDate = "";
            try
            {
                string terminalRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MetaQuotes", "Terminal");
                if (Directory.Exists(terminalRoot))
                {
                    foreach (string dir in Directory.GetDirectories(terminalRoot))
                    {
                        string statsPath = Path.Combine(dir, "MQL5", "Files", AppName, "hkb_daily_stats.json");
                        if (!File.Exists(statsPath)) continue;
                        try
                        {
                            // The account is overwritten per folder, so when several terminals
                            // have stats, the last folder enumerated decides
                            // `_currentAccountNumber`.
                            dynamic statsRaw = JsonConvert.DeserializeObject(File.ReadAllText(statsPath));
                            if (statsRaw?.account != null)
                                _currentAccountNumber = ((long)statsRaw.account).ToString();
                            string val = (string)(statsRaw?.date ?? "");
                            // An ordinal string comparison matches date order only when dates
                            // share a zero-padded, year-first layout.
                            if (!string.IsNullOrEmpty(val) && string.Compare(val, latestBrokerDate, StringComparison.Ordinal) > 0)
                                latestBrokerDate = val;
                        }
                        catch { }
                    }
                }
                if (!string.IsNullOrEmpty(latestBrokerDate)) _currentBrokerDate = latestBrokerDate;
            }
            catch { }

            DateTime localToday = DateTime.Today;
            if (!string.IsNullOrEmpty(latestBrokerDate) && DateTime.TryParse(latestBrokerDate, out DateTime bd))
            {
                // Example: a broker date 2 days behind the local date gives `Days` = 2, so the
                // local date is kept; 1 day behind or ahead uses the broker date.
                if ((DateTime.Today - bd.Date).Days > 1)
                    Console.WriteLine($"[HKB] Stale broker date in stats file ({latestBrokerDate}), "
                                       + $"falling back to local date {DateTime.Today:yyyy-MM-dd}");
                else
                    localToday = bd.Date;
            }

            dynamic halt = JsonConvert.DeserializeObject(File.ReadAllText(RiskHaltFile), KeepDateText);
            if (halt == null) return;

            // Per-account halt record: an account is only affected by its own halt.
            if (halt.halted_accounts != null)
            {
                bool maybeRemoved = false;

                foreach (var acct in halt.halted_accounts)
                {
                    bool acctHalted = (bool)(acct.halted ?? false);
                    string acctNumberStr = (string)(acct.account ?? "");
                    string haltedAtText = (string)(acct.halted_at ?? "");
                    string reason = (string)(acct.reason ?? "Risk limit reached");

                    // Entries that are not halted do not set `maybeRemoved`, so on their own they
                    // never trigger pruning.
                    if (!acctHalted) continue;

                    DateTime haltedAt;
                    // An unreadable timestamp cannot match today, so the entry is flagged for
                    // pruning.
                    if (!DateTime.TryParse(haltedAtText, out haltedAt))
                    {
                        maybeRemoved = true;
                        continue;
                    }

                    // Not from the current broker day — leave it for PruneStaleHalts.
                    if (haltedAt.Date != localToday)
                    {
                        maybeRemoved = true;
                        continue;
                    }

                    // Another account is logged in: its halt must not lock this one.
                    if (!string.IsNullOrEmpty(_currentAccountNumber) && acctNumberStr != _currentAccountNumber)
                        continue;

                    bool recovered = false;
                    // The first EA file whose account matches decides: halted true keeps the halt,
                    // false marks it recovered. A missing account reads as 0 and matches nothing
                    // unless the entry's account text is "0".
                    try
                    {
                        string terminalRoot = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "MetaQuotes", "Terminal");
                        if (Directory.Exists(terminalRoot))
                        {
                            foreach (string dir in Directory.GetDirectories(terminalRoot))
                            {
                                string eaHaltPath = Path.Combine(dir, "MQL5", "Files", AppName, "hkb_risk_halt_ea.json");
                                if (!File.Exists(eaHaltPath)) continue;
                                dynamic eaHalt = JsonConvert.DeserializeObject(File.ReadAllText(eaHaltPath));
                                if (eaHalt == null) continue;
                                // An EA file with an unreadable account throws here, which ends
                                // the whole scan with `recovered` still false.
                                if (((long)(eaHalt.account ?? 0L)).ToString() != acctNumberStr) continue;
                                if ((bool)(eaHalt.halted ?? false)) break;
                                Console.WriteLine("[HKB] EA halt signal is false for " + acctNumberStr + " — EA already cleared via day rollover, skipping app-side restore");
                                recovered = true;
                                break;
                            }
                        }
                    }
                    catch { }

                    // The first unrecovered halt locks the UI and returns at once, so
                    // `PruneStaleHalts` is skipped even if earlier entries were stale.
                    if (!recovered)
                    {
                        _riskHalted = true;
                        _riskHaltAccount = acctNumberStr;
                        _riskHaltReason = reason;
                        SetRiskHaltedUI(true);
                        return;
                    }
                    // A halt the EA already cleared is treated like a stale entry and pruned.
                    maybeRemoved = true;
                }

                if (maybeRemoved)
                    PruneStaleHalts(localToday);

                // This return keeps a file that has `halted_accounts` out of the legacy branch
                // below.
                return;
            }

            // Legacy single-account halt record.
            if ((bool)(halt.halted ?? false))
            {
                // A legacy halt is restored only if it was set on the chosen day; the account
                // falls back to the logged-in one.
                if (DateTime.TryParse((string)(halt.halted_at ?? ""), out DateTime legacyHaltTime) &&
                    legacyHaltTime.Date == localToday)
                {
                    _riskHalted = true;
                    _riskHaltAccount = (string)(halt.account ?? _currentAccountNumber);
                    _riskHaltReason = (string)(halt.reason ?? "Risk limit reached");
                    SetRiskHaltedUI(true);
                }
                else
                {
                    // A delete failure is ignored; the app still starts unhalted, and the stale
                    // file is checked again next launch.
                    try { File.Delete(RiskHaltFile); } catch { }
                }
            }
        }
        catch { }
    }
}
