/*
 * Declares immutable records that carry hybrid edge read results: inventory read evidence, stock
 * retirement candidates, active stock rows, table-move history reads and historical payment
 * overlay sources. Most are positional data holders with value equality. The payment overlay
 * source pairs an overlay entry with its typed command and parses its payment transition from the
 * entry's canonical payload bytes on demand.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeInventoryReadEvidenceV1(
    ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2> Lifecycles,
    IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> Purchases,
    IReadOnlyList<HybridEdgeInventoryStockReadEvidenceV1> StockChanges);

internal sealed record HybridEdgeStockRetirementCandidateV1(
    string OperationId,
    long LocalSequence,
    string CommandType,
    string ResponseSha256,
    string AckedAtUtc);

internal sealed record HybridEdgeActiveStockRowV1(
    string OperationId,
    long LocalSequence,
    string AggregateType,
    string AggregateId,
    long ResultingAggregateVersion,
    string TransportState);

internal sealed record HybridEdgeTableMoveHistoryReadV1(
    IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> Entries,
    int LeftOutRecords,
    string? Failure)
{
    /// <summary>
    /// Shared read result with no entries, zero left-out records and no failure.
    /// </summary>
    internal static readonly HybridEdgeTableMoveHistoryReadV1 Empty =
        new(Array.Empty<HybridEdgeAggregateOverlayEntryV2>(), 0, null);
}

internal sealed record HybridEdgeHistoricalPaymentOverlaySourceV2(
    HybridEdgeAggregateOverlayEntryV2 Entry,
    HybridEdgeTypedPosCommandV2 Command)
{
    /// <summary>
    /// Bound on an order's visible overlay chain read for one payment: 1,024 entries, exclusive.
    /// </summary>
    internal const int MaximumConfiguredOverlayReadDepthExclusive = 1025;

    /// <summary>The payment transition the entry's pos-order-payment-state-v1 payload holds.</summary>
    internal DraviLin.Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1 Transition
    {
        // Nothing is cached, so each access fetches and parses the payload again.
        get
        {
            var payload = Entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                return DraviLin.Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1.Parse(payload);
            }
            finally
            {
                // Runs whether Parse returns or throws, so the fetched payload buffer is wiped on
                // both paths.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            }
        }
    }
}
