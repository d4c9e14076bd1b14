namespace DraviLin.Bridge.Services;

/// <summary>
/// How this Bridge process runs: its mode, the fingerprints of an isolated run's process and
/// storage, and whether prints go to a file sink instead of the spooler.
/// </summary>
public sealed record BridgeRuntimeDescriptor(
    string RuntimeMode,
    string? RuntimeInstanceFingerprint,
    string? RuntimeStorageFingerprint,
    bool FilePrintSinkEnabled);
