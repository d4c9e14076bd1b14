/*
 * Journals local-current payment commands in SQLite and hands pending ones out to dispatchers.
 * Every helper takes the caller's connection and transaction and binds them to its command, so all
 * journal, fence and event writes commit or roll back together. The append helpers check the
 * migration marker, look up earlier rows by operation id or idempotency key to tell an exact retry
 * from a conflict, and read the order's aggregate fence. They then insert the journal row, advance
 * the fence with a compare-and-set update and record a realtime event. ClaimNextPendingAsync holds
 * the writer queue and an immediate transaction while it expires stale claims, picks a candidate
 * and marks it dispatching, and publishes status events only after commit.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
        IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Counts schema_migrations rows carrying the marker id and returns true only when the count is
    /// exactly 1, so a missing marker gives false.
    /// </summary>
    private static async Task<bool> HasLocalCurrentSourceSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        marker.Parameters.AddWithValue(
            "$id",
            "20260912_0142_hybrid_edge_command_journal_local_current_source_v1");
        var applied = await marker
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(applied, CultureInfo.InvariantCulture) == 1L;
    }

    /// <summary>
    /// Guard run before journal reads and writes: it throws InvalidOperationException instead of
    /// letting later queries run against a database without the migration marker.
    /// </summary>
    private static async Task RequireLocalCurrentSourceSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (!await HasLocalCurrentSourceSchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "The source-aware primary journal migration is not applied.");
        }
    }

    /// <summary>
    /// Returns every journal row that matches either the operation id or the idempotency key,
    /// ordered by local_sequence. A single lookup therefore finds both an exact replay and a row
    /// that collides on only one of the two keys. The list can be empty or hold more than one row.
    /// </summary>
    private static async Task<List<LocalCurrentPaymentStoredIdentity>>
        ReadLocalCurrentPaymentIdentityAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string operationId,
            string idempotencyKey,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT source_kind,
                   receipt_id,
                   local_sequence,
                   operation_id,
                   idempotency_key,
                   command_type,
                   business_id,
                   node_id,
                   device_id,
                   user_id,
                   role_version,
                   aggregate_id,
                   expected_aggregate_version,
                   created_at_utc,
                   command_sha256,
                   command_payload_sha256,
                   kernel_canonical_input_hash,
                   deterministic_result_hash,
                   source_command_blob
            FROM hybrid_edge_command_v2_journal
            WHERE operation_id = $operationId
               OR idempotency_key = $idempotencyKey
            ORDER BY local_sequence;
            """;
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$idempotencyKey", idempotencyKey);
        var entries = new List<LocalCurrentPaymentStoredIdentity>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals map by position onto the record's constructor, so any change to the SELECT
            // list must be matched here. Ordinals 6 and 10 are read as Int32, ordinals 2 and 12 as
            // Int64, and only source_command_blob (18) turns NULL into null.
            entries.Add(new LocalCurrentPaymentStoredIdentity(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt32(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9),
                reader.GetInt32(10),
                reader.GetString(11),
                reader.GetInt64(12),
                reader.GetString(13),
                reader.GetString(14),
                reader.GetString(15),
                reader.GetString(16),
                reader.GetString(17),
                reader.IsDBNull(18) ? null : (byte[])reader.GetValue(18)));
        }
        return entries;
    }

    /// <summary>
    /// A stored row counts as a retry only when every field matches the request. Text is compared
    /// ordinally, the aggregate id against OrderStableSyncId, the expected version against
    /// ExpectedOrderRevision, and the four hashes through FixedTimeSha256Equals. The source blob
    /// must also be present and equivalent. The &amp;&amp; chain stops at the first mismatch and
    /// returns false.
    /// </summary>
    private static bool IsExactLocalCurrentPaymentRetry(
        LocalCurrentPaymentStoredIdentity stored,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        LocalCurrentPaymentAppendBinding binding)
    {
        // Starts as an empty array so the finally block always has something to zero, even if
        // building the expected blob throws.
        var expectedSourceCommandBlob = Array.Empty<byte>();
        try
        {
            // The expected blob is rebuilt from the request before any field is compared, so it is
            // created even when an early field already differs.
            expectedSourceCommandBlob = CreateStoredSourceCommandBlob(request);
            // Only rows whose source_kind is "local-current" can qualify, so a row written by
            // another source with the same ids is never treated as a retry.
            return string.Equals(stored.SourceKind, "local-current", StringComparison.Ordinal)
                   && string.Equals(stored.OperationId, request.OperationId, StringComparison.Ordinal)
                   && string.Equals(stored.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)
                   && string.Equals(stored.CommandType, request.CommandType, StringComparison.Ordinal)
                   && stored.BusinessId == request.BusinessId
                   && string.Equals(stored.NodeId, request.NodeId, StringComparison.Ordinal)
                   && string.Equals(stored.DeviceId, request.DeviceId, StringComparison.Ordinal)
                   && string.Equals(stored.UserId, request.UserId, StringComparison.Ordinal)
                   && stored.RoleVersion == request.RoleVersion
                   && string.Equals(stored.AggregateId, request.OrderStableSyncId, StringComparison.Ordinal)
                   && stored.ExpectedAggregateVersion == request.ExpectedOrderRevision
                   && string.Equals(
                       stored.CreatedAtUtc,
                       HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                           request.CreatedAtUtc),
                       StringComparison.Ordinal)
                   && FixedTimeSha256Equals(stored.CommandSha256, binding.CommandSha256)
                   && FixedTimeSha256Equals(
                       stored.CommandPayloadSha256, binding.CommandPayloadSha256)
                   && FixedTimeSha256Equals(
                       stored.KernelCanonicalInputHash,
                       request.KernelCanonicalInputSha256)
                   && FixedTimeSha256Equals(
                       stored.DeterministicResultHash, request.ResultSha256)
                   && stored.SourceCommandBlob is not null
                   && IsEquivalentStoredSourceCommandBlob(
                       stored.SourceCommandBlob,
                       expectedSourceCommandBlob,
                       request);
        }
        finally
        {
            // Wipes the rebuilt blob whether the comparison returned true, returned false or
            // threw.
            CryptographicOperations.ZeroMemory(expectedSourceCommandBlob);
        }
    }

    /// <summary>
    /// Accepts a byte-for-byte match first. Failing that, it accepts one narrower case: the request
    /// carries a non-empty canonical local result, the stored blob parses and holds no result. Only
    /// the payment bytes are then compared, so a row stored without a result still matches a retry
    /// that now includes one. FixedTimeEquals returns false when lengths differ.
    /// </summary>
    private static bool IsEquivalentStoredSourceCommandBlob(
        byte[] storedSourceCommandBlob,
        byte[] expectedSourceCommandBlob,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        if (CryptographicOperations.FixedTimeEquals(
                storedSourceCommandBlob, expectedSourceCommandBlob))
        {
            return true;
        }
        // The property pattern rejects both a null and an empty result, and an unparsable stored
        // blob also ends in false.
        if (request.CanonicalLocalResultJsonUtf8 is not { Length: > 0 }
            || !HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(
                storedSourceCommandBlob,
                out var storedCanonicalPayment,
                out var storedCanonicalResult)
            || storedCanonicalResult is not null)
        {
            return false;
        }
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                storedCanonicalPayment,
                request.CanonicalPaymentJsonUtf8);
        }
        finally
        {
            // Clears the payment bytes parsed out of the stored blob once they have been compared.
            CryptographicOperations.ZeroMemory(storedCanonicalPayment);
        }
    }

    /// <summary>
    /// Reads the fence row for the order aggregate of one business. It returns null when no row
    /// exists yet, which the fence-advance step treats as the case that needs an INSERT instead of
    /// an UPDATE.
    /// </summary>
    private static async Task<LocalCurrentAggregateFence?>
        ReadLocalCurrentAggregateFenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string orderStableSyncId,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT latest_operation_id,
                   latest_local_sequence,
                   latest_expected_aggregate_version
            FROM hybrid_edge_command_v2_aggregate_fences
            WHERE business_id = $businessId
              AND aggregate_type = 'order'
              AND aggregate_id = $aggregateId
            LIMIT 1;
            """;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$aggregateId", orderStableSyncId);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new LocalCurrentAggregateFence(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.GetInt64(2))
            : null;
    }

    /// <summary>
    /// True when any journal row for this order is still live, meaning its transport_state is
    /// anything other than 'rejected' or 'dependency_rejected'. Rejected rows alone give false.
    /// </summary>
    private static async Task<bool> HasLiveLocalCurrentAggregateJournalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal
                WHERE business_id = $businessId
                  AND aggregate_type = 'order'
                  AND aggregate_id = $aggregateId
                  AND transport_state NOT IN (
                      'rejected',
                      'dependency_rejected'));
            """;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$aggregateId", orderStableSyncId);
        return Convert.ToInt64(await command
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false)) != 0L;
    }

    /// <summary>
    /// The previous revision must be non-negative and below long.MaxValue, so adding 1 cannot
    /// overflow. The request must then be exactly one higher. Example: previous 4 accepts 5 and
    /// rejects 4 or 6, and a previous of -1 or long.MaxValue rejects everything.
    /// </summary>
    private static bool HasContiguousLocalCurrentRevision(
        long previousRevision,
        long requestedRevision) =>
        previousRevision >= 0L
        && previousRevision < long.MaxValue
        && requestedRevision == previousRevision + 1L;

    /// <summary>
    /// Uses the injected factory so receipt ids can be controlled. Guid.Empty is refused, and the
    /// id is stored in hyphenated "D" text form.
    /// </summary>
    private string CreateLocalCurrentReceiptId()
    {
        var receiptId = _receiptIdFactory();
        if (receiptId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "The local-current journal receipt factory returned an empty UUID.");
        }
        return receiptId.ToString("D");
    }

    /// <summary>
    /// Writes one pending row with retry_count 0, aggregate_type 'order', contract version 1 and
    /// source_kind "local-current". Branch, lease, protection, dispatch and acknowledgement columns
    /// start as NULL. RETURNING hands back the new local_sequence, and a result of zero or below is
    /// raised as InvalidDataException.
    /// </summary>
    private static async Task<long> InsertLocalCurrentPaymentJournalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        LocalCurrentPaymentAppendBinding binding,
        byte[] sourceCommandBlob,
        string? predecessorOperationId,
        string receiptId,
        string updatedAtUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO hybrid_edge_command_v2_journal (
                receipt_id,
                operation_id,
                idempotency_key,
                source_kind,
                command_type,
                business_id,
                branch_id,
                node_id,
                device_id,
                user_id,
                user_scope_sha256,
                role_version,
                command_contract_version,
                engine_version,
                aggregate_type,
                aggregate_id,
                expected_aggregate_version,
                predecessor_operation_id,
                created_at_utc,
                permission_lease_id,
                fencing_epoch,
                capability_token_sha256,
                cloud_bridge_device_id,
                bridge_token_id,
                parent_principal_lease_id,
                request_fingerprint_sha256,
                command_protection_key_id,
                protected_command_sha256,
                protected_command_blob,
                source_command_blob,
                source_ack_response_blob,
                source_dispatch_attempt_id,
                source_dispatch_claim_token_sha256,
                source_dispatcher_id,
                source_dispatch_expires_at_utc,
                command_sha256,
                command_payload_sha256,
                kernel_canonical_input_hash,
                deterministic_result_hash,
                transport_state,
                retry_count,
                next_attempt_at_utc,
                last_error_code,
                response_sha256,
                response_signing_key_id,
                response_signature,
                canonical_response_body,
                cloud_receipt_id,
                server_watermark,
                acked_at_utc,
                updated_at_utc)
            VALUES (
                $receiptId,
                $operationId,
                $idempotencyKey,
                $sourceKind,
                $commandType,
                $businessId,
                NULL,
                $nodeId,
                $deviceId,
                $userId,
                $userScopeSha256,
                $roleVersion,
                $commandContractVersion,
                $engineVersion,
                'order',
                $aggregateId,
                $expectedAggregateVersion,
                $predecessorOperationId,
                $createdAtUtc,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                $sourceCommandBlob,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                $commandSha256,
                $commandPayloadSha256,
                $kernelCanonicalInputSha256,
                $deterministicResultHash,
                'pending',
                0,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                NULL,
                $updatedAtUtc)
            RETURNING local_sequence;
            """;
        AddParameter(command, "$receiptId", receiptId);
        AddParameter(command, "$operationId", request.OperationId);
        AddParameter(command, "$idempotencyKey", request.IdempotencyKey);
        AddParameter(command, "$sourceKind", "local-current");
        AddParameter(command, "$commandType", request.CommandType);
        AddParameter(command, "$businessId", request.BusinessId);
        AddParameter(command, "$nodeId", request.NodeId);
        AddParameter(command, "$deviceId", request.DeviceId);
        AddParameter(command, "$userId", request.UserId);
        // Guid.ParseExact with "D" throws FormatException unless UserId is in hyphenated GUID
        // form, so a malformed user id stops the insert here.
        AddParameter(command, "$userScopeSha256", EdgeUserScopeV1.ComputeSha256(
            Guid.ParseExact(request.UserId, "D")));
        AddParameter(command, "$roleVersion", request.RoleVersion);
        AddParameter(command, "$commandContractVersion", 1);
        AddParameter(command, "$engineVersion", LocalCurrentPaymentEngineVersion);
        AddParameter(command, "$aggregateId", request.OrderStableSyncId);
        AddParameter(command, "$expectedAggregateVersion", request.ExpectedOrderRevision);
        // The object? cast lets ?? combine a string with DBNull.Value, so a missing predecessor is
        // stored as SQL NULL.
        AddParameter(command, "$predecessorOperationId", predecessorOperationId ?? (object?)DBNull.Value);
        // Uses the same formatter that IsExactLocalCurrentPaymentRetry uses when it compares
        // created_at_utc, so a replayed request produces identical text.
        AddParameter(command, "$createdAtUtc",
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(request.CreatedAtUtc));
        AddParameter(command, "$sourceCommandBlob", sourceCommandBlob);
        AddParameter(command, "$commandSha256", binding.CommandSha256);
        AddParameter(command, "$commandPayloadSha256", binding.CommandPayloadSha256);
        AddParameter(command, "$kernelCanonicalInputSha256", request.KernelCanonicalInputSha256);
        AddParameter(command, "$deterministicResultHash", request.ResultSha256);
        AddParameter(command, "$updatedAtUtc", updatedAtUtc);
        var scalar = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        var localSequence = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
        if (localSequence <= 0)
        {
            throw new InvalidDataException(
                "The local-current payment was not journaled exactly once.");
        }
        return localSequence;
    }

    /// <summary>
    /// The first fence for an order is inserted. Later fences are updated only where all three
    /// previous values still match what was read, which is a compare-and-set. If another writer has
    /// moved the fence in between, zero rows change and the method throws. Example: read (A, 7, 3),
    /// write (B, 9, 4), which succeeds only while the row is still (A, 7, 3).
    /// </summary>
    private static async Task AdvanceLocalCurrentAggregateFenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        LocalCurrentAggregateFence? previous,
        long localSequence,
        string updatedAtUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = previous is null
            ? """
            INSERT INTO hybrid_edge_command_v2_aggregate_fences (
                business_id,
                aggregate_type,
                aggregate_id,
                latest_operation_id,
                latest_local_sequence,
                latest_expected_aggregate_version,
                updated_at_utc)
            VALUES (
                $businessId,
                $aggregateType,
                $aggregateId,
                $latestOperationId,
                $latestLocalSequence,
                $latestExpectedAggregateVersion,
                $updatedAtUtc);
            """
            : """
            UPDATE hybrid_edge_command_v2_aggregate_fences
            SET latest_operation_id = $latestOperationId,
                latest_local_sequence = $latestLocalSequence,
                latest_expected_aggregate_version =
                    $latestExpectedAggregateVersion,
                updated_at_utc = $updatedAtUtc
            WHERE business_id = $businessId
              AND aggregate_type = $aggregateType
              AND aggregate_id = $aggregateId
              AND latest_operation_id = $previousOperationId
              AND latest_local_sequence = $previousLocalSequence
              AND latest_expected_aggregate_version =
                  $previousExpectedAggregateVersion;
            """;
        AddParameter(command, "$businessId", request.BusinessId);
        AddParameter(command, "$aggregateType", "order");
        AddParameter(command, "$aggregateId", request.OrderStableSyncId);
        AddParameter(command, "$latestOperationId", request.OperationId);
        AddParameter(command, "$latestLocalSequence", localSequence);
        AddParameter(command, "$latestExpectedAggregateVersion", request.ExpectedOrderRevision);
        AddParameter(command, "$updatedAtUtc", updatedAtUtc);
        // The previous-value parameters exist only in the UPDATE form, so they are bound only when
        // a previous fence was read.
        if (previous is not null)
        {
            AddParameter(command, "$previousOperationId", previous.LatestOperationId);
            AddParameter(command, "$previousLocalSequence", previous.LatestLocalSequence);
            AddParameter(command, "$previousExpectedAggregateVersion",
                previous.LatestExpectedAggregateVersion);
        }
        var changed = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // Requiring exactly one changed row covers a lost compare-and-set race in the UPDATE
        // branch.
        if (changed != 1)
        {
            throw new InvalidDataException(
                "The local-current payment aggregate fence did not advance exactly once.");
        }
    }

    /// <summary>
    /// Builds an order/payment realtime event for this operation and appends it through the durable
    /// event store in the same transaction, with publish set to true and the payment payload hash
    /// attached. The write result is returned to the caller.
    /// </summary>
    private static Task<LocalNodeDurableEventWriteResult> AppendLocalCurrentPaymentRealtimeEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        long localSequence,
        string commandPayloadSha256,
        CancellationToken cancellationToken)
    {
        var realtime = new LocalNodeRealtimeEvent(
            "order",
            "payment",
            request.OrderStableSyncId,
            request.OperationId,
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            request.CommandType,
            request.ExpectedOrderRevision.ToString(CultureInfo.InvariantCulture),
            localSequence,
            request.CreatedAtUtc,
            request.CreatedAtUtc,
            0L);
        return LocalNodeDurableEventStore.AppendLocalOperationAsync(
            connection,
            transaction,
            realtime,
            publish: true,
            payloadCanonicalHash: commandPayloadSha256,
            cancellationToken);
    }

    public async Task<HybridEdgeLocalCurrentPaymentDispatchClaimV1?> ClaimNextPendingAsync(
        string dispatcherId,
        CancellationToken cancellationToken = default)
    {
        // The dispatcher id is validated before any connection or lock is taken.
        ValidateBoundedIdentity(
            dispatcherId,
            MaximumRebasedOrders,
            nameof(dispatcherId));
        // The time is captured once, and the same text is used for claim expiry, candidate
        // selection, the status event and the dispatching mark, so all of them agree.
        var now = RequireStrictUtcNow("local-current payment dispatch");
        var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The writer queue is taken before the transaction starts and held until the method
        // returns, which serialises this claim with other queued writers.
        using var _ = await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken)
            .ConfigureAwait(false);
        // Passing deferred: false begins an immediate transaction, so the write lock is held from
        // the candidate read through the dispatching mark.
        await using var transaction = connection.BeginTransaction(deferred: false);
        // The flag ensures the catch block rolls back only when commit has not happened. A failure
        // while publishing after commit is rethrown without attempting a rollback.
        var committed = false;
        try
        {
            await RequireLocalCurrentSourceSchemaAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Stale claims are expired inside the same transaction before the candidate query
            // runs. The status events this produces are held back until commit.
            var expiredStatusEvents = await ExpireLocalCurrentClaimsAsync(
                    connection,
                    transaction,
                    nowText,
                    cancellationToken,
                    false)
                .ConfigureAwait(false);
            var candidate = await ReadNextLocalCurrentPaymentCandidateAsync(
                    connection,
                    transaction,
                    nowText,
                    null,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
            // Even with nothing to claim, the transaction is committed so that expiry changes
            // persist and their events can be published.
            if (candidate is null)
            {
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                committed = true;
                PublishCommitted(expiredStatusEvents);
                return null;
            }

            // A fresh attempt id and 32 random bytes are generated for each claim. Only the
            // SHA-256 of the token is kept and returned, and the raw bytes are zeroed.
            var attemptId = Guid.NewGuid();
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
            // Example: with now at 10:00:00 and a BatchClaimLifetime of 30 seconds, the claim
            // expires at 10:00:30.
            var expiresAt = now.Add(_dispatchWorkerOptions.BatchClaimLifetime);
            var expiresAtText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(expiresAt);
            // The "dispatching" status event is recorded for the candidate's receipt before the
            // row is marked, and both writes sit in the same transaction.
            var dispatchStatusEvent = await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    candidate.ReceiptId,
                    candidate.BusinessId,
                    candidate.NodeId,
                    "dispatching",
                    nowText,
                    cancellationToken)
                .ConfigureAwait(false);
            await MarkLocalCurrentPaymentDispatchingAsync(
                    connection,
                    transaction,
                    candidate.OperationId,
                    attemptId.ToString("D"),
                    claimTokenSha256,
                    dispatcherId,
                    expiresAtText,
                    nowText,
                    cancellationToken)
                .ConfigureAwait(false);
            // Events are published only after commit, so listeners never see a status for a claim
            // that was rolled back.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            PublishCommitted(expiredStatusEvents);
            PublishCommitted(dispatchStatusEvent);

            // The claim combines the candidate's stored fields with the hashed token, attempt id
            // and dispatcher id written by MarkLocalCurrentPaymentDispatchingAsync.
            return new HybridEdgeLocalCurrentPaymentDispatchClaimV1(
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
                candidate.CanonicalLocalResultJsonUtf8);
        }
        catch
        {
            if (!committed)
            {
                // CancellationToken.None keeps a cancelled caller from skipping the rollback, and
                // the original exception is then rethrown.
                await transaction.RollbackAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            }
            throw;
        }
    }
}
