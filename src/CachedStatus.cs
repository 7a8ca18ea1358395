using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

// DPAPI-encrypted sidecar holding the customer's last fetched status, used as a grace fallback.
// Each save also records a monotonic Environment.TickCount64 snapshot next to CachedAt.
internal class CachedStatus
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CybeNo", "cached_status.bin");

    // Allowed excess of monotonic elapsed time over the wall-clock age (2 hours).
    private const double TickSlackDays = 2.0 / 24.0;

    public string Status { get; set; } = "";
    public DateTime CachedAt { get; set; }
    public string HardwareId { get; set; } = "";
    public string Uid { get; set; } = "";

    // Monotonic system uptime taken when the cache was saved.
    public long TickCount64AtSave { get; set; }
    // The instant (and uptime snapshot) of the last successful verification.
    public DateTime IntegrityVerifiedAt { get; set; }
    public long IntegrityTickCount64 { get; set; }

    public static void Save(CachedStatus s)
    {
        try
        {
            // Stamped here, so any value the caller set is overwritten; zero is never written on a
            // machine with positive uptime.
            s.TickCount64AtSave = Environment.TickCount64;
            string json = JsonConvert.SerializeObject(s);
            byte[] encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, encrypted);
        }
        catch { } // best-effort only
    }

    public static CachedStatus? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Any read, decrypt or parse failure yields null, the same as having no cache.
            byte[] decrypted = ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<CachedStatus>(Encoding.UTF8.GetString(decrypted));
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    // True when the last verification is still inside maxDays by wall clock and, when a tick
    // snapshot exists and no reboot happened since, the monotonic elapsed time agrees with it.
    public bool IsIntegrityGraceValid(double maxDays)
    {
        if (IntegrityVerifiedAt == default) return false; // never recorded
        double integrityAgeDays = (DateTime.UtcNow - IntegrityVerifiedAt).TotalDays;
        // A negative age means the verification time lies in the future, so the clock was set
        // back.
        if (integrityAgeDays < 0 || integrityAgeDays > maxDays) return false; // backdated/expired
        if (IntegrityTickCount64 > 0)
        {
            // TickCount64 counts milliseconds since boot, so a smaller current value means a
            // reboot happened.
            long tickDeltaMs = Environment.TickCount64 - IntegrityTickCount64;
            if (tickDeltaMs >= 0) // a reboot resets the counter; then only the wall age counts
            {
                // 86,400,000 ms per day; e.g. 43,200,000 ms is 0.5 days.
                double realElapsedDays = tickDeltaMs / 86400000.0;
                if (realElapsedDays > maxDays) return false;
                // Uptime elapsed beyond wall age plus 2 hours means the clock was set back after
                // verifying; e.g. 3 days of ticks against 1 day of wall age fails.
                if (realElapsedDays > integrityAgeDays + TickSlackDays) return false;
            }
        }
        return true;
    }

    // True when the cache's wall-clock age is within maxDays and, when a tick snapshot exists and
    // no reboot happened since, the monotonic elapsed time agrees with it.
    public bool IsGraceWindowValid(double maxDays)
    {
        double wallAgeDays = (DateTime.UtcNow - CachedAt).TotalDays;
        if (wallAgeDays < 0 || wallAgeDays > maxDays) return false; // backdated or expired outright
        long tickDeltaMs = Environment.TickCount64 - TickCount64AtSave;
        if (TickCount64AtSave > 0 && tickDeltaMs >= 0) // after a reboot only the wall age counts
        {
            double realElapsedDays = tickDeltaMs / 86400000.0;
            if (realElapsedDays > maxDays || realElapsedDays > wallAgeDays + TickSlackDays) return false;
        }
        return true;
    }
}
