/*
 * Claims batches of pending local-current payment commands from the hybrid edge command journal
 * for a dispatcher, all inside one SQLite write transaction. ClaimBatchPendingAsync first returns
 * expired dispatching claims to pending. It then keeps asking
 * ReadNextLocalCurrentPaymentCandidateAsync for the lowest-sequence eligible command. That
 * command's row query skips commands that sit behind unsettled earlier commands of the same order
 * and, for cash payment types, behind unsettled earlier movements of the same cash shift. Each
 * chosen command gets a status event and moves from pending to dispatching with a new attempt id,
 * claim-token hash, dispatcher id and expiry. Events are published only after commit, and any
 * failure rolls the whole batch back.
 */
using System.Globalization;
using System.Security.Cryptography;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    /// <summary>
    /// Returns up to maximumBatchSize claims, and may return an empty list when nothing is
    /// eligible. All claims in one batch share the business, node and device of the first
    /// candidate, and no two claims share a business/order pair. Expired claims released at the
    /// start are committed even when no new claim is made, because the expiry step runs in the same
    /// transaction.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeLocalCurrentPaymentDispatchClaimV1>>
        ClaimBatchPendingAsync(
            string dispatcherId,
            int maximumBatchSize,
            CancellationToken cancellationToken = default)
    {
        // dispatcherId is stored in source_dispatcher_id and copied into every claim, so it is
        // length-checked here before any database work starts.
        ValidateBoundedIdentity(
            dispatcherId,
            MaximumRebasedOrders,
            nameof(dispatcherId));
        // The list capacities and the number of successor probes per transaction are bounded by
        // this 1..32 range.
        if (maximumBatchSize is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBatchSize));
        }
        // One timestamp serves every step of the batch: claim expiry, due-time filtering,
        // updated_at_utc and each status event. All rows touched by one call therefore carry the
        // same instant.
        var now = RequireStrictUtcNow("local-current payment batch dispatch");
        var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
        await using var connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        // Holds the background writer slot for the whole transaction, so journal writes from other
        // callers of this queue do not interleave with this batch.
        using var operation =
            await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken,
                nameof(ClaimBatchPendingAsync)).ConfigureAwait(false);
        // In Microsoft.Data.Sqlite, deferred: false begins the transaction immediately and takes
        // the write lock up front. The reads that choose candidates then see the same state the
        // later updates change.
        await using var transaction = connection.BeginTransaction(false);
        var committed = false;
        var claims = new List<HybridEdgeLocalCurrentPaymentDispatchClaimV1>(
            maximumBatchSize);
        var candidates =
            new List<LocalCurrentPaymentDispatchCandidate>(maximumBatchSize);
        // Gathers events from both the expiry step and each claim. They are held back until
        // commit, so a rolled-back batch publishes nothing.
        var statusEvents = new List<LocalNodeDurableEventWriteResult>();
        try
        {
            await RequireLocalCurrentSourceSchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Runs before any candidate is chosen, so a command whose claim lifetime has run out
            // is pending again and can be claimed in this same batch.
            var expiredEvents = await ExpireLocalCurrentClaimsAsync(
                connection,
                transaction,
                nowText,
                cancellationToken).ConfigureAwait(false);
            statusEvents.AddRange(expiredEvents);
            (int BusinessId, string NodeId, string DeviceId)? batchIdentity = null;
            // Ordinal set of ComposeAggregateKey values already claimed. It is passed to each
            // probe as an exclusion, so at most one command per business/order pair enters a
            // batch.
            var selectedAggregates = new HashSet<string>(StringComparer.Ordinal);
            while (candidates.Count < maximumBatchSize)
            {
                var candidate = await ReadNextLocalCurrentPaymentCandidateAsync(
                    connection,
                    transaction,
                    nowText,
                    selectedAggregates,
                    batchIdentity,
                    cancellationToken).ConfigureAwait(false);
                // No further eligible candidate means a partial batch. The claims gathered so far
                // are still committed.
                if (candidate is null)
                {
                    break;
                }
                // Only the first candidate sets the identity. Every later probe filters on this
                // business, node and device, so a batch never mixes them.
                batchIdentity ??= (
                    candidate.BusinessId,
                    candidate.NodeId,
                    candidate.DeviceId);
                selectedAggregates.Add(ComposeAggregateKey(
                    candidate.BusinessId,
                    candidate.OrderStableSyncId));
                candidates.Add(candidate);
                // One attempt id per claim. The same "D"-formatted string is written to
                // source_dispatch_attempt_id and returned in the claim, so they can be matched
                // later.
                var attemptId = Guid.NewGuid();
                // 32 random bytes are drawn and only their SHA-256 is kept. The raw bytes are
                // zeroed in finally, even if hashing throws. Neither the journal row nor the
                // returned claim holds the raw token.
                var tokenBytes = RandomNumberGenerator.GetBytes(32);
                string claimTokenSha256;
                try
                {
                    claimTokenSha256 = ComputeSha256(tokenBytes);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(tokenBytes);
                }
                // The claim expires at now plus BatchClaimLifetime. ExpireLocalCurrentClaimsAsync
                // compares that timestamp against a later now.
                var expiresAtText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                    now.Add(_dispatchWorkerOptions.BatchClaimLifetime));
                // Records the dispatching status in the same transaction as the row update. A
                // rollback discards both together.
                statusEvents.Add(
                    await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                        connection,
                        transaction,
                        candidate.ReceiptId,
                        candidate.BusinessId,
                        candidate.NodeId,
                        "dispatching",
                        nowText,
                        cancellationToken).ConfigureAwait(false));
                // Throws unless exactly one pending row changes. That exception reaches the catch
                // below and rolls back every claim made so far in this batch.
                await MarkLocalCurrentPaymentDispatchingAsync(
                    connection,
                    transaction,
                    candidate.OperationId,
                    attemptId.ToString("D"),
                    claimTokenSha256,
                    dispatcherId,
                    expiresAtText,
                    nowText,
                    cancellationToken).ConfigureAwait(false);
                // The canonical payment and local-result byte arrays pass into the claim without
                // being zeroed here. From this point the caller owns them.
                claims.Add(new HybridEdgeLocalCurrentPaymentDispatchClaimV1(
                    candidate.OperationId,
                    candidate.IdempotencyKey,
                    candidate.ReceiptId,
                    candidate.LocalSequence,
                    candidate.BusinessId,
                    candidate.NodeId,
                    candidate.DeviceId,
                    candidate.UserId,
                    candidate.RoleVersion,
                    candidate.OrderStableSyncId,
                    candidate.ExpectedOrderRevision,
                    candidate.ResultSha256,
                    candidate.CanonicalPaymentJsonUtf8,
                    claimTokenSha256,
                    attemptId.ToString("D"),
                    dispatcherId,
                    candidate.CanonicalLocalResultJsonUtf8));
            }
            // Events are published only after CommitAsync succeeds. Setting committed to true
            // keeps a failure inside PublishCommitted from trying to roll back a transaction that
            // has already been committed.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            PublishCommitted(statusEvents);
            return claims;
        }
        catch
        {
            if (!committed)
            {
                // Rollback uses CancellationToken.None so that a cancelled call still undoes its
                // partial claims. The original exception is then rethrown.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// Builds the key used in exclusion sets. For example, business 42 and order "ord-7" give
    /// "42\0ord-7". ReadNextLocalCurrentPaymentCandidateRowAsync splits the key at the first NUL,
    /// and the invariant integer text never contains one. An empty aggregate id gives "42\0", which
    /// that parser rejects.
    /// </summary>
    private static string ComposeAggregateKey(int businessId, string aggregateId)
    {
        return businessId.ToString(CultureInfo.InvariantCulture) + "\0" + aggregateId;
    }

    /// <summary>
    /// <paramref name="releaseAll"/> releases every in-flight local-current
    /// claim now rather than waiting out the claim lifetime.
    /// </summary>
    private async Task<IReadOnlyList<LocalNodeDurableEventWriteResult>> ExpireLocalCurrentClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string nowText,
        CancellationToken cancellationToken,
        bool releaseAll = false)
    {
        // Collects every matching row first and only then writes status events and updates, so the
        // read is finished before any row changes. With releaseAll false, a claim whose expiry
        // equals now exactly already counts as expired.
        var expired = new List<(string OperationId, long RetryCount)>();
        var commandProbe = connection.CreateCommand();
        await using (commandProbe.ConfigureAwait(false))
        {
            commandProbe.Transaction = transaction;
            commandProbe.CommandText =
"""
SELECT operation_id, retry_count
FROM hybrid_edge_command_v2_journal
WHERE source_kind = $sourceKind
  AND transport_state = 'dispatching'
  AND ($releaseAll = 1 OR source_dispatch_expires_at_utc <= $now);
""";
            AddParameter(commandProbe, "$sourceKind", "local-current");
            AddParameter(commandProbe, "$now", nowText);
            // $releaseAll is bound as 1 or 0 because the SQL compares it with the integer 1.
            AddParameter(commandProbe, "$releaseAll", releaseAll ? 1 : 0);
            var reader = await commandProbe.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    expired.Add((reader.GetString(0), reader.GetInt64(1)));
                }
            }
        }
        var events = new List<LocalNodeDurableEventWriteResult>(expired.Count);
        // Each released claim gets a pending status event whose retry count equals the one the
        // UPDATE writes. For example, a row read with retry_count 3 produces an event carrying 4
        // and is stored as 4. checked makes a count at long.MaxValue throw OverflowException
        // instead of wrapping.
        foreach (var (operationId, retryCount) in expired)
        {
            events.Add(await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                connection,
                transaction,
                operationId,
                "pending",
                checked(retryCount + 1),
                nowText,
                cancellationToken).ConfigureAwait(false));
            // The UPDATE repeats the read's filter plus the operation id. A row that changed since
            // the read matches nothing. Clearing every source_dispatch_* column removes the old
            // claim, and setting next_attempt_at_utc to now makes the row due at once.
            var command = connection.CreateCommand();
            await using (command.ConfigureAwait(false))
            {
                command.Transaction = transaction;
                command.CommandText =
"""
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    retry_count = retry_count + 1,
    next_attempt_at_utc = $now,
    last_error_code = 'local_current_dispatch_claim_expired',
    source_dispatch_attempt_id = NULL,
    source_dispatch_claim_token_sha256 = NULL,
    source_dispatcher_id = NULL,
    source_dispatch_expires_at_utc = NULL,
    updated_at_utc = $now
WHERE operation_id = $operationId
  AND source_kind = $sourceKind
  AND transport_state = 'dispatching'
  AND ($releaseAll = 1 OR source_dispatch_expires_at_utc <= $now);
""";
                AddParameter(command, "$operationId", operationId);
                AddParameter(command, "$sourceKind", "local-current");
                AddParameter(command, "$now", nowText);
                AddParameter(command, "$releaseAll", releaseAll ? 1 : 0);
                var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // Any count other than one throws. Inside ClaimBatchPendingAsync this rolls back
                // the whole transaction, including releases already done.
                if (affected != 1)
                {
                    throw new InvalidDataException(
                        "The expired local-current payment claim changed concurrently.");
                }
            }
        }
        return events;
    }

    /// <summary>
    /// Returns the next claimable candidate, or null. Each probe's row is checked for a verified
    /// recovery anchor. A row that fails the check has its order added to a local exclusion set,
    /// and the probe runs again. The loop ends because every failed row excludes its own order from
    /// later probes, and the journal has a finite number of orders. An eligible row is passed
    /// through PresentCompensatedCashVersionAsync, and that method's result is returned.
    /// </summary>
    private async Task<LocalCurrentPaymentDispatchCandidate?> ReadNextLocalCurrentPaymentCandidateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string nowText,
        IReadOnlySet<string>? excludedAggregateKeys = null,
        (int BusinessId, string NodeId, string DeviceId)? identity = null,
        CancellationToken cancellationToken = default)
    {
        // Copies the caller's exclusions into a new set, so orders skipped here for a missing
        // anchor do not change the caller's set.
        var exclusions = excludedAggregateKeys is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(excludedAggregateKeys, StringComparer.Ordinal);
        // Under simple trust, the row query also lets settled rejections stop blocking successors,
        // and it receives a cutoff from ParkedDeferredBeforeUtc. Without simple trust the cutoff
        // is null, and the parked-order and parked-cash exemptions in the SQL stay off.
        var releasedQuarantineBeforeUtc = IsSimpleTrustActive
            ? ParkedDeferredBeforeUtc(nowText)
            : null;
        var settleRejectedPredecessors = IsSimpleTrustActive;
        while (true)
        {
            var candidate = await ReadNextLocalCurrentPaymentCandidateRowAsync(
                connection,
                transaction,
                nowText,
                exclusions,
                identity,
                settleRejectedPredecessors,
                releasedQuarantineBeforeUtc,
                cancellationToken).ConfigureAwait(false);
            if (candidate is null)
            {
                return null;
            }
            var eligible = false;
            try
            {
                // If this check throws, eligible stays false. The finally block still wipes the
                // candidate's buffers before the exception leaves.
                eligible = await HasVerifiedLocalCurrentPaymentRecoveryAnchorAsync(
                    connection,
                    transaction,
                    candidate,
                    cancellationToken).ConfigureAwait(false);
                if (!eligible)
                {
                    exclusions.Add(ComposeAggregateKey(candidate.BusinessId, candidate.OrderStableSyncId));
                    continue;
                }
                // Passes the same cutoff used by the row query, so the cash version shown agrees
                // with the rows the query let through.
                return await PresentCompensatedCashVersionAsync(
                    connection,
                    transaction,
                    candidate,
                    releasedQuarantineBeforeUtc,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Buffers are zeroed only for rejected or failed candidates. An eligible
                // candidate's arrays go on through PresentCompensatedCashVersionAsync to the
                // caller.
                if (!eligible)
                {
                    Zero(candidate.CanonicalPaymentJsonUtf8);
                    Zero(candidate.CanonicalLocalResultJsonUtf8);
                }
            }
        }
    }

    /// <summary>
    /// One probe of the successor-candidate SQL: the first pending
    /// local-current command whose predecessor and cash preconditions
    /// all hold.
    /// </summary>
    private static async Task<LocalCurrentPaymentDispatchCandidate?> ReadNextLocalCurrentPaymentCandidateRowAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string nowText,
        IReadOnlySet<string>? excludedAggregateKeys = null,
        (int BusinessId, string NodeId, string DeviceId)? identity = null,
        bool settleRejectedPredecessors = false,
        string? releasedQuarantineBeforeUtc = null,
        CancellationToken cancellationToken = default)
    {
        // Builds the SQL in pieces: a base filter, optional identity and exclusion clauses, and a
        // predecessor test. It then adds a cash-shift test whose parked-cash exemption appears
        // only when a cutoff is given. The result is at most one row, the lowest local_sequence.
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // Base filter: local-current rows that are pending and due, meaning
            // next_attempt_at_utc is null or not after now. TrimEnd removes trailing whitespace so
            // the clauses appended later start cleanly.
            var commandText =
"""
SELECT candidate.operation_id,
       candidate.idempotency_key,
       candidate.receipt_id,
       candidate.local_sequence,
       candidate.business_id,
       candidate.node_id,
       candidate.device_id,
       candidate.user_id,
       candidate.role_version,
       candidate.aggregate_id,
       candidate.expected_aggregate_version,
       candidate.deterministic_result_hash,
       candidate.source_command_blob
FROM hybrid_edge_command_v2_journal AS candidate
WHERE candidate.source_kind = $sourceKind
  AND candidate.transport_state = 'pending'
  AND (
      candidate.next_attempt_at_utc IS NULL OR
      candidate.next_attempt_at_utc <= $now)
""".TrimEnd();
            var identityClauses = new List<string>();
            // The positional pattern matches only when identity has a value, so a first probe with
            // null identity accepts any business, node and device.
            if (identity is (var businessId, var nodeId, var deviceId))
            {
                identityClauses.Add(
                    "candidate.business_id = $batchBusinessId AND " +
                    "candidate.node_id = $batchNodeId AND " +
                    "candidate.device_id = $batchDeviceId");
                AddParameter(command, "$batchBusinessId", businessId);
                AddParameter(command, "$batchNodeId", nodeId);
                AddParameter(command, "$batchDeviceId", deviceId);
            }
            // Each exclusion becomes one parameterised business/order pair inside a single NOT
            // (... OR ...). For example, keys "42\0ord-7" and "42\0ord-9" produce NOT((business_id
            // = $excludedBusiness0 AND aggregate_id = $excludedAggregate0) OR (...
            // $excludedBusiness1 ... $excludedAggregate1)).
            if (excludedAggregateKeys is not null && excludedAggregateKeys.Count > 0)
            {
                var clauses = new List<string>(excludedAggregateKeys.Count);
                var index = 0;
                foreach (var composite in excludedAggregateKeys)
                {
                    var separator = composite.IndexOf('\0');
                    // Rejects a key with no NUL, a NUL at position 0 (empty business part), a NUL
                    // as the last character (empty order id), or a business part that is not an
                    // invariant integer.
                    if (separator <= 0 || separator == composite.Length - 1
                        || !int.TryParse(
                            composite[..separator],
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var exclusionBusiness))
                    {
                        throw new ArgumentException(
                            "The local-current aggregate exclusion is invalid.",
                            nameof(excludedAggregateKeys));
                    }
                    var parameterBusiness = "$excludedBusiness" + index.ToString();
                    var parameterAggregate = "$excludedAggregate" + index.ToString();
                    clauses.Add(
                        $"(candidate.business_id = {parameterBusiness} AND " +
                        $"candidate.aggregate_id = {parameterAggregate})");
                    AddParameter(command, parameterBusiness, exclusionBusiness);
                    AddParameter(
                        command,
                        parameterAggregate,
                        composite[(separator + 1)..]);
                    index++;
                }
                identityClauses.Add("NOT (" + string.Join(" OR ", clauses) + ")");
            }
            // Identity and exclusion clauses are ANDed onto the base filter only when at least one
            // exists.
            if (identityClauses.Count != 0)
            {
                commandText +=
                      "\n              AND " +
                      string.Join("\n              AND ", identityClauses);
            }
            // A candidate is blocked by any earlier-sequence command of the same business,
            // aggregate type and aggregate id that is not acked. This test has no source_kind
            // filter on the predecessor, so commands of other source kinds block too. The clauses
            // appended next narrow which non-acked predecessors count.
            commandText +=
"""

  AND NOT EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_journal AS predecessor
      WHERE predecessor.business_id = candidate.business_id
        AND predecessor.aggregate_type = candidate.aggregate_type
        AND predecessor.aggregate_id = candidate.aggregate_id
        AND predecessor.local_sequence < candidate.local_sequence
        AND predecessor.transport_state <> 'acked'
""";
            if (settleRejectedPredecessors)
            {
                // Simple trust only: a settled rejection with no cloud
                // receipt and no pending retry no longer blocks its
                // successors.
                commandText +=
"""

        AND NOT (
            predecessor.transport_state IN ('rejected', 'dependency_rejected')
            AND predecessor.cloud_receipt_id IS NULL
            AND predecessor.next_attempt_at_utc IS NULL)
""";
            }
            // Whatever the trust mode, a signed-v2 predecessor from the same node does not block
            // if all of these hold: it is rejected with no receipt, watermark, ack or retry; its
            // latest attempt is a verified terminal rejection whose stored response is fully
            // present; and it has no dispatch claim row. The same literal then adds the cash test.
            // Other command types pass it. A cash type passes if it has no movement row. Otherwise
            // any earlier shift version blocks when it has no matching journal row or when its
            // command is not acked, rejected or dependency_rejected.
            commandText +=
"""

        AND NOT (
            predecessor.source_kind = 'signed-v2'
            AND predecessor.node_id = candidate.node_id
            AND predecessor.transport_state = 'rejected'
            AND predecessor.cloud_receipt_id IS NULL
            AND predecessor.server_watermark IS NULL
            AND predecessor.acked_at_utc IS NULL
            AND predecessor.next_attempt_at_utc IS NULL
            AND EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_attempts AS rejection
                WHERE rejection.operation_id = predecessor.operation_id
                  AND rejection.local_sequence = predecessor.local_sequence
                  AND rejection.command_sha256 = predecessor.command_sha256
                  AND rejection.deterministic_result_hash = predecessor.deterministic_result_hash
                  AND rejection.attempt_number = (
                      SELECT MAX(latest.attempt_number)
                      FROM hybrid_edge_command_v2_dispatch_attempts AS latest
                      WHERE latest.operation_id = predecessor.operation_id)
                  AND rejection.attempt_state = 'terminal'
                  AND rejection.response_disposition = 'rejected'
                  AND rejection.response_sha256 IS NOT NULL
                  AND rejection.response_signing_key_id IS NOT NULL
                  AND rejection.response_signature IS NOT NULL
                  AND rejection.response_protection_key_id IS NOT NULL
                  AND length(rejection.protected_response_sha256) = 64
                  AND typeof(rejection.protected_response_blob) = 'blob'
                  AND length(rejection.protected_response_blob) > 0
                  AND rejection.cloud_receipt_id IS NULL
                  AND rejection.server_watermark IS NULL
                  AND rejection.rejection_code IS NOT NULL
                  AND rejection.retry_after_utc IS NULL
                  AND rejection.response_verified_at_utc IS NOT NULL
                  AND rejection.terminalized_at_utc = rejection.response_verified_at_utc)
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_claims AS claim
                WHERE claim.operation_id = predecessor.operation_id)))
  AND (
      candidate.command_type NOT IN (
          'payment.cash-created', 'payment.reversed', 'payment.refunded') OR
      NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_local_current_cash_movements
              AS candidate_cash_exists
          WHERE candidate_cash_exists.source_operation_id =
                    candidate.operation_id
            AND candidate_cash_exists.business_id = candidate.business_id
            AND candidate_cash_exists.node_id = candidate.node_id
            AND candidate_cash_exists.local_sequence =
                    candidate.local_sequence) OR
      NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_local_current_cash_movements
              AS candidate_cash
          JOIN hybrid_edge_local_current_cash_movements
              AS predecessor_cash
            ON predecessor_cash.business_id =
                   candidate_cash.business_id
           AND predecessor_cash.node_id = candidate_cash.node_id
           AND predecessor_cash.cash_shift_stable_sync_id =
                   candidate_cash.cash_shift_stable_sync_id
          LEFT JOIN hybrid_edge_command_v2_journal
              AS cash_predecessor
            ON cash_predecessor.operation_id =
                   predecessor_cash.source_operation_id
           AND cash_predecessor.local_sequence =
                   predecessor_cash.local_sequence
           AND cash_predecessor.business_id = predecessor_cash.business_id
           AND cash_predecessor.node_id = predecessor_cash.node_id
           AND cash_predecessor.receipt_id = predecessor_cash.receipt_id
           AND cash_predecessor.deterministic_result_hash = predecessor_cash.result_sha256
           AND (cash_predecessor.source_kind = $sourceKind OR
                (cash_predecessor.source_kind = 'signed-v2' AND
                 cash_predecessor.command_type IN (
                     'payment.refunded', 'order.refunded')))
          WHERE candidate_cash.source_operation_id =
                    candidate.operation_id
            AND candidate_cash.business_id = candidate.business_id
            AND candidate_cash.node_id = candidate.node_id
            AND candidate_cash.local_sequence =
                    candidate.local_sequence
            AND predecessor_cash.resulting_cash_shift_version <
                    candidate_cash.resulting_cash_shift_version
            AND (
                cash_predecessor.operation_id IS NULL OR
                -- A movement Cloud terminally rejected never
                -- reaches its drawer; its successors present the
                -- compensated version (see PresentCompensatedCashVersion).
                cash_predecessor.transport_state NOT IN (
                    'acked', 'rejected', 'dependency_rejected'))
            -- Simple trust: one quarantined or retried after a
            -- Cloud answer, and the movements behind it in its
            -- order, hold only that order, not the shift, at once.
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS parked_order
                WHERE $releasedQuarantineBeforeUtc IS NOT NULL
                  AND parked_order.business_id = cash_predecessor.business_id
                  AND parked_order.aggregate_type = cash_predecessor.aggregate_type
                  AND parked_order.aggregate_id = cash_predecessor.aggregate_id
                  AND parked_order.local_sequence <= cash_predecessor.local_sequence
                  AND (parked_order.transport_state = 'quarantined' OR
                       (parked_order.transport_state = 'pending'
                        AND parked_order.source_kind = 'local-current'
                        AND parked_order.retry_count >= 1
                        AND parked_order.last_error_code IS NOT NULL
                        AND substr(parked_order.last_error_code, 1, 5) <> 'edge_'
                        AND parked_order.last_error_code <> 'local_current_dispatch_claim_expired')))
""";
            // Adds a second exemption, only for payment.cash-created candidates. It applies to a
            // cash predecessor that is pending, never retried, has no attempts, was last updated
            // at or before the cutoff, and is itself held back. Held back means an earlier
            // non-acked, unsettled command exists in its order, or a causal prerequisite is
            // missing or neither acked nor settled-rejected.
            if (releasedQuarantineBeforeUtc is not null)
            {
                commandText +=
"""

            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS parked_cash
                WHERE candidate.command_type = 'payment.cash-created'
                  AND parked_cash.operation_id = cash_predecessor.operation_id
              AND parked_cash.transport_state = 'pending'
              AND parked_cash.retry_count = 0
              AND parked_cash.updated_at_utc <= $parkedDeferredBeforeUtc
              AND NOT EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dispatch_attempts AS parked_cash_attempt
                  WHERE parked_cash_attempt.operation_id = parked_cash.operation_id)
              AND (
                  EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_journal AS parked_cash_head
                      WHERE parked_cash_head.business_id = parked_cash.business_id
                        AND parked_cash_head.aggregate_type = parked_cash.aggregate_type
                        AND parked_cash_head.aggregate_id = parked_cash.aggregate_id
                        AND parked_cash_head.local_sequence < parked_cash.local_sequence
                        AND parked_cash_head.transport_state <> 'acked'
                        AND NOT (
                            parked_cash_head.transport_state IN ('rejected', 'dependency_rejected')
                            AND parked_cash_head.cloud_receipt_id IS NULL
                            AND parked_cash_head.next_attempt_at_utc IS NULL))
                  OR EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_dependencies AS parked_cash_dependency
                      LEFT JOIN hybrid_edge_command_v2_journal AS parked_cash_prerequisite
                        ON parked_cash_prerequisite.operation_id =
                            parked_cash_dependency.prerequisite_operation_id
                      WHERE parked_cash_dependency.operation_id = parked_cash.operation_id
                        AND parked_cash_dependency.dependency_kind = 'causal'
                        AND (
                            parked_cash_prerequisite.operation_id IS NULL OR
                            (parked_cash_prerequisite.transport_state <> 'acked'
                             AND NOT (
                                 parked_cash_prerequisite.transport_state IN ('rejected', 'dependency_rejected')
                                 AND parked_cash_prerequisite.cloud_receipt_id IS NULL
                                 AND parked_cash_prerequisite.next_attempt_at_utc IS NULL))))))
""";
                // Bound only here because $parkedDeferredBeforeUtc appears only in the clause just
                // appended.
                AddParameter(command, "$parkedDeferredBeforeUtc", releasedQuarantineBeforeUtc);
            }
            // The two closing parentheses end the cash-movement NOT EXISTS and the AND group
            // around the cash test. Ordering by local_sequence with LIMIT 1 returns the earliest
            // unblocked command.
            commandText +=
"""

))
ORDER BY candidate.local_sequence
LIMIT 1;
""";
            command.CommandText = commandText;
            AddParameter(command, "$sourceKind", "local-current");
            AddParameter(command, "$now", nowText);
            // $releasedQuarantineBeforeUtc is always bound, as NULL when there is no cutoff,
            // because the parked-order clause is part of every query. That clause's IS NOT NULL
            // test turns the exemption off when no cutoff is given.
            AddParameter(
                command,
                "$releasedQuarantineBeforeUtc",
                releasedQuarantineBeforeUtc ?? (object)DBNull.Value);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
                // Column 12 is source_command_blob. A claim cannot be built without it, so a NULL
                // there is treated as corrupt data rather than as an ineligible row.
                if (reader.IsDBNull(12))
                {
                    throw new InvalidDataException(
                        "A local-current payment dispatch candidate has no canonical body.");
                }
                // TryReadStoredBlob splits the stored blob into the payment bytes and the
                // local-result bytes. The stored blob is zeroed on both the failure and success
                // paths. Only the two outputs live on, inside the returned candidate.
                var sourceBytes = (byte[])reader.GetValue(12);
                if (!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(
                        sourceBytes,
                        out var paymentBytes,
                        out var localResultBytes))
                {
                    CryptographicOperations.ZeroMemory(sourceBytes);
                    throw new InvalidDataException(
                        "A local-current payment dispatch candidate has invalid source evidence.");
                }
                CryptographicOperations.ZeroMemory(sourceBytes);
                // Arguments follow the SELECT column order. aggregate_id fills the order stable
                // sync id and expected_aggregate_version fills the expected order revision.
                return new LocalCurrentPaymentDispatchCandidate(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt64(3),
                    reader.GetInt32(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetString(7),
                    reader.GetInt32(8),
                    reader.GetString(9),
                    reader.GetInt64(10),
                    reader.GetString(11),
                    paymentBytes,
                    localResultBytes);
            }
        }
    }

    /// <summary>
    /// Moves one row from pending to dispatching and records the claim: attempt id, token hash,
    /// dispatcher and expiry. It clears next_attempt_at_utc and last_error_code and adds one to
    /// retry_count. For example, a row at retry_count 0 holds 1 while dispatching.
    /// </summary>
    private static async Task MarkLocalCurrentPaymentDispatchingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string attemptId,
        string claimTokenSha256,
        string dispatcherId,
        string expiresAtUtc,
        string nowText,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
"""
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'dispatching',
    retry_count = retry_count + 1,
    next_attempt_at_utc = NULL,
    last_error_code = NULL,
    source_dispatch_attempt_id = $attemptId,
    source_dispatch_claim_token_sha256 = $claimTokenSha256,
    source_dispatcher_id = $dispatcherId,
    source_dispatch_expires_at_utc = $expiresAtUtc,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND source_kind = $sourceKind
  AND transport_state = 'pending';
""";
            AddParameter(command, "$attemptId", attemptId);
            AddParameter(command, "$claimTokenSha256", claimTokenSha256);
            AddParameter(command, "$dispatcherId", dispatcherId);
            AddParameter(command, "$expiresAtUtc", expiresAtUtc);
            AddParameter(command, "$updatedAtUtc", nowText);
            AddParameter(command, "$operationId", operationId);
            AddParameter(command, "$sourceKind", "local-current");
            // The pending-state filter means a row already claimed or changed in this transaction
            // updates nothing. That throws, and the caller rolls back the batch.
            var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            if (affected != 1)
            {
                throw new InvalidDataException(
                    "The local-current payment was not claimed exactly once.");
            }
        }
    }
}
