using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text.Json;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

internal partial class MainForm : Form
{
    // ── Reset: called from Risk: RESET button ────────────────────────────────
    internal void ResetRiskHalt()
    {
        // Re-runs on the UI thread because the method updates controls and shows dialogs; callers
        // may be on background threads.
        if (InvokeRequired) { Invoke(new Action(ResetRiskHalt)); return; }

        // Only allow reset if this session's account matches the halt's account
        if (!string.IsNullOrEmpty(_riskHaltAccount) &&
            !string.IsNullOrEmpty(_currentAccountNumber) &&
            _riskHaltAccount != _currentAccountNumber)
        {
            // An empty halt account or empty current account skips this check, so the reset goes
            // ahead for any session.
            MessageBox.Show(
                $"Risk halt is on account {_riskHaltAccount}.\nPlease switch to that account in MT5 to reset.",
                "CybeNo — Cannot Reset",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Captured before the field is cleared, since the file update and the terminal notice
        // below both need the account.
        string resetAccount = _riskHaltAccount;
        _riskHalted        = false;
        _riskHaltReason    = "";
        _riskHaltAccount   = "";
        _alertShownForCurrentHalt = false;   // the next halt alerts again
        SetRiskHaltedUI(false);
        UpdateSyncStatus("↑ Risk reset", Green);
        AppendLog(DateTime.Now.ToString("HH:mm:ss"), "RISK", "RESET", "-",
                  Amber, Green, "Trading re-enabled");

        // Clear halt for this account only, preserving others
        try
        {
            if (File.Exists(RiskHaltFile))
            {
                var updatedArr = new JArray();
                // A file that cannot be read (being written, damaged) is left as it is: rewriting
                // or deleting it from nothing would drop the other accounts' entries.
                try
                {
                    var savedEntries = JObject.Parse(File.ReadAllText(RiskHaltFile))["halted_accounts"] as JArray;
                    if (savedEntries != null)
                    {
                        foreach (var entry in savedEntries)
                        {
                            // The cleared entry keeps its account and halted_at; only halted and
                            // reason change, so other accounts' entries stay as read.
                            if ((string)entry["account"] == resetAccount)
                            {
                                var clearedEntry = (JObject)entry.DeepClone();
                                clearedEntry["halted"] = false;
                                clearedEntry["reason"] = "";
                                updatedArr.Add(clearedEntry);
                            }
                            else updatedArr.Add(entry);
                        }
                    }
                }
                catch { updatedArr = null; }
                // No entries left means nothing to keep, so the file is removed instead of writing
                // an empty list.
                if (updatedArr?.Count > 0)
                {
                    var retained = new JObject { ["halted_accounts"] = updatedArr };
                    File.WriteAllText(RiskHaltFile, retained.ToString(Formatting.Indented));
                }
                else if (updatedArr != null) File.Delete(RiskHaltFile);
            }

            // Notify EA directly for this account
            if (!string.IsNullOrEmpty(resetAccount))
            {
                // Runs even when the shared file is missing, so the terminal is still told the
                // halt is lifted.
                WriteEaHaltFile(resetAccount, false);
            }
        }
        catch { }
    }

    // Returns true only if halt file exists, holds a halted entry for this account, and it was halted today
    private bool ReadHaltForAccount(string account)
    {
        try
        {
            if (!File.Exists(RiskHaltFile)) return false;
            dynamic obj  = JsonConvert.DeserializeObject(File.ReadAllText(RiskHaltFile), KeepDateText);
            if (obj?.halted_accounts == null) return false;
            foreach (var entry in obj.halted_accounts)
            {
                if ((string)(entry.account ?? "") != account) continue;
                if (!(bool)(entry.halted ?? false)) continue;
                string at = (string)(entry.halted_at ?? "");
                // A halt stamped on an earlier day counts as expired; an unparseable stamp never
                // counts as halted.
                if (DateTime.TryParse(at, out DateTime dt) && dt.Date == DateTime.Today) return true;
            }
        }
        catch { }
        return false;
    }

    // Returns the halt reason stored in risk_halt.json for the given account.
    // Falls back to a generic message if file is missing or unreadable.
    private string GetHaltReasonForAccount(string account)
    {
        try
        {
            if (!File.Exists(RiskHaltFile)) return "Risk limit reached";
            dynamic obj = JsonConvert.DeserializeObject(File.ReadAllText(RiskHaltFile));
            if (obj?.halted_accounts == null) return "Risk limit reached";

            foreach (var entry in obj.halted_accounts)
            {
                // Returns the reason of the first entry for the account, whether or not it is
                // still halted.
                if ((string)(entry.account ?? "") != account) continue;
                return (string)(entry.reason ?? "Risk limit reached");
            }
        }
        catch { }
        return "Risk limit reached";
    }
}
