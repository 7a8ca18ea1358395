using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal enum PreflightLevel { Ok, Amber, Red }

// One row of a preflight report: a master/follower symbol pair with its values and both prices.
internal sealed record PreflightRow(
    string MasterSym, string FollowerSym, string How, string Status,
    double MasterVpp, double FollowerVpp, double Ratio, double LotsPer1,
    double MasterPrice, double FollowerPrice, string Note);

/// <summary>
/// Parsed preflight report: header key/values plus one row per symbol pair.
/// </summary>
internal sealed class Preflight
{
    public Dictionary<string, string> Head { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public List<PreflightRow> Rows { get; } = new List<PreflightRow>();
    // Age of the report in ms; -1 when unknown.
    public long AgeMs { get; set; } = -1;
    /// <summary>
    /// A missing header key reads as an empty string, never null.
    /// </summary>
    public string H(string key) => Head.TryGetValue(key, out string? v) ? v : "";
    /// <summary>
    /// Parsed with the invariant culture so "1.25" reads the same on every locale; missing or
    /// unparsable gives 0.
    /// </summary>
    public double Fx => double.TryParse(H("fx"), System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
    /// <summary>
    /// Only the exact text "1" counts as true; "true" or "yes" read as false.
    /// </summary>
    public bool Cross => H("cross") == "1";
    public bool RiskEq => H("risk_eq") == "1";
}

// One pending SL/TP entry for a position.
internal sealed record PendingStops(
    long Ticket, string Symbol, bool Breakeven, double Sl, double Tp, string Since, string Reason);
