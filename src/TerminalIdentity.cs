using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Terminal/symbol identity resolution: friendly names, portable-id derivation,
/// process↔terminal mapping, and the per-account save-key fallback ladder.
/// </summary>
static class TerminalIdentity
{
    /// <summary>Install dir → friendly label: strip a trailing "MetaTrader 5"/"MT5" style suffix
    /// from the folder name; fall back to <paramref name="fallback"/> when nothing remains.
    /// e.g. "InstaForex MetaTrader 5" → "InstaForex".</summary>
    internal static string CleanFolderName(string installDir, string fallback)
    {
        // Both separators are trimmed first, so a trailing slash does not make the folder name
        // come back empty.
        string clean = Path.GetFileName(installDir.TrimEnd('\\', '/'));
        foreach (string sfx in new[] { " MetaTrader 5", " MT5 Terminal", " MT5", " MetaTrader5" })
        {
            // Suffixes are tried in list order, and each one strips from the already shortened
            // name. A name ending in two listed suffixes therefore loses both.
            if (clean.EndsWith(sfx, StringComparison.OrdinalIgnoreCase)) clean = clean[..^sfx.Length].Trim();
        }
        // A folder named just " MetaTrader 5" slices down to "", so it gets the fallback.
        return clean.Length > 0 ? clean : fallback;
    }

    /// <summary>Stable synthetic id for a PORTABLE terminal (no GUID folder exists):
    /// "P" + first 12 hex chars of a SHA1 of the normalized install dir. Deterministic across
    /// restarts, and never the same length as a real 32-hex GUID. The dir is normalized with
    /// TrimEnd('\\','/'), exactly like the process branch of <see cref="MapRunning"/>.</summary>
    internal static string PortableId(string installDir)
    {
        // Lowercasing gives the same id for differently cased spellings of one directory.
        string norm = installDir.TrimEnd('\\', '/').ToLowerInvariant(); // case-insensitive on Windows
        byte[] h = SHA1.HashData(Encoding.UTF8.GetBytes(norm));
        // 12 hex chars are the first 6 hash bytes. The id is 13 chars long, so it never collides
        // with a 32-char GUID folder name.
        return "P" + Convert.ToHexString(h)[..12];
    }

