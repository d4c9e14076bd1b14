using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The command the resolver chose to leave next, with the lease it runs under and the cloud
/// authority to send it with. IsAckUncertain marks a row whose earlier send has no verified answer.
/// </summary>
internal sealed record HybridEdgeResolvedCommandDispatchAuthorityV2(
    string OperationId,
    bool IsAckUncertain,
    HybridEdgeCommandDispatchLeaseBindingV2 LeaseBinding,
    HybridEdgeCommandCloudAuthority CloudAuthority)
{
    public override string ToString() =>
        $"{nameof(HybridEdgeResolvedCommandDispatchAuthorityV2)} {{ " +
        $"IsAckUncertain = {IsAckUncertain}, Authority = [REDACTED] }}";
}
