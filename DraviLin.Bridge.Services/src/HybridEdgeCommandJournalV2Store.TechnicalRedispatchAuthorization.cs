/*
 * Records and checks the operator-approved redispatch of payment commands that were quarantined
 * after a signed dispatch conflict. The authorization row is written with the conflict evidence
 * captured in a preparation, and the journal row is moved from quarantined back to pending. The
 * reactivated overlay set must match the preparation exactly, and a canonical SHA-256 over the
 * whole authorization is computed. Every database helper takes the caller's connection and
 * transaction, so its writes commit or roll back with the caller's other steps. The file also
 * holds the reason-code rules that decide which rejections may be recovered, the check that
 * decides whether the dispatch loop has work, and the time bound that ends a technical recovery
 * window.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Writes one authorization row that copies every identity and evidence field from the
    /// preparation and adds the authorizer, the reason and the caller-supplied hash.
    /// authorizationSha256 must come from ComputeTechnicalRedispatchAuthorizationSha256 with the
    /// same arguments, or the stored hash will not describe the stored row.
    /// </summary>
    private static async Task InsertTechnicalRedispatchAuthorizationAsync(
        SqliteConnection connection, SqliteTransaction transaction, string authorizationId,
        string authorizationSha256, HybridEdgeTechnicalConflictRedispatchPreparationV1 preparation,
        string requiredUserPermissionsJson, string redispatchReasonCode,
        string requiredAuthorizationPermission, string authorizerDeviceId, string authorizerUserId,
        int authorizerRoleVersion, string authorizedAtUtc, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is enlisted, so this line is needed for the insert to run and to roll back
        // with the caller.
        command.Transaction = transaction;
        // not_applied_proof_kind is fixed to the literal 'signed_terminal_conflict', and
        // not_applied_proof_sha256 reuses $conflictResponseSha256, so the signed conflict response
        // itself is the proof. The hash below takes the kind from
        // TechnicalConflictNotAppliedProofKind, so that constant and this literal must stay equal.
        command.CommandText = """
INSERT INTO hybrid_edge_command_v2_technical_redispatch_authorizations_v1 (
    authorization_id,
    operation_id,
    receipt_id,
    business_id,
    node_id,
    command_type,
    aggregate_type,
    aggregate_id,
    local_sequence,
    prior_attempt_id,
    prior_attempt_number,
    conflict_reason_code,
    conflict_response_sha256,
    conflict_response_signing_key_id,
    conflict_response_signature,
    protected_conflict_response_sha256,
    original_request_sha256,
    protected_original_request_sha256,
    deterministic_result_hash,
    original_required_user_permissions_json,
    original_required_user_permissions_sha256,
    conflict_response_protection_key_id,
    not_applied_proof_kind,
    not_applied_proof_sha256,
    required_authorization_permission,
    authorizer_device_id,
    authorizer_user_id,
    authorizer_role_version,
    redispatch_reason_code,
    authorized_at_utc,
    overlay_member_count,
    overlay_set_sha256,
    authorization_sha256)
VALUES (
    $authorizationId,
    $operationId,
    $receiptId,
    $businessId,
    $nodeId,
    $commandType,
    $aggregateType,
    $aggregateId,
    $localSequence,
    $priorAttemptId,
    $priorAttemptNumber,
    $conflictReasonCode,
    $conflictResponseSha256,
    $conflictResponseSigningKeyId,
    $conflictResponseSignature,
    $protectedConflictResponseSha256,
    $originalRequestSha256,
    $protectedOriginalRequestSha256,
    $deterministicResultHash,
    $originalRequiredUserPermissionsJson,
    $originalRequiredUserPermissionsSha256,
    $conflictResponseProtectionKeyId,
    'signed_terminal_conflict',
    $conflictResponseSha256,
    $requiredAuthorizationPermission,
    $authorizerDeviceId,
    $authorizerUserId,
    $authorizerRoleVersion,
    $redispatchReasonCode,
    $authorizedAtUtc,
    $overlayMemberCount,
    $overlaySetSha256,
    $authorizationSha256);
""";
        AddParameter(command, "$authorizationId", authorizationId);
        AddParameter(command, "$operationId", preparation.OperationId);
        AddParameter(command, "$receiptId", preparation.ReceiptId);
        AddParameter(command, "$businessId", preparation.BusinessId);
        AddParameter(command, "$nodeId", preparation.NodeId);
        AddParameter(command, "$commandType", preparation.CommandType);
        AddParameter(command, "$aggregateType", preparation.AggregateType);
        AddParameter(command, "$aggregateId", preparation.AggregateId);
        AddParameter(command, "$localSequence", preparation.LocalSequence);
        // The attempt that received the conflict is stored as the prior attempt, and the
        // redispatch that follows is a later attempt.
        AddParameter(command, "$priorAttemptId", preparation.AttemptId);
        AddParameter(command, "$priorAttemptNumber", preparation.AttemptNumber);
        AddParameter(command, "$conflictReasonCode", preparation.ConflictReasonCode);
        AddParameter(command, "$conflictResponseSha256", preparation.ConflictResponseSha256);
        AddParameter(command, "$conflictResponseSigningKeyId", preparation.ConflictResponseSigningKeyId);
        AddParameter(command, "$conflictResponseSignature", preparation.ConflictResponseSignature);
        AddParameter(command, "$protectedConflictResponseSha256", preparation.ProtectedConflictResponseSha256);
        AddParameter(command, "$originalRequestSha256", preparation.OriginalRequestSha256);
        AddParameter(command, "$protectedOriginalRequestSha256", preparation.ProtectedOriginalRequestSha256);
        AddParameter(command, "$deterministicResultHash", preparation.DeterministicResultHash);
        // The permissions JSON is supplied by the caller, apart from the preparation. Nothing in
        // this method checks it against OriginalRequiredUserPermissionsSha256.
        AddParameter(command, "$originalRequiredUserPermissionsJson", requiredUserPermissionsJson);
        AddParameter(command, "$originalRequiredUserPermissionsSha256",
            preparation.OriginalRequiredUserPermissionsSha256);
        AddParameter(command, "$conflictResponseProtectionKeyId", preparation.ConflictResponseProtectionKeyId);
        AddParameter(command, "$requiredAuthorizationPermission", requiredAuthorizationPermission);
        AddParameter(command, "$authorizerDeviceId", authorizerDeviceId);
        AddParameter(command, "$authorizerUserId", authorizerUserId);
        AddParameter(command, "$authorizerRoleVersion", authorizerRoleVersion);
        AddParameter(command, "$redispatchReasonCode", redispatchReasonCode);
        AddParameter(command, "$authorizedAtUtc", authorizedAtUtc);
        AddParameter(command, "$overlayMemberCount", preparation.OverlayMemberCount);
        AddParameter(command, "$overlaySetSha256", preparation.OverlaySetSha256);
        AddParameter(command, "$authorizationSha256", authorizationSha256);
        // A single-row INSERT ... VALUES affects one row when it succeeds. Any other count is
        // raised as InvalidDataException, which aborts the caller's work instead of leaving a
        // partial authorization.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The technical redispatch authorization was not stored exactly once.");
        }
    }

    /// <summary>
    /// Moves the quarantined journal row back to pending as a compare-and-set. The update only
    /// lands if the row is still in the exact conflict state the preparation was read from.
    /// </summary>
    private static async Task ReactivateTechnicalConflictJournalAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeTechnicalConflictRedispatchPreparationV1 preparation, long retryCount,
        string authorizedAtUtc, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The WHERE clause pins every identity column together with the expected quarantined
        // state, the conflict error code, the caller's retryCount and the absence of a cloud
        // receipt and server watermark. If another writer changed any of these, no row matches and
        // the count check below throws. retry_count itself is left unchanged.
        command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    next_attempt_at_utc = NULL,
    last_error_code =
        'hybrid_edge_v2_technical_redispatch_authorized',
    updated_at_utc = $authorizedAtUtc
WHERE operation_id = $operationId
  AND receipt_id = $receiptId
  AND local_sequence = $localSequence
  AND business_id = $businessId
  AND node_id = $nodeId
  AND command_type = $commandType
  AND aggregate_type = $aggregateType
  AND aggregate_id = $aggregateId
  AND deterministic_result_hash = $deterministicResultHash
  AND transport_state = 'quarantined'
  AND retry_count = $retryCount
  AND last_error_code = 'hybrid_edge_v2_dispatch_conflict'
  AND cloud_receipt_id IS NULL
  AND server_watermark IS NULL;
""";
        AddParameter(command, "$authorizedAtUtc", authorizedAtUtc);
        AddParameter(command, "$operationId", preparation.OperationId);
        AddParameter(command, "$receiptId", preparation.ReceiptId);
        AddParameter(command, "$localSequence", preparation.LocalSequence);
        AddParameter(command, "$businessId", preparation.BusinessId);
        AddParameter(command, "$nodeId", preparation.NodeId);
        AddParameter(command, "$commandType", preparation.CommandType);
        AddParameter(command, "$aggregateType", preparation.AggregateType);
        AddParameter(command, "$aggregateId", preparation.AggregateId);
        AddParameter(command, "$deterministicResultHash", preparation.DeterministicResultHash);
        // retryCount is the value the caller expects to find, so it works as a concurrency token.
        // Example: the caller read 3, but a concurrent path bumped it to 4, so the update matches
        // 0 rows and fails.
        AddParameter(command, "$retryCount", retryCount);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The technical conflict journal was not reactivated exactly once.");
        }
    }

    /// <summary>
    /// Verifies after reactivation that the overlay rows now in state "active" are exactly the set
    /// the preparation recorded: the same count, the same members in the same order, and the same
    /// set hash.
    /// </summary>
    private static async Task RequireTechnicalConflictOverlayReactivatedAsync(
        SqliteConnection connection, SqliteTransaction transaction, StoredBinding stored,
        HybridEdgeTechnicalConflictRedispatchPreparationV1 preparation, CancellationToken cancellationToken)
    {
        // ReadAndVerifyTechnicalConflictOverlaySetAsync is asked only for members in state
        // "active". Members that were not reactivated are therefore missing from this array, and
        // the count check fails.
        ImmutableArray<HybridEdgeTechnicalConflictRedispatchOverlayMemberV1> members =
            await ReadAndVerifyTechnicalConflictOverlaySetAsync(
                connection, transaction, stored, "active", cancellationToken).ConfigureAwait(false);
        // The set hash is recomputed from the rows just read rather than trusted from storage.
        // This lets a change in any member show up even when the count still matches.
        var overlaySetSha256 = ComputeTechnicalRedispatchOverlaySetSha256(stored, members);
        // SequenceEqual is order-sensitive and uses the member type's default equality. Example:
        // the preparation holds members A,B,C and the store returns A,C,B, so the check fails even
        // though the count is 3 and the contents are the same.
        if (members.Length != preparation.OverlayMemberCount
            || !members.SequenceEqual(preparation.OverlayMembers)
            || !FixedTimeSha256Equals(overlaySetSha256, preparation.OverlaySetSha256))
        {
            throw new InvalidDataException("The exact technical conflict overlay set was not reactivated.");
        }
    }

    /// <summary>
    /// Builds a JSON object with every authorization field, canonicalizes it with CanonicalJsonV1
    /// and returns the hex SHA-256. The hash covers contractVersion 1 and the not-applied proof but
    /// not itself. The preparation's DeviceId is not hashed.
    /// </summary>
    private static string ComputeTechnicalRedispatchAuthorizationSha256(
        string authorizationId, HybridEdgeTechnicalConflictRedispatchPreparationV1 preparation,
        string requiredUserPermissionsJson, string redispatchReasonCode,
        string requiredAuthorizationPermission, string authorizerDeviceId, string authorizerUserId,
        int authorizerRoleVersion, string authorizedAtUtc)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", 1);
            writer.WriteString("authorizationId", authorizationId);
            writer.WriteString("operationId", preparation.OperationId);
            writer.WriteString("receiptId", preparation.ReceiptId);
            // businessId, localSequence, priorAttemptNumber, overlayMemberCount and
            // authorizerRoleVersion are written as JSON numbers and the rest as strings. Changing
            // any of these kinds changes the hash.
            writer.WriteNumber("businessId", preparation.BusinessId);
            writer.WriteString("nodeId", preparation.NodeId);
            writer.WriteString("commandType", preparation.CommandType);
            writer.WriteString("aggregateType", preparation.AggregateType);
            writer.WriteString("aggregateId", preparation.AggregateId);
            writer.WriteNumber("localSequence", preparation.LocalSequence);
            writer.WriteString("priorAttemptId", preparation.AttemptId);
            writer.WriteNumber("priorAttemptNumber", preparation.AttemptNumber);
            writer.WriteString("conflictReasonCode", preparation.ConflictReasonCode);
            writer.WriteString("conflictResponseSha256", preparation.ConflictResponseSha256);
            writer.WriteString("conflictResponseSigningKeyId", preparation.ConflictResponseSigningKeyId);
            writer.WriteString("conflictResponseSignature", preparation.ConflictResponseSignature);
            writer.WriteString("conflictResponseProtectionKeyId", preparation.ConflictResponseProtectionKeyId);
            writer.WriteString("protectedConflictResponseSha256", preparation.ProtectedConflictResponseSha256);
            writer.WriteString("originalRequestSha256", preparation.OriginalRequestSha256);
            writer.WriteString("protectedOriginalRequestSha256", preparation.ProtectedOriginalRequestSha256);
            writer.WriteString("deterministicResultHash", preparation.DeterministicResultHash);
            writer.WriteNumber("overlayMemberCount", preparation.OverlayMemberCount);
            writer.WriteString("overlaySetSha256", preparation.OverlaySetSha256);
            writer.WritePropertyName("originalRequiredUserPermissions");
            // The permissions array is embedded as raw JSON instead of a quoted string. With
            // validation on, Utf8JsonWriter throws if the text is not one valid JSON value, so
            // malformed input never reaches the hash.
            writer.WriteRawValue(requiredUserPermissionsJson, skipInputValidation: false);
            writer.WriteString("originalRequiredUserPermissionsSha256",
                preparation.OriginalRequiredUserPermissionsSha256);
            writer.WriteString("notAppliedProofKind", TechnicalConflictNotAppliedProofKind);
            // The proof hash repeats the conflict response hash, matching the column value written
            // by the insert.
            writer.WriteString("notAppliedProofSha256", preparation.ConflictResponseSha256);
            writer.WriteString("requiredAuthorizationPermission", requiredAuthorizationPermission);
            writer.WriteString("authorizerDeviceId", authorizerDeviceId);
            writer.WriteString("authorizerUserId", authorizerUserId);
            writer.WriteNumber("authorizerRoleVersion", authorizerRoleVersion);
            writer.WriteString("redispatchReasonCode", redispatchReasonCode);
            writer.WriteString("authorizedAtUtc", authorizedAtUtc);
            writer.WriteEndObject();
        }

        // ToArray copies the written bytes. The copy is canonicalized and then wiped in the
        // finally block.
        var payload = stream.ToArray();
        byte[]? canonical = null;
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            // Zero receives null when CanonicalizeToUtf8 threw before assigning, so the finally
            // block must allow that case.
            Zero(canonical);
        }
    }

    /// <summary>
    /// Compares two preparations field by field and stops at the first difference. Identifiers and
    /// codes use ordinal string equality, hash fields use FixedTimeSha256Equals, and the permission
    /// and overlay lists must match in order. DeviceId is part of this comparison even though the
    /// authorization hash leaves it out.
    /// </summary>
    private static bool PreparationsMatch(
        HybridEdgeTechnicalConflictRedispatchPreparationV1 left,
        HybridEdgeTechnicalConflictRedispatchPreparationV1 right)
    {
        return string.Equals(left.OperationId, right.OperationId, StringComparison.Ordinal)
               && string.Equals(left.ReceiptId, right.ReceiptId, StringComparison.Ordinal)
               && left.BusinessId == right.BusinessId
               && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
               && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal)
               && string.Equals(left.CommandType, right.CommandType, StringComparison.Ordinal)
               && string.Equals(left.AggregateType, right.AggregateType, StringComparison.Ordinal)
               && string.Equals(left.AggregateId, right.AggregateId, StringComparison.Ordinal)
               && left.LocalSequence == right.LocalSequence
               && string.Equals(left.AttemptId, right.AttemptId, StringComparison.Ordinal)
               && left.AttemptNumber == right.AttemptNumber
               && string.Equals(left.ConflictReasonCode, right.ConflictReasonCode, StringComparison.Ordinal)
               && FixedTimeSha256Equals(left.ConflictResponseSha256, right.ConflictResponseSha256)
               && string.Equals(left.ConflictResponseSigningKeyId, right.ConflictResponseSigningKeyId,
                   StringComparison.Ordinal)
               && string.Equals(left.ConflictResponseSignature, right.ConflictResponseSignature,
                   StringComparison.Ordinal)
               && string.Equals(left.ConflictResponseProtectionKeyId, right.ConflictResponseProtectionKeyId,
                   StringComparison.Ordinal)
               && FixedTimeSha256Equals(left.ProtectedConflictResponseSha256, right.ProtectedConflictResponseSha256)
               && FixedTimeSha256Equals(left.OriginalRequestSha256, right.OriginalRequestSha256)
               && FixedTimeSha256Equals(left.ProtectedOriginalRequestSha256, right.ProtectedOriginalRequestSha256)
               && FixedTimeSha256Equals(left.DeterministicResultHash, right.DeterministicResultHash)
               && FixedTimeSha256Equals(left.OriginalRequiredUserPermissionsSha256,
                   right.OriginalRequiredUserPermissionsSha256)
               && left.OriginalRequiredUserPermissions.SequenceEqual(
                   right.OriginalRequiredUserPermissions, StringComparer.Ordinal)
               && left.OverlayMemberCount == right.OverlayMemberCount
               && FixedTimeSha256Equals(left.OverlaySetSha256, right.OverlaySetSha256)
               && left.OverlayMembers.SequenceEqual(right.OverlayMembers);
    }

    /// <summary>
    /// Checks an already stored authorization against a new request using only the operation, the
    /// conflict response hash, the overlay count and hash, the redispatch reason and the required
    /// permission. The authorizer's device, user, role version and time are not compared, so a
    /// repeat request by a different authorizer passes when these fields agree.
    /// </summary>
    private static void RequireExistingAuthorizationMatches(
        HybridEdgeTechnicalConflictRedispatchStoredAuthorizationV1 existing,
        HybridEdgeTechnicalConflictRedispatchPreparationV1 preparation, string redispatchReasonCode,
        string requiredAuthorizationPermission)
    {
        if (!string.Equals(existing.Receipt.OperationId, preparation.OperationId, StringComparison.Ordinal)
            || !FixedTimeSha256Equals(existing.Receipt.ConflictResponseSha256, preparation.ConflictResponseSha256)
            || existing.Receipt.OverlayMemberCount != preparation.OverlayMemberCount
            || !FixedTimeSha256Equals(existing.Receipt.OverlaySetSha256, preparation.OverlaySetSha256)
            || !string.Equals(existing.Receipt.ReasonCode, redispatchReasonCode, StringComparison.Ordinal)
            || !string.Equals(existing.Receipt.RequiredAuthorizationPermission, requiredAuthorizationPermission,
                StringComparison.Ordinal))
        {
            // Every mismatch raises the same generic evidence error, and which field differed is
            // not reported.
            throw InvalidTechnicalRedispatchEvidence();
        }
    }

    /// <summary>
    /// Only these two payment command types can go through the signed-conflict redispatch path.
    /// </summary>
    private static bool IsTechnicalConflictCommand(string commandType)
    {
        return commandType is "payment.manual-created" or "payment.cash-created";
    }

    /// <summary>
    /// Checks the scope before any lookup. A businessId of zero or below throws
    /// ArgumentOutOfRangeException. Node and receipt identifiers are limited to 128 by
    /// ValidateBoundedIdentity.
    /// </summary>
    private static void ValidateTechnicalRedispatchScope(int businessId, string nodeId, string receiptId)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }

        ValidateBoundedIdentity(nodeId, 128, nameof(nodeId));
        ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw
    /// InvalidTechnicalRedispatchEvidence() and all evidence failures carry one message.
    /// </summary>
    private static InvalidDataException InvalidTechnicalRedispatchEvidence()
    {
        return new InvalidDataException("The technical conflict redispatch evidence is invalid.");
    }

    /// <summary>
    /// True only for item-options replacement with one of the two signed reason codes. There is no
    /// canonical-code condition.
    /// </summary>
    internal static bool IsRecoverableOptionsInventoryRejection(string commandType, string signedReasonCode)
    {
        return commandType == "order.item-options-replaced"
               && signedReasonCode is "inventory_lifecycle_linked_request_invalid" or "order_binding_invalid";
    }

    /// <summary>
    /// Requires both codes. The signed code may be the generic validation_failed or the specific
    /// one, but the canonical code must be the specific artifact code. Example: signed
    /// "validation_failed" with canonical "edge_pos_order_item_options_artifact_payload_invalid"
    /// gives true, while the same signed code with any other canonical code gives false.
    /// </summary>
    internal static bool IsRecoverableOptionsArtifactRejection(
        string commandType, string signedReasonCode, string canonicalReasonCode)
    {
        return commandType == "order.item-options-replaced"
               && signedReasonCode is "validation_failed" or "edge_pos_order_item_options_artifact_payload_invalid"
               && canonicalReasonCode == "edge_pos_order_item_options_artifact_payload_invalid";
    }

    /// <summary>
    /// Uses the same two-code pattern as the options artifact rule, for cash-shift lifecycle
    /// commands and the database-conflict code.
    /// </summary>
    internal static bool IsRecoverableCashDatabaseRejection(
        string commandType, string signedReasonCode, string canonicalReasonCode)
    {
        return commandType == "cash-shift.lifecycle"
               && signedReasonCode is "validation_failed" or "edge_pos_cash_shift_database_conflict"
               && canonicalReasonCode == "edge_pos_cash_shift_database_conflict";
    }

    /// <summary>
    /// Decides whether a signed rejection may be recovered technically. The first four reason codes
    /// qualify for any command type, and every other code qualifies only with its listed command
    /// types. In C#, &amp;&amp; binds tighter than ||, and each "is ... or ..." pattern applies
    /// only to its own operand.
    /// </summary>
    internal static bool IsTechnicallyRecoverableRejection(
        string commandType, string reasonCode, string canonicalReasonCode, string lastErrorCode)
    {
        return reasonCode is "dependency_rejected" or "branch_authority_superseded_not_applied"
                   or "edge_kitchen_artifact_payload_invalid" or "edge_pos_order_create_shape_not_supported"
               || (reasonCode == "edge_kitchen_artifact_temporal_invalid"
                   && commandType == "kitchen.item-workflow")
               || (reasonCode is "edge_inventory_artifact_temporal_invalid" or "edge_inventory_authority_expired"
                       or "edge_inventory_current_authority_mismatch"
                   && commandType == "inventory.stock-mutation")
               || (reasonCode == "inventory_lifecycle_artifact_temporal_invalid"
                   && commandType == "inventory.order-stock-lifecycle")
               || (reasonCode == "edge_pos_cash_shift_artifact_temporal_invalid"
                   && commandType == "cash-shift.lifecycle")
               || (reasonCode is "edge_delivery_artifact_payload_invalid" or "edge_delivery_artifact_temporal_invalid"
                   && commandType == "delivery.lifecycle")
               || (reasonCode == "edge_pos_table_move_artifact_temporal_invalid"
                   && commandType == "order.table-move-requested")
               || (reasonCode is "edge_pos_table_merge_artifact_temporal_invalid"
                       or "table_merge_kernel_post_state_mismatch"
                   && commandType == "order.table-merge-requested")
               || (reasonCode == "edge_pos_pinned_decision_binding_invalid"
                   && commandType == "order.created")
               || (reasonCode == "edge_pos_order_item_add_pinned_decision_binding_invalid"
                   && commandType == "order.item-added")
               || (reasonCode == "validation_failed"
                   && commandType == "order.item-added"
                   && lastErrorCode == "hybrid_edge_v2_dispatch_edge_v2_terminal_receipt_conflict")
               || (reasonCode == "pos_order_item_note_current_state_conflict"
                   && commandType == "order.item-note-updated")
               || (reasonCode is "edge_pos_pinned_artifact_payload_invalid"
                       or "edge_pos_order_note_pinned_decision_binding_invalid"
                   && commandType == "order.note-updated")
               || (reasonCode == "pos_order_item_cancel_current_state_conflict"
                   && commandType == "order.item-cancelled")
               || (reasonCode == "pos_order_item_quantity_current_state_conflict"
                   && commandType == "order.item-quantity-updated")
               || ((reasonCode == "order_state_current_state_conflict"
                    || (reasonCode == "validation_failed"
                        && canonicalReasonCode == "order_state_current_state_conflict"))
                   && commandType is "payment.change-confirmed" or "order.status-changed" or "order.completed"
                       or "order.operations-finalized" or "order.item-status-changed")
               || (reasonCode == "edge_pos_pinned_artifact_payload_invalid"
                   && commandType == "order.item-quantity-updated")
               || (reasonCode == "edge_pos_order_discount_online_boundary_invalid"
                   && commandType is "order.discount-applied" or "order.discount-reversed")
               || (reasonCode == "edge_pos_order_discount_pinned_decision_binding_invalid"
                   && commandType == "order.discount-reversed")
               || (reasonCode == "edge_pos_payment_refund_cash_state_mismatch"
                   && commandType is "payment.refunded" or "payment.reversed")
               || IsRecoverableOptionsInventoryRejection(commandType, reasonCode)
               || IsRecoverableOptionsArtifactRejection(commandType, reasonCode, canonicalReasonCode)
               || IsRecoverableCashDatabaseRejection(commandType, reasonCode, canonicalReasonCode)
               || HybridEdgeReconciliationFailureV2.IsRecoverableEvidenceFailure(reasonCode);
    }

    /// <summary>
    /// Reports whether the dispatch loop has work, trying the recovery lanes first. A true result
    /// from any step stops the later checks. InvalidDataException and SqliteException from the
    /// recovery lanes are logged and swallowed, while any other exception propagates to the caller.
    /// </summary>
    internal async Task<bool> HasDispatchWorkAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A stock admission that could be requeued counts as work at once, before the
            // technical rejection reconciliation is tried.
            if (await TryRequeueVerifiedStockAdmissionAsync(null, false, cancellationToken))
            {
                return true;
            }

            if (await TryReconcileProvableTechnicalRejectionToPendingAsync(cancellationToken))
            {
                return true;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or SqliteException)
        {
            // Technical reconciliation is a bounded side lane; ordinary command recovery is mandatory.
            Serilog.Log.Warning(exception,
                "Technical reconciliation deferred; regular command dispatch continues.");
        }

        // Reached after both recovery lanes return false or fail with a deferred exception.
        // Unresolved commands come first, and then pending refund inquiries.
        if (await HasUnresolvedCommandsAsync(cancellationToken))
        {
            return true;
        }

        return await HasUnverifiedTerminalRefundInquiryWorkAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false with no writes until the operation's recovery anchor is at least
    /// TechnicalRecoveryBound old. After that it upserts an "ended" marker for the operation,
    /// records a not-synced outcome and returns true.
    /// </summary>
    private static async Task<bool> EndTechnicalRecoveryAfterBoundAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        StoredBinding stored, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The bound is anchored to the oldest terminalized attempt for that operation — or, when
            // the operation has no terminal attempt (first attempt not yet recorded), to the immutable
            // journal creation time — so one operation's heavy spooling can never end another
            // operation's recovery window. ISO-8601 'Z' UTC timestamps keep plain string comparison
            // chronological.
            command.CommandText = """
SELECT COALESCE(COALESCE(
    (SELECT MIN(terminalized_at_utc) FROM hybrid_edge_command_v2_dispatch_attempts
     WHERE operation_id = $operation AND attempt_state = 'terminal'
       AND response_disposition IN ('rejected', 'conflict')),
    (SELECT created_at_utc FROM hybrid_edge_command_v2_journal
     WHERE operation_id = $operation)) <= $before, 0);
""";
            AddParameter(command, "$operation", stored.OperationId);
            // $before is now minus the bound, formatted like the stored timestamps so the text
            // comparison above orders correctly.
            AddParameter(command, "$before",
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now - TechnicalRecoveryBound));
            // Any value but 1, including 0 for "not old enough", leaves the recovery open and
            // skips both writes below.
            if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) != 1)
            {
                return false;
            }
        }

        // The marker and the sync outcome share this one formatted timestamp.
        var timestamp = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $ended, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
            // There is one metadata row per operation, keyed by prefix plus operation id. ON
            // CONFLICT overwrites value and updated_at_utc, so calling this again on an ended
            // operation only refreshes its timestamp.
            AddParameter(command, "$key", TechnicalRecoveryMetadataPrefix + stored.OperationId);
            AddParameter(command, "$ended", TechnicalRecoveryEnded);
            AddParameter(command, "$now", timestamp);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Marks the command as not synced inside the same transaction, so the ended marker and
        // this outcome commit or roll back together.
        await RecordSyncOutcomeAsync(
            connection, transaction, stored.OperationId, stored.CommandType,
            stored.AggregateType, stored.AggregateId, CommandNotSyncedOutcome,
            null, timestamp, null, true, cancellationToken, null, null);
        return true;
    }
}
