/*
 * Reads and checks the evidence that lets a quarantined payment command be dispatched again after
 * its latest attempt ended in a signed technical conflict, and reloads a saved redispatch
 * authorization. ReadAndVerifyTechnicalConflictEvidenceAsync fetches one raw row through
 * ReadTechnicalConflictRawEvidenceAsync. It then cross-checks that row against the stored dispatch
 * binding, decrypts and hashes the request and response, verifies the response signature and
 * hashes the discarded overlay set into a preparation record.
 * ReadTechnicalRedispatchAuthorizationCoreAsync rebuilds the same kind of preparation from the
 * authorization row and recomputes the overlay and authorization digests to confirm they still
 * match. All reads run on the caller's connection and transaction, and byte buffers are handed to
 * Zero once used.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
      IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns null only when the raw query finds no qualifying row, which includes operations that
    /// already have an authorization; every mismatch found after that throws. Each check ties the
    /// raw attempt row, the stored binding and the decrypted payloads to one another, so a change
    /// to any one stored column breaks the chain. The returned evidence holds the preparation, the
    /// binding, the raw permission JSON and the terminalization time, and no decrypted request or
    /// response bytes.
    /// </summary>
    private async Task<TechnicalConflictRedispatchEvidence?> ReadAndVerifyTechnicalConflictEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string receiptId,
        CancellationToken cancellationToken)
    {
        var raw = await ReadTechnicalConflictRawEvidenceAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                receiptId,
                cancellationToken)
            .ConfigureAwait(false);
        if (raw is null)
            return null;

        // These are declared outside the try so the finally block can hand every buffer to Zero
        // even when a check throws partway through; buffers not reached yet are still null there.
        byte[]? requestBody = null;
        byte[]? requestCanonical = null;
        byte[]? commandBody = null;
        byte[]? envelopeCommandBody = null;
        byte[]? attemptNonceBytes = null;
        byte[]? responseBody = null;
        try
        {
            // The binding is looked up by the operation id from the raw row and then compared with
            // the caller's business, node and receipt, so a row reached through the joins cannot
            // stand in for a different receipt.
            var stored = await ReadRequiredDispatchBindingAsync(
                    connection,
                    transaction,
                    raw.OperationId,
                    cancellationToken)
                .ConfigureAwait(false);
            // The SQL already filtered on these values, but they are checked again here on the
            // binding itself, including the command type through IsTechnicalConflictCommand.
            if (!HasValidStoredIdentity(stored)
                || stored.BusinessId != businessId
                || !string.Equals(stored.NodeId, nodeId, StringComparison.Ordinal)
                || !string.Equals(
                    stored.ReceiptId,
                    receiptId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    stored.TransportState,
                    "quarantined",
                    StringComparison.Ordinal)
                || !IsTechnicalConflictCommand(stored.CommandType))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // The descriptor for the stored command type, contract version and engine version is
            // what ParsePermissions needs to read the raw permission JSON against the stored
            // permissions hash.
            var descriptor = HybridEdgePosCommandRegistryV2.Require(
                stored.CommandType,
                stored.CommandContractVersion,
                stored.EngineVersion);
            var originalPermissions = HybridEdgeCommandJournalV2PermissionEvidenceMigration
                .ParsePermissions(
                    descriptor,
                    raw.RequiredUserPermissionsJson,
                    stored.RequiredUserPermissionsSha256);
            // The parsed list must match the binding's list element by element, in the same order
            // and with ordinal comparison, so a reordered list also fails.
            if (!originalPermissions.SequenceEqual(
                    stored.RequiredUserPermissions,
                    StringComparer.Ordinal))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // The protected request blob is checked before decryption. It must carry the
            // protector's current key id, and its digest must match the stored protected-request
            // hash, so a blob protected under any other key id is rejected here.
            if (!string.Equals(
                    raw.RequestProtectionKeyId,
                    _protector.KeyId,
                    StringComparison.Ordinal)
                || !FixedTimeSha256Equals(
                    ComputeSha256(raw.ProtectedRequestBlob),
                    raw.ProtectedRequestSha256))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // Decryption uses a context built from the stored binding, the same context used for
            // the response further down.
            requestBody = _protector.Unprotect(
                raw.ProtectedRequestBlob,
                CreateProtectionContext(stored));
            // Both the plaintext length and its digest must equal the values recorded for the
            // attempt.
            if (requestBody.Length != raw.RequestLength
                || !FixedTimeSha256Equals(
                    ComputeSha256(requestBody),
                    raw.RequestSha256))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            (var envelope, requestCanonical) =
                ParseCanonicalDispatchRequest(requestBody);
            // The request bytes must equal, byte for byte and in constant time, the canonical
            // bytes returned by the parse, so a body that differs only in layout still fails.
            // After that, every envelope field that the journal also keeps is compared with the
            // binding: attempt, receipt, sequence, command, the four hashes, lease, fencing epoch,
            // capability token, permissions hash and branch authority.
            if (!CryptographicOperations.FixedTimeEquals(
                    requestBody,
                    requestCanonical)
                || !string.Equals(
                    envelope.AttemptId,
                    raw.AttemptId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    envelope.LocalReceiptId,
                    stored.ReceiptId,
                    StringComparison.Ordinal)
                || envelope.LocalSequence != stored.LocalSequence
                || !IsStoredCommandBindingExact(stored, envelope.Command)
                || !FixedTimeSha256Equals(
                    envelope.CommandSha256,
                    stored.CommandSha256)
                || !FixedTimeSha256Equals(
                    envelope.CommandPayloadSha256,
                    stored.CommandPayloadSha256)
                || !FixedTimeSha256Equals(
                    envelope.KernelCanonicalInputHash,
                    stored.KernelCanonicalInputHash)
                || !FixedTimeSha256Equals(
                    envelope.DeterministicResultHash,
                    stored.DeterministicResultHash)
                || !string.Equals(
                    envelope.PermissionLeaseId,
                    stored.PermissionLeaseId,
                    StringComparison.Ordinal)
                || envelope.FencingEpoch != stored.FencingEpoch
                || !FixedTimeSha256Equals(
                    envelope.CapabilityTokenSha256,
                    stored.CapabilityTokenSha256)
                || !FixedTimeSha256Equals(
                    envelope.RequiredUserPermissionsSha256,
                    stored.RequiredUserPermissionsSha256)
                || envelope.BranchAuthority.AuthorityEpoch !=
                    stored.BranchAuthorityEpoch
                || !FixedTimeSha256Equals(
                    envelope.BranchAuthority.AuthorityDigestSha256,
                    stored.BranchAuthorityDigestSha256))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // Only a digest of the attempt nonce is stored, so the nonce taken from the decrypted
            // envelope is UTF-8 encoded and hashed before comparing.
            attemptNonceBytes = Encoding.UTF8.GetBytes(envelope.AttemptNonce);
            if (!FixedTimeSha256Equals(
                    ComputeSha256(attemptNonceBytes),
                    raw.AttemptNonceSha256))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // The journal's own copy of the command is decrypted separately. It must match the
            // binding's command hash and must also equal, byte for byte, the canonical JSON of the
            // command inside the request that was sent.
            commandBody = UnprotectCommand(stored);
            envelopeCommandBody = envelope.Command.GetCanonicalJsonUtf8();
            if (!FixedTimeSha256Equals(ComputeSha256(commandBody), stored.CommandSha256)
                || !CryptographicOperations.FixedTimeEquals(
                    commandBody,
                    envelopeCommandBody))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // This is the same pre-decryption check as for the request: the current key id and the
            // digest of the protected response blob.
            if (!string.Equals(
                    raw.ResponseProtectionKeyId,
                    _protector.KeyId,
                    StringComparison.Ordinal)
                || !FixedTimeSha256Equals(
                    ComputeSha256(raw.ProtectedResponseBlob),
                    raw.ProtectedResponseSha256))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // The decrypted response must hash to the recorded response digest, and that same
            // digest is then handed to the verifier as signature evidence.
            responseBody = _protector.Unprotect(
                raw.ProtectedResponseBlob,
                CreateProtectionContext(stored));
            if (!FixedTimeSha256Equals(
                    ComputeSha256(responseBody),
                    raw.ResponseSha256))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }
            // Without a verifier the signed conflict cannot be checked, so this throws
            // InvalidDataException with its own message instead of the generic evidence error.
            var responseVerifier = _database.TerminalAckResponseVerifierV2;
            if (responseVerifier is null)
            {
                throw new InvalidDataException(
                    "The signed terminal-conflict verifier is unavailable.");
            }
            // The verifier receives the response bytes, the claims the response is expected to
            // carry (attempt id, operation id and request hash) and the stored digest, signing key
            // id and signature.
            var responseVerification = responseVerifier.Verify(
                responseBody,
                new HybridEdgeCommandDispatchResponseExpectedClaimsV2(
                    raw.AttemptId,
                    raw.OperationId,
                    raw.RequestSha256),
                new HybridEdgeCommandDispatchResponseSignatureEvidenceV2(
                    raw.ResponseSha256,
                    raw.ResponseSigningKeyId,
                    raw.ResponseSignature));
            var response = responseVerification.Response;
            // Only a valid, signed conflict response qualifies. Its reason must be
            // edge_payment_operational_contract_invalid and its receipt, watermark, result and
            // aggregate-version fields must all be empty. Its digest, signing key and signature
            // must also equal the stored values.
            if (!responseVerification.IsValid
                || response is null
                || response.Disposition !=
                    HybridEdgeCommandDispatchResponseDispositionV2.Conflict
                || !string.Equals(
                    response.ReasonCode,
                    "edge_payment_operational_contract_invalid",
                    StringComparison.Ordinal)
                || response.CloudReceiptId is not null
                || response.ServerWatermark is not null
                || response.CanonicalResultJson is not null
                || response.ResultSha256 is not null
                || response.ResultingAggregateVersion is not null
                || !FixedTimeSha256Equals(
                    response.ResponseSha256,
                    raw.ResponseSha256)
                || !string.Equals(
                    response.SigningKeyId,
                    raw.ResponseSigningKeyId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    response.Signature,
                    raw.ResponseSignature,
                    StringComparison.Ordinal))
            {
                throw InvalidTechnicalRedispatchEvidence();
            }

            // The raw query only admits quarantined journals, so the overlay set is read with the
            // discarded state expected.
            var overlayMembers = await ReadAndVerifyTechnicalConflictOverlaySetAsync(
                    connection,
                    transaction,
                    stored,
                    "discarded",
                    cancellationToken)
                .ConfigureAwait(false);
            var overlaySetSha256 = ComputeTechnicalRedispatchOverlaySetSha256(
                stored,
                overlayMembers);
            // The preparation combines the binding's identity, aggregate, sequence and result hash
            // with the attempt's id, number, conflict reason, response evidence and request
            // hashes; the member count comes from the array just read.
            var preparation = new HybridEdgeTechnicalConflictRedispatchPreparationV1(
                stored.OperationId,
                stored.ReceiptId,
                stored.BusinessId,
                stored.NodeId,
                stored.DeviceId,
                stored.CommandType,
                stored.AggregateType,
                stored.AggregateId,
                stored.LocalSequence,
                raw.AttemptId,
                raw.AttemptNumber,
                raw.ConflictReasonCode,
                raw.ResponseSha256,
                raw.ResponseSigningKeyId,
                raw.ResponseSignature,
                raw.ResponseProtectionKeyId,
                raw.ProtectedResponseSha256,
                raw.RequestSha256,
                raw.ProtectedRequestSha256,
                stored.DeterministicResultHash,
                stored.RequiredUserPermissionsSha256,
                originalPermissions,
                overlayMembers.Length,
                overlaySetSha256,
                overlayMembers);
            return new TechnicalConflictRedispatchEvidence(
                preparation,
                stored,
                raw.RequiredUserPermissionsJson,
                raw.TerminalizedAtUtc);
        }
        finally
        {
            // This runs on success and on failure. None of these buffers are part of the returned
            // evidence, and the two protected blobs come from raw, so each one is handed to Zero
            // here.
            Zero(raw.ProtectedRequestBlob);
            Zero(raw.ProtectedResponseBlob);
            Zero(requestBody);
            Zero(requestCanonical);
            Zero(commandBody);
            Zero(envelopeCommandBody);
            Zero(attemptNonceBytes);
            Zero(responseBody);
        }
    }

    /// <summary>
    /// An active claim is valid only when it has no release time, whatever overlay state is
    /// required. Any other claim is valid only when the required state is discarded, the claim
    /// state is released and a release time is present. For example, required acked-visible with a
    /// released claim gives false, and required discarded with a released claim but a null
    /// releasedAtUtc also gives false.
    /// </summary>
    private static bool IsValidTechnicalClaimLifecycle(
        string requiredOverlayState,
        string claimState,
        string? releasedAtUtc)
    {
        return string.Equals(claimState, "active", StringComparison.Ordinal)
            ? releasedAtUtc is null
            : string.Equals(
                  requiredOverlayState,
                  "discarded",
                  StringComparison.Ordinal)
              && string.Equals(claimState, "released", StringComparison.Ordinal)
              && releasedAtUtc is not null;
    }

    /// <summary>
    /// Writes a JSON object with contract version 1, the operation identity and one object per
    /// member, in the order of the array passed in. It canonicalizes the result with
    /// CanonicalJsonV1 and returns the SHA-256 hex of the canonical bytes. Both reads in this class
    /// call it, so the stored overlay_set_sha256 can be recomputed and compared.
    /// </summary>
    private static string ComputeTechnicalRedispatchOverlaySetSha256(
        StoredBinding stored,
        ImmutableArray<HybridEdgeTechnicalConflictRedispatchOverlayMemberV1> members)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before stream.ToArray so its buffered output is flushed into the
        // stream first.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", 1);
            writer.WriteString("operationId", stored.OperationId);
            writer.WriteString("receiptId", stored.ReceiptId);
            writer.WriteNumber("localSequence", stored.LocalSequence);
            writer.WriteNumber("businessId", stored.BusinessId);
            writer.WriteString("nodeId", stored.NodeId);
            writer.WriteString("commandType", stored.CommandType);
            writer.WriteStartArray("members");
            foreach (var member in members)
            {
                writer.WriteStartObject();
                writer.WriteNumber("claimOrdinal", member.ClaimOrdinal);
                writer.WriteNumber("bundleSize", member.BundleSize);
                writer.WriteString("aggregateType", member.AggregateType);
                writer.WriteString("aggregateId", member.AggregateId);
                writer.WriteNumber(
                    "previousAggregateVersion",
                    member.PreviousAggregateVersion);
                writer.WriteNumber(
                    "resultingAggregateVersion",
                    member.ResultingAggregateVersion);
                writer.WriteString("commandSha256", member.CommandSha256);
                writer.WriteString("resultSha256", member.ResultSha256);
                writer.WriteString("payloadKind", member.PayloadKind);
                writer.WriteString("payloadSha256", member.PayloadSha256);
                writer.WriteString("protectionKeyId", member.ProtectionKeyId);
                writer.WriteString(
                    "protectedPayloadSha256",
                    member.ProtectedPayloadSha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // Both the writer output and the canonical copy are handed to Zero after hashing, whether
        // or not canonicalization throws.
        var canonicalBytes = stream.ToArray();
        byte[]? canonical = null;
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(canonicalBytes);
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            Zero(canonicalBytes);
            Zero(canonical);
        }
    }

    /// <summary>
    /// Returns the one latest-attempt row that can serve as technical conflict evidence for a
    /// business, node and receipt, or null if none qualifies.
    /// </summary>
    private static async Task<TechnicalConflictRedispatchRawEvidence?>
        ReadTechnicalConflictRawEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string receiptId,
            CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // The filter admits only manual or cash payment commands on an order aggregate that
            // were quarantined after a dispatch conflict and have no cloud receipt or watermark.
            // The attempt must be terminal, with a complete signed and protected response, and
            // must match the journal's hashes, lease, epoch and sequence. The inner joins require
            // a permission row and an overlay-set row, and the subquery keeps only the highest
            // attempt number. The NOT EXISTS clauses exclude operations that have a claim, a
            // dependent, a repair or an authorization.
            command.CommandText = @"SELECT
    journal.operation_id,
    attempt.attempt_id,
    attempt.attempt_number,
    attempt.attempt_nonce_sha256,
    attempt.request_sha256,
    attempt.request_length,
    attempt.request_protection_key_id,
    attempt.protected_request_sha256,
    attempt.protected_request_blob,
    attempt.response_sha256,
    attempt.response_signing_key_id,
    attempt.response_signature,
    attempt.response_protection_key_id,
    attempt.protected_response_sha256,
    attempt.protected_response_blob,
    attempt.rejection_code,
    attempt.terminalized_at_utc,
    permission.required_user_permissions_json
FROM hybrid_edge_command_v2_journal AS journal
JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
  ON attempt.operation_id = journal.operation_id
JOIN hybrid_edge_command_v2_permission_evidence AS permission
  ON permission.operation_id = journal.operation_id
JOIN hybrid_edge_technical_redispatch_exact_overlay_sets_v1
    AS overlay_set
  ON overlay_set.operation_id = journal.operation_id
WHERE journal.business_id = $businessId
  AND journal.node_id = $nodeId
  AND journal.receipt_id = $receiptId
  AND journal.command_type IN (
        'payment.manual-created',
        'payment.cash-created')
  AND journal.aggregate_type = 'order'
  AND journal.transport_state = 'quarantined'
  AND journal.last_error_code =
        'hybrid_edge_v2_dispatch_conflict'
  AND journal.cloud_receipt_id IS NULL
  AND journal.server_watermark IS NULL
  AND attempt.attempt_state = 'terminal'
  AND attempt.response_disposition = 'conflict'
  AND attempt.rejection_code =
        'edge_payment_operational_contract_invalid'
  AND attempt.response_sha256 IS NOT NULL
  AND attempt.response_signing_key_id IS NOT NULL
  AND attempt.response_signature IS NOT NULL
  AND attempt.response_protection_key_id IS NOT NULL
  AND attempt.protected_response_sha256 IS NOT NULL
  AND attempt.protected_response_blob IS NOT NULL
  AND attempt.terminalized_at_utc IS NOT NULL
  AND attempt.cloud_receipt_id IS NULL
  AND attempt.server_watermark IS NULL
  AND attempt.command_sha256 = journal.command_sha256
  AND attempt.command_payload_sha256 =
        journal.command_payload_sha256
  AND attempt.kernel_canonical_input_hash =
        journal.kernel_canonical_input_hash
  AND attempt.deterministic_result_hash =
        journal.deterministic_result_hash
  AND attempt.permission_lease_id = journal.permission_lease_id
  AND attempt.fencing_epoch = journal.fencing_epoch
  AND attempt.local_sequence = journal.local_sequence
  AND attempt.attempt_number = (
        SELECT MAX(current_attempt.attempt_number)
        FROM hybrid_edge_command_v2_dispatch_attempts
            AS current_attempt
        WHERE current_attempt.operation_id =
            journal.operation_id)
  AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_dispatch_claims AS claim
        WHERE claim.operation_id = journal.operation_id)
  AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_dependencies AS dependency
        WHERE dependency.prerequisite_operation_id =
            journal.operation_id)
  AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_conflict_repairs_v1 AS repair
        WHERE repair.operation_id = journal.operation_id)
  AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
            AS authorization
        WHERE authorization.operation_id = journal.operation_id)
LIMIT 2;";
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$receiptId", receiptId);
            var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                // No row means there is no qualifying evidence, for example because an
                // authorization already exists for the operation.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
                // Columns are read by position in SELECT order. The two blobs at 8 and 14 come
                // back as byte arrays, and all other columns are read as non-null; for the
                // response columns, the NOT NULL filters in the WHERE clause guarantee this.
                var result = new TechnicalConflictRedispatchRawEvidence(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt64(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt64(5),
                    reader.GetString(6),
                    reader.GetString(7),
                    (byte[])reader.GetValue(8),
                    reader.GetString(9),
                    reader.GetString(10),
                    reader.GetString(11),
                    reader.GetString(12),
                    reader.GetString(13),
                    (byte[])reader.GetValue(14),
                    reader.GetString(15),
                    reader.GetString(16),
                    reader.GetString(17));
                // LIMIT 2 is enough to detect a second row, which can appear if a join matches
                // more than once. That makes the evidence ambiguous, so the blobs already read are
                // handed to Zero before the method throws.
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    Zero(result.ProtectedRequestBlob);
                    Zero(result.ProtectedResponseBlob);
                    throw new InvalidDataException(
                        "The technical conflict redispatch evidence is ambiguous.");
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Loads the saved authorization for a business, node and receipt and checks it again against
    /// current data: the not-applied proof, the permissions, the overlay set for the journal's
    /// current transport state and the authorization digest. Returns null when no row exists and
    /// throws on any mismatch or a second row.
    /// </summary>
    private static async Task<HybridEdgeTechnicalConflictRedispatchStoredAuthorizationV1?>
        ReadTechnicalRedispatchAuthorizationCoreAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string receiptId,
            CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // The join requires the journal to agree on operation id, receipt id and local
            // sequence, and it supplies the transport state, contract version and engine version
            // used below.
            command.CommandText = @"SELECT
    authorization.authorization_id,
    authorization.authorization_sha256,
    authorization.operation_id,
    authorization.receipt_id,
    authorization.business_id,
    authorization.node_id,
    authorization.command_type,
    authorization.aggregate_type,
    authorization.aggregate_id,
    authorization.local_sequence,
    authorization.prior_attempt_id,
    authorization.prior_attempt_number,
    authorization.conflict_reason_code,
    authorization.conflict_response_sha256,
    authorization.conflict_response_signing_key_id,
    authorization.conflict_response_signature,
    authorization.conflict_response_protection_key_id,
    authorization.protected_conflict_response_sha256,
    authorization.original_request_sha256,
    authorization.protected_original_request_sha256,
    authorization.deterministic_result_hash,
    authorization.original_required_user_permissions_json,
    authorization.original_required_user_permissions_sha256,
    authorization.not_applied_proof_kind,
    authorization.not_applied_proof_sha256,
    authorization.required_authorization_permission,
    authorization.authorizer_device_id,
    authorization.authorizer_user_id,
    authorization.authorizer_role_version,
    authorization.redispatch_reason_code,
    authorization.authorized_at_utc,
    authorization.overlay_member_count,
    authorization.overlay_set_sha256,
    journal.transport_state,
    journal.command_contract_version,
    journal.engine_version
FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
    AS authorization
JOIN hybrid_edge_command_v2_journal AS journal
  ON journal.operation_id = authorization.operation_id
 AND journal.receipt_id = authorization.receipt_id
 AND journal.local_sequence = authorization.local_sequence
WHERE authorization.business_id = $businessId
  AND authorization.node_id = $nodeId
  AND authorization.receipt_id = $receiptId
LIMIT 2;";
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$receiptId", receiptId);
            var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
                // Values that the preparation does not hold are kept in locals for the proof
                // check, the overlay comparison, the digest and the receipt.
                var authorizationId = reader.GetString(0);
                var authorizationSha256 = reader.GetString(1);
                var requiredPermissionsJson = reader.GetString(21);
                var notAppliedProofKind = reader.GetString(23);
                var notAppliedProofSha256 = reader.GetString(24);
                var requiredAuthorizationPermission = reader.GetString(25);
                var authorizerDeviceId = reader.GetString(26);
                var authorizerUserId = reader.GetString(27);
                var authorizerRoleVersion = reader.GetInt32(28);
                var redispatchReasonCode = reader.GetString(29);
                var authorizedAtUtc = reader.GetString(30);
                var storedOverlayMemberCount = reader.GetInt32(31);
                var storedOverlaySetSha256 = reader.GetString(32);
                var transportState = reader.GetString(33);
                // The preparation is rebuilt from the authorization's columns. The device id has
                // no column here and is set to the empty string, while permissions and overlay
                // members start empty and are filled in below with with-expressions.
                var preparation =
                    new HybridEdgeTechnicalConflictRedispatchPreparationV1(
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetInt32(4),
                        reader.GetString(5),
                        string.Empty,
                        reader.GetString(6),
                        reader.GetString(7),
                        reader.GetString(8),
                        reader.GetInt64(9),
                        reader.GetString(10),
                        reader.GetInt64(11),
                        reader.GetString(12),
                        reader.GetString(13),
                        reader.GetString(14),
                        reader.GetString(15),
                        reader.GetString(16),
                        reader.GetString(17),
                        reader.GetString(18),
                        reader.GetString(19),
                        reader.GetString(20),
                        reader.GetString(22),
                        ImmutableArray<string>.Empty,
                        storedOverlayMemberCount,
                        storedOverlaySetSha256,
                        ImmutableArray<
                            HybridEdgeTechnicalConflictRedispatchOverlayMemberV1>
                            .Empty);
                // The contract and engine versions come from the journal row and select the
                // descriptor used to parse the stored permission JSON against its stored hash.
                var descriptor = HybridEdgePosCommandRegistryV2.Require(
                    preparation.CommandType,
                    reader.GetInt32(34),
                    reader.GetString(35));
                var permissions = HybridEdgeCommandJournalV2PermissionEvidenceMigration
                    .ParsePermissions(
                        descriptor,
                        requiredPermissionsJson,
                        preparation.OriginalRequiredUserPermissionsSha256);
                preparation = preparation with
                {
                    OriginalRequiredUserPermissions = permissions
                };
                // The proof must be of kind TechnicalConflictNotAppliedProofKind, and its hash
                // must equal the recorded conflict response hash.
                if (!string.Equals(
                        notAppliedProofKind,
                        TechnicalConflictNotAppliedProofKind,
                        StringComparison.Ordinal)
                    || !FixedTimeSha256Equals(
                        notAppliedProofSha256,
                        preparation.ConflictResponseSha256))
                {
                    throw InvalidTechnicalRedispatchEvidence();
                }
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidDataException(
                        "The technical redispatch authorization is ambiguous.");
                }
                // The reader is disposed here, ahead of the enclosing await using, so it is closed
                // before the binding and overlay reads issue their own commands on the same
                // connection.
                await reader.DisposeAsync().ConfigureAwait(false);

                var storedBinding = await ReadRequiredDispatchBindingAsync(
                        connection,
                        transaction,
                        preparation.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                try
                {
                    // The journal may have moved on since authorization, so the expected overlay
                    // state follows its transport state. Pending, dispatching or ack_uncertain
                    // expect active, acked expects acked-visible, and quarantined, rejected or
                    // dependency_rejected expect discarded. Any other state counts as invalid
                    // evidence.
                    var expectedOverlayState = transportState switch
                    {
                        "pending" or "dispatching" or "ack_uncertain" => "active",
                        "acked" => "acked-visible",
                        "quarantined" or "rejected" or "dependency_rejected" => "discarded",
                        _ => throw InvalidTechnicalRedispatchEvidence()
                    };
                    var overlayMembers =
                        await ReadAndVerifyTechnicalConflictOverlaySetAsync(
                                connection,
                                transaction,
                                storedBinding,
                                expectedOverlayState,
                                cancellationToken)
                            .ConfigureAwait(false);
                    var overlaySetSha256 = ComputeTechnicalRedispatchOverlaySetSha256(
                        storedBinding,
                        overlayMembers);
                    // Both the member count and the recomputed set digest must equal the values
                    // stored with the authorization, so adding, removing or changing any member
                    // since then fails the check.
                    if (overlayMembers.Length != storedOverlayMemberCount
                        || !FixedTimeSha256Equals(overlaySetSha256, storedOverlaySetSha256))
                    {
                        throw InvalidTechnicalRedispatchEvidence();
                    }
                    preparation = preparation with { OverlayMembers = overlayMembers };
                }
                finally
                {
                    // The binding is not returned from this method, so its protected command blob
                    // is handed to Zero whether the overlay checks pass or throw.
                    Zero(storedBinding.ProtectedCommandBlob);
                }

                // The digest is computed over the rebuilt preparation, which now has its
                // permissions and overlay members, together with the authorizer fields and the
                // time, and it must equal the stored authorization_sha256.
                if (!FixedTimeSha256Equals(
                        ComputeTechnicalRedispatchAuthorizationSha256(
                            authorizationId,
                            preparation,
                            requiredPermissionsJson,
                            redispatchReasonCode,
                            requiredAuthorizationPermission,
                            authorizerDeviceId,
                            authorizerUserId,
                            authorizerRoleVersion,
                            authorizedAtUtc),
                        authorizationSha256))
                {
                    throw InvalidTechnicalRedispatchEvidence();
                }
                // The receipt reports the journal's current transport state along with the stored
                // ids, the proof and the overlay digest.
                var receipt = new HybridEdgeTechnicalConflictRedispatchReceiptV1(
                    authorizationId,
                    authorizationSha256,
                    preparation.OperationId,
                    preparation.ReceiptId,
                    preparation.LocalSequence,
                    preparation.AttemptId,
                    preparation.AttemptNumber,
                    preparation.ConflictResponseSha256,
                    notAppliedProofKind,
                    notAppliedProofSha256,
                    storedOverlayMemberCount,
                    storedOverlaySetSha256,
                    redispatchReasonCode,
                    requiredAuthorizationPermission,
                    authorizedAtUtc,
                    transportState);
                return new HybridEdgeTechnicalConflictRedispatchStoredAuthorizationV1(
                    receipt,
                    preparation.CommandType,
                    permissions);
            }
        }
    }
}
