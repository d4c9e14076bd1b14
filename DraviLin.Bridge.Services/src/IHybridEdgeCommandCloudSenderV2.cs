namespace DraviLin.Bridge.Services;

/// <summary>
/// Sends claimed signed commands to the cloud. Prepare runs first and checks the authority; the
/// sends take only the prepared authority.
/// </summary>
internal interface IHybridEdgeCommandCloudSenderV2
{
    HybridEdgeCommandCloudPreparation Prepare(HybridEdgeCommandCloudAuthority authority);

    Task<HybridEdgeCommandCloudSendResultV2> SendAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeCommandDispatchClaimV2 claim,
        CancellationToken cancellationToken);

    Task<HybridEdgeCommandBatchCloudSendResultV2> SendBatchAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        IReadOnlyList<HybridEdgeCommandDispatchClaimV2> claims,
        CancellationToken cancellationToken);
}
