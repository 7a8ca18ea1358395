using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;


internal partial class MainForm : Form
{
    // ── Halt state ───────────────────────────────────────────────
    // Halt files are read with their time stamps left as the text written: parsed into dates, a
    // (string) cast gives them back in invariant month-first form, which a day-first culture
    // then misreads.
    static readonly JsonSerializerSettings KeepDateText = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

    private string GetHaltedAtForAccount(string account)
    {
        try
        {
            if (!File.Exists(RiskHaltFile)) return "";
            dynamic d = JsonConvert.DeserializeObject(File.ReadAllText(RiskHaltFile), KeepDateText);
            // Format: { "halted_accounts": [{ "account":"...", "halted":true, "halted_at":"..." }] }
            if (d?.halted_accounts == null) return "";
            // The first record for the account that is marked halted wins; unhalted records are
            // skipped.
            foreach (var item in d.halted_accounts)
                if ((string)(item.account ?? "") == account &&
                    (bool)(item.halted ?? false))
                    return (string)(item.halted_at ?? "");
        }
        catch { }
        return "";
    }

    // ── EA halt sync & risk settings delivery ──────────────────────
    private void WriteEaHaltFile(string account, bool halted)
    {
        if (string.IsNullOrEmpty(account)) return;
        // With no running instance found, the default terminal files folder still receives the
        // flag, so a terminal started later can read it.
        var instancePaths = GetAllRunningCybeNoPaths();
        if (instancePaths.Count == 0)
            instancePaths.Add(GetMT5FilesPath()); // fallback

        foreach (var mt5Path in instancePaths)
        {
            try
            {
                var eaHaltFile = Path.Combine(mt5Path, "hkb_risk_halt.txt");
                // Read existing entries for other accounts
                var existing = new List<string>();
                if (File.Exists(eaHaltFile))
                {
                    foreach (var line in File.ReadAllLines(eaHaltFile))
                    {
                        var parts = line.Split(':');
                        // Every line whose first colon-separated field is this account is dropped,
                        // so the file keeps exactly one entry per account after the append below.
                        if (parts.Length >= 1 && parts[0] != account)
                            existing.Add(line);
                    }
                }
                // Written even when halted is false, so a resume overwrites the earlier true entry
                // instead of deleting it.
                existing.Add($"{account}:{(halted ? "true" : "false")}");
                Directory.CreateDirectory(mt5Path);
                File.WriteAllLines(eaHaltFile, existing);
            }
            catch { }
        }
    }

    private void WriteRiskSettingsToEa()
    {
        // Blocked symbols are reloaded on every delivery, before the settings file is copied.
        LoadBlockedSymbols();
        try
        {
            if (!File.Exists(RiskSettingsFile)) return;
            var raw = File.ReadAllText(RiskSettingsFile);
            var instancePaths = GetAllRunningCybeNoPaths();
            if (instancePaths.Count == 0)
                instancePaths.Add(GetMT5FilesPath()); // fallback

            foreach (var mt5Path in instancePaths)
            {
                try
                {
                    Directory.CreateDirectory(mt5Path);
                    // The settings file is copied verbatim; each instance gets the same bytes, and
                    // one failing folder does not stop the others.
                    File.WriteAllText(Path.Combine(mt5Path, "hkb_risk_settings.json"), raw);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Checks whether the EA has written a halt signal to hkb_risk_halt_ea.json.
    /// Returns true if the account has been halted by the EA, null if the file could not be read.
    /// </summary>
    private static bool? ReadEaHaltSignalSafe(string mt5Path, string account, out string reason)
    {
        reason = "";
        try
        {
            var haltFile = Path.Combine(mt5Path, "hkb_risk_halt_ea.json");
            // A missing file means the terminal has raised no halt, which is reported as false
            // rather than as a read failure.
            if (!File.Exists(haltFile)) return false;

            dynamic d = JsonConvert.DeserializeObject(File.ReadAllText(haltFile), KeepDateText);
            if (d == null) return null;

            // Parsed as a number so that an account written as a JSON number or as a numeric
            // string compares equal to the string account; a missing account becomes 0 and never
            // matches a real one.
            var fileAccount = (long)(d.account ?? 0L);
            if (fileAccount.ToString() != account) return false;

            var halted = (bool)(d.halted ?? false);
            if (!halted) return false;

            // Check date — halt is only valid for today
            var haltedAt = (string)(d.halted_at ?? "");
            // An empty or unparsable halted_at keeps the halt in force, so only a parsable date
            // from a day before today clears it.
            if (!string.IsNullOrEmpty(haltedAt))
            {
                if (DateTime.TryParse(haltedAt, out var haltDate))
                {
                    if (haltDate.Date != DateTime.Today)
                        return false;
                }
            }

            reason = (string)(d.reason ?? "Risk limit reached");
            return true;
        }
        catch
        {
            // Null lets a caller tell an unreadable or half-written file apart from "not halted";
            // ReadEaHaltSignal folds both into false.
            return null;
        }
    }

    /// <summary>
    /// Reads the EA halt signal file and returns true if halted.
    /// </summary>
    private static bool ReadEaHaltSignal(string mt5Path, string account, out string reason)
        => ReadEaHaltSignalSafe(mt5Path, account, out reason) ?? false;

    /// <summary>
    /// Persists a halt state for an account to the halt file.
    /// </summary>
    private void PersistHaltState(string account, string reason)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RiskHaltFile)!);

            JArray arr = new();

            if (File.Exists(RiskHaltFile))
            {
                try
                {
                    var root = JObject.Parse(File.ReadAllText(RiskHaltFile));
                    if (root["halted_accounts"] is JArray existing)
                    {
                        foreach (var item in existing)
                        {
                            // Replaces any earlier record for this account, so each account
                            // appears at most once.
                            if ((string?)item["account"] != account)
                                arr.Add(item);
                        }
                    }
                }
                catch { }
            }

            arr.Add(new JObject
            {
                ["account"]   = account,
                ["halted"]    = true,
                ["reason"]    = reason,
                ["halted_at"] = DateTime.Now.ToString("o"),
                ["pnl_at_halt"] = _lastKnownPnl
            });

            var output = new JObject { ["halted_accounts"] = arr };
            File.WriteAllText(RiskHaltFile, output.ToString(Formatting.Indented));
        }
        catch { }
    }
}
