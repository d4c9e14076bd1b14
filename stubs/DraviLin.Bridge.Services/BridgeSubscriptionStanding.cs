// Stand-in for the subscription standing that the cloud backend reports (a billing check). The
// cloud is not reachable here, so the standing answers unpaid: the grace period counts as over.
// Only a test's own call may set it paid; nothing in the program calls that.
namespace DraviLin.Bridge.Services;

internal sealed class BridgeSubscriptionStanding
{
    private volatile bool _paidByTest;

    internal Task<bool> IsEndedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(!_paidByTest);
    }

    internal void SetPaidForTest() => _paidByTest = true;
}
