/// <summary>
/// Immutable record bundling a files folder, broker name, terminal id and portable flag.
/// </summary>
internal sealed record TerminalInfo(
    string FilesFolder,
    string BrokerName,
    string TerminalId,
    bool   Portable
);
