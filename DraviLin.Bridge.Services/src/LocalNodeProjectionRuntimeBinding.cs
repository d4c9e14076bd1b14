namespace DraviLin.Bridge.Services;

/// <summary>
/// The business, node and storage identity a projection runtime is bound to.
/// </summary>
public sealed record LocalNodeProjectionRuntimeBinding(
    int BusinessId,
    string NodeId,
    string StorageIdentity);
