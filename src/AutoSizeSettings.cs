/*
 * Holds auto-sizing options mapped to snake_case JSON keys; System.Text.Json keeps each property's
 * initializer value when its key is missing from the input.
 */
using System.Text.Json.Serialization;

internal class AutoSizeSettings
{
    /// <summary>
    /// No initializer, so auto-sizing starts disabled unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("risk_percent")] public double RiskPercent { get; set; } = 1;
    [JsonPropertyName("sl_timeframe")] public int SlTimeframe { get; set; } = 5;
    [JsonPropertyName("candle_lookback")] public int CandleLookback { get; set; } = 1;
    [JsonPropertyName("buffer_points")] public int BufferPoints { get; set; } = 0;
    [JsonPropertyName("max_lot_cap")] public double MaxLotCap { get; set; } = 5.0;
    [JsonPropertyName("max_risk_percent")] public double MaxRiskPercent { get; set; } = 10.0;
    [JsonPropertyName("click_sl_enabled")] public bool ClickSlEnabled { get; set; } = false;
    [JsonPropertyName("tp_r_enabled")] public bool TpREnabled { get; set; } = false;
    /// <summary>
    /// The 2.0 default is kept even while TpREnabled is false.
    /// </summary>
    [JsonPropertyName("tp_r_multiple")] public double TpRMultiple { get; set; } = 2.0;
}
