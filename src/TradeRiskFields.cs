/*
 * Lifts optional trade-management numbers out of one trade JSON line into TypedField/TypedFlag
 * wrappers keyed by field name. FromJson parses the text with date parsing turned off and hands
 * the object to From. It returns an empty map if parsing throws or the text is JSON null. Each
 * field passes its own range check and is otherwise left out of the map.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>Lift the trade-management fields (initial_sl, mae/mfe, value_per_point) out of a
/// trade JSON line into typed wrappers.</summary>
static class TradeRiskFields
{
    internal static readonly string[] Names =
        { "initial_sl", "mae_price", "mfe_price", "mae_partial", "value_per_point" };

    /// <summary>Parse a trade JSON string; an empty result when it cannot be parsed.</summary>
    internal static Dictionary<string, object?> FromJson(string tradeJson)
    {
        try { return From(JsonConvert.DeserializeObject<JObject>(tradeJson, NoDates)!); }
        catch { return new Dictionary<string, object?>(); }
    }

    internal static Dictionary<string, object?> From(JObject line)
    {
        // Only Float or Integer tokens with finite values count; strings, nulls, missing keys and
        // NaN/Infinity give null, which the checks below treat as absent.
        double? Num(string key) => line[key] is JToken t
            && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
            ? t.Value<double>() is var v && double.IsFinite(v) ? v : null : null;
        var f = new Dictionary<string, object?>();
        if (line == null) return f;
        // initial_sl may be zero, while the other numbers must be positive.
        if (Num("initial_sl") is double sl && sl >= 0) f["initial_sl"] = new TypedField<double>(sl);
        // mae and mfe are kept only as a pair: mae 1.2 with mfe 0 drops both, and mae_partial is
        // then skipped too.
        if (Num("mae_price") is double mae && mae > 0 && Num("mfe_price") is double mfe && mfe > 0)
        {
            f["mae_price"] = new TypedField<double>(mae);
            f["mfe_price"] = new TypedField<double>(mfe);
            if (line["mae_partial"] is JToken partial && partial.Type == JTokenType.Boolean)
                f["mae_partial"] = new TypedFlag<bool>(partial.Value<bool>());
        }
        if (Num("value_per_point") is double vpp && vpp > 0) f["value_per_point"] = new TypedField<double>(vpp);
        return f;
    }

    /// <summary>
    /// Keeps date-like strings as plain strings instead of converting them to DateTime.
    /// </summary>
    static readonly JsonSerializerSettings NoDates = new JsonSerializerSettings
    { DateParseHandling = DateParseHandling.None };
}
