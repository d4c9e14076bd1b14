/*
 * Moves a quarantined receipt-print command back to pending under a hashed recovery authorization
 * row, checks whether such a recovered command was later acknowledged, and decides whether a
 * replayed append or operational envelope is an exact duplicate of what the journal holds or a
 * conflict. Recovery and replay resolution each run in one SQLite transaction, either opened here
 * with deferred set to false or passed in by a caller, and the two entry points that write hold a
 * writer-queue turn for the whole call. Quarantine, authorization rows, status events and journal
 * updates commit together, and any captured status event is published only after that commit.
 * Decrypted commands, serialized payloads and protected blobs are zeroed in finally blocks once
 * each check ends.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using CryptographicOperations = System.Security.Cryptography.CryptographicOperations;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Writes the authorization row that pins a recovery to the stored command's identity and
    /// hashes, the admission record, the envelope hash, the print evidence hash and the retry count
    /// at authorization time. It shares the caller's transaction, so if a later recovery step
    /// throws, the rollback removes this row with everything else.
    /// </summary>
    private static async Task InsertReceiptAdmissionRecoveryAuthorizationAsync(SqliteConnection connection,
        SqliteTransaction transaction,
        StoredBinding stored,
        HybridEdgeOperationAdmissionV3 admission,
        string operationalEnvelopeSha256,
        string printEvidenceSha256,
        string authorizedAtUtc,
        string authorizationSha256,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The columns hold every value that ComputeReceiptAdmissionRecoveryAuthorizationSha256
        // hashes, so authorization_sha256 can be recomputed from the row alone.
        command.CommandText = """
INSERT INTO hybrid_edge_receipt_admission_quarantine_recoveries_v1 (
    operation_id, receipt_id, local_sequence, command_sha256,
    command_payload_sha256, admission_record_sha256,
    operational_envelope_sha256, print_evidence_sha256,
    prior_retry_count, authorized_at_utc, authorization_sha256)
VALUES (
    $operationId, $receiptId, $localSequence, $commandSha256,
    $commandPayloadSha256, $admissionRecordSha256,
    $operationalEnvelopeSha256, $printEvidenceSha256,
    $retryCount, $authorizedAtUtc, $authorizationSha256);
""";
        AddParameter(command, "$operationId", stored.OperationId);
        AddParameter(command, "$receiptId", stored.ReceiptId);
        AddParameter(command, "$localSequence", stored.LocalSequence);
        AddParameter(command, "$commandSha256", stored.CommandSha256);
        AddParameter(command, "$commandPayloadSha256", stored.CommandPayloadSha256);
        AddParameter(command, "$admissionRecordSha256", admission.AdmissionRecordSha256);
        AddParameter(command, "$operationalEnvelopeSha256", operationalEnvelopeSha256);
        AddParameter(command, "$printEvidenceSha256", printEvidenceSha256);
        // Stored as prior_retry_count; candidates are only chosen with retry_count above zero, so
        // this value is at least 1 here.
        AddParameter(command, "$retryCount", stored.RetryCount);
        AddParameter(command, "$authorizedAtUtc", authorizedAtUtc);
        AddParameter(command, "$authorizationSha256", authorizationSha256);
        // Exactly one inserted row is required; any other count is treated as invalid recovery
        // evidence and reaches the caller's rollback.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw InvalidReceiptAdmissionRecovery();
    }

    /// <summary>
    /// Builds a newline-separated preimage that starts with a fixed
    /// "receipt-admission-quarantine-recovery-v1" tag, then hashes it with SHA-256 and returns 64
    /// lowercase hex characters. The field order must match the values passed to the insert, or a
    /// hash recomputed from the row would differ. For example, local sequence 7 and retry count 2
    /// appear as the lines "7" and "2".
    /// </summary>
    private static string ComputeReceiptAdmissionRecoveryAuthorizationSha256(StoredBinding stored,
        HybridEdgeOperationAdmissionV3 admission, string operationalEnvelopeSha256,
        string printEvidenceSha256, string authorizedAtUtc)
    {
        var payload = Encoding.UTF8.GetBytes(
            "receipt-admission-quarantine-recovery-v1\n" +
            stored.OperationId + "\n" +
            stored.ReceiptId + "\n" +
            stored.LocalSequence.ToString() + "\n" +
            stored.CommandSha256 + "\n" +
            stored.CommandPayloadSha256 + "\n" +
            admission.AdmissionRecordSha256 + "\n" +
            operationalEnvelopeSha256 + "\n" +
            printEvidenceSha256 + "\n" +
            stored.RetryCount.ToString() + "\n" +
            authorizedAtUtc);
        try
        {
            return Convert.ToHexStringLower(SHA256.HashData(payload));
        }
        finally
        {
            // The preimage holds identifiers and evidence hashes, so it is wiped once hashing
            // ends, including when hashing throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Every failed recovery check throws this same InvalidDataException, so each one passes
    /// through the catch that rolls back the recovery transaction and then reaches the caller.
    /// </summary>
    private static InvalidDataException InvalidReceiptAdmissionRecovery() =>
        new("The receipt admission quarantine recovery evidence is invalid.");

    /// <summary>
    /// Moves the single quarantined receipt command whose V3 admission failed back to pending,
    /// under an immutable recovery authorization that proves its stored evidence. An authorized
    /// recovery that is not acknowledged yet is reported again, so a restart resumes it. None
    /// when nothing or more than one command qualifies.
    /// </summary>
    internal async Task<HybridEdgeReceiptAdmissionRecoveryResultV1>
        TryRecoverSingleReceiptAdmissionQuarantineAsync(CancellationToken cancellationToken = default)
    {
        // The time is captured once and reused, so the authorization hash, its row, the status
        // event and the journal update all carry the same authorizedAtUtc string.
        var now = RequireStrictUtcNow("receipt admission quarantine recovery");
        // The writer turn is held until the method returns and covers both the resume read and the
        // whole recovery write.
        using var writerTurn = await _database.WriterQueue.AcquireBackgroundAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With deferred set to false, Microsoft.Data.Sqlite begins an immediate transaction, so
        // the write lock is taken up front and the candidate reads and the final update see the
        // same database state.
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Declared outside the try so the finally can zero the protected command blob of whichever
        // binding was read, even when a later check throws.
        StoredBinding? bound = null;
        try
        {
            // First pass: an existing authorization whose journal row is still pending,
            // dispatching or ack_uncertain marks a recovery that committed but did not finish.
            // That recovery is reported again instead of authorizing a new one, and LIMIT 2 is
            // enough to tell one such row from several.
            var resumed = new List<(string OperationId, string TransportState)>(2);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
SELECT journal.operation_id, journal.transport_state
FROM hybrid_edge_receipt_admission_quarantine_recoveries_v1 AS recovery
JOIN hybrid_edge_command_v2_journal AS journal
  ON journal.operation_id = recovery.operation_id
 AND journal.receipt_id = recovery.receipt_id
 AND journal.local_sequence = recovery.local_sequence
WHERE journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain')
ORDER BY journal.local_sequence
LIMIT 2;
""";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    resumed.Add((reader.GetString(0), reader.GetString(1)));
            }
            // Two unfinished recovered commands cannot be told apart, so this throws and the catch
            // rolls the transaction back.
            if (resumed.Count > 1)
                throw new InvalidDataException("The receipt admission quarantine recovery is ambiguous.");
            // Resuming writes nothing, and the commit only ends the read. ack_uncertain maps to
            // AckUncertain; pending and dispatching both map to ReadyToDispatch.
            if (resumed.Count == 1)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new HybridEdgeReceiptAdmissionRecoveryResultV1(
                    resumed[0].TransportState == "ack_uncertain"
                        ? HybridEdgeReceiptAdmissionRecoveryStateV1.AckUncertain
                        : HybridEdgeReceiptAdmissionRecoveryStateV1.ReadyToDispatch,
                    resumed[0].OperationId);
            }

            // Second pass: a candidate must have the current receipt-print shape, be quarantined
            // with exactly the migration's quarantine code, be admitted under V3 and have been
            // retried at least once. It must also have no recovery, dispatch attempt or dispatch
            // claim row yet. The sequence order and LIMIT 2 only separate zero, one and several.
            var candidates = new List<string>(2);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
SELECT journal.operation_id
FROM hybrid_edge_command_v2_journal AS journal
WHERE journal.command_type = 'receipt.print-requested'
  AND journal.command_contract_version = 2
  AND journal.engine_version = 'pos-receipt-print-kernel-v1'
  AND journal.transport_state = 'quarantined'
  AND journal.last_error_code = $quarantineCode
  AND journal.operation_admission_state = 'admitted_v3'
  AND journal.retry_count > 0
  AND NOT EXISTS (
      SELECT 1 FROM hybrid_edge_receipt_admission_quarantine_recoveries_v1 AS recovery
      WHERE recovery.operation_id = journal.operation_id)
  AND NOT EXISTS (
      SELECT 1 FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
      WHERE attempt.operation_id = journal.operation_id)
  AND NOT EXISTS (
      SELECT 1 FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = journal.operation_id)
ORDER BY journal.local_sequence
LIMIT 2;
""";
                AddParameter(command, "$quarantineCode",
                    HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1.QuarantineLastErrorCode);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    candidates.Add(reader.GetString(0));
            }
            // Only a single candidate is recovered; several wait for an operator.
            if (candidates.Count != 1)
            {
                // With zero or several candidates nothing changes; the commit only closes the
                // read.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new HybridEdgeReceiptAdmissionRecoveryResultV1(
                    HybridEdgeReceiptAdmissionRecoveryStateV1.None, null);
            }

            // Assigned to bound at once, so the finally zeroes its protected blob on every later
            // path.
            var stored = await ReadRequiredDispatchBindingAsync(
                connection, transaction, candidates[0], cancellationToken).ConfigureAwait(false);
            bound = stored;
            // The stored row's own integrity evidence must hold before its command is decrypted
            // and used.
            if (!await IsStoredEvidenceValidAsync(connection, transaction, stored, cancellationToken)
                    .ConfigureAwait(false))
                throw InvalidReceiptAdmissionRecovery();
            // The decrypted command must still have the shape the candidate query selected on, and
            // also be an order aggregate with no branch id and a positive expected version; any
            // mismatch aborts the recovery.
            var typedCommand = UnprotectAndVerifyCommand(stored);
            if (!IsCurrentReceipt(typedCommand))
                throw InvalidReceiptAdmissionRecovery();
            // The stored operational envelope is read and checked against the decrypted command;
            // its canonical hash is later recorded in the authorization.
            var operationalEnvelope = await ReadAndVerifyOperationalEnvelopeAsync(
                connection, transaction, stored, typedCommand, cancellationToken).ConfigureAwait(false);
            // The admission proof must still verify against exactly this stored command.
            var dispatchEnvelope = HybridEdgeCommandDispatchEnvelopeV2.Create(
                Guid.NewGuid().ToString("D"),
                CreateBase64UrlSecret(),
                stored.ReceiptId,
                stored.LocalSequence,
                typedCommand,
                stored.CommandSha256,
                new HybridEdgeCommandKernelEvidenceV2(
                    stored.KernelCanonicalInputHash,
                    stored.DeterministicResultHash),
                new HybridEdgeCommandDispatchLeaseBindingV2(
                    stored.PermissionLeaseId,
                    stored.FencingEpoch,
                    stored.CapabilityTokenSha256,
                    stored.RequiredUserPermissionsSha256),
                new HybridEdgeCommandBranchAuthorityBindingV1(
                    stored.BranchAuthorityEpoch,
                    stored.BranchAuthorityDigestSha256));
            // The dispatch envelope built above is used only in this call. It carries a fresh
            // random id and secret, but it also carries the stored command hash, kernel evidence,
            // lease binding and branch-authority binding. The admission result supplies the
            // admission record hash that goes into the authorization.
            var admission = await HybridEdgeOperationAdmissionV3DispatchEvidence.ReadVerifiedAsync(
                    connection, transaction, stored.OperationId, stored.LocalSequence,
                    dispatchEnvelope, operationalEnvelope, cancellationToken)
                .ConfigureAwait(false);
            // The print evidence bound to the operation is required. ExecuteScalarAsync yields
            // null when there is no row, and the as-cast also turns a non-text value into null;
            // both abort the recovery.
            string printEvidenceSha256;
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
SELECT evidence_sha256
FROM hybrid_edge_operation_bound_print_evidence_v1
WHERE operation_id = $operationId;
""";
                AddParameter(command, "$operationId", stored.OperationId);
                printEvidenceSha256 = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string
                    ?? throw InvalidReceiptAdmissionRecovery();
            }
            var operationalEnvelopeSha256 = operationalEnvelope.ComputeCanonicalSha256();
            var authorizedAtUtc = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
            // The authorization is inserted before the journal row moves, in the same transaction,
            // and its hash is computed from exactly the values passed alongside it.
            await InsertReceiptAdmissionRecoveryAuthorizationAsync(
                    connection, transaction, stored, admission, operationalEnvelopeSha256,
                    printEvidenceSha256, authorizedAtUtc,
                    ComputeReceiptAdmissionRecoveryAuthorizationSha256(
                        stored, admission, operationalEnvelopeSha256, printEvidenceSha256, authorizedAtUtc),
                    cancellationToken)
                .ConfigureAwait(false);
            // The pending status event is appended in this transaction; the write result is held
            // back and published only after the commit.
            var written = await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                    connection, transaction, stored.ReceiptId, stored.BusinessId, stored.NodeId,
                    "pending", authorizedAtUtc, cancellationToken)
                .ConfigureAwait(false);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The recovery triggers admit exactly this move, stamped with the authorization
                // time; any other row change is refused.
                command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    last_error_code = $recoveredCode,
    next_attempt_at_utc = NULL,
    updated_at_utc = $authorizedAtUtc
WHERE operation_id = $operationId
  AND receipt_id = $receiptId
  AND local_sequence = $localSequence
  AND transport_state = 'quarantined'
  AND last_error_code = $quarantineCode;
""";
                // Once the state leaves quarantined, the candidate query no longer selects the
                // row, and the authorization row lets the resume pass find it while it is pending.
                AddParameter(command, "$recoveredCode",
                    HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1.RecoveryLastErrorCode);
                AddParameter(command, "$authorizedAtUtc", authorizedAtUtc);
                AddParameter(command, "$operationId", stored.OperationId);
                AddParameter(command, "$receiptId", stored.ReceiptId);
                AddParameter(command, "$localSequence", stored.LocalSequence);
                AddParameter(command, "$quarantineCode",
                    HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1.QuarantineLastErrorCode);
                // Zero rows means the row is no longer quarantined with the quarantine code, so
                // the whole recovery, including the authorization and the status event, is rolled
                // back.
                if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw InvalidReceiptAdmissionRecovery();
            }
            // Publishing runs only after the commit succeeds, so a failure at any earlier step
            // never reaches it.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            PublishCommitted(written);
            return new HybridEdgeReceiptAdmissionRecoveryResultV1(
                HybridEdgeReceiptAdmissionRecoveryStateV1.ReadyToDispatch, stored.OperationId);
        }
        catch
        {
            // A completed transaction has no connection left to roll back.
            if (transaction.Connection is not null)
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The rollback above ignores the caller's token, so a cancelled call still rolls back;
            // the original exception is then rethrown unchanged.
            throw;
        }
        finally
        {
            // Overwrites the protected blob held by the binding on both success and failure.
            if (bound is not null)
                Zero(bound.ProtectedCommandBlob);
        }
    }

    /// <summary>
    /// True only when the recovered receipt command is acked with a signed Cloud response whose
    /// latest dispatch attempt is the terminal acknowledgement that agrees with the journal field
    /// by field.
    /// </summary>
    internal async Task<bool> HasExactRecoveredAppliedAckAsync(
        string operationId,
        CancellationToken cancellationToken = default)
    {
        // A null or blank id is rejected before any database access.
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        // This read uses its own connection with no writer turn and no transaction, so it sees the
        // last committed state.
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The joins require a recovery row whose operation, receipt, sequence and command hash
        // still match the journal. The journal must be acked with response hash, key id,
        // signature, Cloud receipt id and ack time all present. The dispatch attempt with the
        // highest attempt number must be terminal and acked with the same four response values.
        // Because those journal columns are checked for non-null first, IS behaves like equality
        // here. If an earlier attempt was acked but the latest one is not, the result is false.
        command.CommandText = """
SELECT EXISTS (
    SELECT 1
    FROM hybrid_edge_receipt_admission_quarantine_recoveries_v1 AS recovery
    JOIN hybrid_edge_command_v2_journal AS journal
      ON journal.operation_id = recovery.operation_id
     AND journal.receipt_id = recovery.receipt_id
     AND journal.local_sequence = recovery.local_sequence
     AND journal.command_sha256 = recovery.command_sha256
    JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
      ON attempt.operation_id = journal.operation_id
    WHERE recovery.operation_id = $operationId
      AND journal.transport_state = 'acked'
      AND journal.response_sha256 IS NOT NULL
      AND journal.response_signing_key_id IS NOT NULL
      AND journal.response_signature IS NOT NULL
      AND journal.cloud_receipt_id IS NOT NULL
      AND journal.acked_at_utc IS NOT NULL
      AND attempt.attempt_state = 'terminal'
      AND attempt.response_disposition = 'acked'
      AND attempt.response_sha256 IS journal.response_sha256
      AND attempt.response_signing_key_id IS journal.response_signing_key_id
      AND attempt.response_signature IS journal.response_signature
      AND attempt.cloud_receipt_id IS journal.cloud_receipt_id
      AND attempt.attempt_number = (
          SELECT MAX(latest.attempt_number)
          FROM hybrid_edge_command_v2_dispatch_attempts AS latest
          WHERE latest.operation_id = journal.operation_id));
""";
        AddParameter(command, "$operationId", operationId);
        // SELECT EXISTS yields the integer 0 or 1; Convert.ToInt64 reads it whatever boxed integer
        // type the provider returns.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1L;
    }

    /// <summary>
    /// Decides whether the receipt print for this operation may continue, using its payment
    /// side-effect records and the stored print-requested payload. Any missing, mismatching or
    /// unparsable input gives false rather than an exception, except for exception types outside
    /// the listed ones.
    /// </summary>
    private async Task<bool> HasVerifiedReceiptContinuationAsync(SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2? kernelEvidence,
        AggregateFence fence,
        CancellationToken cancellationToken)
    {
        // The payment-posted record must already be emitted; any other status stops the check.
        var posted = await ReadSideEffectRecordAsync(connection, transaction, fence.OperationId,
            ReceiptPrintSideEffect.DatabaseEffectKindId,
            ReceiptPrintSideEffect.PaymentPostedDatabaseEffectKindId, cancellationToken)
            .ConfigureAwait(false);
        if (posted.Status != HybridEdgeDurableSideEffectStatus.Emitted)
        {
            return false;
        }
        var failed = await ReadSideEffectRecordAsync(connection, transaction, fence.OperationId,
            ReceiptPrintSideEffect.DatabaseEffectKindId,
            ReceiptPrintSideEffect.PaymentFailedDatabaseEffectKindId, cancellationToken)
            .ConfigureAwait(false);
        // The payment-failed and receipt-materialized records may each be pending or emitted; any
        // other status returns false.
        if (failed.Status is not (HybridEdgeDurableSideEffectStatus.Pending
            or HybridEdgeDurableSideEffectStatus.Emitted))
            return false;
        var receipt = await ReadSideEffectRecordAsync(connection, transaction, fence.OperationId,
            ReceiptPrintSideEffect.DatabaseEffectKindId,
            ReceiptPrintSideEffect.ReceiptMaterializedDatabaseEffectKindId, cancellationToken)
            .ConfigureAwait(false);
        if (receipt.Status is not (HybridEdgeDurableSideEffectStatus.Pending
            or HybridEdgeDurableSideEffectStatus.Emitted))
            return false;
        // A payment-failed record that is still pending needs remote-presence proof that matches
        // the fence. At least one of the two records must report remote presence emitted, and the
        // posted record's authority epoch must equal the fence's. Both records must also match the
        // fence's authority digest, branch device lease id and branch lease proof hash. When
        // payment-failed is already emitted, this block is skipped.
        if (failed.Status == HybridEdgeDurableSideEffectStatus.Pending)
        {
            if ((posted.RemotePresenceStatus != HybridEdgeDurableSideEffectStatus.Emitted &&
                failed.RemotePresenceStatus != HybridEdgeDurableSideEffectStatus.Emitted) ||
                posted.RemotePresenceAuthorityEpoch != fence.RemotePresenceAuthorityEpoch ||
                !FixedTimeSha256Equals(posted.RemotePresenceAuthorityDigest,
                    fence.RemotePresenceAuthorityDigest) ||
                !FixedTimeSha256Equals(failed.RemotePresenceAuthorityDigest,
                    fence.RemotePresenceAuthorityDigest) ||
                !string.Equals(posted.RemotePresenceBranchDeviceLeaseId,
                    fence.RemotePresenceBranchDeviceLeaseId, StringComparison.Ordinal) ||
                !string.Equals(failed.RemotePresenceBranchDeviceLeaseId,
                    fence.RemotePresenceBranchDeviceLeaseId, StringComparison.Ordinal) ||
                !FixedTimeSha256Equals(posted.RemotePresenceBranchLeaseProofSha256,
                    fence.RemotePresenceBranchLeaseProofSha256) ||
                !FixedTimeSha256Equals(failed.RemotePresenceBranchLeaseProofSha256,
                    fence.RemotePresenceBranchLeaseProofSha256))
            {
                return false;
            }
        }
        // Reads the print-requested payload of the same operation through an inner join with its
        // payment-posted row, so a payload is found only if both rows exist under the receipt
        // effect kind.
        await using var bindingCommand = connection.CreateCommand();
        bindingCommand.Transaction = transaction;
        bindingCommand.CommandText = """
SELECT requested.payload_json
FROM hybrid_edge_payment_side_effects_v1 posted
JOIN hybrid_edge_payment_side_effects_v1 requested
    ON requested.operation_id=posted.operation_id
   AND requested.effect_kind_id=$receiptKind
   AND requested.database_effect_kind_id=$requestedKind
WHERE posted.operation_id=$operationId
  AND posted.effect_kind_id=$receiptKind
  AND posted.database_effect_kind_id=$postedKind;
""";
        AddParameter(bindingCommand, "$operationId", fence.OperationId);
        AddParameter(bindingCommand, "$receiptKind",
            ReceiptPrintSideEffect.DatabaseEffectKindId);
        AddParameter(bindingCommand, "$postedKind",
            ReceiptPrintSideEffect.PaymentPostedDatabaseEffectKindId);
        AddParameter(bindingCommand, "$requestedKind",
            ReceiptPrintSideEffect.PaymentRequestedDatabaseEffectKindId);
        var payloadText = await bindingCommand.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
        // A missing or blank payload stops the check.
        if (string.IsNullOrWhiteSpace(payloadText))
        {
            return false;
        }
        var payloadBytes = Encoding.UTF8.GetBytes(payloadText);
        byte[]? canonicalPayload = null;
        byte[]? commandPayload = null;
        byte[]? commandCanonicalPayload = null;
        try
        {
            // The stored text must already be canonical JSON byte for byte; any payload that
            // canonicalization would change fails here.
            canonicalPayload = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            if (!canonicalPayload.AsSpan().SequenceEqual(payloadBytes))
            {
                return false;
            }
            var requested = HybridEdgePaymentSideEffectQueueV1.ParseReceiptPrintRequestedPayload(
                payloadBytes);
            // The command's payload is serialized again and canonicalized before parsing, so the
            // request comparison works from canonical bytes.
            commandPayload = JsonSerializer.SerializeToUtf8Bytes(command.Payload);
            commandCanonicalPayload = CanonicalJsonV1.CanonicalizeToUtf8(commandPayload);
            var request = HybridEdgePosReceiptPrintRequestV1.Parse(commandCanonicalPayload);
            // The order version is compared with the command's expected aggregate version, and the
            // kernel input hash is compared ordinally with the command's own kernel evidence,
            // which is assumed present here.
            return request is not null &&
                request.BranchId == command.BranchId &&
                request.OrderId == command.AggregateId &&
                request.OrderVersion == command.ExpectedAggregateVersion &&
                request.ReceiptId == requested.ReceiptId &&
                request.PaymentFence.Equals(requested.Fence) &&
                request.KernelCanonicalInputHash.Equals(
                    kernelEvidence!.KernelCanonicalInputHash,
                    StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or InvalidOperationException or FormatException)
        {
            // Only the listed parse and validation exceptions become false; other exception types
            // propagate to the caller.
            return false;
        }
        finally
        {
            // A null array converts to an empty span, so zeroing buffers that were never assigned
            // does nothing.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonicalPayload);
            CryptographicOperations.ZeroMemory(commandPayload);
            CryptographicOperations.ZeroMemory(commandCanonicalPayload);
        }
    }

    /// <summary>
    /// Command-level twin of the recovery candidate filters. It also requires an order aggregate,
    /// no branch id and an expected aggregate version above zero.
    /// </summary>
    private static bool IsCurrentReceipt(HybridEdgeTypedPosCommandV2 command) =>
        command.CommandType == "receipt.print-requested" &&
        command.CommandContractVersion == 2 &&
        command.EngineVersion == "pos-receipt-print-kernel-v1" &&
        command.AggregateType == "order" &&
        command.BranchId is null &&
        command.ExpectedAggregateVersion is > 0;

    /// <summary>
    /// Resolves an operational envelope whose identities are already stored. With no stored rows it
    /// returns null and leaves the caller's transaction open. Otherwise it always commits here and
    /// returns either an exact duplicate, carrying the stored receipt id, sequence and result hash,
    /// or a conflict. An exact identity whose evidence fails, or whose command cannot be decrypted,
    /// is quarantined in that same commit.
    /// </summary>
    private async Task<HybridEdgeCommandJournalV2AppendResult?>
        TryResolveOperationalEnvelopeReplayAsync(SqliteConnection connection,
            SqliteTransaction transaction, IReadOnlyList<StoredBinding> existing,
            HybridEdgeOperationalCommandEnvelope currentEnvelope, CancellationToken cancellationToken,
            bool requireExactCurrentAuthority = false)
    {
        if (existing.Count == 0)
        {
            return null;
        }
        LocalNodeDurableEventWriteResult? quarantineStatusEvent = null;
        // Explicit lifecycle conflicts must have no side effects: neither a
        // plaintext decrypt nor a journal mutation until both durable IDs
        // match exactly.
        var exactIdentity = existing.Count == 1 &&
            string.Equals(existing[0].OperationId, currentEnvelope.OperationId, StringComparison.Ordinal) &&
            string.Equals(existing[0].IdempotencyKey, currentEnvelope.IdempotencyKey, StringComparison.Ordinal);
        // Evidence is read only when there is an exact identity match, so a conflicting identity
        // never triggers the stored-evidence check.
        var storedEvidenceValid = exactIdentity &&
                await IsStoredEvidenceValidAsync(connection, transaction, existing[0], cancellationToken)
                    .ConfigureAwait(false);
        // Decryption and intent comparison run only after the evidence holds; otherwise both flags
        // are false.
        var replay = storedEvidenceValid
            ? await ValidateStoredOperationalEnvelopeReplayAsync(connection, transaction, existing[0],
                    currentEnvelope, cancellationToken, requireExactCurrentAuthority)
                .ConfigureAwait(false)
            : (Decrypted: false, SameIntent: false);
        // A row that matches both ids but fails evidence or decryption is quarantined; a row that
        // decrypts but differs in intent is only reported as a conflict.
        if (exactIdentity && (!storedEvidenceValid || !replay.Decrypted))
        {
            quarantineStatusEvent = await QuarantineAsync(connection, transaction, existing[0].OperationId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        var result = exactIdentity && storedEvidenceValid && replay.Decrypted && replay.SameIntent
            ? new HybridEdgeCommandJournalV2AppendResult(
                HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                existing[0].ReceiptId, existing[0].LocalSequence,
                existing[0].DeterministicResultHash)
            : Conflict(nameof(TryResolveOperationalEnvelopeReplayAsync), 72);
        // The quarantine and the result share one commit; afterwards the captured event, null when
        // nothing was quarantined, is passed to PublishCommitted.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        PublishCommitted(quarantineStatusEvent);
        return result;
    }

    /// <summary>
    /// Treats an envelope as a refund only when it is payment.refunded at contract version 1, its
    /// payload parses as a refund payload, and its writer proof hash equals the payload's
    /// authorization proof hash. Any of the listed parse failures returns false.
    /// </summary>
    private static bool IsPaymentRefundOperationalEnvelope(
        HybridEdgeOperationalCommandEnvelope operationalEnvelope)
    {
        if (!string.Equals(operationalEnvelope.CommandType, "payment.refunded", StringComparison.Ordinal) ||
            operationalEnvelope.CommandContractVersion != 1)
        {
            return false;
        }
        // Both buffers start as empty arrays, so the finally can zero them whether or not
        // serialization ran.
        var utf8 = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            utf8 = JsonSerializer.SerializeToUtf8Bytes(operationalEnvelope.Payload);
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(utf8);
            var payload = HybridEdgePosPaymentRefundPayloadV1.Parse(canonical);
            return FixedTimeSha256Equals(
                operationalEnvelope.Authority.WriterProofSha256,
                payload.AuthorizationProofSha256);
        }
        catch (Exception exception) when (exception is
            ArgumentException or InvalidDataException or InvalidOperationException or
            JsonException or FormatException or OverflowException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            Zero(utf8);
            Zero(canonical);
        }
    }

    /// <summary>
    /// Entry point for replaying an accepted operational envelope. The envelope must agree with the
    /// typed command on type, versions, engine, both ids and the aggregate; otherwise a conflict is
    /// returned before any lock or connection is taken. A null result means nothing is stored under
    /// either id.
    /// </summary>
    internal async Task<HybridEdgeCommandJournalV2AppendResult?>
        ResolveAcceptedOperationalReplayAsync(HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOperationalCommandEnvelope operationalEnvelope,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (operationalEnvelope.CommandType != command.CommandType ||
            operationalEnvelope.CommandContractVersion != command.CommandContractVersion ||
            operationalEnvelope.PayloadSchemaVersion != command.PayloadSchemaVersion ||
            operationalEnvelope.EngineVersion != command.EngineVersion ||
            operationalEnvelope.OperationId != command.OperationId ||
            operationalEnvelope.IdempotencyKey != command.IdempotencyKey ||
            operationalEnvelope.AggregateType != command.AggregateType ||
            operationalEnvelope.AggregateId != command.AggregateId ||
            operationalEnvelope.ExpectedAggregateVersion != command.ExpectedAggregateVersion)
        {
            return Conflict(nameof(ResolveAcceptedOperationalReplayAsync), 62);
        }
        // Held for the whole call. When the resolver returns null, the transaction below is
        // disposed without a commit, so nothing is written.
        using var writerTurn = await _database.WriterQueue.AcquireForegroundAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var connection = await OpenWriteConnectionAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // The stored rows of both identities are what the replay is resolved against.
        var existing = await ReadByIdentityAsync(connection, transaction, operationalEnvelope.OperationId,
                operationalEnvelope.IdempotencyKey, cancellationToken)
            .ConfigureAwait(false);
        return await TryResolveOperationalEnvelopeReplayAsync(connection, transaction,
                existing, operationalEnvelope, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns (Decrypted, SameIntent). If decryption, parsing or envelope verification fails with
    /// a listed exception, it returns (false, false), which the caller quarantines. On success it
    /// returns true plus the intent comparison.
    /// </summary>
    private async Task<(bool Decrypted, bool SameIntent)>
        ValidateStoredOperationalEnvelopeReplayAsync(SqliteConnection connection,
            SqliteTransaction transaction, StoredBinding stored,
            HybridEdgeOperationalCommandEnvelope currentEnvelope, CancellationToken cancellationToken,
            bool requireExactCurrentAuthority)
    {
        byte[]? plaintext = null;
        try
        {
            // The plaintext command is zeroed in the finally whatever the outcome.
            plaintext = UnprotectCommand(stored);
            var command = HybridEdgeTypedPosCommandV2.Parse(plaintext);
            var operationalEnvelope = await ReadAndVerifyOperationalEnvelopeAsync(connection, transaction,
                    stored, command, cancellationToken)
                .ConfigureAwait(false);
            return (true, HasSameOperationalReplayIntent(operationalEnvelope, currentEnvelope, stored,
                requireExactCurrentAuthority));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or InvalidOperationException or CryptographicException or JsonException
            or FormatException or OverflowException)
        {
            return (false, false);
        }
        finally
        {
            Zero(plaintext);
        }
    }

    /// <summary>
    /// Compares the identity fields of the two envelopes, then their authority, then their
    /// canonical payloads. Dependencies must match in the same order, and CreatedAtUtc must be
    /// equal, so a retry that carries a new timestamp is not the same intent.
    /// </summary>
    private static bool HasSameOperationalReplayIntent(HybridEdgeOperationalCommandEnvelope storedEnvelope,
        HybridEdgeOperationalCommandEnvelope currentEnvelope, StoredBinding stored,
        bool requireExactCurrentAuthority)
    {
        if (storedEnvelope.ContractVersion != currentEnvelope.ContractVersion ||
            !string.Equals(storedEnvelope.CommandType, currentEnvelope.CommandType, StringComparison.Ordinal) ||
            storedEnvelope.CommandContractVersion != currentEnvelope.CommandContractVersion ||
            storedEnvelope.PayloadSchemaVersion != currentEnvelope.PayloadSchemaVersion ||
            !string.Equals(storedEnvelope.EngineVersion, currentEnvelope.EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(storedEnvelope.OperationId, currentEnvelope.OperationId, StringComparison.Ordinal) ||
            !string.Equals(storedEnvelope.IdempotencyKey, currentEnvelope.IdempotencyKey, StringComparison.Ordinal) ||
            !string.Equals(storedEnvelope.AggregateType, currentEnvelope.AggregateType, StringComparison.Ordinal) ||
            !string.Equals(storedEnvelope.AggregateId, currentEnvelope.AggregateId, StringComparison.Ordinal) ||
            storedEnvelope.ExpectedAggregateVersion != currentEnvelope.ExpectedAggregateVersion ||
            storedEnvelope.Actor != currentEnvelope.Actor ||
            !storedEnvelope.Dependencies.SequenceEqual(currentEnvelope.Dependencies) ||
            storedEnvelope.CreatedAtUtc != currentEnvelope.CreatedAtUtc)
        {
            return false;
        }
        // The stored envelope holds exact current authority when its epoch and writer proof equal
        // the branch authority recorded on the stored binding.
        var hasExactCurrentAuthority =
            storedEnvelope.Authority.AuthorityEpoch == stored.BranchAuthorityEpoch &&
            FixedTimeSha256Equals(storedEnvelope.Authority.WriterProofSha256,
                stored.BranchAuthorityDigestSha256);
        // Without exact current authority, a replay passes only if both envelopes carry identical
        // authority and are either both cash-shift lifecycle envelopes or both qualifying refunds.
        // Because && binds tighter than ||, the condition reads: differing authority, or neither
        // pairing. For example, two refunds with equal epoch and proof pass, while a lifecycle
        // envelope paired with a refund fails.
        if (!hasExactCurrentAuthority)
        {
            if (!HasSameEnvelopeAuthority(storedEnvelope, currentEnvelope) ||
                (!IsCashShiftLifecycleOperationalEnvelope(storedEnvelope) ||
                    !IsCashShiftLifecycleOperationalEnvelope(currentEnvelope)) &&
                (!IsPaymentRefundOperationalEnvelope(storedEnvelope) ||
                    !IsPaymentRefundOperationalEnvelope(currentEnvelope)))
            {
                return false;
            }
        }
        else if (currentEnvelope.Authority.AuthorityEpoch < storedEnvelope.Authority.AuthorityEpoch)
        {
            return false;
        }
        else if (requireExactCurrentAuthority &&
            (currentEnvelope.Authority.AuthorityEpoch != storedEnvelope.Authority.AuthorityEpoch ||
             !FixedTimeSha256Equals(currentEnvelope.Authority.WriterProofSha256,
                storedEnvelope.Authority.WriterProofSha256)))
        {
            return false;
        }
        byte[]? storedUtf8 = null;
        byte[]? currentUtf8 = null;
        byte[]? storedCanonical = null;
        byte[]? currentCanonical = null;
        try
        {
            // Both payloads are serialized again and canonicalized, so equal content compares as
            // equal bytes.
            storedUtf8 = JsonSerializer.SerializeToUtf8Bytes(storedEnvelope.Payload);
            currentUtf8 = JsonSerializer.SerializeToUtf8Bytes(currentEnvelope.Payload);
            storedCanonical = CanonicalJsonV1.CanonicalizeToUtf8(storedUtf8);
            currentCanonical = CanonicalJsonV1.CanonicalizeToUtf8(currentUtf8);
            return HasSameOperationalReplayPayload(storedEnvelope, currentEnvelope,
                storedCanonical, currentCanonical);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or JsonException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            Zero(storedUtf8);
            Zero(currentUtf8);
            Zero(storedCanonical);
            Zero(currentCanonical);
        }
    }

    private static bool HasSameEnvelopeAuthority(
        HybridEdgeOperationalCommandEnvelope storedEnvelope,
        HybridEdgeOperationalCommandEnvelope currentEnvelope) =>
        storedEnvelope.Authority.AuthorityEpoch == currentEnvelope.Authority.AuthorityEpoch &&
        FixedTimeSha256Equals(storedEnvelope.Authority.WriterProofSha256,
            currentEnvelope.Authority.WriterProofSha256);

    /// <summary>
    /// The canonical payloads must be equal byte for byte, compared in fixed time, unless the
    /// cash-shift open permit case below applies.
    /// </summary>
    private static bool HasSameOperationalReplayPayload(
        HybridEdgeOperationalCommandEnvelope storedEnvelope,
        HybridEdgeOperationalCommandEnvelope currentEnvelope,
        ReadOnlySpan<byte> storedCanonical,
        ReadOnlySpan<byte> currentCanonical)
    {
        return CryptographicOperations.FixedTimeEquals(storedCanonical, currentCanonical) ||
            HasSameCashShiftOpenPermitReplayPayload(storedEnvelope, currentEnvelope,
                storedCanonical, currentCanonical);
    }

    /// <summary>
    /// Allows one difference between two cash-shift lifecycle payloads at contract version 2. Both
    /// must be Open, the stored one must have a register open permit id, the current one must have
    /// none, and all else must be equal. For example, stored {Open, permit "p-1"} and current
    /// {Open, permit null}: copying "p-1" into current yields a record equal to stored, so the
    /// result is true. A permit on current but not on stored gives false.
    /// </summary>
    private static bool HasSameCashShiftOpenPermitReplayPayload(
        HybridEdgeOperationalCommandEnvelope storedEnvelope,
        HybridEdgeOperationalCommandEnvelope currentEnvelope,
        ReadOnlySpan<byte> storedCanonical,
        ReadOnlySpan<byte> currentCanonical)
    {
        if (!string.Equals(storedEnvelope.CommandType, "cash-shift.lifecycle",
                StringComparison.Ordinal) ||
            !string.Equals(currentEnvelope.CommandType, "cash-shift.lifecycle",
                StringComparison.Ordinal) ||
            storedEnvelope.CommandContractVersion != 2 ||
            currentEnvelope.CommandContractVersion != 2)
        {
            return false;
        }
        try
        {
            var stored = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(storedCanonical);
            var current = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(currentCanonical);
            return stored.Operation == "Open" &&
                current.Operation == "Open" &&
                !string.IsNullOrEmpty(stored.RegisterOpenPermitId) &&
                current.RegisterOpenPermitId is null &&
                (current with { RegisterOpenPermitId = stored.RegisterOpenPermitId }) == stored;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or InvalidOperationException or JsonException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// If either side effect is null, the other is returned, so two nulls give null; only two
    /// non-null side effects are wrapped in a CompositeTransactionalSideEffect.
    /// </summary>
    private static IHybridEdgeCommandJournalV2TransactionalSideEffect? ComposeSideEffects(
        IHybridEdgeCommandJournalV2TransactionalSideEffect? first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect? second) =>
        (first, second) switch
        {
            (null, var only) => only,
            (var only, null) => only,
            (var a, var b) => new CompositeTransactionalSideEffect(a, b)
        };

    /// <summary>
    /// Resolves a regular append whose identities are already stored, inside the caller's
    /// transaction, and always commits here. It is an exact duplicate only with a single stored row
    /// that has matching ids and request fingerprint, matching lease binding, matching branch
    /// authority and valid evidence. Zero or several rows, or any mismatch, give a conflict.
    /// </summary>
    private async Task<HybridEdgeCommandJournalV2AppendResult> ResolveExistingAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<StoredBinding> existing, HybridEdgeCommandJournalV2AppendRequest request,
        string requestFingerprint, HybridEdgeCommandBranchAuthorityBindingV1 branchAuthority,
        CancellationToken cancellationToken)
    {
        // Only one exact binding may honestly be reported as a duplicate.
        // Duplicates, whitespace differences, or an identity attached to a
        // different lease/authority epoch/fingerprint are terminal conflicts.
        var exact = false;
        // Exact body retry is allowed to resume the completed result. A
        // conflicting durable binding or failed tamper/integrity check is
        // terminal and must not be able to emit side effects or hide beneath
        // another successful transaction.
        LocalNodeDurableEventWriteResult? quarantineStatusEvent = null;
        if (existing.Count == 1)
        {
            var stored = existing[0];
            var identityMatches = string.Equals(stored.OperationId, request.Command.OperationId,
                    StringComparison.Ordinal) &&
                string.Equals(stored.IdempotencyKey, request.Command.IdempotencyKey,
                    StringComparison.Ordinal) &&
                string.Equals(stored.RequestFingerprintSha256, requestFingerprint,
                    StringComparison.Ordinal);
            // Evidence is checked for the single row even when its identity differs, and a failed
            // check quarantines it regardless of the other matches.
            var storedEvidenceValid = await IsStoredEvidenceValidAsync(connection, transaction, stored,
                    cancellationToken)
                .ConfigureAwait(false);
            var leaseBindingMatches = StoredLeaseBindingMatchesRequest(stored, request);
            var authorityMatches = stored.BranchAuthorityEpoch ==
                    branchAuthority.AuthorityEpoch &&
                FixedTimeSha256Equals(stored.BranchAuthorityDigestSha256,
                    branchAuthority.AuthorityDigestSha256);
            exact = identityMatches && leaseBindingMatches && authorityMatches && storedEvidenceValid;
            if (!storedEvidenceValid)
            {
                quarantineStatusEvent = await QuarantineAsync(connection, transaction, stored.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        var result = exact
            ? new HybridEdgeCommandJournalV2AppendResult(
                HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                existing[0].ReceiptId, existing[0].LocalSequence,
                existing[0].DeterministicResultHash)
            : Conflict(nameof(ResolveExistingAsync), 631);
        // An exact duplicate replays the request's transactional side effect before the commit,
        // with the stored receipt id and sequence and isExactDuplicate set; a conflict applies
        // none.
        if (exact)
        {
            await ApplyTransactionalSideEffectAsync(connection, transaction, request,
                existing[0].ReceiptId, existing[0].LocalSequence, isExactDuplicate: true,
                cancellationToken).ConfigureAwait(false);
            // The fault point sits after the side effect and before the commit, so an injected
            // throw leaves the transaction uncommitted.
            _faultInjector?.ThrowIfRequested(
                HybridEdgeCommandJournalV2FaultPoint.AfterTransactionalSideEffect);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        PublishCommitted(quarantineStatusEvent);
        return result;
    }

    /// <summary>
    /// Pure comparison against compact bindings, with no decryption or database access. Exactly one
    /// binding must match the command on every identity, scope, version, aggregate, fingerprint,
    /// hash, kernel-evidence and branch-authority field. A binding with no operational envelope
    /// hash never matches.
    /// </summary>
    private static HybridEdgeCommandJournalV2AppendResult ResolveCompactExisting(
        IReadOnlyList<CompactBinding> existing, HybridEdgeCommandJournalV2AppendRequest request,
        string requestFingerprint, string commandSha256, string commandPayloadSha256,
        string? operationalEnvelopeSha256,
        HybridEdgeCommandBranchAuthorityBindingV1 branchAuthority)
    {
        if (existing.Count != 1)
        {
            return Conflict(nameof(ResolveCompactExisting), 665);
        }
        var binding = existing[0];
        var command = request.Command;
        var exactIdentity = string.Equals(binding.OperationId, command.OperationId, StringComparison.Ordinal) &&
            string.Equals(binding.IdempotencyKey, command.IdempotencyKey, StringComparison.Ordinal) &&
            string.Equals(binding.CommandType, command.CommandType, StringComparison.Ordinal) &&
            binding.BusinessId == command.BusinessId &&
            binding.BranchId == command.BranchId &&
            string.Equals(binding.NodeId, command.NodeId, StringComparison.Ordinal) &&
            string.Equals(binding.DeviceId, command.DeviceId, StringComparison.Ordinal) &&
            string.Equals(binding.UserId, command.UserId, StringComparison.Ordinal) &&
            string.Equals(binding.UserScopeSha256, command.UserScopeSha256, StringComparison.Ordinal) &&
            binding.RoleVersion == command.RoleVersion &&
            binding.CommandContractVersion == command.CommandContractVersion &&
            string.Equals(binding.EngineVersion, command.EngineVersion, StringComparison.Ordinal) &&
            string.Equals(binding.AggregateType, command.AggregateType, StringComparison.Ordinal) &&
            string.Equals(binding.AggregateId, command.AggregateId, StringComparison.Ordinal) &&
            binding.ExpectedAggregateVersion == command.ExpectedAggregateVersion &&
            string.Equals(binding.RequestFingerprintSha256, requestFingerprint, StringComparison.Ordinal) &&
            string.Equals(binding.CommandSha256, commandSha256, StringComparison.Ordinal) &&
            string.Equals(binding.CommandPayloadSha256, commandPayloadSha256, StringComparison.Ordinal) &&
            binding.OperationalEnvelopeSha256 is not null &&
            FixedTimeSha256Equals(binding.OperationalEnvelopeSha256, operationalEnvelopeSha256) &&
            string.Equals(binding.KernelCanonicalInputHash, request.RequireKernelEvidence()
                .KernelCanonicalInputHash, StringComparison.Ordinal) &&
            string.Equals(binding.DeterministicResultHash, request.RequireKernelEvidence()
                .DeterministicResultHash, StringComparison.Ordinal) &&
            binding.BranchAuthorityEpoch == branchAuthority.AuthorityEpoch &&
            FixedTimeSha256Equals(binding.BranchAuthorityDigestSha256, branchAuthority.AuthorityDigestSha256);
        return exactIdentity
            ? new HybridEdgeCommandJournalV2AppendResult(
                HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                binding.ReceiptId, binding.LocalSequence, binding.DeterministicResultHash)
            : Conflict(nameof(ResolveCompactExisting), 744);
    }

    /// <summary>
    /// Runs the request's side effect on the same connection and transaction, with a write context
    /// holding the command, lease binding, receipt id, sequence and duplicate flag. With no side
    /// effect it completes at once.
    /// </summary>
    private static ValueTask ApplyTransactionalSideEffectAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeCommandJournalV2AppendRequest request, string receiptId, long localSequence,
        bool isExactDuplicate, CancellationToken cancellationToken)
    {
        if (request.TransactionalSideEffect is null)
        {
            return ValueTask.CompletedTask;
        }
        return request.TransactionalSideEffect.ApplyAsync(connection, transaction,
            new HybridEdgeCommandJournalV2TransactionalWriteContext(request.Command,
                request.OfflineLeaseBinding, receiptId, localSequence, isExactDuplicate),
            cancellationToken);
    }

    /// <summary>
    /// No stored rows counts as a candidate because nothing conflicts, and several rows never do. A
    /// single row must match both ids and both command hashes, with the hashes compared in fixed
    /// time.
    /// </summary>
    private static bool IsExactRetryCandidate(IReadOnlyList<StoredBinding> existing,
        HybridEdgeTypedPosCommandV2 command, string commandSha256, string commandPayloadSha256)
    {
        if (existing.Count == 0) return true;
        if (existing.Count != 1) return false;
        var stored = existing[0];
        return string.Equals(stored.OperationId, command.OperationId, StringComparison.Ordinal) &&
            string.Equals(stored.IdempotencyKey, command.IdempotencyKey, StringComparison.Ordinal) &&
            FixedTimeSha256Equals(stored.CommandSha256, commandSha256) &&
            FixedTimeSha256Equals(stored.CommandPayloadSha256, commandPayloadSha256);
    }

    /// <summary>
    /// The stored permission lease id must equal both the command's lease id and the offline
    /// binding's lease id. The fencing epoch, capability token hash, cloud bridge device, bridge
    /// token and parent principal lease must also agree. Required permissions must match in the
    /// same order under ordinal comparison, and by their hash as well.
    /// </summary>
    private static bool StoredLeaseBindingMatchesRequest(StoredBinding stored,
        HybridEdgeCommandJournalV2AppendRequest request) =>
        string.Equals(stored.PermissionLeaseId, request.Command.PermissionLeaseId, StringComparison.Ordinal) &&
        stored.FencingEpoch == request.Command.FencingEpoch &&
        string.Equals(stored.PermissionLeaseId, request.OfflineLeaseBinding.LeaseId, StringComparison.Ordinal) &&
        FixedTimeSha256Equals(stored.CapabilityTokenSha256, request.OfflineLeaseBinding.CapabilityTokenSha256) &&
        stored.CloudBridgeDeviceId == request.OfflineLeaseBinding.CloudBridgeDeviceId &&
        stored.BridgeTokenId == request.OfflineLeaseBinding.BridgeTokenId &&
        stored.ParentPrincipalLeaseId == request.OfflineLeaseBinding.ParentPrincipalLeaseId &&
        stored.RequiredUserPermissions.SequenceEqual(
            request.OfflineLeaseBinding.RequiredUserPermissions, StringComparer.Ordinal) &&
        FixedTimeSha256Equals(stored.RequiredUserPermissionsSha256,
            request.OfflineLeaseBinding.RequiredUserPermissionsSha256);
}
