using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The PHP-owned operational mutation acknowledgement that must remain the
/// current operational predecessor before another customer/account mutation may be
/// authorized from quote v2 on top of the exact acknowledged order aggregate.
/// </summary>
/// <param name="OperationId">The PHP operation id.</param>
/// <param name="ReceiptId">The PHP receipt id.</param>
/// <param name="ResultSha256">The PHP canonical operation result hash.</param>
/// <param name="AggregateId">The PHP aggregate id; must equal the exact order StableSyncId.</param>
/// <param name="ResultingAggregateVersion">The resulting aggregate version; must equal the supplied snapshot version.</param>
internal sealed record HybridEdgeCurrentOrderOperationalPredecessorV1(
    string OperationId,
    string ReceiptId,
    string ResultSha256,
    string AggregateId,
    long ResultingAggregateVersion)
{
    /// <summary>
    /// A null order never matches; otherwise the check defers to the exact id and version overload.
    /// </summary>
    internal bool IsExactFor(PosOpenOrderSnapshot order)
        => order is not null
        && IsExactFor(order.OrderStableSyncId, order.Version);

    /// <summary>
    /// Version 7 matches only an order at exactly version 7; an order already advanced to 8 is
    /// refused.
    /// </summary>
    internal bool IsExactFor(string orderStableSyncId, long aggregateVersion)
    {
        // Every field must be present, the version must be positive, and the aggregate id must
        // match ordinally (case-sensitive), so a version of zero or a blank id never counts as a
        // predecessor even when both sides agree.
        return !string.IsNullOrWhiteSpace(OperationId)
            && !string.IsNullOrWhiteSpace(ReceiptId)
            && !string.IsNullOrWhiteSpace(ResultSha256)
            && ResultingAggregateVersion > 0L
            && string.Equals(AggregateId, orderStableSyncId, StringComparison.Ordinal)
            && ResultingAggregateVersion == aggregateVersion;
    }
}
