/*
 * Holds private record shapes that the payment journal store uses for payment rows and identity
 * matching. The identity candidate pairs request keys with values bound at storage, and decides an
 * exact match by checking both sets agree.
 */
using System.Text.Json;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    private sealed partial record LocalCurrentPaymentStoredIdentity;
    /// <summary>
    /// Groups the newest operation id with its local sequence and expected aggregate version as one
    /// value.
    /// </summary>
    private sealed record LocalCurrentAggregateFence(
        string LatestOperationId,
        long LatestLocalSequence,
        long LatestExpectedAggregateVersion);
    /// <summary>
    /// Record equality on this type compares the two canonical JSON byte arrays by reference, not
    /// by content.
    /// </summary>
    private sealed record LocalCurrentPaymentDispatchCandidate(
        string OperationId,
        string IdempotencyKey,
        string ReceiptId,
        long LocalSequence,
        int BusinessId,
        string NodeId,
        string DeviceId,
        string UserId,
        int RoleVersion,
        string OrderStableSyncId,
        long ExpectedOrderRevision,
        string ResultSha256,
        byte[] CanonicalPaymentJsonUtf8,
        byte[] CanonicalLocalResultJsonUtf8);
    private sealed partial record OperationalIdentityCandidate(
        string OperationId,
        string IdempotencyKey,
        string? EnvelopeSha256,
        int? BoundBusinessId,
        string? BoundNodeId,
        string? BoundReceiptId,
        long? BoundLocalSequence,
        HybridEdgeCommandJournalV2OperationalIdentitySummary Summary,
        int BusinessId,
        string NodeId,
        System.Collections.Immutable.ImmutableArray<string> RequiredPermissions)
    {
        /// <summary>
        /// Bound fields must equal their unbound counterparts. A null BoundBusinessId fails against
        /// any BusinessId, and a null envelope hash never matches.
        /// </summary>
        internal bool IsExact(HybridEdgeCommandJournalV2OperationalIdentityLookup lookup) =>
            string.Equals(OperationId, lookup.OperationId, StringComparison.Ordinal)
            && string.Equals(IdempotencyKey, lookup.IdempotencyKey, StringComparison.Ordinal)
            && EnvelopeSha256 is not null
            && FixedTimeSha256Equals(EnvelopeSha256, lookup.OperationalEnvelopeSha256)
            && BoundBusinessId == BusinessId
            && string.Equals(BoundNodeId, NodeId, StringComparison.Ordinal)
            && string.Equals(BoundReceiptId, Summary.ReceiptId, StringComparison.Ordinal)
            && BoundLocalSequence == Summary.LocalSequence;
    }
}
