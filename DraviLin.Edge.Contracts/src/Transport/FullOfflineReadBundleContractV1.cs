namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Identifies a read bundle type together with its contract version.
/// </summary>
public sealed record FullOfflineReadBundleContractV1(
    string BundleType,
    int ContractVersion);
