/*
 * Tracks one free trial per machine id in two stores: an encrypted, MAC-checked record in a
 * per-user application-data file, and a plain marker under the current user's registry key.
 * GetStatus combines them: the file decides Active or Expired from its start date, while the
 * registry marker turns a missing or unused file into Used instead of Fresh. StartTrial writes
 * both stores, and MarkUsedInRegistry writes only the marker. ReadTrial verifies the MAC and falls
 * back to an older key=value text layout, rewriting it in encrypted form. Storage errors are
 * swallowed: reads then yield no data and writes fail silently.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

// =============================================================================
// TrialManager.cs  v1.0  2026-05-31
// =============================================================================
// 7-day free trial stored in two places:
//   Primary   - %APPDATA%\CybeNo\trial.dat  (DPAPI-encrypted, HMAC-signed JSON)
//   Secondary - HKCU\SOFTWARE\CybeNo         (start date + HWID, backup)
//
// IMPORTANT: Once started, the trial CANNOT be reset by deleting the file.
// If trial.dat was deleted but the registry remembers it was used,
// the status is reported as Used.
// =============================================================================

static class TrialManager
{
    /// <summary>
    /// Trial length in calendar days, used by both GetStatus and GetDaysRemaining.
    /// </summary>
    public static readonly int    TRIAL_DAYS = 7;

    /// <summary>
    /// Resolved once per process from the current user's application-data folder.
    /// </summary>
    public static readonly string TrialFile  = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CybeNo", "trial.dat");

    const string RegPath = @"Software\CybeNo";

    // HMAC secret — do NOT change. Keyed per-HWID to bind the file to one machine.
    static readonly byte[] _hmacSecret = Encoding.UTF8.GetBytes("REPLACE_WITH_TRIAL_HMAC_SECRET");

    /// <summary>
    /// Serialized by property name; renaming a property or changing the MAC payload makes existing
    /// files fail verification and read as absent.
    /// </summary>
    sealed class TrialData
    {
        public string TrialStart { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public bool   TrialUsed  { get; set; }
        public string Hmac       { get; set; } = "";
    }

    // ===================================================================
    // Public API
    // ===================================================================

    public static TrialStatus GetStatus()
    {
        // Both stores are checked against this id, taken from LicenseForm.GetHardwareId.
        string hwid        = LicenseForm.GetHardwareId();
        bool   registryUsed = IsTrialUsedInRegistry(hwid);

        var data = ReadTrial();

        if (data == null)
        {
            // No trial.dat — but registry might say it was used
            return registryUsed ? TrialStatus.Used : TrialStatus.Fresh;
        }

        // A record for another id reports HwidMismatch before any date check, and the registry
        // marker is not consulted.
        if (data.HardwareId != hwid)
            return TrialStatus.HwidMismatch;

        if (!data.TrialUsed)
            return registryUsed ? TrialStatus.Used : TrialStatus.Fresh;

        // An unparseable start date counts as Expired.
        if (!DateTime.TryParse(data.TrialStart, out DateTime start))
            return TrialStatus.Expired;

        // Counts whole local days since the start: started 3 days ago gives 7 - 3 = 4, Active; on
        // the seventh day it gives 0, Expired.
        int remaining = TRIAL_DAYS - (DateTime.Today - start).Days;
        return remaining > 0 ? TrialStatus.Active : TrialStatus.Expired;
    }

    /// <summary>
    /// Reads only the start date: a readable record gives 7 minus elapsed days clamped at 0, and a
    /// missing, unreadable or undated record gives 0.
    /// </summary>
    public static int GetDaysRemaining()
    {
        var data = ReadTrial();
        if (data == null) return 0;
        if (!DateTime.TryParse(data.TrialStart, out DateTime start)) return 0;
        return Math.Max(0, TRIAL_DAYS - (DateTime.Today - start).Days);
    }

    /// <summary>Called when user clicks "Start Free Trial".</summary>
    public static void StartTrial()
    {
        string hwid  = LicenseForm.GetHardwareId();
        // Stored as yyyy-MM-dd text and parsed back with DateTime.TryParse by the readers.
        string today = DateTime.Today.ToString("yyyy-MM-dd");

        // File first, then registry; each write swallows its own errors, so a failed file write
        // still leaves the registry marker set.
        WriteTrial(hwid, today, trialUsed: true);
        WriteRegistry(hwid, today);
    }

    /// <summary>
    /// Called when a paid license is successfully activated.
    /// Pre-marks the trial so that deleting trial.dat and the license files
    /// cannot restart the 7-day trial.
    /// </summary>
    public static void MarkUsedInRegistry()
    {
        string hwid  = LicenseForm.GetHardwareId();
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // Also records today as TrialStart, though IsTrialUsedInRegistry reads back only TrialUsed
        // and HardwareID.
        WriteRegistry(hwid, today);
    }

    public static void DeleteTrialFile()
    {
        // A missing file and a failed delete are both ignored.
        try { if (File.Exists(TrialFile)) File.Delete(TrialFile); }
        catch { }
    }

    // ===================================================================
    // Storage helpers
    // ===================================================================

    static TrialData? ReadTrial()
    {
        if (!File.Exists(TrialFile)) return null;

        // Try new DPAPI+HMAC format first
        try
        {
            byte[] encBytes = File.ReadAllBytes(TrialFile);
            // CurrentUser scope means only the same Windows user can decrypt; otherwise this
            // throws and control falls through to the legacy parser.
            byte[] decBytes = ProtectedData.Unprotect(encBytes, null, DataProtectionScope.CurrentUser);
            string json     = Encoding.UTF8.GetString(decBytes);

            var data = JsonConvert.DeserializeObject<TrialData>(json);
            // JSON of literal null deserializes to null and is reported as no record.
            if (data == null) return null;

            // Verify HMAC
            string expectedHmac = ComputeHmac(data.TrialStart, data.HardwareId, data.TrialUsed);
            // Recomputed with a key derived from the stored HardwareId, so editing any field
            // invalidates the record; a mismatch returns null without trying the legacy format.
            if (data.Hmac != expectedHmac)
                return null;   // tampered with

            return data;
        }
        catch { }

        // Fall back to legacy plaintext format
        try
        {
            // Reached when decryption, JSON parsing or MAC computation throws.
            var lines   = File.ReadAllLines(TrialFile);
            string? hwid = GetLegacyField(lines, "HARDWARE_ID");
            string? date = GetLegacyField(lines, "TRIAL_START");
            string? used = GetLegacyField(lines, "TRIAL_USED");

            // TRIAL_USED may be missing; only the id and start date are required.
            if (hwid == null || date == null) return null;

            // Only a case-insensitive "true" counts; any other value or a missing field gives
            // false.
            bool trialUsed = string.Equals(used, "true", StringComparison.OrdinalIgnoreCase);

            // Silently upgrade to new format
            WriteTrial(hwid, date, trialUsed);

            // Returned with a fresh MAC even if the upgrade write failed.
            return new TrialData
            {
                TrialStart = date,
                HardwareId = hwid,
                TrialUsed  = trialUsed,
                Hmac       = ComputeHmac(date, hwid, trialUsed)
            };
        }
        catch { return null; }
    }

    static void WriteTrial(string hwid, string trialStart, bool trialUsed)
    {
        try
        {
            // Built with its MAC already filled, so ReadTrial accepts exactly what this writes.
            var data = new TrialData
            {
                TrialStart = trialStart,
                HardwareId = hwid,
                TrialUsed  = trialUsed,
                Hmac       = ComputeHmac(trialStart, hwid, trialUsed)
            };

            string json    = JsonConvert.SerializeObject(data);
            byte[] plain   = Encoding.UTF8.GetBytes(json);
            byte[] enc     = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

            // Creates the folder on first use and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(TrialFile)!);
            File.WriteAllBytes(TrialFile, enc);
        }
        catch { }
    }

    // ===================================================================
    // HMAC helpers
    // ===================================================================

    /// <summary>Derive a 32-byte key from HWID + hardcoded secret.</summary>
    static byte[] DeriveHmacKey(string hwid)
    {
        // The key is SHA-256 over the UTF-8 id bytes followed by the secret bytes, so each machine
        // id gets its own 32-byte key.
        byte[] hwidBytes = Encoding.UTF8.GetBytes(hwid);
        byte[] combined  = new byte[hwidBytes.Length + _hmacSecret.Length];
        Array.Copy(hwidBytes, 0, combined, 0, hwidBytes.Length);
        Array.Copy(_hmacSecret, 0, combined, hwidBytes.Length, _hmacSecret.Length);
        return SHA256.HashData(combined);  // 32-byte key
    }

    static string ComputeHmac(string trialStart, string hwid, bool trialUsed)
    {
        // Pipe-joined fields with the flag as 1 or 0; a used trial for id X becomes "<start>|X|1".
        string payload  = $"{trialStart}|{hwid}|{(trialUsed ? "1" : "0")}";
        byte[] key      = DeriveHmacKey(hwid);
        byte[] payBytes = Encoding.UTF8.GetBytes(payload);
        byte[] mac      = HMACSHA256.HashData(key, payBytes);
        // A 32-byte MAC encodes to a 44-character Base64 string.
        return Convert.ToBase64String(mac);
    }

    static bool IsTrialUsedInRegistry(string hwid)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key == null) return false;
            // A DWORD value comes back as a boxed int; a value of any other type, or a missing
            // one, becomes null and reads as unused.
            var used = key.GetValue("TrialUsed")   as int?;
            var id   = key.GetValue("HardwareID")  as string;
            // The marker counts only for the current id; an entry written for another id reads as
            // unused.
            return used == 1 && id == hwid;
        }
        catch { return false; }
    }

    static void WriteRegistry(string hwid, string startDate)
    {
        try
        {
            // Opens the key if it exists or creates it, so repeated calls overwrite the same three
            // values.
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key.SetValue("TrialUsed",   1,         RegistryValueKind.DWord);
            key.SetValue("HardwareID",  hwid,      RegistryValueKind.String);
            key.SetValue("TrialStart",  startDate, RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// The first line starting with "NAME=" wins, and its trimmed remainder is the value; no match
    /// returns null.
    /// </summary>
    static string? GetLegacyField(string[] lines, string fieldName)
    {
        foreach (string line in lines)
            if (line.StartsWith(fieldName + "="))
                return line[(fieldName.Length + 1)..].Trim();
        return null;
    }
}
