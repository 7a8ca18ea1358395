/// <summary>
/// Five trial states, with Fresh first, so Fresh is the enum's default value (zero).
/// </summary>
internal enum TrialStatus { Fresh, Active, Expired, Used, HwidMismatch }
