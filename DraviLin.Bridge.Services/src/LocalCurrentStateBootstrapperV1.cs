/*
 * Builds bootstrap candidates for local current order state from either verified complete-history
 * inputs or a verified current overlay read, and records the bootstrap outcome. Both source
 * builders append a migration-pending candidate for each non-null pending identity after the order
 * candidates. The result record is built through four factories, one per outcome kind. The
 * extension method supplies the union of all eight fact flags for candidates that still lack every
 * fact.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome record whose Kind comes from the factory used; CompleteHistoryRetryRequestedCount
/// defaults to zero unless Deferred or Applied pass a value.
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateBootstrapResultV1(
    HybridEdgeLocalCurrentStateBootstrapResultKindV1 Kind,
    string Reason,
    int CandidateCount,
    int MaterializationCount,
    int InvalidIdentityCount,
    int InvalidStateCount,
    HybridEdgeLocalCurrentStateApplyResultV1 ApplyResult,
    int CompleteHistoryRetryRequestedCount = 0)
{
    /// <summary>
    /// Keeps the caller's candidate count but zeroes every other count and uses the empty apply
    /// result with a fixed reason.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateBootstrapResultV1 Empty(int candidateCount) =>
        new(
            HybridEdgeLocalCurrentStateBootstrapResultKindV1.Empty,
            "local_current_state_batch_empty",
            candidateCount,
            0,
            0,
            0,
            HybridEdgeLocalCurrentStateApplyResultV1.Empty);

    /// <summary>
    /// A rejection never materializes anything, so the materialization count is fixed at zero and
    /// the apply result is empty; only the invalid counts the caller passes are kept.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateBootstrapResultV1 Rejected(
        string reason,
        int candidateCount,
        int invalidIdentityCount = 0,
        int invalidStateCount = 0) =>
        new(
            HybridEdgeLocalCurrentStateBootstrapResultKindV1.Rejected,
            reason,
            candidateCount,
            0,
            invalidIdentityCount,
            invalidStateCount,
            HybridEdgeLocalCurrentStateApplyResultV1.Empty);

    /// <summary>
    /// A null apply result becomes the empty apply result, so ApplyResult on the record is never
    /// null.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateBootstrapResultV1 Deferred(
        string reason,
        int candidateCount,
        int materializationCount,
        int invalidIdentityCount,
        int invalidStateCount,
        HybridEdgeLocalCurrentStateApplyResultV1? applyResult = null,
        int completeHistoryRetryRequestedCount = 0) =>
        new(
            HybridEdgeLocalCurrentStateBootstrapResultKindV1.Deferred,
            reason,
            candidateCount,
            materializationCount,
            invalidIdentityCount,
            invalidStateCount,
            applyResult ?? HybridEdgeLocalCurrentStateApplyResultV1.Empty,
            completeHistoryRetryRequestedCount);

    /// <summary>
    /// Unlike Deferred, the apply result is required here and stored as given.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateBootstrapResultV1 Applied(
        string reason,
        int candidateCount,
        int materializationCount,
        int invalidIdentityCount,
        int invalidStateCount,
        HybridEdgeLocalCurrentStateApplyResultV1 applyResult,
        int completeHistoryRetryRequestedCount = 0) =>
        new(
            HybridEdgeLocalCurrentStateBootstrapResultKindV1.Applied,
            reason,
            candidateCount,
            materializationCount,
            invalidIdentityCount,
            invalidStateCount,
            applyResult,
            completeHistoryRetryRequestedCount);
}

internal static class HybridEdgeLocalCurrentStateFactSetExtensionsV1
{
    /// <summary>
    /// The receiver is ignored, so any value, including None, yields the same union of all eight
    /// flags.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateFactSetV1 All(this HybridEdgeLocalCurrentStateFactSetV1 _) =>
        HybridEdgeLocalCurrentStateFactSetV1.OrderSnapshot |
        HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory |
        HybridEdgeLocalCurrentStateFactSetV1.RefundHistory |
        HybridEdgeLocalCurrentStateFactSetV1.ItemReturns |
        HybridEdgeLocalCurrentStateFactSetV1.StockMovementReferences |
        HybridEdgeLocalCurrentStateFactSetV1.PaymentItemAllocations |
        HybridEdgeLocalCurrentStateFactSetV1.RefundItemAllocations |
        HybridEdgeLocalCurrentStateFactSetV1.OpaqueStockMovements;
}

internal static class HybridEdgeLocalCurrentStateBootstrapperSourcesV1
{
    internal static ImmutableArray<HybridEdgeLocalCurrentStateCandidateV1>
        FromVerifiedCompleteHistory(
            int businessId,
            string nodeId,
            IReadOnlyCollection<HybridEdgeLocalCurrentStateCompleteHistoryInputV1> inputs,
            IReadOnlyCollection<string>? migrationPendingIdentities = null)
    {
        // Only a null collection throws; null entries inside it are filtered out before
        // conversion.
        ArgumentNullException.ThrowIfNull(inputs);
        // Converted candidates keep input order and migration-pending candidates follow them.
        return AddMigrationPendingIdentities(
            inputs
                .Where(input => input is not null)
                .Select(HybridEdgeLocalCurrentStateCandidateV1.FromCompleteHistory)
                .ToImmutableArray(),
            migrationPendingIdentities,
            businessId,
            nodeId);
    }

    /// <summary>
    /// Walks the signed bases of the read and emits one incomplete candidate per base that has an
    /// order, keyed by that order's stable sync id.
    /// </summary>
    internal static ImmutableArray<HybridEdgeLocalCurrentStateCandidateV1>
        FromVerifiedCurrentRead(
            int businessId,
            string nodeId,
            HybridEdgeCurrentLocalOrderOverlayReadV1 read,
            IReadOnlyCollection<string>? migrationPendingIdentities = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        var candidates = ImmutableArray.CreateBuilder<
            HybridEdgeLocalCurrentStateCandidateV1>();
        foreach (var signed in read.SignedBases.Values)
        {
            // Null bases and bases without an order add no candidate, so the result can be shorter
            // than SignedBases.
            if (signed?.Order is null)
            {
                continue;
            }

            // Passes None and then the full flag set from All(), together with the order's version
            // as the observed aggregate version.
            candidates.Add(
                HybridEdgeLocalCurrentStateCandidateV1.Incomplete(
                    businessId,
                    nodeId,
                    signed.Order.OrderStableSyncId,
                    signed,
                    HybridEdgeLocalCurrentStateFactSetV1.None,
                    HybridEdgeLocalCurrentStateFactSetV1.None.All(),
                    observedAggregateVersion: signed.Order.Version));
        }

        // Here pending identities are appended without checking businessId or nodeId; only null
        // identities are skipped.
        if (migrationPendingIdentities is not null)
        {
            foreach (var identity in migrationPendingIdentities)
            {
                if (identity is not null)
                {
                    candidates.Add(
                        HybridEdgeLocalCurrentStateCandidateV1
                            .MigrationPending(businessId, nodeId, identity));
                }
            }
        }

        return candidates.ToImmutable();
    }

    /// <summary>
    /// Returns a new array with a migration-pending candidate appended for each non-null identity,
    /// or the input unchanged.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStateCandidateV1>
        AddMigrationPendingIdentities(
            ImmutableArray<HybridEdgeLocalCurrentStateCandidateV1> values,
            IReadOnlyCollection<string>? identities,
            int businessId,
            string nodeId)
    {
        // With no identities, a non-positive business id, or a null or empty node id, no pending
        // candidates are added at all.
        if (identities is null ||
            businessId <= 0 ||
            string.IsNullOrEmpty(nodeId))
        {
            return values;
        }

        // Capacity counts every identity, nulls included; with 3 values and 2 identities, one
        // null, capacity is 5 and the result holds 4.
        var builder = ImmutableArray
            .CreateBuilder<HybridEdgeLocalCurrentStateCandidateV1>(
                values.Length + identities.Count);
        builder.AddRange(values);
        foreach (var identity in identities)
        {
            if (identity is not null)
            {
                builder.Add(
                    HybridEdgeLocalCurrentStateCandidateV1.MigrationPending(
                        businessId,
                        nodeId,
                        identity));
            }
        }

        return builder.ToImmutable();
    }
}
