/*
 * Describes the outcome of publishing a reconciliation receipt as a state, a disposition string
 * and an authority envelope. Only Ready stores a caller-supplied envelope; every other factory
 * stores an empty array.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBranchReconciliationPublishResult(
    HybridEdgeBranchReconciliationPublishState State,
    string Disposition,
    ImmutableArray<byte> AuthorityEnvelope)
{
    /// <summary>
    /// True only when both the ready state is set and the envelope holds bytes, so Ready given a
    /// default or empty array still reports false.
    /// </summary>
    internal bool HasAuthorityEnvelope =>
        State == HybridEdgeBranchReconciliationPublishState.AuthorityEnvelopeReady &&
        !AuthorityEnvelope.IsDefaultOrEmpty;

    internal static HybridEdgeBranchReconciliationPublishResult Ready(ImmutableArray<byte> authorityEnvelope) =>
        new(
            HybridEdgeBranchReconciliationPublishState.AuthorityEnvelopeReady,
            "reconciliation_authority_envelope_ready",
            authorityEnvelope);

    internal static HybridEdgeBranchReconciliationPublishResult AcceptedPending(string disposition) =>
        new(
            HybridEdgeBranchReconciliationPublishState.ReceiptAcceptedActivationPending,
            disposition,
            ImmutableArray<byte>.Empty);

    /// <summary>
    /// Callers that pass no disposition get this fixed text, and so does Rejected below.
    /// </summary>
    internal static HybridEdgeBranchReconciliationPublishResult DeliveryUnknown(
        string disposition = "reconciliation_receipt_publish_pending") =>
        new(
            HybridEdgeBranchReconciliationPublishState.DeliveryUnknown,
            disposition,
            ImmutableArray<byte>.Empty);

    internal static HybridEdgeBranchReconciliationPublishResult Rejected(
        string disposition = "reconciliation_receipt_rejected") =>
        new(
            HybridEdgeBranchReconciliationPublishState.ReceiptRejected,
            disposition,
            ImmutableArray<byte>.Empty);

    internal static HybridEdgeBranchReconciliationPublishResult Completed() =>
        new(
            HybridEdgeBranchReconciliationPublishState.ReconciliationCompleted,
            "reconciliation_completed",
            ImmutableArray<byte>.Empty);

    /// <summary>
    /// Produces the same ReceiptAcceptedActivationPending state as AcceptedPending, so the two
    /// results cannot be told apart afterwards.
    /// </summary>
    internal static HybridEdgeBranchReconciliationPublishResult LocalPending(
        string disposition) =>
        AcceptedPending(disposition);
}