    /// <summary>Pure mapping step of discovery: given the terminal data folders and running
    /// processes (pid + exe dir), return the display info per pid. Data folders with MQL5\ and
    /// origin.txt map their install dir exactly; processes without such a folder but with
    /// MQL5\Files beside the exe are treated as portable terminals.</summary>
    internal static Dictionary<uint, TerminalInfo> MapRunning(
        string metaQuotesPath, IEnumerable<(uint Pid, string ExeDir)> processes)
    {
        var result = new Dictionary<uint, TerminalInfo>();
        // Case-insensitive, so a process exe dir matches origin.txt whatever its casing.
        var dirMap = new Dictionary<string, TerminalInfo>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(metaQuotesPath))
        {
            foreach (string folder in Directory.GetDirectories(metaQuotesPath))
            {
                if (!Directory.Exists(Path.Combine(folder, "MQL5"))) continue;
                string origin = Path.Combine(folder, "origin.txt");
                if (!File.Exists(origin)) continue;
                try
                {
                    // origin.txt is read as UTF-16. Trailing separators are trimmed to match the
                    // exe-dir normalization in the process loop.
                    string dir = File.ReadAllText(origin, Encoding.Unicode).Trim()
                        .TrimEnd('\\', '/');
                    string id = Path.GetFileName(folder);
                    // If two data folders name the same install dir, the later one enumerated
                    // wins.
                    dirMap[dir] = new TerminalInfo(Path.Combine(folder, "MQL5", "Files"),
                                                   CleanFolderName(dir, id), id, Portable: false);
                }
                catch { }
            }
        }
        foreach (var (pid, exeDirRaw) in processes)
        {
            string exeDir = exeDirRaw.TrimEnd('\\', '/');
            // An empty dir would otherwise make MQL5\Files resolve against the current working
            // directory.
            if (exeDir.Length == 0) continue;
            if (dirMap.TryGetValue(exeDir, out var info))
            {
                result[pid] = info;
                continue;
            }
            // Not a data-folder match: a PORTABLE terminal, detected by MQL5\Files beside the exe.
            string filesFolder = Path.Combine(exeDir, "MQL5", "Files");
            if (Directory.Exists(filesFolder))
                result[pid] = new TerminalInfo(filesFolder, CleanFolderName(exeDir, Path.GetFileName(exeDir)),
                                               PortableId(exeDir), Portable: true);
        }
        return result;
    }

    /// <summary>The account login from a terminal's last daily-stats dump; 0 when
    /// absent/unparseable.</summary>
    internal static long ReadLogin(string filesFolder)
    {
        try
        {
            string stats = Path.Combine(filesFolder, "CybeNo", "hkb_daily_stats.json");
            if (!File.Exists(stats)) return 0;
            // A missing "account" gives null and then 0. A non-numeric value throws and is caught
            // as 0.
            return (long?)JObject.Parse(File.ReadAllText(stats))["account"] ?? 0;
        }
        catch { return 0; }
    }

    // ===================================================================================
    // Save-key fallback ladder
    // ===================================================================================

    internal static string SaveKey(string terminalId, long login, string broker, string symbol)
    {
        // A known terminal always gets a T: key. With login 0 it is exactly the second rung of
        // LookupKeys.
        if (terminalId.Length > 0) return $"T:{terminalId}:{login}|{symbol}";
        return broker.Length > 0 ? broker + "_" + symbol : symbol;
    }

    /// <summary>Lookup order for (account, symbol): exact → (terminal, login 0) → broker_symbol →
    /// flat symbol key.</summary>
    internal static IEnumerable<string> LookupKeys(string terminalId, long login, string broker, string symbol)
    {
        if (terminalId.Length > 0)
        {
            // Login 0 is skipped here because it would duplicate the next rung.
            if (login > 0) yield return $"T:{terminalId}:{login}|{symbol}";
            yield return $"T:{terminalId}:0|{symbol}";
        }
        if (broker.Length > 0) yield return broker + "_" + symbol;
        yield return symbol;
    }

    internal static bool TryResolve(IReadOnlyDictionary<string, SymbolSettings> settings,
                                    string terminalId, long login, string broker, string symbol,
                                    out SymbolSettings found, out string foundKey)
    {
        foreach (string key in LookupKeys(terminalId, login, broker, symbol))
            if (settings.TryGetValue(key, out found!)) { foundKey = key; return true; }
        found = null!;
        foundKey = "";
        return false;
    }

    /// <summary>Symbols for one account: terminal keys of this terminal, broker keys of this
    /// broker, and flat legacy keys (no underscore).</summary>
    internal static HashSet<string> CandidateSymbols(IEnumerable<string> keys, string terminalId, string broker)
    {
        var symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The trailing colon stops terminal "ab" from claiming keys of terminal "abc".
        string ownPrefix = "T:" + terminalId + ":";
        string ownBroker = broker + "_";
        foreach (string key in keys)
        {
            if (key.StartsWith("T:", StringComparison.Ordinal))
            {
                // Symbols saved under any login of this terminal become candidates. TryResolve
                // later decides which key actually supplies the values.
                if (terminalId.Length > 0 && key.StartsWith(ownPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    int bar = key.IndexOf('|');
                    // Requires a non-empty symbol after the bar.
                    if (bar > 0 && bar < key.Length - 1) symbols.Add(key[(bar + 1)..]);
                }
            }
            else if (broker.Length > 0
                     && key.StartsWith(ownBroker, StringComparison.OrdinalIgnoreCase) && key.Length > ownBroker.Length)
                symbols.Add(key[ownBroker.Length..]);
            else if (key.IndexOf('_') < 0)
                symbols.Add(key); // flat legacy key (no terminal, no broker)
        }
        return symbols;
    }

    /// <summary>auto_sltp map for ONE terminal from a settings snapshot: the enabled flag plus
    /// "_sl"/"_tp" entries for every candidate symbol that resolves through the ladder with a
    /// positive stop-loss or take-profit.</summary>
    internal static Dictionary<string, object> BuildAutoSltpMap(
        IReadOnlyDictionary<string, SymbolSettings> settings,
        bool enabled, string terminalId, long login, string broker)
    {
        var map = new Dictionary<string, object> { ["enabled"] = enabled };
        var symbols = CandidateSymbols(settings.Keys, terminalId, broker);

        // Sorted so that the map's entry order is deterministic.
        foreach (string candidate in symbols.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            if (TryResolve(settings, terminalId, login, broker, candidate, out var s, out _) && s != null)
            {
                // Both entries are written when either value is positive, so one of them may be 0.
                if (s.StopLoss > 0 || s.TakeProfit > 0)
                {
                    map[candidate + "_sl"] = s.StopLoss;
                    map[candidate + "_tp"] = s.TakeProfit;
                }
            }
        }
        return map;
    }

    /// <summary>Dropdown label: the broker name alone when it is the only running terminal of its
    /// broker; otherwise "Broker #Login", or the broker plus a short terminal id when the login is
    /// unknown, so entries of the same broker are distinguishable.</summary>
    internal static string DisplayName(TerminalInfo t, long login, IEnumerable<TerminalInfo> running)
    {
        // Counts distinct files folders whose first running entry has t's broker. Duplicate
        // processes of one folder count once.
        int sameBrokerFolders = running.Select(r => r.FilesFolder)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(ff => running.First(r => r.FilesFolder.Equals(ff, StringComparison.OrdinalIgnoreCase))
                                .BrokerName.Equals(t.BrokerName, StringComparison.OrdinalIgnoreCase));
        // This also covers 0, when t itself is not in the running list.
        if (sameBrokerFolders <= 1)
            return t.BrokerName;
        if (login <= 0)
            return t.BrokerName + " (" + t.TerminalId.Substring(0, Math.Min(6, t.TerminalId.Length)) + ")";
        // e.g. "InstaForex #12345".
        return $"{t.BrokerName} #{login}";
    }

    /// <summary>Symbol-mapping text for the EA: each row is trimmed and uppercased on both sides,
    /// rows with an empty side or an '=' are dropped, and the rest are sorted by source and
    /// written as "SOURCE=DEST\n".</summary>
    internal static string BuildEaSymbolMap(IReadOnlyDictionary<string, string> userMap)
    {
        // " eurusd " becomes "EURUSD". Keys that normalize to the same source are all kept and
        // written as separate rows.
        var rows = userMap
            .Select(p => (Source: p.Key.Trim().ToUpperInvariant(), Dest: p.Value.Trim().ToUpperInvariant()))
            .Where(p => p.Source.Length > 0 && p.Dest.Length > 0
                        && !p.Source.Contains('=') && !p.Dest.Contains('='));
        var sb = new StringBuilder();
        foreach (var p in rows.OrderBy(p => p.Source, StringComparer.Ordinal))
        {
            sb.Append(p.Source).Append('=').Append(p.Dest).Append('\n');
        }
        return sb.ToString();
    }
}
