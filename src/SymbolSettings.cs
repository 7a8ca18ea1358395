using System.Text.Json.Serialization;
/// <summary>
/// Per-symbol risk preset: stop loss, take profit and lot size, serialized to JSON.
/// </summary>
internal class SymbolSettings
{
    [JsonPropertyName("sl")]   public int     StopLoss   { get; set; }
    [JsonPropertyName("tp")]   public int     TakeProfit { get; set; }
    /// <summary>
    /// Defaults to 0.01 lots when the JSON has no "lots" property; sl and tp default to 0.
    /// </summary>
    [JsonPropertyName("lots")] public decimal LotSize    { get; set; } = 0.01m;
}
