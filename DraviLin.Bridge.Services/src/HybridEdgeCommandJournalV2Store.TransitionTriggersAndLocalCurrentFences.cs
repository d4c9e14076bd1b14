/*
 * Builds and installs temporary versions of the journal's transport transition trigger, checks
 * acknowledgement and fence evidence for local-current orders and payments, and reads payment
 * rebase requeue counters. A trigger is changed in three steps: ReadTransitionTriggerAsync reads
 * its stored SQL, one of the two Create methods splices in a closed extra branch, and
 * ReplaceTransportTransitionTriggerAsync drops and recreates it inside the caller's transaction.
 * The ACK path rebuilds a dispatch claim from a journal row, ties it to the stored hashes and
 * source JSON, and zeroes every sensitive buffer afterwards. The fence checks resolve a
 * predecessor row, read the local-current order at the required revision, and count later journal
 * rows for the same order.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store :
    IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Reads the stored CREATE TRIGGER text for the named trigger from sqlite_master within the
    /// caller's transaction, so later steps see the definition as that transaction sees it.
    /// </summary>
    private static async Task<string> ReadTransitionTriggerAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string triggerName, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = 'trigger'
  AND name = $triggerName;
""";
        AddParameter(command, "$triggerName", triggerName);
        // ExecuteScalarAsync yields null when no trigger row matches and DBNull when the sql
        // column is NULL, and both fail the string pattern, so a missing trigger and an empty
        // definition throw the same error.
        if (await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) is not string sql ||
            string.IsNullOrWhiteSpace(sql))
        {
            throw new InvalidDataException(
                "The journal transport transition trigger is unavailable.");
        }
        return sql;
    }

    /// <summary>
    /// Normalizes CRLF to LF, checks the guard's shape, then replaces its single "AND NOT (" with
    /// an opening that starts with the closed requeue branch followed by OR. The original inner
    /// condition becomes the second alternative, so the result reads "AND NOT (branch OR
    /// original)", and an update matching the branch is excluded from the guard just as one
    /// matching the original inner condition is.
    /// </summary>
    private static string CreateTemporaryQuarantinedPaymentRecoveryGuard(
        string original)
    {
        // The original guard is fixed production SQL. Evaluate the exact
        // closed quarantine conditions directly so the surrounding transition
        // request cannot broaden them. SQLite triggers do not provide a
        // per-statement privilege boundary.
        string normalized = original.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Requires exactly one "AND NOT (": IndexOf equals LastIndexOf only when there is a single
        // occurrence. With two occurrences, Replace would inject the branch at both places, so
        // that text is rejected as unsupported.
        if (!normalized.Contains("AND NOT (", StringComparison.Ordinal) ||
            normalized.IndexOf("AND NOT (", StringComparison.Ordinal) !=
                normalized.LastIndexOf("AND NOT (", StringComparison.Ordinal) ||
            !normalized.Contains("BEFORE UPDATE OF transport_state",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The quarantine transition guard shape is unsupported.");
        }
        // Inside the branch, a manual-created mismatch qualifies only at retry_count 1. A
        // cash-created mismatch qualifies up to retry_count 3, and the cash state or register
        // codes qualify at any count. Example: a cash mismatch at retry 3 may move to 4, and once
        // it is at 4 the branch no longer matches. Every accepted update must also clear the next
        // attempt, dispatch, ACK, receipt and watermark columns.
        return normalized.Replace("AND NOT (",
            """
AND NOT (
  (OLD.source_kind = 'local-current' AND
   ((OLD.command_type = 'payment.manual-created' AND
     OLD.last_error_code = 'pos_payment_local_current_result_mismatch') OR
    (OLD.command_type = 'payment.cash-created' AND
     OLD.last_error_code IN (
        'pos_payment_local_current_result_mismatch',
        'pos_payment_cash_state_changed',
        'pos_payment_cash_register_changed'))) AND
   NEW.last_error_code = 'local_current_cash_reconciliation_requeued' AND
   (OLD.retry_count = 1 OR (
       OLD.command_type = 'payment.cash-created' AND
       OLD.last_error_code IN ('pos_payment_cash_state_changed',
          'pos_payment_cash_register_changed')) OR (
       OLD.command_type = 'payment.cash-created' AND
       OLD.last_error_code = 'pos_payment_local_current_result_mismatch' AND
       OLD.retry_count <= 3)) AND
   NEW.retry_count = OLD.retry_count + 1 AND
   NEW.next_attempt_at_utc IS NULL AND
   NEW.source_dispatch_attempt_id IS NULL AND
   NEW.source_dispatch_claim_token_sha256 IS NULL AND
   NEW.source_dispatcher_id IS NULL AND
   NEW.source_dispatch_expires_at_utc IS NULL AND
   NEW.source_ack_response_blob IS NULL AND
   NEW.cloud_receipt_id IS NULL AND
   NEW.server_watermark IS NULL AND
   NEW.acked_at_utc IS NULL)
  OR
""",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks that the text creates TransportTransitionTriggerName, fires BEFORE UPDATE OF
    /// transport_state and contains "WHEN NOT (". It then inserts an OR branch just before the last
    /// ')' that precedes the final BEGIN line. In SQLite the trigger body runs only when its WHEN
    /// condition holds, so an update that matches the added branch makes the NOT false and skips
    /// the body.
    /// </summary>
    private static string CreateTemporaryCashRecoveryTransitionTrigger(
        string original)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(original);
        // The production guard is a fixed literal, not caller-controlled SQL.
        // Keep the recovery widening outside that literal with exact, closed
        // predicates so no statement can temporarily permit a broader mutation.
        string normalized = original.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!normalized.Contains(
                $"CREATE TRIGGER {TransportTransitionTriggerName}",
                StringComparison.Ordinal) ||
            !normalized.Contains(
                "BEFORE UPDATE OF transport_state",
                StringComparison.Ordinal) ||
            !normalized.Contains("WHEN NOT (", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The journal transport transition trigger shape is unsupported.");
        }
        // After normalization, BEGIN must start a line. A result of -1 (not found) or 0 (no text
        // before it) is rejected.
        int beginOffset = normalized.LastIndexOf("\nBEGIN", StringComparison.Ordinal);
        if (beginOffset <= 0)
        {
            throw new InvalidDataException(
                "The journal transport transition trigger boundary is unavailable.");
        }
        // Searches backwards from the character just before the newline, so the ')' found is the
        // last one in the text between the WHEN condition and BEGIN.
        int closeOffset = normalized.LastIndexOf(')', beginOffset - 1);
        if (closeOffset <= 0)
        {
            throw new InvalidDataException(
                "The journal transport transition trigger condition is unavailable.");
        }
        // Insert places the branch before that ')', so it joins the existing parenthesised
        // condition. In the quarantined case, AND binds tighter than OR, so "retry_count = 1 OR
        // cash-created AND retry_count <= 3" reads as (retry 1) OR (cash and retry at most 3). A
        // manual-created row therefore qualifies only at retry 1, and a cash-created row qualifies
        // up to retry 3.
        return normalized.Insert(
            closeOffset,
            """

            OR (OLD.transport_state IN ('rejected', 'quarantined') AND
    NEW.transport_state = 'pending' AND
    OLD.source_kind = 'local-current' AND
    ((OLD.transport_state = 'rejected' AND
      OLD.command_type = 'payment.cash-created' AND
      OLD.last_error_code IN (
        'edge_pos_payment_manual_current_business_inactive',
        'pos_payment_online_required_cash-claim-state-mismatch',
        'pos_payment_online_required_cash-claim-binding-mismatch',
        'pos_payment_created_at_invalid')) OR
     (OLD.transport_state = 'rejected' AND
      OLD.command_type = 'payment.manual-created' AND
      OLD.last_error_code = 'edge_pos_payment_manual_current_business_inactive') OR
     (OLD.transport_state = 'quarantined' AND
      OLD.last_error_code = 'pos_payment_local_current_result_mismatch' AND
      (OLD.retry_count = 1 OR
       OLD.command_type = 'payment.cash-created' AND OLD.retry_count <= 3) AND
      OLD.command_type IN ('payment.manual-created',
        'payment.cash-created')) OR
     (OLD.transport_state = 'quarantined' AND
      OLD.command_type = 'payment.cash-created' AND
      OLD.last_error_code IN ('pos_payment_cash_state_changed',
        'pos_payment_cash_register_changed'))) AND
    NEW.last_error_code =
        'local_current_cash_reconciliation_requeued' AND
    NEW.retry_count = OLD.retry_count + 1 AND
    NEW.next_attempt_at_utc IS NULL AND
    NEW.cloud_receipt_id IS NULL AND
    NEW.server_watermark IS NULL AND
    NEW.acked_at_utc IS NULL AND
    NEW.source_dispatch_attempt_id IS NULL AND
    NEW.source_dispatch_claim_token_sha256 IS NULL AND
    NEW.source_dispatcher_id IS NULL AND
    NEW.source_dispatch_expires_at_utc IS NULL)
""");
    }

    /// <summary>
    /// Sends the drop and the create as a single command text on the caller's transaction. Because
    /// SQLite DDL is transactional, rolling back that transaction also restores the previous
    /// trigger. TrimEnd followed by TrimEnd(';') removes trailing whitespace and then trailing
    /// semicolons, so the appended ';' leaves exactly one terminator on the CREATE statement.
    /// </summary>
    private static async Task ReplaceTransportTransitionTriggerAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string triggerName,
        string triggerSql, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
DROP TRIGGER IF EXISTS {triggerName};
{triggerSql.TrimEnd().TrimEnd(';')};
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Targets the journal's standard transport transition trigger name. Callers that need another
    /// trigger use the overload that takes a name.
    /// </summary>
    private static Task ReplaceTransportTransitionTriggerAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string triggerSql, CancellationToken cancellationToken)
    {
        return ReplaceTransportTransitionTriggerAsync(
            connection, transaction, TransportTransitionTriggerName,
            triggerSql, cancellationToken);
    }

    // The generic projector must not touch the adapter domain. Only a terminal
    // acknowledgement that contains the edge's exact operational result unlocks
    // the separate local-current projection, and that acknowledgement must also
    // match the exact non-secret claim captured with the pending row.
    private static (string ResponseBytesSha256, string BusinessDay)
        ReadLocalCurrentTerminalAckEvidence(
            SqliteDataReader reader, string transportState, int businessId,
            string nodeId, string deviceId, string userId, int roleVersion)
    {
        // Only acked rows carry terminal evidence to check, so any other state returns (null,
        // null) without reading the row. The acked path returns (null, null) as well. It reports a
        // failed check only by throwing InvalidDataException.
        if (transportState != "acked")
        {
            return (null, null);
        }
        // Enumerable.Range(20, 8) yields the columns 20 through 27, and every one of them must be
        // non-null. Column 28 must be null, column 29 must be "order", and columns 18 and 19 must
        // be null; otherwise the row is rejected before any BLOB is read.
        if (Enumerable.Range(20, 8).Any(reader.IsDBNull) ||
            !reader.IsDBNull(28) ||
            reader.GetString(29) != "order" ||
            !reader.IsDBNull(18) ||
            !reader.IsDBNull(19))
        {
            throw InvalidLocalCurrentOperationalAck();
        }
        // Column 20 holds the raw ACK bytes and column 22 holds the stored claim blob. Both are
        // zeroed in the finally block whether or not validation succeeds.
        var responseBytes = (byte[])reader.GetValue(20);
        var storedClaimBytes = (byte[])reader.GetValue(22);
        // Every BLOB read here may carry sensitive bytes. The pending claim
        // bytes and the ACK bytes are zeroed once validation has finished.
        byte[] canonicalPaymentJsonUtf8 = Array.Empty<byte>();
        byte[] canonicalResultJsonUtf8 = null;
        try
        {
            // The stored blob must split into the canonical payment JSON and a non-empty canonical
            // local result. A missing or empty result is treated the same as an unreadable blob.
            if (!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1
                    .TryReadStoredBlob(
                        storedClaimBytes, out canonicalPaymentJsonUtf8,
                        out canonicalResultJsonUtf8) ||
                canonicalResultJsonUtf8 is not { Length: > 0 })
            {
                throw InvalidLocalCurrentOperationalAck();
            }

            // Rebuild the closed, non-secret correlation tuple from the same
            // row and let the contract validator authenticate the terminal ACK
            // against the exact captured request.
            var claim = new HybridEdgeLocalCurrentPaymentDispatchClaimV1(
                reader.GetString(0), reader.GetString(1),
                reader.GetString(7),
                reader.GetInt64(8),
                businessId, nodeId,
                deviceId, userId, roleVersion,
                reader.GetString(25),
                reader.GetInt64(26),
                reader.GetString(17),
                canonicalPaymentJsonUtf8,
                string.Empty, string.Empty,
                string.Empty,
                    canonicalResultJsonUtf8);
            // Passes column 11 as the command type, 23 as the command hash, 24 as the payload
            // hash, 27 as the creation time, 21 as the response hash and the column 20 bytes as
            // the ACK. A mismatch throws InvalidDataException.
            ValidateLocalCurrentOperationalAck(claim,
                reader.GetString(11), reader.GetString(23),
                reader.GetString(24), reader.GetString(27),
                responseBytes, reader.GetString(21));
            return (null, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseBytes);
            CryptographicOperations.ZeroMemory(storedClaimBytes);
            CryptographicOperations.ZeroMemory(canonicalPaymentJsonUtf8);
            if (canonicalResultJsonUtf8 is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalResultJsonUtf8);
            }
        }
    }

    /// <summary>
    /// Checks the ACK in a fixed order: size limits, the ACK hash against responseSha256, the
    /// canonical payment hash against commandSha256, the source JSON against the claim, and finally
    /// the parsed response against the claim. Parse and validation exceptions of the listed kinds
    /// are wrapped in one InvalidDataException. The InvalidDataException thrown directly here is
    /// not among those kinds, so it propagates unwrapped.
    /// </summary>
    internal static void ValidateLocalCurrentOperationalAck(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        string commandType, string commandSha256, string payloadSha256,
        string createdAtUtc, byte[] ack, string responseSha256)
    {
        byte[] transport = Array.Empty<byte>();
        try
        {
            // The size checks come first, so no hashing or parsing runs on oversized input. The
            // ACK limit is 96 * 1024 = 98,304 bytes, and the local result limit is 16 * 1024 =
            // 16,384 bytes. The hash comparisons use FixedTimeSha256Equals.
            if (ack is not { Length: > 0 and <= 96 * 1024 } ||
                claim.CanonicalPaymentJsonUtf8 is not
                    { Length: > 0 and <= MaximumCanonicalPaymentOperationBytes } ||
                claim.CanonicalLocalResultJsonUtf8 is not
                    { Length: > 0 and <= 16 * 1024 } ||
                !FixedTimeSha256Equals(ComputeSha256(ack), responseSha256) ||
                !FixedTimeSha256Equals(
                    ComputeSha256(claim.CanonicalPaymentJsonUtf8),
                    commandSha256) ||
                !HasExactLocalCurrentAckSource(
                    claim, commandType, payloadSha256, createdAtUtc))
            {
                throw InvalidLocalCurrentOperationalAck();
            }

            // Parse may throw JsonException or FormatException. Those are caught below and turned
            // into the common invalid-evidence error.
            var response =
                HybridEdgeLocalCurrentPaymentIngestResponseV1.Parse(ack);
            transport = ValidateAckedLocalCurrentResponse(claim,
                new HybridEdgeLocalCurrentPaymentDispatchCompletionV1(
                    HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Acked,
                    response.ReasonCode, null, response));
        }
        catch (Exception exception)
            when (exception is ArgumentException or JsonException
                or InvalidOperationException or FormatException or OverflowException)
        {
            throw new InvalidDataException(
                "The local-current operational ACK evidence is invalid.", exception);
        }
        finally
        {
            // transport starts as an empty array, so zeroing is valid even when validation throws
            // before it is assigned.
            CryptographicOperations.ZeroMemory(transport);
        }
    }

    /// <summary>
    /// Parses the canonical payment JSON, hashes the raw text of its "payload" object and compares
    /// that hash with payloadSha256. It then checks the remaining fields in one of two shapes,
    /// chosen by command type. Any command type other than reversed, refunded, manual-created or
    /// cash-created returns false. Malformed JSON throws JsonException, which
    /// ValidateLocalCurrentOperationalAck wraps.
    /// </summary>
    private static bool HasExactLocalCurrentAckSource(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        string commandType, string payloadSha256, string createdAtUtc)
    {
        using JsonDocument document =
            JsonDocument.Parse(claim.CanonicalPaymentJsonUtf8);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("payload", out JsonElement payload) ||
            payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // GetRawText returns the payload's JSON text as it appears in the source document, so the
        // hash covers that text rather than a re-serialized form.
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload.GetRawText());
        try
        {
            if (!FixedTimeSha256Equals(
                    ComputeSha256(payloadBytes), payloadSha256))
            {
                return false;
            }

            // Reversal and refund sources are full operational command envelopes. Every envelope
            // field must match the claim, the branch must be null, and both version numbers must
            // be 1.
            if (commandType is "payment.reversed" or "payment.refunded")
            {
                HybridEdgeOperationalCommandEnvelope source =
                    HybridEdgeOperationalCommandEnvelope.Parse(
                        claim.CanonicalPaymentJsonUtf8);
                // The creation time is compared as text, after formatting with the journal
                // fingerprint's timestamp format, against the stored createdAtUtc string.
                return source.CommandType == commandType &&
                    source.CommandContractVersion == 1 &&
                    source.PayloadSchemaVersion == 1 &&
                    source.OperationId == claim.OperationId &&
                    source.IdempotencyKey == claim.IdempotencyKey &&
                    source.AggregateType == "order" &&
                    source.AggregateId == claim.OrderStableSyncId &&
                    source.ExpectedAggregateVersion ==
                        claim.ExpectedOrderRevision &&
                    source.Actor.BusinessId == claim.BusinessId &&
                    source.Actor.BranchId is null &&
                    source.Actor.NodeId == claim.NodeId &&
                    source.Actor.DeviceId == claim.DeviceId &&
                    source.Actor.UserId == claim.UserId &&
                    source.Actor.RoleVersion == claim.RoleVersion &&
                    HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                        source.CreatedAtUtc) == createdAtUtc;
            }

            // Created payments must have exactly the allowed root property set, and both the
            // operation type and entity id must match the claim. baseVersion is compared as an
            // invariant-culture string. Example: expected revision 42 must appear as "42" in
            // baseVersion and as the integer 42 in payload.expectedOrderVersion.
            return commandType is
                    "payment.manual-created" or "payment.cash-created" &&
                HasExactProperties(
                    root, LocalCurrentPaymentRootProperties) &&
                TryReadString(root, "operationType", out string operationType) &&
                operationType == commandType &&
                TryReadString(root, "operationId", out string operationId) &&
                operationId == claim.OperationId &&
                TryReadString(root, "entityType", out string entityType) &&
                entityType == "payment" &&
                TryReadString(root, "entityId", out string paymentId) &&
                paymentId == claim.OperationId &&
                TryReadString(root, "idempotencyKey", out string idempotencyKey) &&
                idempotencyKey == claim.IdempotencyKey &&
                root.GetProperty("branchId").ValueKind == JsonValueKind.Null &&
                root.GetProperty("schemaVersion").TryGetInt32(out int schemaVersion) &&
                schemaVersion == 1 &&
                TryReadString(root, "baseVersion", out string baseVersion) &&
                baseVersion == claim.ExpectedOrderRevision.ToString(
                    CultureInfo.InvariantCulture) &&
                TryReadString(root, "createdAtUtc", out string rootCreatedAt) &&
                rootCreatedAt == createdAtUtc &&
                TryReadString(payload, "orderSyncId", out string orderSyncId) &&
                orderSyncId == claim.OrderStableSyncId &&
                payload.TryGetProperty("expectedOrderVersion", out JsonElement expectedVersion) &&
                expectedVersion.TryGetInt64(out long expected) &&
                expected == claim.ExpectedOrderRevision;
        }
        finally
        {
            // The payload copy is zeroed on every path, including the early false returns.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Uses the same message as the wrapped error in ValidateLocalCurrentOperationalAck, so callers
    /// see one message for every invalid-evidence case.
    /// </summary>
    private static InvalidDataException InvalidLocalCurrentOperationalAck() =>
        new("The local-current operational ACK evidence is invalid.");

    /// <summary>
    /// Accepts a stored gap only for branchless order commands, and only when the evidence
    /// evaluator supports the transactional interface. The predecessor recorded in the stored
    /// binding must still match its local sequence and expected version and be in a live transport
    /// state. The local-current order must project at exactly the command's expected version. Later
    /// journal rows for that order must either be absent or pass
    /// HasVerifiedCorrectedOrderTailAsync.
    /// </summary>
    private async Task<bool> HasVerifiedStoredLocalCurrentOrderGapAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command, StoredBinding stored,
        CancellationToken cancellationToken)
    {
        if (command.AggregateType != "order" ||
            command.BranchId is not null ||
            _kernelEvidenceEvaluator is not
                IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator)
        {
            return false;
        }

        // requireExpectedVersion is false here because the expected version is compared with the
        // stored binding on the next line.
        PaymentPredecessorBinding fencedPredecessor =
            await ResolvePaymentPredecessorAsync(
                    connection, transaction, command,
                    stored.RequiredPredecessorOperationId,
                    requireExpectedVersion: false, cancellationToken)
                .ConfigureAwait(false);
        if (fencedPredecessor is null ||
            fencedPredecessor.LocalSequence !=
                stored.RequiredPredecessorLocalSequence ||
            fencedPredecessor.ExpectedAggregateVersion !=
                stored.RequiredPredecessorExpectedAggregateVersion ||
            fencedPredecessor.TransportState is not
                ("pending" or "dispatching" or "ack_uncertain" or "acked"))
        {
            return false;
        }

        var orderProjections = new LocalCurrentOrderStore(
                _database, null, null, null, null, null);
        // The null-forgiving .Value assumes the command has an expected version. A null one throws
        // InvalidOperationException at this point.
        var currentOrder = await orderProjections.ReadAsync(
                connection, transaction,
                new LocalCurrentOrderKey(
                    command.BusinessId, command.NodeId, command.AggregateId),
                requiredRevision: command.ExpectedAggregateVersion!.Value,
                cancellationToken)
            .ConfigureAwait(false);
        if (!LocalCurrentOrderStore.TryCreateOperationalProjection(
                currentOrder, out PosOpenOrderSnapshot projection) ||
            projection is null ||
            projection.Version != command.ExpectedAggregateVersion)
        {
            return false;
        }

        await using SqliteCommand newer = connection.CreateCommand();
        newer.Transaction = transaction;
        // Counts journal rows for this order that come after the fence sequence. Rows in rejected
        // or dependency_rejected state are not counted, and neither are acked receipt print
        // requests.
        newer.CommandText = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId AND node_id = $nodeId
  AND aggregate_type = 'order' AND aggregate_id = $orderId
  AND local_sequence > $fenceSequence
  AND transport_state NOT IN ('rejected', 'dependency_rejected')
  AND NOT (command_type = 'receipt.print-requested' AND transport_state = 'acked');
""";
        newer.Parameters.AddWithValue("$businessId", command.BusinessId);
        newer.Parameters.AddWithValue("$nodeId", command.NodeId);
        newer.Parameters.AddWithValue("$orderId", command.AggregateId);
        newer.Parameters.AddWithValue(
            "$fenceSequence", stored.RequiredPredecessorLocalSequence);
        // COUNT(*) comes back as a long. Any other result type is treated as unverified rather
        // than as zero.
        if (await newer.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) is not long countObject)
        {
            return false;
        }
        // A count of zero proves the gap on its own. Otherwise the later rows must pass the
        // corrected-tail check.
        return countObject == 0 ||
            await HasVerifiedCorrectedOrderTailAsync(
                connection, transaction, command, stored, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Works like the stored-gap check, but uses the live aggregate fence: the fence's latest
    /// operation is the proposed predecessor. The command's version must also show a strict gap
    /// over the fence's latest expected version. Any failed condition returns false rather than
    /// throwing.
    /// </summary>
    private async Task<bool> HasVerifiedLocalCurrentOrderFenceAdvanceAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command, AggregateFence fence,
        CancellationToken cancellationToken)
    {
        if (command.AggregateType != "order" ||
            command.BranchId is not null ||
            fence is null ||
            command.ExpectedAggregateVersion is not { } version ||
            !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion, version) ||
            _kernelEvidenceEvaluator is not
                IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator)
        {
            return false;
        }

        PaymentPredecessorBinding proposedPredecessor =
            await ResolvePaymentPredecessorAsync(
                    connection, transaction, command,
                    fence.LatestOperationId,
                    requireExpectedVersion: false, cancellationToken)
                .ConfigureAwait(false);
        if (proposedPredecessor is null ||
            proposedPredecessor.LocalSequence != fence.LatestLocalSequence ||
            proposedPredecessor.ExpectedAggregateVersion !=
                fence.LatestExpectedAggregateVersion ||
            proposedPredecessor.TransportState is not
                ("pending" or "dispatching" or "ack_uncertain" or "acked"))
        {
            return false;
        }

        var orderProjections = new LocalCurrentOrderStore(
                _database, null, null, null, null, null);
        LocalCurrentOrderReadResult currentOrder =
            await orderProjections.ReadAsync(
                    connection, transaction,
                    new LocalCurrentOrderKey(
                        command.BusinessId, command.NodeId, command.AggregateId),
                    requiredRevision: version, cancellationToken)
                .ConfigureAwait(false);
        if (!LocalCurrentOrderStore.TryCreateOperationalProjection(
                currentOrder, out PosOpenOrderSnapshot projection) ||
            projection is null ||
            projection.Version != version)
        {
            return false;
        }

        await using SqliteCommand lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId AND node_id = $nodeId
  AND aggregate_type = 'order' AND aggregate_id = $orderId
  AND local_sequence > $fenceSequence
  AND transport_state NOT IN ('rejected', 'dependency_rejected')
  AND NOT (command_type = 'receipt.print-requested' AND transport_state = 'acked');
""";
        lookup.Parameters.AddWithValue("$businessId", command.BusinessId);
        lookup.Parameters.AddWithValue("$nodeId", command.NodeId);
        lookup.Parameters.AddWithValue("$orderId", command.AggregateId);
        lookup.Parameters.AddWithValue(
            "$fenceSequence", fence.LatestLocalSequence);
        if (await lookup.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) is not long superseded)
        {
            return false;
        }
        // As with the stored gap, any later rows must pass HasVerifiedCorrectedOrderTailAsync
        // against this fence.
        return superseded == 0 ||
            await HasVerifiedCorrectedOrderTailAsync(
                    connection, transaction, command, fence, cancellationToken)
                .ConfigureAwait(false);
    }

    private async Task<bool> HasVerifiedLocalCurrentPaymentFenceAdvanceAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        LocalCurrentAggregateFence fence, CancellationToken cancellationToken)
    {
        // Requires a strict version gap over the fence and a live fence head before reading the
        // order.
        if (!HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                request.ExpectedOrderRevision) ||
            !await IsLiveLocalCurrentPaymentFenceHeadAsync(
                    connection, transaction, request, fence, cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }
        var orderProjections = new LocalCurrentOrderStore(
            _database, null, null, null, null, null);
        LocalCurrentOrderReadResult logical =
            await orderProjections.ReadAsync(
                    connection, transaction,
                    new LocalCurrentOrderKey(
                        request.BusinessId, request.NodeId,
                        request.OrderStableSyncId),
                    requiredRevision: request.ExpectedOrderRevision,
                    cancellationToken)
                .ConfigureAwait(false);
        // Only a historical capture whose revision, generation and watermark
        // match the request may serve as the predecessor proof below.
        if (logical.SourceKind != "historical-api-domain-v1")
        {
            return false;
        }
        // The logical revision must equal the requested revision, the generation id and watermark
        // must not be blank, and the operational projection's version must match too. A null
        // snapshot fails through the ?. comparison.
        if (logical.LogicalCanonicalRevision !=
                request.ExpectedOrderRevision ||
            string.IsNullOrWhiteSpace(logical.SourceGenerationId) ||
            string.IsNullOrWhiteSpace(logical.SourceWatermark) ||
            !LocalCurrentOrderStore.TryCreateOperationalProjection(
                logical, out PosOpenOrderSnapshot snapshot) ||
            snapshot?.Version != request.ExpectedOrderRevision)
        {
            return false;
        }
        await using SqliteCommand newer = connection.CreateCommand();
        newer.Transaction = transaction;
        // Uses the same later-row filter as the order checks, but here any later row fails the
        // advance, because this method has no corrected-tail fallback.
        newer.CommandText = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId AND node_id = $nodeId
  AND aggregate_type = 'order' AND aggregate_id = $orderId
  AND local_sequence > $fenceSequence
  AND transport_state NOT IN ('rejected', 'dependency_rejected')
  AND NOT (command_type = 'receipt.print-requested'
           AND transport_state = 'acked');
""";
        AddParameter(newer, "$businessId", request.BusinessId);
        AddParameter(newer, "$nodeId", request.NodeId);
        AddParameter(newer, "$orderId", request.OrderStableSyncId);
        AddParameter(newer, "$fenceSequence", fence.LatestLocalSequence);
        object count = await newer.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(count, CultureInfo.InvariantCulture) == 0;
    }

    /// <summary>
    /// The fence head counts as live only when exactly one row matches the fence's operation, order
    /// coordinates, null branch, local sequence and expected version, and that row is pending,
    /// dispatching, ack_uncertain or acked.
    /// </summary>
    private async Task<bool> IsLiveLocalCurrentPaymentFenceHeadAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        LocalCurrentAggregateFence fence, CancellationToken cancellationToken)
    {
        await using SqliteCommand predecessor = connection.CreateCommand();
        predecessor.Transaction = transaction;
        predecessor.CommandText = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal
WHERE operation_id = $operationId
  AND business_id = $businessId AND node_id = $nodeId
  AND branch_id IS NULL AND aggregate_type = 'order'
  AND aggregate_id = $orderId
  AND local_sequence = $fenceSequence
  AND expected_aggregate_version = $fenceVersion
  AND transport_state IN (
      'pending', 'dispatching', 'ack_uncertain', 'acked');
""";
        AddParameter(predecessor, "$operationId", fence.LatestOperationId);
        AddParameter(predecessor, "$businessId", request.BusinessId);
        AddParameter(predecessor, "$nodeId", request.NodeId);
        AddParameter(predecessor, "$orderId", request.OrderStableSyncId);
        AddParameter(predecessor, "$fenceSequence", fence.LatestLocalSequence);
        AddParameter(predecessor, "$fenceVersion",
            fence.LatestExpectedAggregateVersion);
        object count = await predecessor.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(count, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// A dependency fence means the receiving kernel observed a newer local
    /// projection. This live fence supplies the retained row chain for
    /// validation. This method is read-only and all coordinates remain
    /// parameters.
    /// </summary>
    private async Task<string>
        TryResolveLocalCurrentPaymentSecondaryAdvanceAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        LocalCurrentAggregateFence fence, CancellationToken cancellationToken)
    {
        // A fence whose head row is no longer live returns null without attempting chain
        // resolution.
        if (!await IsLiveLocalCurrentPaymentFenceHeadAsync(
                connection, transaction, request, fence, cancellationToken)
            .ConfigureAwait(false))
        {
            return null;
        }
        // The local-current fence is converted into the generic aggregate fence for order
        // aggregates. The result is the resolved chain's operation id, or null when no chain is
        // found.
        VerifiedSecondaryAggregateFenceRecovery? binding =
            await TryResolveVerifiedSecondaryAggregateChainAsync(
                    connection, transaction, request.BusinessId,
                    request.NodeId, "order", request.OrderStableSyncId,
                    new AggregateFence(
                        fence.LatestOperationId, fence.LatestLocalSequence,
                        fence.LatestExpectedAggregateVersion),
                    request.ExpectedOrderRevision, long.MaxValue,
                    cancellationToken, false)
                .ConfigureAwait(false);
        return binding?.OperationId;
    }

    /// <summary>Pure classifier for the read-only journal snapshot.</summary>
    internal static bool IsOnCloudMoneyConflict(string reasonCode) =>
        reasonCode is not null && OnCloudMoneyConflictCodes.Contains(
            reasonCode, StringComparer.Ordinal);

    /// <summary>
    /// Always reports not spent when simple trust is inactive. Otherwise the stored counter is
    /// compared with MaximumTotalPaymentRebaseRequeues using &gt;=.
    /// </summary>
    public async Task<bool> IsMoneyRequeueSpentAsync(
        string operationId, CancellationToken cancellationToken = default)
    {
        if (!IsSimpleTrustActive)
        {
            return false;
        }
        return await ReadMoneyRequeueCountAsync(
                operationId, cancellationToken).ConfigureAwait(false) >=
            MaximumTotalPaymentRebaseRequeues;
    }

    /// <summary>
    /// Returns 0 for a blank operation id without opening a connection. Otherwise it reads the
    /// counter stored under the prefixed key on a fresh connection outside any transaction.
    /// </summary>
    public async Task<int> ReadMoneyRequeueCountAsync(
        string operationId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(operationId))
        {
            return 0;
        }
        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        await using SqliteCommand select = connection.CreateCommand();
        // COALESCE turns a missing metadata row into 0. CAST(value AS INTEGER) turns stored text
        // such as '2' into 2.
        select.CommandText = """
SELECT COALESCE((SELECT CAST(value AS INTEGER) FROM local_node_metadata WHERE key = $key), 0);
""";
        AddParameter(select, "$key", PaymentRebaseRequeueKeyPrefix + operationId);
        object result = await select.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // checked narrowing throws OverflowException when the stored value does not fit in an int.
        return checked((int)Convert.ToInt64(
            result, CultureInfo.InvariantCulture));
    }


    /// <summary>
    /// The source journal and its immutable order/tag/current-cash capture are
    /// opened together in one deferred transaction.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentRebaseCandidateV1> ReadPaymentRebaseCandidateAsync(
        int businessId, string nodeId, CancellationToken cancellationToken = default)
    {
        // An inactive trust mode, a non-positive business id or a blank node id yields null before
        // any database work.
        if (!IsSimpleTrustActive || businessId <= 0 || string.IsNullOrWhiteSpace(nodeId))
        {
            return null;
        }
        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Passing true starts a deferred transaction, so the journal and its capture are read from
        // one consistent snapshot.
        await using SqliteTransaction transaction = connection.BeginTransaction(true);
        // The current UTC time is obtained once here and passed into the transactional overload.
        return await ReadPaymentRebaseCandidateAsync(
                connection, transaction, businessId, nodeId,
                RequireStrictUtcNow("local-current payment rebase"),
                cancellationToken)
            .ConfigureAwait(false);
    }
}
