using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

// Pure logic for the CybeNo copier tab: settings persistence,
// config/control serializers, mapping validation. No Windows Forms, no I/O on
// anything but the settings file + the copier/ folder paths.
internal static class CopierConfig
{
    // Per-user settings file.
    internal static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeNo", "copier_settings.json");

    // Shared copier dir in the terminals' common files folder: config_<login>.txt,
    // control.txt and the files the copier EA writes back.
    internal static string CommonCopierDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MetaQuotes", "Terminal", "Common", "Files", "CybeNo", "copier");

    // Returns null if missing or unreadable.
    internal static CopierSettings? Load(string? path = null)
    {
        try
        {
            path ??= SettingsFile;
            if (!File.Exists(path)) return null;
            // A file that holds the JSON literal null also yields null here; malformed JSON is
            // caught below.
            return JsonSerializer.Deserialize<CopierSettings>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    internal static void Save(CopierSettings s, string? path = null)
    {
        path ??= SettingsFile;
        // The settings folder may not exist on first save. A write failure is not caught and
        // reaches the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    // The single MASTER's login from the account list, 0 if none.
    internal static long MasterLogin(CopierSettings s) =>
        s.Accounts.Where(a => a.Value.Role == "MASTER")
                  .Select(a => long.TryParse(a.Key, out var n) ? n : 0L)
                  .FirstOrDefault(l => l > 0);

    // "" when valid; otherwise a user-facing error.
    internal static string Validate(CopierSettings s)
    {
        int masters = s.Accounts.Count(a => a.Value.Role == "MASTER"),
            followers = s.Accounts.Count(a => a.Value.Role == "FOLLOWER");
        if (masters > 1) return "Only one MASTER account is allowed.";
        // Role counts come before the per-entry checks, so an unknown role can pass this step and
        // is only reported in the loop.
        if (followers > 0 && masters == 0) return "Followers need a MASTER account.";
        foreach (var (key, a) in s.Accounts)
        {
            if (a.Role is not ("OFF" or "MASTER" or "FOLLOWER"))
                return $"#{key}: unknown role {a.Role}.";
            if (a.LotMode is not ("MULT" or "FIXED" or "BALANCE"))
                return $"#{key}: unknown lot mode {a.LotMode}.";
            if (a.RiskEq is not ("AUTO" or "ON" or "OFF"))
                return $"#{key}: unknown risk-equivalent setting {a.RiskEq}.";
            // The lot value is only enforced for followers; OFF and MASTER entries may hold 0.
            if (a.Role == "FOLLOWER" && a.LotValue <= 0)
                return $"#{key}: lot value must be above 0.";
            // Checked for every role, including OFF.
            if (a.MaxSlipPts < 0 || a.MaxAgeMs < 100)
                return $"#{key}: max slippage >= 0, max age >= 100 ms.";
        }
        return "";
    }

    // The settings-only per-account config file, one key=value per line.
    // masterLogin is passed explicitly and only written for a FOLLOWER.
    internal static string BuildConfigText(CopierTerminalSettings t, long masterLogin)
    {
        var inv = CultureInfo.InvariantCulture;
        var b = new StringBuilder();
        b.Append("role=").Append(t.Role).Append('\n');
        // A non-follower always gets master=0, whatever masterLogin is passed.
        b.Append("master=").Append(t.Role == "FOLLOWER" ? masterLogin.ToString(inv) : "0").Append('\n');
        b.Append("lot_mode=").Append(t.LotMode).Append('\n');
        // Up to eight decimals, no trailing zeros, and always '.' as separator: 0.5 is written as
        // "0.5" and 2.0 as "2".
        b.Append("lot_value=").Append(t.LotValue.ToString("0.########", inv)).Append('\n');
        b.Append("max_slip_pts=").Append(t.MaxSlipPts.ToString(inv)).Append('\n');
        b.Append("max_age_ms=").Append(t.MaxAgeMs.ToString(inv)).Append('\n');
        b.Append("risk_eq=").Append(t.RiskEq).Append('\n');
        b.Append("map=").Append(BuildMapText(t.SymbolMap)).Append('\n');
        return b.ToString();
    }

    // "BASE>QUOTE;..." sorted by base symbol (ordinal); entries that are empty
    // after cleaning are dropped.
    internal static string BuildMapText(IDictionary<string, string>? map)
    {
        if (map == null) return "";
        // Keys are upper-cased after cleaning, so two keys that differ only in case or in stripped
        // characters both reach Join as duplicates. Values keep their case.
        return string.Join(";", map.Select(kv => (CleanSymbol(kv.Key).ToUpperInvariant(), CleanSymbol(kv.Value)))
                                    .Where(kv => kv.Item1.Length > 0 && kv.Item2.Length > 0)
                                    .OrderBy(kv => kv.Item1, StringComparer.Ordinal)
                                    .Select(kv => kv.Item1 + ">" + kv.Item2));
    }

    // Strips line breaks and the key/map delimiters from a symbol, then trims it.
    internal static string CleanSymbol(string v) => new string(v
        .Where(c => c != '\n' && c != '\r' && c != ';' && c != '=' && c != '>').ToArray()).Trim();

    // preflight_<login>.txt: header lines ("key=value") + per-symbol R| rows.
    internal static Preflight? ParsePreflight(string text, long nowTick = -1)
    {
        var p = new Preflight();
        var ci = CultureInfo.InvariantCulture;
        double D(string v) => double.TryParse(v, NumberStyles.Float, ci, out var x) ? x : 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("R|"))
            {
                var f = line.Split('|');
                // Rows with fewer than 12 fields are dropped silently. Fields from index 11 on are
                // joined back with '|' so a message that holds '|' survives.
                if (f.Length >= 12)
                    p.Rows.Add(new PreflightRow(f[1], f[2], f[3], f[4], D(f[5]), D(f[6]), D(f[7]), D(f[8]),
                        D(f[9]), D(f[10]), string.Join("|", f.Skip(11))));
            }
            else
            {
                int i = line.IndexOf('=');
                // A line without '=' or starting with it is ignored. A repeated key keeps its last
                // value.
                if (i > 0) p.Head[line[..i]] = line[(i + 1)..];
            }
        }
        // Empty or blank text gives null rather than an empty preflight.
        if (p.Head.Count == 0 && p.Rows.Count == 0) return null;
        // A missing or non-positive t leaves AgeMs at its default, so PreflightReady's freshness
        // test then depends on that default. The age is a TickCount64 difference, so it only makes
        // sense if the writer uses the same tick clock; a negative difference is clamped to 0.
        if (long.TryParse(p.H("t"), out var t) && t > 0)
            p.AgeMs = Math.Max(0, (nowTick < 0 ? Environment.TickCount64 : nowTick) - t);
        return p;
    }

    internal static Preflight? LoadPreflight(long followerLogin, string? dir = null)
    {
        try
        {
            dir ??= CommonCopierDir;
            string path = Path.Combine(dir, $"preflight_{followerLogin}.txt");
            if (!File.Exists(path)) return null;
            // FileShare.ReadWrite: the follower EA may be replacing the file right now.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return ParsePreflight(sr.ReadToEnd());
        }
        catch { return null; }
    }

    // A preflight counts only if it is fresh (under 15 s), answers the current
    // master and carries no error.
    internal static bool PreflightReady(Preflight? p, long masterLogin) =>
        p != null && p.AgeMs >= 0 && p.AgeMs < 15000
        && p.H("master") == masterLogin.ToString(CultureInfo.InvariantCulture)
        && p.H("error").Length == 0;

    // Row colour: red on a bad status, amber when the market is closed, the
    // symbols differ or the value per point differs by more than 1 %.
    internal static PreflightLevel Level(PreflightRow r, Preflight p)
    {
        // Any status other than OK or MARKET CLOSED is red, and that includes an empty one.
        if (r.Status is not ("OK" or "MARKET CLOSED")) return PreflightLevel.Red;
        if (r.Status == "MARKET CLOSED") return PreflightLevel.Amber;
        if (!string.Equals(r.MasterSym, r.FollowerSym, StringComparison.Ordinal)) return PreflightLevel.Amber;
        double fx = p.Fx > 0 ? p.Fx : 1;
        // Compares value per point after converting the master's by p.Fx; Fx at 0 or below counts
        // as 1. Master 10, follower 9.8 and fx 1 give a ratio of about 1.0204, over 1 %, so amber.
        // A zero on either side skips the check.
        if (r.MasterVpp > 0 && r.FollowerVpp > 0 && Math.Abs(r.MasterVpp * fx / r.FollowerVpp - 1) > 0.01)
            return PreflightLevel.Amber;
        return PreflightLevel.Ok;
    }

    // pending_<login>.txt: W| rows with the stops of mirrored pending orders.
    //   W|<ticket>|<masterSym>|<BE flag>|<sl>|<tp>|<followerSym>|<comment>
    // The comment is last, so a '|' inside it is merged back.
    internal static List<PendingStops> ParsePending(string text)
    {
        var res = new List<PendingStops>();
        var ci = CultureInfo.InvariantCulture;
        foreach (var raw in text.Split('\n'))
        {
            var f = raw.TrimEnd('\r').Split('|');
            // Covers the header and any line that is not a W row with at least eight fields.
            if (f.Length < 8 || f[0] != "W") continue;   // header and malformed lines
            if (!long.TryParse(f[1], out var ticket)) continue;
            // A stop that fails to parse becomes 0 rather than dropping the row.
            double.TryParse(f[4], NumberStyles.Float, ci, out var sl);
            double.TryParse(f[5], NumberStyles.Float, ci, out var tp);
            // Only the exact text "BE" sets the flag.
            res.Add(new PendingStops(ticket, f[2], f[3] == "BE", sl, tp,
                f[6], string.Join("|", f.Skip(7))));
        }
        return res;
    }

    internal static List<PendingStops> LoadPending(long followerLogin, string? dir = null)
    {
        try
        {
            dir ??= CommonCopierDir;
            string path = Path.Combine(dir, $"pending_{followerLogin}.txt");
            if (!File.Exists(path)) return new List<PendingStops>();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return ParsePending(sr.ReadToEnd());
        }
        catch { return new List<PendingStops>(); }
    }

    // Last N latency rows → (p50, p95, count), null if no samples. Status field is
    // free text that may contain commas, so only its start is checked.
    internal static (long p50, long p95, int n)? LatencyStats(long login, int lastN = 200, string? dir = null)
    {
        try
        {
            dir ??= CommonCopierDir;
            string path = Path.Combine(dir, $"latency_{login}.csv");
            if (!File.Exists(path)) return null;
            var latencies = new List<long>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    var f = line.Split(',');
                    // FILLED, CLOSED, PARTIAL and MODIFIED rows only
                    if (f.Length >= 12 && f[0] != "time" &&
                        (f[11].StartsWith("FILLED") || f[11] == "CLOSED"
                         || f[11].StartsWith("PARTIAL ") || f[11].StartsWith("MODIFIED"))
                        && long.TryParse(f[10], out var l))
                        latencies.Add(l);
                }
            }
            if (latencies.Count == 0) return null;
            // Keeps only the last lastN accepted rows in file order, then sorts them; a lastN of 0
            // or less leaves an empty list and Pct would throw, which the catch turns into null.
            var last = latencies.Skip(Math.Max(0, latencies.Count - lastN)).OrderBy(v => v).ToList();
            // Nearest-rank percentile on the sorted window: index is ceil(frac*count)-1, clamped
            // to 0. With 20 samples p50 is element 9 and p95 element 18; with one sample both are
            // that sample.
            long Pct(double frac) => last[Math.Max(0, (int)Math.Ceiling(frac * last.Count) - 1)];
            return (Pct(0.5), Pct(0.95), last.Count);
        }
        catch { return null; }
    }

    // UI forces copying off on program start.
    // Returns whether it changed anything (caller writes control.txt).
    internal static bool ForceOffAtStartup(CopierSettings s)
    {
        // Already off: nothing changes, and the caller need not rewrite control.txt.
        if (!s.Enabled) return false;
        s.Enabled = false;
        return true;
    }

    // control.txt: the enabled flag and the kill-switch sequence number.
    internal static string BuildControlText(CopierSettings s) =>
        $"enabled={(s.Enabled ? "1" : "0")}\nkill_seq={s.KillSeq.ToString(CultureInfo.InvariantCulture)}\n";

    // Write control.txt alone: a stop while the account configs cannot be written.
    internal static void WriteControl(CopierSettings s, string? dir = null)
    {
        dir ??= CommonCopierDir;
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "control.txt"), BuildControlText(s));
    }

    // Write control.txt + every config_<login>.txt. Returns the count written.
    internal static int WriteAll(CopierSettings s, string? dir = null)
    {
        dir ??= CommonCopierDir;
        Directory.CreateDirectory(dir);
        long master = MasterLogin(s);
        int written = 0;
        // control.txt is written before the configs.
        WriteAtomic(Path.Combine(dir, "control.txt"), BuildControlText(s));
        written++;
        foreach (var (key, t) in s.Accounts)
        {
            // Non-numeric or non-positive keys get no config file, which matches MasterLogin
            // ignoring them.
            if (!long.TryParse(key, out var login) || login <= 0) continue;
            // Followers can't run without a master: write OFF instead.
            var cfg = t;
            // Without a master every follower gets a fresh default config with role OFF, so lot
            // and map settings are not written for it.
            if (t.Role == "FOLLOWER" && master == 0)
                cfg = new CopierTerminalSettings { Role = "OFF" };
            WriteAtomic(Path.Combine(dir, $"config_{login}.txt"), BuildConfigText(cfg, master));
            written++;
        }
        return written;
    }

    // Writes a sibling '.app.tmp' file and moves it over the target.
    private static void WriteAtomic(string path, string text)
    {
        string tmp = path + ".app.tmp";
        // UTF-8 without a BOM, so the reader's first key is not prefixed by BOM bytes.
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        // Replacing in one move means a reader sees either the old or the new file, never a
        // half-written one.
        File.Move(tmp, path, overwrite: true);
    }

    // Last row of latency_<login>.csv: (timeMs, master, status, latencyMs), null if
    // no samples. The latest row is not necessarily about the current pending
    // order, so callers must match the master ticket before using it.
    internal static (string timeMs, string master, string status, long latency)? LastLatency(
        long login, string? dir = null)
    {
        try
        {
            dir ??= CommonCopierDir;
            string path = Path.Combine(dir, $"latency_{login}.csv");
            if (!File.Exists(path)) return null;
            string? last = null;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                    if (line.Length > 0 && !line.StartsWith("time,")) last = line;
            }
            if (last == null) return null;
            var f = last.Split(',');
            if (f.Length < 12) return null;
            // An unparsable latency is returned as -1 rather than dropping the row.
            return (f[0], f[2], f[11], long.TryParse(f[10], out var lat) ? lat : -1);
        }
        catch { return null; }
    }

    // Age (TickCount ms) of the first `t=` tick in heartbeat_<masterLogin>.txt;
    // -1 if the EA hasn't written one yet.
    internal static long HeartbeatAgeMs(long masterLogin, string? dir = null)
    {
        try
        {
            dir ??= CommonCopierDir;
            string path = Path.Combine(dir, $"heartbeat_{masterLogin}.txt");
            if (!File.Exists(path)) return -1;
            foreach (var line in File.ReadAllLines(path))
                if (line.StartsWith("t=") && long.TryParse(line[2..], out var t))
                    return Math.Max(0, Environment.TickCount64 - t);
            return -1;
        }
        catch { return -1; }
    }
}
