/*
 * Decides whether a command on an order or payment aggregate may be journaled even though its
 * expected aggregate version jumps past the version recorded by the aggregate's latest fence
 * entry, or may follow a rejected fence head. Each rebase check follows the same path: the fence
 * must exist, the command must be of the right kind, the version gap must be strict, supplied
 * baseline evidence must match, and the journal row the fence points to must still match it.
 * Delivery, kitchen and canonical POS order rebases also need that predecessor to be acked and no
 * unresolved or newer rows on the aggregate. Every query runs on the caller's connection and
 * transaction, and hash comparisons go through fixed-time helpers.
 */
using System.IO;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
        IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Allows a payment-create command to skip versions past the fence when the envelope's single
    /// dependency equals the verified baseline receipt. Unlike the other rebase checks, the
    /// predecessor only needs a live transport state, not "acked", and no scan for newer or
    /// unresolved journal rows follows.
    /// </summary>
    private static async Task<bool>
        HasVerifiedPaymentBaselineFenceRebaseAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOperationalCommandEnvelope operationalEnvelope,
            AggregateFence? fence,
            HybridEdgeOperationalDependencyReceipt verifiedBaselineDependency,
            CancellationToken cancellationToken)
    {
        // The fence null check comes first so the later fence reads are safe. The gap check reads
        // the command's expected version unconditionally, so commands reaching it must carry one.
        // Example: fence version 5 and command version 7 passes; command version 6 is contiguous
        // and returns false here.
        if (fence is null
            || !IsPaymentCreateCommand(command)
            || !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                command.ExpectedAggregateVersion!.Value)
            || verifiedBaselineDependency is null
            || !MatchesExactOperationalDependency(
                operationalEnvelope,
                verifiedBaselineDependency))
            return false;
        // The predecessor is looked up by the fence's latest operation id, so it is the journal
        // row the fence currently names.
        var predecessor = await ResolvePaymentPredecessorAsync(
            connection,
            transaction,
            command,
            fence.LatestOperationId,
            false,
            cancellationToken).ConfigureAwait(false);
        // Sequence and version must both equal the fence's values; a row that was re-sequenced or
        // carries another version under the same operation id does not count.
        return predecessor is not null &&
               predecessor.LocalSequence == fence.LatestLocalSequence &&
               predecessor.ExpectedAggregateVersion ==
               fence.LatestExpectedAggregateVersion &&
               IsLivePaymentPredecessorTransportState(
                   predecessor.TransportState);
    }

    /// <summary>
    /// Allows a delivery lifecycle command to skip versions when a verified canonical baseline
    /// matches the command and its kernel input hash. Returns true only if the fence's predecessor
    /// is acked and nothing else on the aggregate is newer or still unresolved.
    /// </summary>
    private static async Task<bool>
        HasVerifiedDeliveryCanonicalBaselineFenceRebaseAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            AggregateFence? fence,
            HybridEdgeVerifiedDeliveryCanonicalBaselineV1? verifiedCanonicalBaseline,
            CancellationToken cancellationToken)
    {
        if (fence is null
            || !IsDeliveryLifecycleCommand(command)
            || !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                command.ExpectedAggregateVersion!.Value)
            || !MatchesVerifiedDeliveryCanonicalBaseline(
                command,
                kernelEvidence,
                verifiedCanonicalBaseline))
            return false;
        var predecessor = await ResolvePaymentPredecessorAsync(
            connection,
            transaction,
            command,
            fence.LatestOperationId,
            false,
            cancellationToken).ConfigureAwait(false);
        // This is stricter than the payment path, where any live state is enough; here only an
        // exact ordinal "acked" passes.
        if (predecessor is null ||
            predecessor.LocalSequence != fence.LatestLocalSequence ||
            predecessor.ExpectedAggregateVersion !=
            fence.LatestExpectedAggregateVersion ||
            !string.Equals(
                predecessor.TransportState,
                "acked",
                StringComparison.Ordinal))
            return false;
        // The fence's local sequence is the cutoff, so any row above it, or any row at or below it
        // that is not acked and not settled, blocks the rebase.
        return await HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
            connection,
            transaction,
            command,
            fence.LatestLocalSequence,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts only the delivery lifecycle type on an "order" aggregate, and only when the command
    /// has no branch id. Comparisons are ordinal, so case differences fail.
    /// </summary>
    private static bool IsDeliveryLifecycleCommand(
        HybridEdgeTypedPosCommandV2 command) =>
        string.Equals(
            command.CommandType,
            "delivery.lifecycle",
            StringComparison.Ordinal) &&
        string.Equals(
            command.AggregateType,
            "order",
            StringComparison.Ordinal) &&
        !command.BranchId.HasValue;

    /// <summary>
    /// The baseline must exist, must target the command's expected version, and must name the
    /// command's aggregate id as its order sync id. Its kernel input hash must also equal the
    /// evidence's hash. The deterministic result hash is not compared here; the kitchen and POS
    /// order checks add it.
    /// </summary>
    private static bool MatchesVerifiedDeliveryCanonicalBaseline(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgeVerifiedDeliveryCanonicalBaselineV1? baseline) =>
        baseline is not null &&
        command.ExpectedAggregateVersion is { } deliveryExpectedVersion &&
        baseline.ExpectedOrderVersion == deliveryExpectedVersion &&
        string.Equals(
            baseline.OrderSyncId,
            command.AggregateId,
            StringComparison.Ordinal) &&
        FixedTimeSha256Equals(
            baseline.KernelCanonicalInputHash,
            kernelEvidence.KernelCanonicalInputHash);

    /// <summary>
    /// Same flow as the delivery check, but for kitchen item workflow commands, whose baseline must
    /// also match the deterministic result hash.
    /// </summary>
    private static async Task<bool>
        HasVerifiedKitchenCanonicalBaselineFenceRebaseAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            AggregateFence? fence,
            HybridEdgeVerifiedKitchenCanonicalBaselineV1? verifiedCanonicalBaseline,
            CancellationToken cancellationToken)
    {
        if (fence is null
            || !IsKitchenItemWorkflowCommand(command)
            || !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                command.ExpectedAggregateVersion!.Value)
            || !MatchesVerifiedKitchenCanonicalBaseline(
                command,
                kernelEvidence,
                verifiedCanonicalBaseline))
            return false;
        var predecessor = await ResolvePaymentPredecessorAsync(
            connection,
            transaction,
            command,
            fence.LatestOperationId,
            false,
            cancellationToken).ConfigureAwait(false);
        if (predecessor is null ||
            predecessor.LocalSequence != fence.LatestLocalSequence ||
            predecessor.ExpectedAggregateVersion !=
            fence.LatestExpectedAggregateVersion ||
            !string.Equals(
                predecessor.TransportState,
                "acked",
                StringComparison.Ordinal))
            return false;
        return await HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
            connection,
            transaction,
            command,
            fence.LatestLocalSequence,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same shape as the delivery filter: exact kitchen item workflow type, "order" aggregate, no
    /// branch id.
    /// </summary>
    private static bool IsKitchenItemWorkflowCommand(
        HybridEdgeTypedPosCommandV2 command) =>
        string.Equals(
            command.CommandType,
            "kitchen.item-workflow",
            StringComparison.Ordinal) &&
        string.Equals(
            command.AggregateType,
            "order",
            StringComparison.Ordinal) &&
        !command.BranchId.HasValue;

    /// <summary>
    /// Both kernel hashes must match under fixed-time comparison, along with the version and the
    /// order sync id.
    /// </summary>
    private static bool MatchesVerifiedKitchenCanonicalBaseline(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgeVerifiedKitchenCanonicalBaselineV1? baseline) =>
        baseline is not null &&
        command.ExpectedAggregateVersion is { } kitchenExpectedVersion &&
        baseline.ExpectedOrderVersion == kitchenExpectedVersion &&
        string.Equals(
            baseline.OrderSyncId,
            command.AggregateId,
            StringComparison.Ordinal) &&
        FixedTimeSha256Equals(
            baseline.KernelCanonicalInputHash,
            kernelEvidence.KernelCanonicalInputHash) &&
        FixedTimeSha256Equals(
            baseline.DeterministicResultHash,
            kernelEvidence.DeterministicResultHash);

    /// <summary>
    /// Rebase check for canonical POS order mutations. It uses the same fence, predecessor and
    /// newer-entry steps as the delivery and kitchen checks, with a baseline check that also pins
    /// the floor bundle payload.
    /// </summary>
    private static async Task<bool>
        HasVerifiedCanonicalPosOrderFenceRebaseAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            AggregateFence? fence,
            HybridEdgeVerifiedCanonicalPosOrderBaselineV1?
                verifiedCanonicalBaseline,
            CancellationToken cancellationToken)
    {
        if (fence is null
            || !IsCanonicalPosOrderMutation(command)
            || !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                command.ExpectedAggregateVersion!.Value)
            || !MatchesVerifiedCanonicalPosOrderBaseline(
                command,
                kernelEvidence,
                verifiedCanonicalBaseline))
            return false;
        var predecessor = await ResolvePaymentPredecessorAsync(
            connection,
            transaction,
            command,
            fence.LatestOperationId,
            false,
            cancellationToken).ConfigureAwait(false);
        if (predecessor is null ||
            predecessor.LocalSequence != fence.LatestLocalSequence ||
            predecessor.ExpectedAggregateVersion !=
            fence.LatestExpectedAggregateVersion ||
            !string.Equals(
                predecessor.TransportState,
                "acked",
                StringComparison.Ordinal))
            return false;
        return await HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
            connection,
            transaction,
            command,
            fence.LatestLocalSequence,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets a payment reversal or refund move past a fence whose head row was rejected. The result
    /// carries the latest live predecessor fence below the rejected head, or null when any step
    /// fails.
    /// </summary>
    private async Task<RejectedCanonicalPosOrderFenceRecovery?>
        TryResolveVerifiedRejectedCanonicalPosOrderFenceRecoveryAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            AggregateFence? rejectedFence,
            HybridEdgeVerifiedCanonicalPosOrderBaselineV1?
                verifiedCanonicalBaseline,
            CancellationToken cancellationToken)
    {
        if (rejectedFence is null)
            return null;
        // Read before any other check so that early denials can tell whether the head is really
        // rejected.
        var headIsRejected = await IsRejectedAggregateFenceHeadAsync(
            connection,
            transaction,
            rejectedFence,
            cancellationToken).ConfigureAwait(false);
        // Early denials log only when the fence head is in a rejected or dependency-rejected
        // state; otherwise they return null silently, since no rejected-head recovery was being
        // attempted.
        RejectedCanonicalPosOrderFenceRecovery? Deny(string stage) =>
            headIsRejected
                ? LogRejectedCanonicalPosOrderFenceRecoveryFailure(
                    command,
                    stage)
                : null;
        // Only the two exact payment command types qualify; every other type is denied at the
        // first stage.
        if (command.CommandType is not "payment.reversed" and not "payment.refunded")
        {
            return Deny("command-type");
        }
        if (!IsCanonicalPosOrderMutation(command))
        {
            return Deny("canonical-order-scope");
        }
        // Unlike the rebase checks, this needs an exact match: the new command targets the same
        // version the rejected head expected, not a later one.
        if (command.ExpectedAggregateVersion is not { } expectedOrderVersion ||
            rejectedFence.LatestExpectedAggregateVersion != expectedOrderVersion)
        {
            return Deny("expected-version");
        }
        if (!MatchesVerifiedCanonicalPosOrderBaseline(
                command,
                kernelEvidence,
                verifiedCanonicalBaseline))
        {
            return Deny("signed-canonical-baseline");
        }
        StoredBinding? rejectedHead;
        try
        {
            // An InvalidDataException from this read becomes a denial. Other exceptions still
            // propagate to the caller.
            rejectedHead = await ReadRequiredDispatchBindingAsync(
                    connection,
                    transaction,
                    rejectedFence.LatestOperationId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return Deny("rejected-head-unavailable");
        }
        // The stored row must be the fence's row and must share the command's business, branch,
        // aggregate type and aggregate id. Its state must be exactly "rejected", so a
        // "dependency_rejected" head passes the earlier head check but is denied here.
        if (!HasValidStoredIdentity(rejectedHead) ||
            rejectedHead.LocalSequence != rejectedFence.LatestLocalSequence ||
            rejectedHead.ExpectedAggregateVersion !=
            rejectedFence.LatestExpectedAggregateVersion ||
            rejectedHead.BusinessId != command.BusinessId ||
            rejectedHead.BranchId != command.BranchId ||
            !string.Equals(
                rejectedHead.AggregateType,
                command.AggregateType,
                StringComparison.Ordinal) ||
            !string.Equals(
                rejectedHead.AggregateId,
                command.AggregateId,
                StringComparison.Ordinal) ||
            !string.Equals(
                rejectedHead.TransportState,
                "rejected",
                StringComparison.Ordinal))
        {
            return Deny("rejected-head-binding");
        }
        // The rejection must be backed by a signed terminal rejection record for this exact row.
        // Past this point the head is known to be rejected, so failures are logged directly
        // instead of going through Deny.
        var rejectionVerification =
            await HasExactSignedTerminalRejectionAsync(
                    connection,
                    transaction,
                    rejectedHead,
                    cancellationToken)
                .ConfigureAwait(false);
        // The verification's own failure reason becomes the logged stage.
        if (!rejectionVerification.IsVerified)
            return LogRejectedCanonicalPosOrderFenceRecoveryFailure(
                command,
                rejectionVerification.FailureReason);
        // Anything on the aggregate above the rejected head, or any row that is unresolved, blocks
        // recovery.
        if (!await HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
                    connection,
                    transaction,
                    command,
                    rejectedFence.LatestLocalSequence,
                    cancellationToken)
                .ConfigureAwait(false))
            return LogRejectedCanonicalPosOrderFenceRecoveryFailure(
                command,
                "unresolved-or-newer-entry");
        // Finds the newest non-rejected row strictly below the rejected head. That row becomes the
        // fence the recovered command builds on.
        var predecessor = await ReadLatestLiveAggregatePredecessorAsync(
                connection,
                transaction,
                command,
                rejectedFence.LatestLocalSequence,
                cancellationToken)
            .ConfigureAwait(false);
        if (predecessor is null)
            return LogRejectedCanonicalPosOrderFenceRecoveryFailure(
                command,
                "live-predecessor-missing");
        // Example: live predecessor version 4 and command version 6 gives 6 > 5, so recovery
        // succeeds. A predecessor at version 5 is contiguous and is denied.
        return HasStrictAggregateVersionGap(
                predecessor.LatestExpectedAggregateVersion,
                expectedOrderVersion)
            ? new RejectedCanonicalPosOrderFenceRecovery(predecessor)
            : LogRejectedCanonicalPosOrderFenceRecoveryFailure(
                command,
                "live-predecessor-version-gap");
    }

    /// <summary>
    /// Reports whether the fence's row, matched by both operation id and local sequence, is
    /// rejected or dependency-rejected. A missing row yields a null scalar and so returns false.
    /// </summary>
    private static async Task<bool>
        IsRejectedAggregateFenceHeadAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            AggregateFence fence,
            CancellationToken cancellationToken)
    {
        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText = """
            SELECT transport_state
            FROM hybrid_edge_command_v2_journal
            WHERE operation_id = $operationId
              AND local_sequence = $localSequence;
            """;
        AddParameter(lookup, "$operationId", fence.LatestOperationId);
        AddParameter(lookup, "$localSequence", fence.LatestLocalSequence);
        var transportState = await lookup.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
        return transportState is "rejected" or "dependency_rejected";
    }

    /// <summary>
    /// Logs the denial stage with the command's operation id. It returns null so callers can return
    /// its result directly.
    /// </summary>
    private static RejectedCanonicalPosOrderFenceRecovery?
        LogRejectedCanonicalPosOrderFenceRecoveryFailure(
            HybridEdgeTypedPosCommandV2 command,
            string stage)
    {
        Serilog.Log.Warning(
            "Hybrid Edge rejected-head recovery denied for operation {OperationId} at {Stage}.",
            command.OperationId,
            stage);
        return null;
    }

    /// <summary>
    /// Returns the highest-sequence row for the command's business, aggregate type and aggregate id
    /// below the given sequence. Rejected rows of either kind are skipped, and so are acked receipt
    /// print requests. Branch is not part of the filter.
    /// </summary>
    private static async Task<AggregateFence?>
        ReadLatestLiveAggregatePredecessorAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            long beforeLocalSequence,
            CancellationToken cancellationToken)
    {
        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText = """
            SELECT operation_id, local_sequence, expected_aggregate_version
            FROM hybrid_edge_command_v2_journal
            WHERE business_id = $businessId
              AND aggregate_type = $aggregateType
              AND aggregate_id = $aggregateId
              AND local_sequence < $beforeLocalSequence
              AND transport_state NOT IN (
                  'rejected', 'dependency_rejected')
              AND NOT (
                  command_type = 'receipt.print-requested'
                  AND transport_state = 'acked')
            ORDER BY local_sequence DESC
            LIMIT 1;
            """;
        AddAggregateParameters(lookup, command);
        AddParameter(lookup, "$beforeLocalSequence", beforeLocalSequence);
        await using var reader = await lookup.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // ORDER BY local_sequence DESC with LIMIT 1 means only the nearest qualifying row is read.
        // An empty result gives null.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new AggregateFence(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.GetInt64(2))
            : null;
    }

    /// <summary>
    /// Beyond the version, order sync id and both kernel hashes, the command must map to a floor
    /// bundle type. The baseline must name that same type and carry its payload hash.
    /// </summary>
    private static bool MatchesVerifiedCanonicalPosOrderBaseline(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgeVerifiedCanonicalPosOrderBaselineV1? baseline)
    {
        if (baseline is null ||
            command.ExpectedAggregateVersion is not { } expectedOrderVersion ||
            !TryGetCanonicalPosOrderFloorBundleType(
                command,
                out var floorBundleType) ||
            baseline.ExpectedOrderVersion != expectedOrderVersion ||
            !string.Equals(
                baseline.OrderSyncId,
                command.AggregateId,
                StringComparison.Ordinal) ||
            !string.Equals(
                baseline.FloorBundleType,
                floorBundleType,
                StringComparison.Ordinal) ||
            !FixedTimeSha256Equals(
                baseline.KernelCanonicalInputHash,
                kernelEvidence.KernelCanonicalInputHash) ||
            !FixedTimeSha256Equals(
                baseline.DeterministicResultHash,
                kernelEvidence.DeterministicResultHash))
        {
            return false;
        }
        // Take(2) is enough to tell exactly one matching pin from duplicates. Example: three pins
        // of the floor type yield two here, and the length check fails.
        HybridEdgeCommandDispatchBundlePinV2[] floorPins = [
            .. command.BundlePins
                .Where(pin => string.Equals(
                    pin.BundleType,
                    floorBundleType,
                    StringComparison.Ordinal))
                .Take(2)
        ];
        // The single pin's payload hash must equal the baseline's floor hash under fixed-time
        // comparison.
        return floorPins.Length == 1 &&
               FixedTimeSha256Equals(
                   baseline.FloorPayloadSha256,
                   floorPins[0].PayloadSha256);
    }

    /// <summary>
    /// Returns true only when no journal row on the command's aggregate blocks a rebase. Acked
    /// receipt print requests never block.
    /// </summary>
    private static async Task<bool>
        HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            long latestLocalSequence,
            CancellationToken cancellationToken)
    {
        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        // A row blocks if it is above the cutoff sequence or not acked. A rejected row is exempt
        // when three things hold: a discarded overlay mirrors it exactly, down to the update
        // timestamp; no overlay for the same operation conflicts with it or is not discarded; and
        // every aggregate claim for the operation was released at the row's update time.
        lookup.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.business_id = $businessId
              AND journal.aggregate_type = $aggregateType
              AND journal.aggregate_id = $aggregateId
              AND NOT (
                  journal.command_type = 'receipt.print-requested'
                  AND journal.transport_state = 'acked')
              AND (
                  (journal.local_sequence > $latestLocalSequence
                   OR journal.transport_state <> 'acked')
                  AND NOT (
                      journal.transport_state IN (
                          'rejected', 'dependency_rejected')
                      AND EXISTS (
                          SELECT 1
                          FROM hybrid_edge_aggregate_overlays AS overlay
                          WHERE overlay.operation_id = journal.operation_id
                            AND overlay.business_id = journal.business_id
                            AND overlay.node_id = journal.node_id
                            AND overlay.aggregate_type = journal.aggregate_type
                            AND overlay.aggregate_id = journal.aggregate_id
                            AND overlay.local_sequence = journal.local_sequence
                            AND overlay.command_type = journal.command_type
                            AND overlay.previous_aggregate_version =
                                journal.expected_aggregate_version
                            AND overlay.state = 'discarded'
                            AND overlay.updated_at_utc =
                                journal.updated_at_utc)
                      AND NOT EXISTS (
                          SELECT 1
                          FROM hybrid_edge_aggregate_overlays AS overlay
                          WHERE overlay.operation_id = journal.operation_id
                            AND overlay.business_id = journal.business_id
                            AND overlay.node_id = journal.node_id
                            AND (
                                (overlay.aggregate_type = journal.aggregate_type
                                 AND overlay.aggregate_id = journal.aggregate_id
                                 AND (
                                     overlay.local_sequence <>
                                         journal.local_sequence OR
                                     overlay.command_type <>
                                         journal.command_type OR
                                     overlay.previous_aggregate_version <>
                                         journal.expected_aggregate_version)) OR
                                overlay.state <> 'discarded' OR
                                overlay.updated_at_utc <>
                                    journal.updated_at_utc))
                      AND NOT EXISTS (
                          SELECT 1
                          FROM hybrid_edge_command_v2_aggregate_claims AS claim
                          WHERE claim.operation_id = journal.operation_id
                            AND claim.business_id = journal.business_id
                            AND claim.node_id = journal.node_id
                            AND (
                                (claim.aggregate_type = journal.aggregate_type
                                 AND claim.aggregate_id = journal.aggregate_id
                                 AND claim.previous_aggregate_version <>
                                     journal.expected_aggregate_version) OR
                                claim.claim_state <> 'released' OR
                                claim.released_at_utc IS NULL OR
                                claim.released_at_utc <>
                                    journal.updated_at_utc))));
            """;
        AddAggregateParameters(lookup, command);
        AddParameter(lookup, "$latestLocalSequence", latestLocalSequence);
        // Microsoft.Data.Sqlite returns COUNT(*) as a long; any other scalar type is treated as
        // blocking.
        return await lookup.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            is long count && count == 0;
    }

    /// <summary>
    /// The MaxValue guard keeps the +1 from overflowing. Example: 5 then 6 is contiguous; 5 then 7
    /// is not.
    /// </summary>
    private static bool HasContiguousAggregateVersion(
        long predecessorExpectedVersion,
        long expectedVersion) =>
        predecessorExpectedVersion < long.MaxValue &&
        expectedVersion == predecessorExpectedVersion + 1;

    /// <summary>
    /// With the same overflow guard, a predecessor at long.MaxValue never yields a gap. Example: 5
    /// then 7 or higher passes.
    /// </summary>
    private static bool HasStrictAggregateVersionGap(
        long predecessorExpectedVersion,
        long expectedVersion) =>
        predecessorExpectedVersion < long.MaxValue &&
        expectedVersion > predecessorExpectedVersion + 1;

    /// <summary>
    /// Only the three listed states count as dead, so a null or any other state, such as acked or
    /// pending, is live.
    /// </summary>
    private static bool IsLivePaymentPredecessorTransportState(
        string? transportState) =>
        !string.Equals(transportState, "rejected", StringComparison.Ordinal) &&
        !string.Equals(transportState, "dependency_rejected", StringComparison.Ordinal) &&
        !string.Equals(transportState, "quarantined", StringComparison.Ordinal);

    /// <summary>
    /// Needs exactly one dependency whose operation id and result hash match the predecessor. Its
    /// receipt id must equal the predecessor's local receipt id, or, once the predecessor is acked,
    /// its cloud receipt id.
    /// </summary>
    internal static bool MatchesExactPaymentPredecessorDependency(
        System.Collections.Immutable.ImmutableArray<
            HybridEdgeOperationalDependencyReceipt> dependencies,
        string predecessorOperationId,
        string predecessorReceiptId,
        string predecessorResultSha256,
        string? predecessorCloudReceiptId,
        bool predecessorIsAcked)
    {
        if (dependencies.Length != 1)
            return false;
        var dependency = dependencies[0];
        // A dependency without a result hash never matches, whatever its receipt id.
        if (dependency.ResultSha256 is not { } resultSha256 ||
            !string.Equals(
                dependency.OperationId,
                predecessorOperationId,
                StringComparison.Ordinal) ||
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                resultSha256,
                predecessorResultSha256))
            return false;
        if (string.Equals(
                dependency.ReceiptId,
                predecessorReceiptId,
                StringComparison.Ordinal))
            return true;
        return predecessorIsAcked &&
               predecessorCloudReceiptId is { } cloudReceiptId &&
               string.Equals(
                   dependency.ReceiptId,
                   cloudReceiptId,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a dependency that points at the verified baseline instead of the predecessor's own
    /// receipt. This requires an acked predecessor whose operation id equals the baseline's, and a
    /// single dependency that exactly matches the baseline.
    /// </summary>
    internal static bool MatchesVerifiedPaymentBaselineDependency(
        System.Collections.Immutable.ImmutableArray<
            HybridEdgeOperationalDependencyReceipt> dependencies,
        string predecessorOperationId,
        bool predecessorIsAcked,
        HybridEdgeOperationalDependencyReceipt? verifiedBaselineDependency) =>
        predecessorIsAcked &&
        verifiedBaselineDependency is not null &&
        string.Equals(
            verifiedBaselineDependency.OperationId,
            predecessorOperationId,
            StringComparison.Ordinal) &&
        dependencies.Length == 1 &&
        verifiedBaselineDependency.ResultSha256 is { } verifiedResultSha256 &&
        MatchesExactOperationalDependency(
            dependencies[0],
            verifiedBaselineDependency.OperationId,
            verifiedBaselineDependency.ReceiptId,
            verifiedResultSha256);

    /// <summary>
    /// Envelope form: exactly one dependency, and the expected receipt must carry a result hash to
    /// compare against.
    /// </summary>
    private static bool MatchesExactOperationalDependency(
        HybridEdgeOperationalCommandEnvelope envelope,
        HybridEdgeOperationalDependencyReceipt expected) =>
        envelope.Dependencies.Length == 1 &&
        expected.ResultSha256 is { } resultSha256 &&
        MatchesExactOperationalDependency(
            envelope.Dependencies[0],
            expected.OperationId,
            expected.ReceiptId,
            resultSha256);

    /// <summary>
    /// Operation and receipt ids are compared ordinally, and the result hash with fixed-time
    /// comparison. A null supplied hash fails.
    /// </summary>
    private static bool MatchesExactOperationalDependency(
        HybridEdgeOperationalDependencyReceipt dependency,
        string operationId,
        string receiptId,
        string resultSha256) =>
        dependency.ResultSha256 is { } supplied &&
        string.Equals(
            dependency.OperationId,
            operationId,
            StringComparison.Ordinal) &&
        string.Equals(
            dependency.ReceiptId,
            receiptId,
            StringComparison.Ordinal) &&
        HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            supplied,
            resultSha256);
}
