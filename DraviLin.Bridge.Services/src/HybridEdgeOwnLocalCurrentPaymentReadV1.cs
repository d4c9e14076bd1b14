/*
 * Immutable records for a read of local current-payment transitions: a per-command row type, and a
 * container that adds overflow and in-flight flags to the rows.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Each row has fields for both Create and Reversal evidence, alongside Kind.
/// </summary>
internal sealed record HybridEdgeOwnLocalCurrentPaymentTransitionV1(
    long LocalSequence,
    string OperationId,
    string ReceiptId,
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    string CommandType,
    long PreviousVersion,
    long ResultingVersion,
    string TransportState,
    string ResultSha256,
    HybridEdgeOwnLocalCurrentPaymentKindV1 Kind,
    string StopReason,
    HybridEdgeLocalCurrentPaymentResultEvidenceV1 Create,
    HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1 Reversal,
    bool AppliedAtExactly);

internal sealed record HybridEdgeOwnLocalCurrentPaymentReadV1(
    ImmutableArray<HybridEdgeOwnLocalCurrentPaymentTransitionV1> Rows,
    bool Overflow,
    bool InFlightAtOrBelowBase = false)
{
    /// <summary>
    /// A shared instance with no rows and both flags false; the third argument is passed explicitly
    /// even though it defaults to false.
    /// </summary>
    internal static readonly HybridEdgeOwnLocalCurrentPaymentReadV1 Empty = new(
        ImmutableArray<HybridEdgeOwnLocalCurrentPaymentTransitionV1>.Empty,
        false,
        false);
}
