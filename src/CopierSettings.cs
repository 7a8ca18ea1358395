using System;
using System.Collections.Generic;

// One terminal's copier settings.
internal sealed class CopierTerminalSettings
{
    public string Role { get; set; } = "OFF";
    /// <summary>
    /// String modes and roles are compared elsewhere as plain text; "OFF" and "MULT" are the
    /// defaults when a key is missing.
    /// </summary>
    public string LotMode { get; set; } = "MULT";
    public decimal LotValue { get; set; } = 1.0m;
    public int MaxSlipPts { get; set; } = 30;
    public int MaxAgeMs { get; set; } = 1000;
    public string Label { get; set; } = "";
    public string RiskEq { get; set; } = "AUTO";
    // Symbol renaming: master's symbol name -> this follower's symbol name.
    public Dictionary<string, string> SymbolMap { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public CopierTerminalSettings() { }
}

// Whole-file copier settings: the on switch, a kill counter and the per-account settings.
internal sealed class CopierSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Long so the counter cannot overflow in practice.
    /// </summary>
    public long KillSeq { get; set; }
    /// <summary>
    /// Keyed case-sensitively by account identifier, unlike SymbolMap.
    /// </summary>
    public Dictionary<string, CopierTerminalSettings> Accounts { get; set; }
        = new Dictionary<string, CopierTerminalSettings>();
    public CopierSettings() { }
}
