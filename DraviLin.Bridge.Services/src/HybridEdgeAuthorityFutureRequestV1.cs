namespace DraviLin.Bridge.Services;

/// <summary>
/// A reconciliation request bound to the authority it is asked under: the business, node, device
/// and user of the lease, at the time it was asked.
/// </summary>
internal sealed record HybridEdgeAuthorityFutureRequestV1(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    DateTimeOffset RequestedAtUtc);
