/*
 * Answers two journal questions during command intake: whether an operation already has a trace in
 * the command journal, and whether a stored acceptance can be returned as an exact replay. The
 * replay read works in three steps. It looks up a candidate by the operational envelope, requires
 * the candidate's command to match the request binding exactly, and only then resolves the replay.
 * The replay is accepted only when the result is an exact duplicate that carries a receipt and a
 * positive local sequence.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeKnownOperationV1
{
    internal static async Task<bool> IsKnownAsync(
        HybridEdgeCommandJournalV2Store journal,
        string operationId,
        string idempotencyKey,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        try
        {
            // A null idempotency key is passed as an empty string; exceptions other than
            // InvalidDataException propagate to the caller.
            return await journal
                .HasOperationTraceAsync(operationId, idempotencyKey ?? string.Empty,
                    businessId, nodeId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // Unreadable journal state is not treated as known, so the caller does not take the
            // replay path for an operation that was never stored.
            return false; // SEC: corrupt/foreign state must not acknowledge creation as replay.
        }
    }

    internal static async Task<HybridEdgeCommandJournalV2AppendResult?> TryReadStoredAcceptanceAsync(
        HybridEdgeCommandJournalV2Store journal,
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        var result = await TryReadStoredAcceptanceWithCommandAsync(
                journal, request, binding, descriptor, cancellationToken)
            .ConfigureAwait(false);
        // Wraps the method below and discards the stored command, keeping only the append result.
        return result?.Result;
    }

    internal static async Task<(HybridEdgeCommandJournalV2AppendResult Result,
            DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 Command)?>
        TryReadStoredAcceptanceWithCommandAsync(
            HybridEdgeCommandJournalV2Store journal,
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            HybridEdgePosCommandDescriptorV2 descriptor,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(request);
        var envelope = request.OperationalEnvelope;
        // Without an operational envelope there is nothing to look up, so no replay is offered.
        if (envelope is null) return null;
        var candidate = await journal
            .TryReadAcceptedOperationalReplayCandidateAsync(envelope, cancellationToken)
            .ConfigureAwait(false);
        // The binding is checked before resolving, so a stored command accepted under a different
        // request, authority binding or descriptor is never resolved as this request's replay.
        if (candidate.Kind != HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Found ||
            candidate.Command is null ||
            !HybridEdgePosCommandIntakeCoreV2.HasExactReplayRequestBinding(
                request, binding, descriptor, candidate.Command)) return null;
        var result = await journal
            .ResolveAcceptedOperationalReplayAsync(candidate.Command, envelope, cancellationToken)
            .ConfigureAwait(false);
        // Any outcome other than ExactDuplicate, an empty receipt id or a local sequence of zero
        // or below yields null, so the caller does not take the replay path.
        return result is { Outcome: HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                   ReceiptId.Length: > 0, LocalSequence: > 0 }
            ? (result, candidate.Command)
            : null;
    }
}
