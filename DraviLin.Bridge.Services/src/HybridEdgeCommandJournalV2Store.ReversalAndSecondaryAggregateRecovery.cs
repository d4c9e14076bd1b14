/*
 * Keeps a SQLite-backed command journal consistent during recovery. It records reversal recovery
 * generations and rebuilds a hash over legacy reversal status transitions, which are checked
 * against the realtime outbox. It also rebuilds chains of secondary aggregate claims that bridge a
 * version gap behind a primary aggregate fence. Every database helper runs on the caller's
 * connection and transaction. A failed check returns null instead of throwing. The exceptions are
 * the row-count check on the recovery insert and the timestamp parsing in the legacy hash reader.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
      IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Builds a Conflict result with no payload values. Caller-info attributes fill in the calling
    /// member and source line, so each rejection site shows up separately in the warning log
    /// without callers passing those values.
    /// </summary>
    private static HybridEdgeCommandJournalV2AppendResult Conflict(
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        Log.Warning("Hybrid Edge journal conflict at {Caller}:{Line}", caller, line);
        return new HybridEdgeCommandJournalV2AppendResult(
            HybridEdgeCommandJournalV2AppendOutcome.Conflict,
            null,
            null,
            null);
    }

    /// <summary>
    /// Writes one recovery receipt row for the candidate inside the caller's transaction. The retry
    /// count is recorded both before and after the requeue; for example, a candidate at RetryCount
    /// 2 is stored with prior 2 and requeued 3.
    /// </summary>
    private static async Task AppendReversalRecoveryGenerationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentReversalRecoveryCandidateV1 candidate,
        string recoveredAt,
        CancellationToken ct)
    {
        await using SqliteCommand insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO hybrid_edge_local_current_reversal_recovery_receipts_v2
                (operation_id,generation,business_id,node_id,receipt_id,local_sequence,source_sha256,
                 prior_retry_count,requeued_retry_count,legacy_transition_sha256,recovered_at_utc)
            VALUES($operation,$generation,$business,$node,$receipt,$sequence,$source,
                 $prior,$next,$legacy,$now);
            """;
        AddParameter(insert, "$operation", candidate.OperationId);
        // The generation column always receives this fixed label, whatever the candidate holds.
        AddParameter(
            insert,
            "$generation",
            "local-current-reversal-recovery-v2");
        AddParameter(insert, "$business", candidate.BusinessId);
        AddParameter(insert, "$node", candidate.NodeId);
        AddParameter(insert, "$receipt", candidate.ReceiptId);
        AddParameter(insert, "$sequence", candidate.LocalSequence);
        AddParameter(insert, "$source", candidate.SourceSha256);
        AddParameter(insert, "$prior", candidate.RetryCount);
        AddParameter(insert, "$next", candidate.RetryCount + 1);
        // When the candidate has no legacy transition hash, the column is written as SQL NULL.
        AddParameter(insert, "$legacy", (object?)candidate.LegacyTransitionSha256 ?? DBNull.Value);
        AddParameter(insert, "$now", recoveredAt);
        // Any affected-row count other than one becomes an exception, so the failure cannot be
        // mistaken for a recorded recovery.
        if (await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The reversal recovery generation was not recorded exactly once.");
        }
    }

    /// <summary>
    /// Returns a SHA-256 digest over the receipt's legacy status transitions. It does so only when
    /// the transitions are exactly pending, dispatching, quarantined twice over, each row backed by
    /// a matching visible outbox event, with rising event ids and times from createdAt to
    /// updatedAt. Any deviation yields null. createdAt and updatedAt must be round-trip "O"
    /// strings, or ParseExact throws.
    /// </summary>
    private static async Task<string?> ReadLegacyReversalTransitionHashAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentReversalRecoveryCandidateV1 candidate,
        string createdAt,
        string updatedAt,
        CancellationToken ct)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM realtime_event_source_receipts
            WHERE source_kind='hybrid-edge-command-v2-status' AND entity_id=$receipt
              AND business_id=$business AND node_id=$node;
            """;
        AddParameter(command, "$receipt", candidate.ReceiptId);
        AddParameter(command, "$business", candidate.BusinessId);
        AddParameter(command, "$node", candidate.NodeId);
        // The pre-count uses only receipt, business and node. Any total other than six rejects
        // before reading, including rows that the stricter query below would filter out.
        if (Convert.ToInt64(
            await command.ExecuteScalarAsync(ct).ConfigureAwait(false)) != 6L)
        {
            return null;
        }

        // Reuses the same command and its parameters. The LEFT JOIN leaves event.event_id NULL
        // when no outbox row matches every column, and the loop rejects that. LIMIT 7 fetches one
        // row more than needed so that a seventh row is seen and rejected.
        command.CommandText = """
            SELECT receipt.source_key,receipt.replay_event_id,receipt.operation_type,
                receipt.updated_at_utc,receipt.payload_canonical_hash,
                event.event_id
            FROM realtime_event_source_receipts receipt
            LEFT JOIN realtime_event_outbox event
              ON event.event_id=receipt.replay_event_id AND event.source_key=receipt.source_key
             AND event.source_kind=receipt.source_kind AND event.business_id=receipt.business_id
             AND event.node_id=receipt.node_id AND event.entity_id=receipt.entity_id
             AND event.operation_type=receipt.operation_type AND event.updated_at_utc=receipt.updated_at_utc
             AND event.operation_id=receipt.operation_id AND event.stream_name=receipt.stream_name
             AND event.entity_type=receipt.entity_type AND event.visibility_status='visible'
             AND event.branch_id IS NULL AND event.device_id IS NULL AND event.user_id IS NULL
             AND event.base_version IS NULL AND event.local_sequence=0
            WHERE receipt.source_kind='hybrid-edge-command-v2-status' AND receipt.entity_id=$receipt
              AND receipt.business_id=$business AND receipt.node_id=$node
              AND receipt.stream_name='command-status' AND receipt.entity_type=receipt.source_kind
              AND receipt.operation_id='hecv2-status:'||receipt.source_key
              AND receipt.branch_id IS NULL AND receipt.device_id IS NULL AND receipt.user_id IS NULL
              AND receipt.base_version IS NULL AND receipt.local_sequence=0
              AND receipt.binding_version=1 AND receipt.terminal_visibility_status='visible'
            ORDER BY receipt.replay_event_id LIMIT 7;
            """;
        // Expected operation-type suffix for each row position, in replay_event_id order.
        string[] states = ["pending", "dispatching", "quarantined",
            "pending", "dispatching", "quarantined"];
        StringBuilder transitions = new();
        DateTimeOffset sourceStart = DateTimeOffset.ParseExact(
            createdAt,
            "O",
            CultureInfo.InvariantCulture);
        DateTimeOffset sourceEnd = DateTimeOffset.ParseExact(
            updatedAt,
            "O",
            CultureInfo.InvariantCulture);
        // Starting previousTime at createdAt stops the first transition from predating the source.
        // Starting previousId at zero requires positive event ids.
        DateTimeOffset previousTime = sourceStart;
        long previousId = 0L;
        int index = 0;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Rejects a seventh row, a missing replay id, or a receipt with no matching outbox
            // event.
            if (index >= states.Length || reader.IsDBNull(1) || reader.IsDBNull(5))
            {
                return null;
            }
            string sourceKey = reader.GetString(0);
            long eventId = reader.GetInt64(1);
            string occurredAt = reader.GetString(3);
            // The source key must be a GUID in canonical "N" form. Guid.ToString("N") emits
            // lowercase, so uppercase hex parses but fails the comparison. Event ids must strictly
            // increase, so a repeated id fails. Times must carry a zero offset, must not go
            // backwards and must not pass updatedAt.
            if (!Guid.TryParseExact(sourceKey, "N", out Guid parsedSourceKey) ||
                sourceKey != parsedSourceKey.ToString("N") ||
                eventId <= previousId ||
                reader.GetInt64(5) != eventId ||
                reader.GetString(2) != "hybrid-edge-command-v2-status." + states[index] ||
                !DateTimeOffset.TryParseExact(
                    occurredAt,
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTimeOffset parsedOccurredAt) ||
                parsedOccurredAt.Offset != TimeSpan.Zero ||
                parsedOccurredAt < previousTime || parsedOccurredAt > sourceEnd)
            {
                return null;
            }
            // Recomputes the status payload hash from the receipt id, the expected state and the
            // exact stored timestamp string. The stored hash must therefore have been made from
            // this same payload shape and text.
            string statusPayloadHash = LocalNodeDurableEventStore.ComputeCanonicalPayloadHash(
                JsonSerializer.Serialize(
                    new
                    {
                        PostV = 1,
                        ReceiptId = candidate.ReceiptId,
                        Status = states[index],
                        OccurredAt = occurredAt,
                    }));
            // The stored canonical hash must agree with the recomputed one under FixedHash, or the
            // whole chain is rejected.
            if (!FixedHash(statusPayloadHash, reader.GetString(4)))
            {
                return null;
            }
            // Each transition contributes one "sourceKey|eventId|hash" line ending in a newline,
            // in event order, so reordering rows changes the digest.
            string transitionRow = sourceKey + "|" +
                eventId.ToString(CultureInfo.InvariantCulture) + "|" +
                statusPayloadHash + "\n";
            transitions.Append(transitionRow);
            previousId = eventId;
            previousTime = parsedOccurredAt;
            index++;
        }

        // Requires all six rows and a last transition time exactly equal to updatedAt. Five valid
        // rows, or a final time earlier than updatedAt, yield null.
        return index == states.Length && previousTime == sourceEnd
            ? ComputeSha256(Encoding.UTF8.GetBytes(transitions.ToString()))
            : null;
    }

    /// <summary>
    /// Entry point for an incoming command. It rejects a missing expected version, a negative one,
    /// or long.MaxValue. With a primary fence, it requires HasStrictAggregateVersionGap to hold.
    /// Without a fence, version 0 yields null. It then delegates to the chain walk with no upper
    /// local-sequence bound and with fence overlay verification switched on.
    /// </summary>
    private async Task<VerifiedSecondaryAggregateFenceRecovery?>
        TryResolveVerifiedSecondaryAggregateFenceRecoveryAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            AggregateFence? primaryFence,
            CancellationToken cancellationToken)
    {
        if (command.ExpectedAggregateVersion is not { } expectedAggregateVersion ||
            expectedAggregateVersion is < 0L or long.MaxValue ||
            (primaryFence is not null &&
             !HasStrictAggregateVersionGap(
                 primaryFence.LatestExpectedAggregateVersion,
                 expectedAggregateVersion)) ||
            (primaryFence is null && expectedAggregateVersion == 0L))
        {
            return null;
        }
        // Passing long.MaxValue as the candidate ceiling admits every sibling after the fence. The
        // chain method also re-validates the fence and repeats the gap check.
        return await TryResolveVerifiedSecondaryAggregateChainAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            command.AggregateType,
            command.AggregateId,
            primaryFence,
            expectedAggregateVersion,
            long.MaxValue,
            cancellationToken,
            verifyPrimaryOverlayBundle: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconstructs one chain of secondary aggregate claims. The primary fence
    /// can be absent. Each sibling must be the single claim candidate for the
    /// next aggregate version, must lie between the last accepted
    /// local_sequence and the maximum candidate local_sequence, and its overlay
    /// bundle must hold exactly one member for the aggregate with that version.
    /// </summary>
    private async Task<VerifiedSecondaryAggregateFenceRecovery?>
        TryResolveVerifiedSecondaryAggregateChainAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string aggregateType,
            string aggregateId,
            AggregateFence? primaryFence,
            long requestedExpectedVersion,
            long maximumCandidateLocalSequence,
            CancellationToken cancellationToken,
            bool verifyPrimaryOverlayBundle = true)
    {
        // The fence's local sequence must lie below the ceiling so that at least one sibling can
        // fit between them. Blank identifiers or a non-positive business id end the walk at once.
        if (businessId <= 0 ||
            string.IsNullOrWhiteSpace(nodeId) ||
            string.IsNullOrWhiteSpace(aggregateType) ||
            string.IsNullOrWhiteSpace(aggregateId) ||
            requestedExpectedVersion is < 0L or long.MaxValue ||
            maximumCandidateLocalSequence <= 0L ||
            (primaryFence is not null &&
             (primaryFence.LatestLocalSequence <= 0L ||
              primaryFence.LatestExpectedAggregateVersion is < 0L or long.MaxValue ||
              primaryFence.LatestLocalSequence >= maximumCandidateLocalSequence)))
        {
            return null;
        }

        // Without a fence the walk starts at -1 and sequence 0, so the first required sibling
        // claim moves the aggregate from 0 to 1.
        long effectiveExpectedVersion = primaryFence?.LatestExpectedAggregateVersion ?? -1L;
        long latestLocalSequence = primaryFence?.LatestLocalSequence ?? 0L;
        if ((primaryFence is not null &&
             !HasStrictAggregateVersionGap(
                 effectiveExpectedVersion,
                 requestedExpectedVersion)) ||
            (primaryFence is null && requestedExpectedVersion == 0L))
        {
            return null;
        }
        // The fence's own overlay bundle must agree with the fence's sequence and expected
        // version, and with the requested business and aggregate, before any sibling is trusted.
        if (primaryFence is not null && verifyPrimaryOverlayBundle)
        {
            VerifiedLocalAggregateOverlayBundle? latest =
                await TryReadVerifiedLocalAggregateOverlayBundleAsync(
                    connection, transaction, primaryFence.LatestOperationId,
                    false, cancellationToken).ConfigureAwait(false);
            if (latest is null ||
                latest.Journal.LocalSequence != primaryFence.LatestLocalSequence ||
                latest.Journal.ExpectedAggregateVersion !=
                    primaryFence.LatestExpectedAggregateVersion ||
                latest.Journal.BusinessId != businessId ||
                !string.Equals(
                    latest.Journal.AggregateType,
                    aggregateType,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    latest.Journal.AggregateId,
                    aggregateId,
                    StringComparison.Ordinal))
            {
                return null;
            }
        }

        VerifiedSecondaryAggregateFenceRecovery? recovery = null;
        // Each pass needs exactly one sibling claim for the next version. It then advances
        // effectiveExpectedVersion by one and latestLocalSequence to that sibling, so siblings
        // must appear in rising local_sequence order. For example, with no fence and the walk at
        // -1, pass one needs claim 0→1 after sequence 0. If the body never runs, null is returned.
        while (!HasContiguousAggregateVersion(effectiveExpectedVersion, requestedExpectedVersion))
        {
            // At or above this bound, adding two would take requiredResultingVersion past
            // long.MaxValue, so the walk stops first.
            if (effectiveExpectedVersion >= 9223372036854775806L)
            {
                return null;
            }
            long requiredPreviousVersion = effectiveExpectedVersion + 1L;
            if (requiredPreviousVersion is < 0L or long.MaxValue)
            {
                return null;
            }
            long requiredResultingVersion = requiredPreviousVersion + 1L;
            // Only active, unreleased claims count here, bounded strictly between the last
            // accepted sequence and the ceiling.
            var siblingIds = await ReadExactSecondaryClaimCandidateOperationIdsAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    aggregateType,
                    aggregateId,
                    requiredPreviousVersion,
                    requiredResultingVersion,
                    latestLocalSequence,
                    maximumCandidateLocalSequence,
                    allowTerminalDisposition: false,
                    cancellationToken)
                .ConfigureAwait(false);
            // No candidate breaks the chain, and two candidates make the next step ambiguous;
            // either way nothing is recovered.
            if (siblingIds.Length != 1)
            {
                return null;
            }
            VerifiedLocalAggregateOverlayBundle? siblingBundle =
                await TryReadVerifiedLocalAggregateOverlayBundleAsync(
                    connection,
                    transaction,
                    siblingIds[0],
                    false,
                    cancellationToken).ConfigureAwait(false);
            // Because && binds tighter than ||, the last pair is a single alternative. It rejects
            // a bundle whose own primary aggregate is the target, so the sibling must carry the
            // target as a secondary member.
            if (siblingBundle is null ||
                siblingBundle.Journal.BusinessId != businessId ||
                !string.Equals(
                    siblingBundle.Journal.NodeId,
                    nodeId,
                    StringComparison.Ordinal) ||
                siblingBundle.Journal.LocalSequence <= latestLocalSequence ||
                siblingBundle.Journal.LocalSequence >= maximumCandidateLocalSequence ||
                string.Equals(
                    siblingBundle.Journal.AggregateType,
                    aggregateType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    siblingBundle.Journal.AggregateId,
                    aggregateId,
                    StringComparison.Ordinal))
            {
                return null;
            }
            // The sibling's bundle must hold exactly one member for the target, and its versions
            // must be the ones this pass requires.
            VerifiedSecondaryAggregateOverlayMember[] matching = siblingBundle.Members
                .Where(member => string.Equals(
                    member.AggregateType,
                    aggregateType,
                    StringComparison.Ordinal) && string.Equals(
                    member.AggregateId,
                    aggregateId,
                    StringComparison.Ordinal))
                .ToArray();
            if (matching.Length != 1 ||
                matching[0].PreviousAggregateVersion != requiredPreviousVersion ||
                matching[0].ResultingAggregateVersion != requiredResultingVersion)
            {
                return null;
            }
            // Overwritten on each pass, so the result describes the last sibling, the one nearest
            // the requested version.
            recovery = new VerifiedSecondaryAggregateFenceRecovery(
                siblingBundle.Journal.OperationId,
                siblingBundle.Journal.LocalSequence,
                matching[0].PreviousAggregateVersion);
            effectiveExpectedVersion = matching[0].PreviousAggregateVersion;
            latestLocalSequence = siblingBundle.Journal.LocalSequence;
        }
        return recovery;
    }

    /// <summary>
    /// Returns at most two operation ids for claims that move the aggregate between the given
    /// versions, with journal sequences strictly inside the bounds. Two is enough to tell none, one
    /// and several apart. The ordering keeps the result stable. With allowTerminalDisposition set,
    /// released claims that have a release timestamp are admitted too.
    /// </summary>
    private static async Task<ImmutableArray<string>>
        ReadExactSecondaryClaimCandidateOperationIdsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string aggregateType,
            string aggregateId,
            long previousVersion,
            long resultingVersion,
            long minimumLocalSequence,
            long maximumLocalSequence,
            bool allowTerminalDisposition,
            CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT claim.operation_id
            FROM hybrid_edge_command_v2_aggregate_claims AS claim
            INNER JOIN hybrid_edge_command_v2_journal AS journal
              ON journal.operation_id = claim.operation_id
            WHERE claim.business_id = $businessId
              AND claim.node_id = $nodeId
              AND claim.aggregate_type = $aggregateType
              AND claim.aggregate_id = $aggregateId
              AND claim.previous_aggregate_version = $previousVersion
              AND claim.resulting_aggregate_version = $resultingVersion
              AND (
                  (claim.claim_state = 'active' AND
                   claim.released_at_utc IS NULL) OR
                  ($allowTerminalDisposition = 1 AND
                   claim.claim_state = 'released' AND
                   claim.released_at_utc IS NOT NULL))
              AND journal.local_sequence > $minimumLocalSequence
              AND journal.local_sequence < $maximumLocalSequence
            ORDER BY journal.local_sequence, claim.operation_id
            LIMIT 2;
            """;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$aggregateType", aggregateType);
        AddParameter(command, "$aggregateId", aggregateId);
        AddParameter(command, "$previousVersion", previousVersion);
        AddParameter(command, "$resultingVersion", resultingVersion);
        AddParameter(command, "$minimumLocalSequence", minimumLocalSequence);
        AddParameter(command, "$maximumLocalSequence", maximumLocalSequence);
        AddParameter(command, "$allowTerminalDisposition",
            allowTerminalDisposition ? 1 : 0);

        // Collects the zero, one or two ids the query returns, in its order.
        var results = ImmutableArray.CreateBuilder<string>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            results.Add(reader.GetString(0));
        }
        return results.ToImmutable();
    }

    /// <summary>
    /// Finds the single claim that moved the aggregate from expectedAggregateVersion-1 to
    /// expectedAggregateVersion before currentLocalSequence. It returns that claim's operation id
    /// only if the bundle verifies as a secondary holder with exactly one matching member. Version
    /// 0 has no predecessor, so it returns null. The terminal flag is passed to both the claim
    /// query and the bundle read.
    /// </summary>
    private async Task<string?> TryResolveVerifiedImmediateSecondaryPredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string aggregateType,
        string aggregateId,
        long expectedAggregateVersion,
        long currentLocalSequence,
        bool allowTerminalDisposition,
        CancellationToken cancellationToken)
    {
        if (expectedAggregateVersion is <= 0L or long.MaxValue ||
            currentLocalSequence <= 0L)
        {
            return null;
        }
        ImmutableArray<string> candidateIds =
            await ReadExactSecondaryClaimCandidateOperationIdsAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    aggregateType,
                    aggregateId,
                    expectedAggregateVersion - 1L,
                    expectedAggregateVersion,
                    0L,
                    currentLocalSequence,
                    allowTerminalDisposition,
                    cancellationToken)
                .ConfigureAwait(false);
        if (candidateIds.Length != 1)
        {
            return null;
        }
        VerifiedLocalAggregateOverlayBundle? candidateBundle =
            await TryReadVerifiedLocalAggregateOverlayBundleAsync(
                connection,
                transaction,
                candidateIds[0],
                allowTerminalDisposition,
                cancellationToken).ConfigureAwait(false);
        if (candidateBundle is null ||
            candidateBundle.Journal.BusinessId != businessId ||
            !string.Equals(
                candidateBundle.Journal.NodeId,
                nodeId,
                StringComparison.Ordinal) ||
            candidateBundle.Journal.LocalSequence <= 0L ||
            candidateBundle.Journal.LocalSequence >= currentLocalSequence ||
            string.Equals(
                candidateBundle.Journal.AggregateType,
                aggregateType,
                StringComparison.Ordinal) &&
            string.Equals(
                candidateBundle.Journal.AggregateId,
                aggregateId,
                StringComparison.Ordinal))
        {
            return null;
        }
        // A count of one, rather than any match, keeps a bundle with duplicate members for the
        // aggregate from being accepted.
        return candidateBundle.Members
            .Count(member => string.Equals(
                    member.AggregateType,
                    aggregateType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    member.AggregateId,
                    aggregateId,
                    StringComparison.Ordinal) &&
                member.PreviousAggregateVersion == expectedAggregateVersion - 1L &&
                member.ResultingAggregateVersion == expectedAggregateVersion) == 1
            ? candidateBundle.Journal.OperationId
            : null;
    }

    /// <summary>
    /// Projects the command's operation and primary aggregate onto the lookup below.
    /// </summary>
    private static Task<bool> HasSecondaryAggregateClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken) =>
        HasSecondaryAggregateClaimsAsync(
            connection,
            transaction,
            command.OperationId,
            command.AggregateType,
            command.AggregateId,
            cancellationToken);

    /// <summary>
    /// True when the operation holds any claim on an aggregate other than its own primary one.
    /// NOT(type AND id) matches rows that differ in either column, so the same type with a
    /// different id counts.
    /// </summary>
    private static async Task<bool> HasSecondaryAggregateClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string aggregateType,
        string aggregateId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_command_v2_aggregate_claims
            WHERE operation_id = $operationId
              AND NOT (
                  aggregate_type = $aggregateType
                  AND aggregate_id = $aggregateId);
            """;
        AddParameter(lookup, "$operationId", operationId);
        AddParameter(lookup, "$aggregateType", aggregateType);
        AddParameter(lookup, "$aggregateId", aggregateId);
        object? count = await lookup.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(count) > 0L;
    }

    /// <summary>
    /// Decides whether a stored binding needs its secondary causal predecessors resolved. The
    /// checks run in order: any secondary claim means yes, and a non-positive expected version
    /// means no. After that, a missing, unreadable or mismatched predecessor means yes, as does one
    /// that leaves a strict version gap.
    /// </summary>
    private async Task<bool> ShouldResolveVerifiedSecondaryAggregateCausalPredecessorsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredBinding stored,
        CancellationToken cancellationToken)
    {
        if (await HasSecondaryAggregateClaimsAsync(
                connection,
                transaction,
                stored.OperationId,
                stored.AggregateType,
                stored.AggregateId,
                cancellationToken).ConfigureAwait(false))
        {
            return true;
        }
        // With no secondary claims and an expected version of zero or less, there is no earlier
        // version to account for.
        if (stored.ExpectedAggregateVersion <= 0L)
        {
            return false;
        }
        // A positive expected version with no recorded predecessor leaves the prior version
        // unexplained.
        if (stored.PredecessorOperationId is null)
        {
            return true;
        }
        StoredBinding? predecessor = await ReadStoredBindingByOperationIdAsync(
                connection,
                transaction,
                stored.PredecessorOperationId,
                cancellationToken)
            .ConfigureAwait(false);
        // True whenever the recorded predecessor cannot vouch for the immediately previous version
        // of this same business and aggregate.
        return predecessor is null ||
            predecessor.BusinessId != stored.BusinessId ||
            !string.Equals(
                predecessor.AggregateType,
                stored.AggregateType,
                StringComparison.Ordinal) ||
            !string.Equals(
                predecessor.AggregateId,
                stored.AggregateId,
                StringComparison.Ordinal) ||
            HasStrictAggregateVersionGap(
                predecessor.ExpectedAggregateVersion,
                stored.ExpectedAggregateVersion);
    }

    /// <summary>
    /// Passes operationId for both identity arguments. It returns a binding only when the lookup
    /// yields exactly one row whose OperationId matches by ordinal comparison; otherwise it returns
    /// null.
    /// </summary>
    private static async Task<StoredBinding?> ReadStoredBindingByOperationIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        CancellationToken cancellationToken)
    {
        List<StoredBinding> bindings = await ReadByIdentityAsync(
                connection,
                transaction,
                operationId,
                operationId,
                cancellationToken)
            .ConfigureAwait(false);
        return bindings.Count == 1 &&
            string.Equals(bindings[0].OperationId, operationId, StringComparison.Ordinal)
            ? bindings[0]
            : null;
    }
}
