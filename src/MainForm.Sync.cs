/*
 * Pushes the trading data that the MT5 side writes to local JSON files up to Firebase, clears a
 * stored risk lock once broker dates pass it, and checks for app updates. SyncToFirebase only runs
 * when signed in. It can first re-check the subscription, then upload history, daily stats,
 * pending trades and trades for each running path, run the risk checks and track whether each
 * account still exists on the dashboard. After every path it clears an expired risk lock and
 * refreshes the risk button. CheckForUpdates uses IsNewerVersion and opens its dialogs through
 * Invoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

partial class MainForm : Form
{
    /// <summary>
    /// Dates are compared as ordinal strings, so the broker date and the lock dates must share a
    /// format whose text order matches date order.
    /// </summary>
    void ClearExpiredRiskLock()
    {
        try
        {
            var lockPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppName, "risk_lock.json");
            if (!File.Exists(lockPath)) return;

            dynamic lockData = JsonConvert.DeserializeObject(File.ReadAllText(lockPath));
            // A file that deserializes to null, such as one holding only "null", is treated as no
            // lock and removed.
            if (lockData == null) { File.Delete(lockPath); return; }

            string freshest = GetFreshestBrokerDate();
            // With no broker date to compare against, the lock is kept.
            if (string.IsNullOrEmpty(freshest)) return;

            // Re-lock case: clear once the freshest broker date reaches locked_until
            string lockedUntil = (string)lockData.locked_until;
            if (lockedUntil != null)
            {
                // The re-lock clears when the freshest date equals locked_until, while the
                // standard lock below clears only once the date is strictly later.
                if (string.Compare(freshest, lockedUntil, StringComparison.Ordinal) >= 0)
                    File.Delete(lockPath);
                return;
            }

            // Standard lock — clear when freshest broker date > locked_date
            string lockedDate = (string)lockData.locked_date;
            if (lockedDate != null)
            {
                if (string.Compare(freshest, lockedDate, StringComparison.Ordinal) > 0)
                    File.Delete(lockPath);
                return;
            }

            // A lock file with neither date field is deleted.
            File.Delete(lockPath);
        }
        catch { /* lenient — leave lock in place on error */ }
    }

    async Task SyncToFirebase()
    {
        // When not signed in, nothing is uploaded and the status line is left as it is.
        if (!FirebaseService.IsSignedIn) return;

        // Re-check subscription periodically while app is running
        if ((DateTime.UtcNow - _lastSubscriptionCheck).TotalHours >= 4)
        {
            // The timestamp is set before the await, so a failed or slow check still waits another
            // 4 hours before the next one.
            _lastSubscriptionCheck = DateTime.UtcNow;
            await CheckSubscriptionPeriodic();
            // An expired subscription stops this sync pass before anything is uploaded.
            if (!_armed && _lblArmed.Text == "EXPIRED") return;
        }

        // Check balance history sync
        bool historySynced = false;
        // The completion message only sets a flag, and every other progress message is shown in
        // amber.
        foreach (var path in GetAllRunningCybeNoPaths())
            await FirebaseService.CheckAndUploadHistorySync(path, (msg) =>
            {
                if (msg == "History sync complete") { historySynced = true; }
                else UpdateSyncStatus("↑ " + msg, Amber);
            });

        if (historySynced)
        {
            UpdateSyncStatus("↑ History sync complete", Green);
            // The 5 second pause keeps the completion message on screen before "Syncing..."
            // replaces it.
            await Task.Delay(5000);
        }

        UpdateSyncStatus("↑ Syncing...", Amber);
        try
        {
            var paths = GetAllRunningCybeNoPaths();
            if (paths.Count == 0)
            {
                // With no running paths, the default MT5 files folder is synced instead, so the
                // loop always runs at least once.
                paths.Add(GetMT5FilesPath());
            }

            foreach (var mt5Path in paths)
            {
                // Daily stats — account header + daily merge
                string statsFile = Path.Combine(mt5Path, "hkb_daily_stats.json");
                string statsJson = null;
                // Without a stats file, the account header and daily stats are skipped, and so is
                // the deletion check further down.
                if (File.Exists(statsFile))
                {
                    statsJson = File.ReadAllText(statsFile);
                    await FirebaseService.UploadAccountInfo(statsJson);
                    await FirebaseService.UploadDailyStats(statsJson);
                }

                // Upload pending trades
                await FirebaseService.UploadPendingTrades(mt5Path);

                // Sync trades — bulk mode
                string tradesFile = Path.Combine(mt5Path, "hkb_trades.json");
                if (File.Exists(tradesFile))
                {
                    // Each trade is sent on its own, turned back into a JSON string, and awaited
                    // in file order. An empty or null list uploads nothing.
                    var trades = JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(tradesFile));
                    if (trades != null)
                        foreach (var trade in trades)
                            await FirebaseService.UploadTrade(trade.ToString());
                }

                // Risk limits and EA settings
                CheckRiskLimits(mt5Path);
                // This call takes no path, so it runs once for every path in the loop.
                WriteRiskSettingsToEa();

                // Check if this account was deleted from the dashboard
                if (File.Exists(statsFile))
                {
                    try
                    {
                        // The stats file is read again so the account name can be taken from its
                        // "account" field, and a missing field skips the check.
                        string accountName = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(statsFile))?.account?.ToString();
                        if (!string.IsNullOrEmpty(accountName))
                        {
                            // The remote existence check runs before the local deleted list is
                            // looked at, so both branches below can use its result.
                            bool accountInFirebase = await FirebaseService.CheckAccountExistsInFirebase(accountName);

                            if (FirebaseService.IsAccountDeleted(accountName))
                            {
                                // Already in deleted list — re-verify on Firebase before stopping.
                                // Guards against stale local deletion blocking a live account.
                                if (accountInFirebase)
                                {
                                    FirebaseService.RemoveDeletedAccount(accountName);
                                    AppendLog(DateTime.Now.ToString("HH:mm:ss"), "SYSTEM", "RESTORE", "-", Amber, Green,
                                        $"Account {accountName} restored — uploads resumed");
                                    continue;
                                }
                                // Account confirmed gone — stay stopped
                                continue;
                            }

                            if (!accountInFirebase)
                            {
                                // The account goes onto the local deleted list, and a later pass
                                // can take it off again if the account reappears on Firebase.
                                FirebaseService.AddDeletedAccount(accountName);
                                AppendLog(DateTime.Now.ToString("HH:mm:ss"), "SYSTEM", "DELETED", "-", Red, Red,
                                    $"Account {accountName} deleted from dashboard — uploads stopped");
                                UpdateSyncStatus("Account deleted from dashboard", Red);
                                continue;
                            }
                        }
                    }
                    catch { }
                }
            }

            // These run once after every path is done, not once per path.
            ClearExpiredRiskLock();
            UpdateRiskButtonState();

            UpdateSyncStatus("↑ Synced " + DateTime.Now.ToString("HH:mm"), Green);
        }
        catch (Exception ex)
        {
            // Any exception thrown outside the inner deletion check ends the pass here, leaving
            // the lock and button updates for the next sync.
            UpdateSyncStatus("↑ Sync failed", Red);
            Console.WriteLine($"Sync error: {ex.Message}");
        }
    }

    async Task CheckForUpdates()
    {
        string ver;
        string url;
        string notes;
        bool mandatory;
        string hash;
        try
        {
            // Always use dev override if present
            if (_isDevMode)
            {
                // The override file is only read in dev mode.
                var overridePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppName, "update_override.json");
                if (File.Exists(overridePath))
                {
                    try
                    {
                        // Missing fields fall back to an empty string or false.
                        var data = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(overridePath));
                        ver = (string)(data?.version ?? "");
                        url = (string)(data?.download_url ?? "");
                        notes = (string)(data?.release_notes ?? "");
                        mandatory = (bool)(data?.mandatory ?? false);
                        hash = (string)(data?.installer_sha256 ?? "");
                        if (!string.IsNullOrEmpty(ver) && IsNewerVersion(ver, APP_VERSION))
                        {
                            if (mandatory)
                                Invoke(() => ShowMandatoryUpdate(ver, url, notes, hash));
                            else
                                Invoke(() => ShowOptionalUpdate(ver, url, notes, hash));
                        }
                        // A readable override ends the check even when its version is not newer,
                        // so Firebase is not asked. A parse error falls through to Firebase.
                        return;
                    }
                    catch { }
                }
            }

            (ver, url, notes, mandatory, hash) = await FirebaseService.GetLatestVersion();
            // An empty version from Firebase means there is nothing to offer.
            if (string.IsNullOrEmpty(ver)) return;

            if (!IsNewerVersion(ver, APP_VERSION)) return;

            // Invoke runs the dialog on the form's UI thread, since this method continues after an
            // await.
            if (mandatory)
                Invoke(() => ShowMandatoryUpdate(ver, url, notes, hash));
            else
                Invoke(() => ShowOptionalUpdate(ver, url, notes, hash));
        }
        catch { }
    }

    /// <summary>
    /// Compares versions one dot-separated number at a time, with missing parts counted as 0.
    /// "1.10" against "1.9" returns true because 10 &gt; 9, and "1.2" against "1.2.0" returns false
    /// because every part is equal.
    /// </summary>
    static bool IsNewerVersion(string latest, string current)
    {
        try
        {
            var lParts = latest.Split('.');
            var cParts = current.Split('.');
            int max = Math.Max(lParts.Length, cParts.Length);
            for (int i = 0; i < max; i++)
            {
                // A part that is not a number makes int.Parse throw, and the catch then reports
                // the version as not newer.
                int lv = i < lParts.Length ? int.Parse(lParts[i]) : 0;
                int cv = i < cParts.Length ? int.Parse(cParts[i]) : 0;
                if (lv > cv) return true;
                if (lv < cv) return false;
            }
            return false;
        }
        catch { return false; }
    }
}
