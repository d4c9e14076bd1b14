/*
 * Declares private immutable records that the journal store uses to carry verified facts about
 * secondary aggregates. They hold fence recovery positions, per-aggregate version steps and
 * overlay bundles tied to a stored journal binding. Predecessor and prerequisite checks pair a
 * validity flag with an optional reason.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store :
    IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    private sealed partial record VerifiedSecondaryAggregateFenceRecovery(
        string OperationId,
        long LocalSequence,
        long ExpectedAggregateVersion);

    /// <summary>
    /// Holds one aggregate's version step, from PreviousAggregateVersion to
    /// ResultingAggregateVersion.
    /// </summary>
    private sealed record VerifiedSecondaryAggregateOverlayMember(
        string AggregateType,
        string AggregateId,
        long PreviousAggregateVersion,
        long ResultingAggregateVersion);

    /// <summary>
    /// Groups overlay members with the stored journal binding they were verified against.
    /// </summary>
    private sealed record VerifiedLocalAggregateOverlayBundle(
        StoredBinding Journal,
        ImmutableArray<VerifiedSecondaryAggregateOverlayMember> Members);

    /// <summary>
    /// Reason defaults to null, so a valid result can leave it out.
    /// </summary>
    private sealed record VerifiedSecondaryCausalPredecessorSet(
        bool IsValid,
        string? RequiredPrimaryRecoveryOperationId,
        ImmutableArray<string> OptionalSecondaryTargetOperationIds,
        string? Reason = null);

    /// <summary>
    /// Recovery is nullable, so an invalid result can carry a Reason without a recovery.
    /// </summary>
    private sealed record SecondaryPrimaryRecoveryPrerequisite(
        bool IsValid,
        VerifiedSecondaryAggregateFenceRecovery? Recovery,
        string? OptionalImmediateSecondaryPredecessorOperationId = null,
        string? Reason = null);

    /// <summary>
    /// IsApplicable sits beside IsValid, so a result can record whether the check applies as well
    /// as whether it passed.
    /// </summary>
    private sealed record LocalCurrentCashRefundSourcePrerequisite(
        bool IsApplicable,
        bool IsValid,
        string OperationId,
        VerifiedSecondaryAggregateOverlayMember CashTarget);

    private sealed partial record HistoricalPrimaryAggregateHead(
        AggregateFence Fence,
        string TransportState);
}
