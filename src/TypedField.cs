using Newtonsoft.Json;

/// <summary>A Firestore typed number: Newtonsoft writes it as {"doubleValue": v}.</summary>
sealed class TypedField<T>(T value)
{
    [JsonProperty("doubleValue")] public T Value { get; } = value;
}

/// <summary>A Firestore typed flag: Newtonsoft writes it as {"booleanValue": v}.</summary>
sealed class TypedFlag<T>(T value)
{
    [JsonProperty("booleanValue")] public T Value { get; } = value;
}
