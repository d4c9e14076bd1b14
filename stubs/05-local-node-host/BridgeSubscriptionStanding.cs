// Stand-in for the subscription standing that the cloud backend reports (a billing check). The
// cloud is not reachable here, so the standing answers unpaid: the grace period counts as over.
namespace DraviLin.Bridge.Services;

internal sealed class BridgeSubscriptionStanding
{
    internal Task<bool> IsEndedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(true);
    }
}
