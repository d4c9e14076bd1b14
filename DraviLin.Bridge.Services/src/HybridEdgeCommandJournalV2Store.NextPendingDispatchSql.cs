/*
 * Builds the SQLite query that picks journal commands ready to send, ordered by local_sequence and
 * capped at $maximumOperationCount. A row qualifies when it is pending, or ack_uncertain when
 * $includeAckUncertain is 1, and its next_attempt_at_utc is null or at most $now. It also needs
 * joined permission evidence and a matching branch authority fence. Its FIFO predecessor and
 * causal prerequisites must be acked with a matching latest terminal attempt, or be local-current
 * payments backed by a ledger row. Rows marked hybrid_edge_v3_dependency_terminalization_pending
 * skip those dependency checks. An earlier same-shift cash movement that is not yet settled holds
 * the row back.
 */
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
        IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Picks one of three queries. Without simple trust, a local-current payment head more than one
    /// version below is accepted only if an acked row fills the gap. An earlier admission with the
    /// same device, key generation, clock epoch and signing key also blocks until it is terminal,
    /// unless it is listed in $claimedBatchOperationIds. With simple trust, no admission check
    /// runs, and rejected predecessors without a cloud receipt release the row. When
    /// SendsInventoryStockRows is false, untried stock mutations are held; $releaseHeldStockByAge =
    /// 1 frees those updated at or before $parkedDeferredBeforeUtc, while a null updated_at_utc
    /// stays held.
    /// </summary>
    private string SelectNextPendingDispatchSql =>
        !IsSimpleTrustActive
            ? """
SELECT
    candidate.local_sequence,
    candidate.receipt_id,
    candidate.operation_id,
    candidate.idempotency_key,
    candidate.command_type,
    candidate.business_id,
    candidate.branch_id,
    candidate.node_id,
    candidate.device_id,
    candidate.user_id,
    candidate.user_scope_sha256,
    candidate.role_version,
    candidate.command_contract_version,
    candidate.engine_version,
    candidate.aggregate_type,
    candidate.aggregate_id,
    candidate.expected_aggregate_version,
    candidate.predecessor_operation_id,
    candidate.created_at_utc,
    candidate.permission_lease_id,
    candidate.fencing_epoch,
    candidate.capability_token_sha256,
    candidate.cloud_bridge_device_id,
    candidate.bridge_token_id,
    candidate.parent_principal_lease_id,
    permission_evidence.required_user_permissions_json,
    permission_evidence.required_user_permissions_sha256,
    candidate.request_fingerprint_sha256,
    candidate.command_protection_key_id,
    candidate.protected_command_sha256,
    candidate.protected_command_blob,
    candidate.command_sha256,
    candidate.command_payload_sha256,
    candidate.kernel_canonical_input_hash,
    candidate.deterministic_result_hash,
    candidate.transport_state,
    candidate.retry_count,
    branch_authority.authority_epoch,
    branch_authority.authority_digest_sha256,
    candidate.last_error_code
FROM hybrid_edge_command_v2_journal AS candidate
JOIN hybrid_edge_command_v2_permission_evidence
    AS permission_evidence
  ON permission_evidence.operation_id = candidate.operation_id
JOIN hybrid_edge_command_v2_branch_authority_fence
    AS branch_authority
  ON branch_authority.operation_id = candidate.operation_id
 AND branch_authority.fenced_business_id = candidate.business_id
 AND branch_authority.fenced_branch_id IS candidate.branch_id
 AND branch_authority.fenced_bridge_device_id =
        candidate.cloud_bridge_device_id
WHERE (
        candidate.transport_state = 'pending' OR
        ($includeAckUncertain = 1 AND
         candidate.transport_state = 'ack_uncertain'))
  AND (candidate.next_attempt_at_utc IS NULL OR
       candidate.next_attempt_at_utc <= $now)
  AND (
      candidate.last_error_code =
          'hybrid_edge_v3_dependency_terminalization_pending' OR
      (
          (
          candidate.predecessor_operation_id IS NULL OR
          EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_dependencies AS dependency
          INNER JOIN hybrid_edge_command_v2_journal AS predecessor
              ON predecessor.operation_id =
                  dependency.prerequisite_operation_id
          INNER JOIN hybrid_edge_command_v2_dispatch_attempts
              AS terminal_ack
              ON terminal_ack.operation_id =
                  predecessor.operation_id
          WHERE dependency.operation_id = candidate.operation_id
            AND dependency.prerequisite_operation_id =
                candidate.predecessor_operation_id
            AND dependency.dependency_kind = 'aggregate_fifo'
            AND predecessor.transport_state = 'acked'
            AND predecessor.response_sha256 IS NOT NULL
            AND predecessor.response_signing_key_id IS NOT NULL
            AND predecessor.response_signature IS NOT NULL
            AND predecessor.cloud_receipt_id IS NOT NULL
            AND predecessor.server_watermark IS NOT NULL
            AND predecessor.acked_at_utc IS NOT NULL
            AND predecessor.last_error_code IS NULL
            AND predecessor.next_attempt_at_utc IS NULL
            AND terminal_ack.attempt_state = 'terminal'
            AND terminal_ack.response_disposition = 'acked'
            AND terminal_ack.response_sha256 IS
                predecessor.response_sha256
            AND terminal_ack.response_signing_key_id IS
                predecessor.response_signing_key_id
            AND terminal_ack.response_signature IS
                predecessor.response_signature
            AND terminal_ack.response_protection_key_id IS NOT NULL
            AND length(terminal_ack.protected_response_sha256) = 64
            AND typeof(terminal_ack.protected_response_blob) = 'blob'
            AND length(terminal_ack.protected_response_blob) > 0
            AND terminal_ack.cloud_receipt_id IS
                predecessor.cloud_receipt_id
            AND terminal_ack.server_watermark IS
                predecessor.server_watermark
            AND terminal_ack.response_verified_at_utc IS
                predecessor.acked_at_utc
            AND terminal_ack.terminalized_at_utc IS
                predecessor.acked_at_utc
            AND terminal_ack.attempt_number = (
                SELECT MAX(current_attempt.attempt_number)
                FROM hybrid_edge_command_v2_dispatch_attempts
                    AS current_attempt
                WHERE current_attempt.operation_id =
                    predecessor.operation_id)
          ) OR (
              -- The legacy local-current payment was Cloud-settled
              -- without a V2 terminal receipt. Every admitted order
              -- command can follow it; restricting the next command
              -- type strands e.g. delivery-after-payment forever.
              -- A payment refund this Bridge took (simple trust) is
              -- held like a reversal: without it, every later command
              -- of a refunded order waited forever.
              candidate.aggregate_type = 'order'
              AND EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dependencies AS dependency
                  INNER JOIN hybrid_edge_command_v2_journal AS predecessor
                    ON predecessor.operation_id = dependency.prerequisite_operation_id
                  LEFT JOIN hybrid_edge_local_current_order_payment_ledger AS payment
                    ON payment.business_id = predecessor.business_id
                   AND payment.node_id = predecessor.node_id
                   AND payment.order_stable_sync_id = predecessor.aggregate_id
                   AND payment.source_operation_id = predecessor.operation_id
                   AND payment.result_sha256 = predecessor.deterministic_result_hash
                  LEFT JOIN hybrid_edge_local_current_order_refund_ledger AS reversal
                    ON reversal.business_id = predecessor.business_id
                   AND reversal.node_id = predecessor.node_id
                   AND reversal.order_stable_sync_id = predecessor.aggregate_id
                   AND reversal.source_operation_id = predecessor.operation_id
                   AND reversal.result_sha256 = predecessor.deterministic_result_hash
                   AND reversal.idempotency_key = predecessor.idempotency_key
                   AND reversal.status = 'Accepted'
                  WHERE dependency.operation_id = candidate.operation_id
                    AND dependency.dependency_kind = 'aggregate_fifo'
                    AND predecessor.operation_id = candidate.predecessor_operation_id
                    AND predecessor.business_id = candidate.business_id
                    AND predecessor.node_id = candidate.node_id
                    AND predecessor.aggregate_type = 'order'
                    AND predecessor.aggregate_id = candidate.aggregate_id
                    AND predecessor.source_kind = 'local-current'
                    AND ((predecessor.command_type IN ('payment.cash-created', 'payment.manual-created')
                          AND payment.source_operation_id IS NOT NULL)
                         OR (predecessor.command_type IN ('payment.reversed', 'payment.refunded')
                             AND reversal.source_operation_id IS NOT NULL
                             AND predecessor.engine_version = 'pos-payment-local-current-v1'
                             AND predecessor.command_contract_version = 1
                             AND typeof(predecessor.source_ack_response_blob) = 'blob'
                             AND length(predecessor.source_ack_response_blob) BETWEEN 1 AND 65536))
                    AND (predecessor.command_type IN ('payment.reversed', 'payment.refunded')
                         OR candidate.command_type != 'order.refunded'
                         OR predecessor.cloud_receipt_id IS NULL)
                    AND (
                        predecessor.expected_aggregate_version = candidate.expected_aggregate_version - 1
                        OR (predecessor.expected_aggregate_version < candidate.expected_aggregate_version - 1
                            AND EXISTS (
                                -- A repaired transition may cover the gap after this
                                -- payment was bound as FIFO head. Its real Cloud ACK
                                -- proves the exact version; keep the original IDs and
                                -- dependency graph rather than stranding the suffix.
                                SELECT 1
                                FROM hybrid_edge_command_v2_journal AS covered
                                JOIN hybrid_edge_command_v2_dispatch_attempts AS covered_ack
                                  ON covered_ack.operation_id = covered.operation_id
                                WHERE covered.business_id = candidate.business_id
                                  AND covered.node_id = candidate.node_id
                                  AND covered.aggregate_type = candidate.aggregate_type
                                  AND covered.aggregate_id = candidate.aggregate_id
                                  AND covered.expected_aggregate_version = candidate.expected_aggregate_version - 1
                                  AND covered.local_sequence > predecessor.local_sequence
                                  AND covered.local_sequence < candidate.local_sequence
                                  AND covered.transport_state = 'acked'
                                  AND covered.cloud_receipt_id IS NOT NULL
                                  AND covered.server_watermark IS NOT NULL
                                  AND covered.last_error_code IS NULL
                                  AND covered_ack.attempt_state = 'terminal'
                                  AND covered_ack.response_disposition = 'acked'
                                  AND covered_ack.response_sha256 = covered.response_sha256
                                  AND covered_ack.response_signing_key_id = covered.response_signing_key_id
                                  AND covered_ack.response_signature = covered.response_signature
                                  AND covered_ack.cloud_receipt_id = covered.cloud_receipt_id
                                  AND covered_ack.server_watermark = covered.server_watermark
                                  AND covered_ack.response_verified_at_utc = covered.acked_at_utc
                                  AND covered_ack.terminalized_at_utc = covered.acked_at_utc
                                  AND covered_ack.response_protection_key_id IS NOT NULL
                                  AND length(covered_ack.protected_response_blob) > 0
                            )))
                    AND predecessor.local_sequence < candidate.local_sequence
                    AND predecessor.transport_state = 'acked'
                    AND predecessor.response_sha256 IS NOT NULL
                    AND predecessor.acked_at_utc IS NOT NULL
                    AND predecessor.source_command_blob IS NOT NULL
                    AND predecessor.last_error_code IS NULL
                    AND predecessor.next_attempt_at_utc IS NULL
              )
          ))
          AND NOT EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dependencies AS causal_dependency
      INNER JOIN hybrid_edge_command_v2_journal AS causal_prerequisite
          ON causal_prerequisite.operation_id =
              causal_dependency.prerequisite_operation_id
      WHERE causal_dependency.operation_id = candidate.operation_id
        AND causal_dependency.dependency_kind = 'causal'
        -- Local-current payments have a verified ingest ACK in their
        -- own receipt format, not a signed-V2 dispatch attempt. They
        -- can be causal refund prerequisites as well as FIFO heads.
        AND NOT (
            causal_prerequisite.source_kind = 'local-current'
            AND causal_prerequisite.command_type IN ('payment.cash-created', 'payment.manual-created', 'payment.reversed', 'payment.refunded')
            AND causal_prerequisite.business_id = candidate.business_id
            AND causal_prerequisite.node_id = candidate.node_id
            AND causal_prerequisite.aggregate_type = 'order'
            AND causal_prerequisite.aggregate_id = candidate.aggregate_id
            AND causal_prerequisite.local_sequence < candidate.local_sequence
            AND causal_prerequisite.transport_state = 'acked'
            AND causal_prerequisite.response_sha256 IS NOT NULL
            AND causal_prerequisite.acked_at_utc IS NOT NULL
            AND causal_prerequisite.last_error_code IS NULL
            AND causal_prerequisite.next_attempt_at_utc IS NULL
            AND typeof(causal_prerequisite.source_ack_response_blob) = 'blob'
            AND length(causal_prerequisite.source_ack_response_blob) BETWEEN 1 AND 65536
            AND ((causal_prerequisite.command_type IN ('payment.cash-created', 'payment.manual-created') AND EXISTS (
                SELECT 1 FROM hybrid_edge_local_current_order_payment_ledger AS payment
                WHERE payment.business_id = causal_prerequisite.business_id
                  AND payment.node_id = causal_prerequisite.node_id
                  AND payment.order_stable_sync_id = causal_prerequisite.aggregate_id
                  AND payment.source_operation_id = causal_prerequisite.operation_id
                  AND payment.result_sha256 = causal_prerequisite.deterministic_result_hash))
                OR (causal_prerequisite.command_type IN ('payment.reversed', 'payment.refunded')
                    AND causal_prerequisite.engine_version = 'pos-payment-local-current-v1'
                    AND causal_prerequisite.command_contract_version = 1
                    AND EXISTS (
                        SELECT 1 FROM hybrid_edge_local_current_order_refund_ledger AS reversal
                        WHERE reversal.business_id = causal_prerequisite.business_id
                          AND reversal.node_id = causal_prerequisite.node_id
                          AND reversal.order_stable_sync_id = causal_prerequisite.aggregate_id
                          AND reversal.source_operation_id = causal_prerequisite.operation_id
                          AND reversal.result_sha256 = causal_prerequisite.deterministic_result_hash
                          AND reversal.idempotency_key = causal_prerequisite.idempotency_key
                          AND reversal.status = 'Accepted'))))
        AND (
            causal_prerequisite.transport_state != 'acked' OR
            causal_prerequisite.response_sha256 IS NULL OR
            causal_prerequisite.response_signing_key_id IS NULL OR
            causal_prerequisite.response_signature IS NULL OR
            causal_prerequisite.cloud_receipt_id IS NULL OR
            causal_prerequisite.server_watermark IS NULL OR
            causal_prerequisite.acked_at_utc IS NULL OR
            causal_prerequisite.last_error_code IS NOT NULL OR
            causal_prerequisite.next_attempt_at_utc IS NOT NULL OR
            NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_attempts
                    AS causal_terminal_ack
                WHERE causal_terminal_ack.operation_id =
                        causal_prerequisite.operation_id
                  AND causal_terminal_ack.attempt_state = 'terminal'
                  AND causal_terminal_ack.response_disposition = 'acked'
                  AND causal_terminal_ack.response_sha256 IS
                        causal_prerequisite.response_sha256
                  AND causal_terminal_ack.response_signing_key_id IS
                        causal_prerequisite.response_signing_key_id
                  AND causal_terminal_ack.response_signature IS
                        causal_prerequisite.response_signature
                  AND causal_terminal_ack.response_protection_key_id
                        IS NOT NULL
                  AND length(causal_terminal_ack.protected_response_sha256) = 64
                  AND typeof(causal_terminal_ack.protected_response_blob) = 'blob'
                  AND length(causal_terminal_ack.protected_response_blob) > 0
                  AND causal_terminal_ack.cloud_receipt_id IS
                        causal_prerequisite.cloud_receipt_id
                  AND causal_terminal_ack.server_watermark IS
                        causal_prerequisite.server_watermark
                  AND causal_terminal_ack.response_verified_at_utc IS
                        causal_prerequisite.acked_at_utc
                  AND causal_terminal_ack.terminalized_at_utc IS
                        causal_prerequisite.acked_at_utc
                  AND causal_terminal_ack.attempt_number = (
                      SELECT MAX(current_attempt.attempt_number)
                      FROM hybrid_edge_command_v2_dispatch_attempts
                          AS current_attempt
                      WHERE current_attempt.operation_id =
                          causal_prerequisite.operation_id))))
      )
  )
  AND NOT EXISTS (
      SELECT 1
      FROM hybrid_edge_operation_admission_v3 AS candidate_admission
      INNER JOIN hybrid_edge_operation_admission_v3 AS earlier_admission
          ON earlier_admission.admission_sequence <
             candidate_admission.admission_sequence
      INNER JOIN hybrid_edge_command_v2_journal AS earlier_journal
          ON earlier_journal.operation_id =
             earlier_admission.operation_id
      WHERE candidate_admission.operation_id = candidate.operation_id
        AND earlier_journal.business_id = candidate.business_id
        AND earlier_journal.node_id = candidate.node_id
        AND earlier_journal.device_id = candidate.device_id
        AND earlier_journal.cloud_bridge_device_id =
            candidate.cloud_bridge_device_id
        AND earlier_admission.key_generation =
            candidate_admission.key_generation
        AND earlier_admission.clock_epoch_id =
            candidate_admission.clock_epoch_id
        AND earlier_admission.signing_key_id =
            candidate_admission.signing_key_id
        -- Earlier admissions already claimed in THIS transaction are
        -- sent first in the same ordered HTTP batch. They need not
        -- wait for a separate round trip. Single dispatch passes [].
        -- Aggregate/causal prerequisites above still require ACKs.
        AND earlier_journal.operation_id NOT IN (
            SELECT value FROM json_each($claimedBatchOperationIds))
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_dispatch_attempts
                AS terminal_attempt
            WHERE terminal_attempt.operation_id =
                    earlier_journal.operation_id
              AND terminal_attempt.attempt_state = 'terminal'
              AND terminal_attempt.response_sha256 IS NOT NULL
              AND terminal_attempt.response_signing_key_id IS NOT NULL
              AND terminal_attempt.response_signature IS NOT NULL
              AND terminal_attempt.response_protection_key_id IS NOT NULL
              AND length(terminal_attempt.protected_response_sha256) = 64
              AND typeof(terminal_attempt.protected_response_blob) = 'blob'
              AND length(terminal_attempt.protected_response_blob) > 0
              AND terminal_attempt.response_verified_at_utc IS NOT NULL
              AND terminal_attempt.terminalized_at_utc IS
                  terminal_attempt.response_verified_at_utc
              AND (
                  (
                      earlier_journal.transport_state = 'acked'
                      AND earlier_journal.response_sha256 IS NOT NULL
                      AND earlier_journal.response_signing_key_id IS NOT NULL
                      AND earlier_journal.response_signature IS NOT NULL
                      AND earlier_journal.cloud_receipt_id IS NOT NULL
                      AND earlier_journal.server_watermark IS NOT NULL
                      AND earlier_journal.acked_at_utc IS NOT NULL
                      AND earlier_journal.last_error_code IS NULL
                      AND earlier_journal.next_attempt_at_utc IS NULL
                      AND terminal_attempt.response_disposition =
                          'acked'
                      AND terminal_attempt.response_sha256 IS
                          earlier_journal.response_sha256
                      AND terminal_attempt.response_signing_key_id IS
                          earlier_journal.response_signing_key_id
                      AND terminal_attempt.response_signature IS
                          earlier_journal.response_signature
                      AND terminal_attempt.cloud_receipt_id IS
                          earlier_journal.cloud_receipt_id
                      AND terminal_attempt.server_watermark IS
                          earlier_journal.server_watermark
                      AND terminal_attempt.response_verified_at_utc IS
                          earlier_journal.acked_at_utc)
                  OR
                  (
                      earlier_journal.transport_state = 'rejected'
                      AND terminal_attempt.response_disposition =
                          'rejected'
                      AND terminal_attempt.rejection_code IS NOT NULL
                      AND earlier_journal.cloud_receipt_id IS NULL
                      AND earlier_journal.server_watermark IS NULL
                      AND earlier_journal.next_attempt_at_utc IS NULL
                      AND earlier_journal.last_error_code =
                          'hybrid_edge_v2_dispatch_' ||
                              terminal_attempt.rejection_code
                  )
                  OR
                  (
                      -- A verified terminal rejection already consumed
                      -- this admission sequence. Its later correction
                      -- must not block unrelated admitted operations.
                      -- Aggregate and causal ACK checks remain above.
                      terminal_attempt.response_disposition = 'rejected'
                      AND terminal_attempt.rejection_code IS NOT NULL
                      AND terminal_attempt.cloud_receipt_id IS NULL
                      AND terminal_attempt.server_watermark IS NULL
                  )
              )
        )
  )
  AND NOT EXISTS (
      -- The signed refund sender and local-current payment sender
      -- share one drawer. Only background dispatch waits for the
      -- previous cash effect; local SQLite acceptance never does.
      SELECT 1
      FROM hybrid_edge_local_current_cash_movements AS candidate_cash
      JOIN hybrid_edge_local_current_cash_movements AS previous_cash
        ON previous_cash.business_id = candidate_cash.business_id
       AND previous_cash.node_id = candidate_cash.node_id
       AND previous_cash.cash_shift_stable_sync_id = candidate_cash.cash_shift_stable_sync_id
       AND previous_cash.resulting_cash_shift_version < candidate_cash.resulting_cash_shift_version
      LEFT JOIN hybrid_edge_command_v2_journal AS previous_cash_journal
        ON previous_cash_journal.operation_id = previous_cash.source_operation_id
       AND previous_cash_journal.business_id = previous_cash.business_id
       AND previous_cash_journal.node_id = previous_cash.node_id
       AND previous_cash_journal.receipt_id = previous_cash.receipt_id
       AND previous_cash_journal.local_sequence = previous_cash.local_sequence
       AND previous_cash_journal.deterministic_result_hash = previous_cash.result_sha256
      WHERE candidate_cash.source_operation_id = candidate.operation_id
        AND candidate_cash.business_id = candidate.business_id
        AND candidate_cash.node_id = candidate.node_id
        AND candidate_cash.local_sequence = candidate.local_sequence
        AND (previous_cash_journal.operation_id IS NULL OR previous_cash_journal.transport_state NOT IN ('acked', 'rejected', 'dependency_rejected'))
  )
ORDER BY candidate.local_sequence
LIMIT $maximumOperationCount;
"""
            : _simpleTrust.SendsInventoryStockRows
            ? """
SELECT
    candidate.local_sequence,
    candidate.receipt_id,
    candidate.operation_id,
    candidate.idempotency_key,
    candidate.command_type,
    candidate.business_id,
    candidate.branch_id,
    candidate.node_id,
    candidate.device_id,
    candidate.user_id,
    candidate.user_scope_sha256,
    candidate.role_version,
    candidate.command_contract_version,
    candidate.engine_version,
    candidate.aggregate_type,
    candidate.aggregate_id,
    candidate.expected_aggregate_version,
    candidate.predecessor_operation_id,
    candidate.created_at_utc,
    candidate.permission_lease_id,
    candidate.fencing_epoch,
    candidate.capability_token_sha256,
    candidate.cloud_bridge_device_id,
    candidate.bridge_token_id,
    candidate.parent_principal_lease_id,
    permission_evidence.required_user_permissions_json,
    permission_evidence.required_user_permissions_sha256,
    candidate.request_fingerprint_sha256,
    candidate.command_protection_key_id,
    candidate.protected_command_sha256,
    candidate.protected_command_blob,
    candidate.command_sha256,
    candidate.command_payload_sha256,
    candidate.kernel_canonical_input_hash,
    candidate.deterministic_result_hash,
    candidate.transport_state,
    candidate.retry_count,
    branch_authority.authority_epoch,
    branch_authority.authority_digest_sha256,
    candidate.last_error_code
FROM hybrid_edge_command_v2_journal AS candidate
JOIN hybrid_edge_command_v2_permission_evidence
    AS permission_evidence
  ON permission_evidence.operation_id = candidate.operation_id
JOIN hybrid_edge_command_v2_branch_authority_fence
    AS branch_authority
  ON branch_authority.operation_id = candidate.operation_id
 AND branch_authority.fenced_business_id = candidate.business_id
 AND branch_authority.fenced_branch_id IS candidate.branch_id
 AND branch_authority.fenced_bridge_device_id =
        candidate.cloud_bridge_device_id
WHERE (
        candidate.transport_state = 'pending' OR
        ($includeAckUncertain = 1 AND
         candidate.transport_state = 'ack_uncertain'))
  AND (candidate.next_attempt_at_utc IS NULL OR
       candidate.next_attempt_at_utc <= $now)
  AND (
      candidate.last_error_code =
          'hybrid_edge_v3_dependency_terminalization_pending' OR
      (
          (
          candidate.predecessor_operation_id IS NULL OR
          EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_dependencies AS dependency
          INNER JOIN hybrid_edge_command_v2_journal AS predecessor
              ON predecessor.operation_id =
                  dependency.prerequisite_operation_id
          INNER JOIN hybrid_edge_command_v2_dispatch_attempts
              AS terminal_ack
              ON terminal_ack.operation_id =
                  predecessor.operation_id
          WHERE dependency.operation_id = candidate.operation_id
            AND dependency.prerequisite_operation_id =
                candidate.predecessor_operation_id
            AND dependency.dependency_kind = 'aggregate_fifo'
            AND predecessor.transport_state = 'acked'
            AND predecessor.response_sha256 IS NOT NULL
            AND predecessor.response_signing_key_id IS NOT NULL
            AND predecessor.response_signature IS NOT NULL
            AND predecessor.cloud_receipt_id IS NOT NULL
            AND predecessor.server_watermark IS NOT NULL
            AND predecessor.acked_at_utc IS NOT NULL
            AND predecessor.last_error_code IS NULL
            AND predecessor.next_attempt_at_utc IS NULL
            AND terminal_ack.attempt_state = 'terminal'
            AND terminal_ack.response_disposition = 'acked'
            AND terminal_ack.response_sha256 IS
                predecessor.response_sha256
            AND terminal_ack.response_signing_key_id IS
                predecessor.response_signing_key_id
            AND terminal_ack.response_signature IS
                predecessor.response_signature
            AND terminal_ack.response_protection_key_id IS NOT NULL
            AND length(terminal_ack.protected_response_sha256) = 64
            AND typeof(terminal_ack.protected_response_blob) = 'blob'
            AND length(terminal_ack.protected_response_blob) > 0
            AND terminal_ack.cloud_receipt_id IS
                predecessor.cloud_receipt_id
            AND terminal_ack.server_watermark IS
                predecessor.server_watermark
            AND terminal_ack.response_verified_at_utc IS
                predecessor.acked_at_utc
            AND terminal_ack.terminalized_at_utc IS
                predecessor.acked_at_utc
            AND terminal_ack.attempt_number = (
                SELECT MAX(current_attempt.attempt_number)
                FROM hybrid_edge_command_v2_dispatch_attempts
                    AS current_attempt
                WHERE current_attempt.operation_id =
                    predecessor.operation_id)
          ) OR (
              -- The legacy local-current payment was Cloud-settled
              -- without a V2 terminal receipt. Every admitted order
              -- command can follow it; restricting the next command
              -- type strands e.g. delivery-after-payment forever.
              -- A payment refund this Bridge took (simple trust) is
              -- held like a reversal: without it, every later command
              -- of a refunded order waited forever.
              candidate.aggregate_type = 'order'
              AND EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dependencies AS dependency
                  INNER JOIN hybrid_edge_command_v2_journal AS predecessor
                    ON predecessor.operation_id = dependency.prerequisite_operation_id
                  LEFT JOIN hybrid_edge_local_current_order_payment_ledger AS payment
                    ON payment.business_id = predecessor.business_id
                   AND payment.node_id = predecessor.node_id
                   AND payment.order_stable_sync_id = predecessor.aggregate_id
                   AND payment.source_operation_id = predecessor.operation_id
                   AND payment.result_sha256 = predecessor.deterministic_result_hash
                  LEFT JOIN hybrid_edge_local_current_order_refund_ledger AS reversal
                    ON reversal.business_id = predecessor.business_id
                   AND reversal.node_id = predecessor.node_id
                   AND reversal.order_stable_sync_id = predecessor.aggregate_id
                   AND reversal.source_operation_id = predecessor.operation_id
                   AND reversal.result_sha256 = predecessor.deterministic_result_hash
                   AND reversal.idempotency_key = predecessor.idempotency_key
                   AND reversal.status = 'Accepted'
                  WHERE dependency.operation_id = candidate.operation_id
                    AND dependency.dependency_kind = 'aggregate_fifo'
                    AND predecessor.operation_id = candidate.predecessor_operation_id
                    AND predecessor.business_id = candidate.business_id
                    AND predecessor.node_id = candidate.node_id
                    AND predecessor.aggregate_type = 'order'
                    AND predecessor.aggregate_id = candidate.aggregate_id
                    AND predecessor.source_kind = 'local-current'
                    AND ((predecessor.command_type IN ('payment.cash-created', 'payment.manual-created')
                          AND payment.source_operation_id IS NOT NULL)
                         OR (predecessor.command_type IN ('payment.reversed', 'payment.refunded')
                             AND reversal.source_operation_id IS NOT NULL
                             AND predecessor.engine_version = 'pos-payment-local-current-v1'
                             AND predecessor.command_contract_version = 1
                             AND typeof(predecessor.source_ack_response_blob) = 'blob'
                             AND length(predecessor.source_ack_response_blob) BETWEEN 1 AND 65536))
                    AND (predecessor.command_type IN ('payment.reversed', 'payment.refunded')
                         OR candidate.command_type != 'order.refunded'
                         OR predecessor.cloud_receipt_id IS NULL)
                    AND predecessor.local_sequence < candidate.local_sequence
                    AND predecessor.transport_state = 'acked'
                    AND predecessor.response_sha256 IS NOT NULL
                    AND predecessor.acked_at_utc IS NOT NULL
                    AND predecessor.source_command_blob IS NOT NULL
                    AND predecessor.last_error_code IS NULL
                    AND predecessor.next_attempt_at_utc IS NULL
              )
          ) OR (
              EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dependencies AS dependency
                  INNER JOIN hybrid_edge_command_v2_journal AS predecessor
                    ON predecessor.operation_id = dependency.prerequisite_operation_id
                  WHERE dependency.operation_id = candidate.operation_id
                    AND dependency.prerequisite_operation_id = candidate.predecessor_operation_id
                    AND dependency.dependency_kind = 'aggregate_fifo'
                    AND predecessor.transport_state IN ('rejected', 'dependency_rejected')
                    AND predecessor.cloud_receipt_id IS NULL
                    AND predecessor.next_attempt_at_utc IS NULL
              )
          ))
          AND NOT EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dependencies AS causal_dependency
      INNER JOIN hybrid_edge_command_v2_journal AS causal_prerequisite
          ON causal_prerequisite.operation_id =
              causal_dependency.prerequisite_operation_id
      WHERE causal_dependency.operation_id = candidate.operation_id
        AND causal_dependency.dependency_kind = 'causal'
        -- Local-current payments have a verified ingest ACK in their
        -- own receipt format, not a signed-V2 dispatch attempt. They
        -- can be causal refund prerequisites as well as FIFO heads.
        AND NOT (
            causal_prerequisite.source_kind = 'local-current'
            AND causal_prerequisite.command_type IN ('payment.cash-created', 'payment.manual-created', 'payment.reversed', 'payment.refunded')
            AND causal_prerequisite.business_id = candidate.business_id
            AND causal_prerequisite.node_id = candidate.node_id
            AND causal_prerequisite.aggregate_type = 'order'
            AND causal_prerequisite.aggregate_id = candidate.aggregate_id
            AND causal_prerequisite.local_sequence < candidate.local_sequence
            AND causal_prerequisite.transport_state = 'acked'
            AND causal_prerequisite.response_sha256 IS NOT NULL
            AND causal_prerequisite.acked_at_utc IS NOT NULL
            AND causal_prerequisite.last_error_code IS NULL
            AND causal_prerequisite.next_attempt_at_utc IS NULL
            AND typeof(causal_prerequisite.source_ack_response_blob) = 'blob'
            AND length(causal_prerequisite.source_ack_response_blob) BETWEEN 1 AND 65536
            AND ((causal_prerequisite.command_type IN ('payment.cash-created', 'payment.manual-created') AND EXISTS (
                SELECT 1 FROM hybrid_edge_local_current_order_payment_ledger AS payment
                WHERE payment.business_id = causal_prerequisite.business_id
                  AND payment.node_id = causal_prerequisite.node_id
                  AND payment.order_stable_sync_id = causal_prerequisite.aggregate_id
                  AND payment.source_operation_id = causal_prerequisite.operation_id
                  AND payment.result_sha256 = causal_prerequisite.deterministic_result_hash))
                OR (causal_prerequisite.command_type IN ('payment.reversed', 'payment.refunded')
                    AND causal_prerequisite.engine_version = 'pos-payment-local-current-v1'
                    AND causal_prerequisite.command_contract_version = 1
                    AND EXISTS (
                        SELECT 1 FROM hybrid_edge_local_current_order_refund_ledger AS reversal
                        WHERE reversal.business_id = causal_prerequisite.business_id
                          AND reversal.node_id = causal_prerequisite.node_id
                          AND reversal.order_stable_sync_id = causal_prerequisite.aggregate_id
                          AND reversal.source_operation_id = causal_prerequisite.operation_id
                          AND reversal.result_sha256 = causal_prerequisite.deterministic_result_hash
                          AND reversal.idempotency_key = causal_prerequisite.idempotency_key
                          AND reversal.status = 'Accepted'))))
        AND NOT (
            causal_prerequisite.transport_state IN ('rejected', 'dependency_rejected')
            AND causal_prerequisite.cloud_receipt_id IS NULL
            AND causal_prerequisite.next_attempt_at_utc IS NULL)
        AND (
            causal_prerequisite.transport_state != 'acked' OR
            causal_prerequisite.response_sha256 IS NULL OR
            causal_prerequisite.response_signing_key_id IS NULL OR
            causal_prerequisite.response_signature IS NULL OR
            causal_prerequisite.cloud_receipt_id IS NULL OR
            causal_prerequisite.server_watermark IS NULL OR
            causal_prerequisite.acked_at_utc IS NULL OR
            causal_prerequisite.last_error_code IS NOT NULL OR
            causal_prerequisite.next_attempt_at_utc IS NOT NULL OR
            NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_attempts
                    AS causal_terminal_ack
                WHERE causal_terminal_ack.operation_id =
                        causal_prerequisite.operation_id
                  AND causal_terminal_ack.attempt_state = 'terminal'
                  AND causal_terminal_ack.response_disposition = 'acked'
                  AND causal_terminal_ack.response_sha256 IS
                        causal_prerequisite.response_sha256
                  AND causal_terminal_ack.response_signing_key_id IS
                        causal_prerequisite.response_signing_key_id
                  AND causal_terminal_ack.response_signature IS
                        causal_prerequisite.response_signature
                  AND causal_terminal_ack.response_protection_key_id
                        IS NOT NULL
                  AND length(causal_terminal_ack.protected_response_sha256) = 64
                  AND typeof(causal_terminal_ack.protected_response_blob) = 'blob'
                  AND length(causal_terminal_ack.protected_response_blob) > 0
                  AND causal_terminal_ack.cloud_receipt_id IS
                        causal_prerequisite.cloud_receipt_id
                  AND causal_terminal_ack.server_watermark IS
                        causal_prerequisite.server_watermark
                  AND causal_terminal_ack.response_verified_at_utc IS
                        causal_prerequisite.acked_at_utc
                  AND causal_terminal_ack.terminalized_at_utc IS
                        causal_prerequisite.acked_at_utc
                  AND causal_terminal_ack.attempt_number = (
                      SELECT MAX(current_attempt.attempt_number)
                      FROM hybrid_edge_command_v2_dispatch_attempts
                          AS current_attempt
                      WHERE current_attempt.operation_id =
                          causal_prerequisite.operation_id))))
      )
  )
  AND NOT EXISTS (
      -- The signed refund sender and local-current payment sender
      -- share one drawer. Only background dispatch waits for the
      -- previous cash effect; local SQLite acceptance never does.
      SELECT 1
      FROM hybrid_edge_local_current_cash_movements AS candidate_cash
      JOIN hybrid_edge_local_current_cash_movements AS previous_cash
        ON previous_cash.business_id = candidate_cash.business_id
       AND previous_cash.node_id = candidate_cash.node_id
       AND previous_cash.cash_shift_stable_sync_id = candidate_cash.cash_shift_stable_sync_id
       AND previous_cash.resulting_cash_shift_version < candidate_cash.resulting_cash_shift_version
      LEFT JOIN hybrid_edge_command_v2_journal AS previous_cash_journal
        ON previous_cash_journal.operation_id = previous_cash.source_operation_id
       AND previous_cash_journal.business_id = previous_cash.business_id
       AND previous_cash_journal.node_id = previous_cash.node_id
       AND previous_cash_journal.receipt_id = previous_cash.receipt_id
       AND previous_cash_journal.local_sequence = previous_cash.local_sequence
       AND previous_cash_journal.deterministic_result_hash = previous_cash.result_sha256
      WHERE candidate_cash.source_operation_id = candidate.operation_id
        AND candidate_cash.business_id = candidate.business_id
        AND candidate_cash.node_id = candidate.node_id
        AND candidate_cash.local_sequence = candidate.local_sequence
        AND (previous_cash_journal.operation_id IS NULL OR previous_cash_journal.transport_state NOT IN ('acked', 'rejected', 'dependency_rejected'))
        AND NOT (
            previous_cash_journal.transport_state = 'pending' AND
            COALESCE(previous_cash_journal.last_error_code, '') = 'hybrid_edge_v2_dispatch_deferred' AND
            COALESCE(
                (SELECT MIN(parked_attempt.response_verified_at_utc)
                 FROM hybrid_edge_command_v2_dispatch_attempts AS parked_attempt
                 WHERE parked_attempt.operation_id = previous_cash_journal.operation_id
                   AND parked_attempt.attempt_state = 'terminal'
                   AND parked_attempt.response_disposition = 'deferred') <= $parkedDeferredBeforeUtc,
                0))
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS parked_order
            WHERE parked_order.business_id = previous_cash_journal.business_id
              AND parked_order.aggregate_type = previous_cash_journal.aggregate_type
              AND parked_order.aggregate_id = previous_cash_journal.aggregate_id
              AND parked_order.local_sequence <= previous_cash_journal.local_sequence
                  AND (parked_order.transport_state = 'quarantined' OR
                       (parked_order.transport_state = 'pending'
                        AND parked_order.source_kind = 'local-current'
                        AND parked_order.retry_count >= 1
                        AND parked_order.last_error_code IS NOT NULL
                        AND substr(parked_order.last_error_code, 1, 5) <> 'edge_'
                        AND parked_order.last_error_code <> 'local_current_dispatch_claim_expired')))
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS parked_cash
            WHERE candidate.command_type = 'payment.cash-created'
              AND parked_cash.operation_id = previous_cash_journal.operation_id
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
  )
ORDER BY candidate.local_sequence
LIMIT $maximumOperationCount;
""" : """
SELECT
    candidate.local_sequence,
    candidate.receipt_id,
    candidate.operation_id,
    candidate.idempotency_key,
    candidate.command_type,
    candidate.business_id,
    candidate.branch_id,
    candidate.node_id,
    candidate.device_id,
    candidate.user_id,
    candidate.user_scope_sha256,
    candidate.role_version,
    candidate.command_contract_version,
    candidate.engine_version,
    candidate.aggregate_type,
    candidate.aggregate_id,
    candidate.expected_aggregate_version,
    candidate.predecessor_operation_id,
    candidate.created_at_utc,
    candidate.permission_lease_id,
    candidate.fencing_epoch,
    candidate.capability_token_sha256,
    candidate.cloud_bridge_device_id,
    candidate.bridge_token_id,
    candidate.parent_principal_lease_id,
    permission_evidence.required_user_permissions_json,
    permission_evidence.required_user_permissions_sha256,
    candidate.request_fingerprint_sha256,
    candidate.command_protection_key_id,
    candidate.protected_command_sha256,
    candidate.protected_command_blob,
    candidate.command_sha256,
    candidate.command_payload_sha256,
    candidate.kernel_canonical_input_hash,
    candidate.deterministic_result_hash,
    candidate.transport_state,
    candidate.retry_count,
    branch_authority.authority_epoch,
    branch_authority.authority_digest_sha256,
    candidate.last_error_code
FROM hybrid_edge_command_v2_journal AS candidate
JOIN hybrid_edge_command_v2_permission_evidence
    AS permission_evidence
  ON permission_evidence.operation_id = candidate.operation_id
JOIN hybrid_edge_command_v2_branch_authority_fence
    AS branch_authority
  ON branch_authority.operation_id = candidate.operation_id
 AND branch_authority.fenced_business_id = candidate.business_id
 AND branch_authority.fenced_branch_id IS candidate.branch_id
 AND branch_authority.fenced_bridge_device_id =
        candidate.cloud_bridge_device_id
WHERE (
        candidate.transport_state = 'pending' OR
        ($includeAckUncertain = 1 AND
         candidate.transport_state = 'ack_uncertain'))
  AND (candidate.next_attempt_at_utc IS NULL OR
       candidate.next_attempt_at_utc <= $now)
  AND (
      candidate.last_error_code =
          'hybrid_edge_v3_dependency_terminalization_pending' OR
      (
          (
          candidate.predecessor_operation_id IS NULL OR
          EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_dependencies AS dependency
          INNER JOIN hybrid_edge_command_v2_journal AS predecessor
              ON predecessor.operation_id =
                  dependency.prerequisite_operation_id
          INNER JOIN hybrid_edge_command_v2_dispatch_attempts
              AS terminal_ack
              ON terminal_ack.operation_id =
                  predecessor.operation_id
          WHERE dependency.operation_id = candidate.operation_id
            AND dependency.prerequisite_operation_id =
                candidate.predecessor_operation_id
            AND dependency.dependency_kind = 'aggregate_fifo'
            AND predecessor.transport_state = 'acked'
            AND predecessor.response_sha256 IS NOT NULL
            AND predecessor.response_signing_key_id IS NOT NULL
            AND predecessor.response_signature IS NOT NULL
            AND predecessor.cloud_receipt_id IS NOT NULL
            AND predecessor.server_watermark IS NOT NULL
            AND predecessor.acked_at_utc IS NOT NULL
            AND predecessor.last_error_code IS NULL
            AND predecessor.next_attempt_at_utc IS NULL
            AND terminal_ack.attempt_state = 'terminal'
            AND terminal_ack.response_disposition = 'acked'
            AND terminal_ack.response_sha256 IS
                predecessor.response_sha256
            AND terminal_ack.response_signing_key_id IS
                predecessor.response_signing_key_id
            AND terminal_ack.response_signature IS
                predecessor.response_signature
            AND terminal_ack.response_protection_key_id IS NOT NULL
            AND length(terminal_ack.protected_response_sha256) = 64
            AND typeof(terminal_ack.protected_response_blob) = 'blob'
            AND length(terminal_ack.protected_response_blob) > 0
            AND terminal_ack.cloud_receipt_id IS
                predecessor.cloud_receipt_id
            AND terminal_ack.server_watermark IS
                predecessor.server_watermark
            AND terminal_ack.response_verified_at_utc IS
                predecessor.acked_at_utc
            AND terminal_ack.terminalized_at_utc IS
                predecessor.acked_at_utc
            AND terminal_ack.attempt_number = (
                SELECT MAX(current_attempt.attempt_number)
                FROM hybrid_edge_command_v2_dispatch_attempts
                    AS current_attempt
                WHERE current_attempt.operation_id =
                    predecessor.operation_id)
          ) OR (
              -- The legacy local-current payment was Cloud-settled
              -- without a V2 terminal receipt. Every admitted order
              -- command can follow it; restricting the next command
              -- type strands e.g. delivery-after-payment forever.
              -- A payment refund this Bridge took (simple trust) is
              -- held like a reversal: without it, every later command
              -- of a refunded order waited forever.
              candidate.aggregate_type = 'order'
              AND EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dependencies AS dependency
                  INNER JOIN hybrid_edge_command_v2_journal AS predecessor
                    ON predecessor.operation_id = dependency.prerequisite_operation_id
                  LEFT JOIN hybrid_edge_local_current_order_payment_ledger AS payment
                    ON payment.business_id = predecessor.business_id
                   AND payment.node_id = predecessor.node_id
                   AND payment.order_stable_sync_id = predecessor.aggregate_id
                   AND payment.source_operation_id = predecessor.operation_id
                   AND payment.result_sha256 = predecessor.deterministic_result_hash
                  LEFT JOIN hybrid_edge_local_current_order_refund_ledger AS reversal
                    ON reversal.business_id = predecessor.business_id
                   AND reversal.node_id = predecessor.node_id
                   AND reversal.order_stable_sync_id = predecessor.aggregate_id
                   AND reversal.source_operation_id = predecessor.operation_id
                   AND reversal.result_sha256 = predecessor.deterministic_result_hash
                   AND reversal.idempotency_key = predecessor.idempotency_key
                   AND reversal.status = 'Accepted'
                  WHERE dependency.operation_id = candidate.operation_id
                    AND dependency.dependency_kind = 'aggregate_fifo'
                    AND predecessor.operation_id = candidate.predecessor_operation_id
                    AND predecessor.business_id = candidate.business_id
                    AND predecessor.node_id = candidate.node_id
                    AND predecessor.aggregate_type = 'order'
                    AND predecessor.aggregate_id = candidate.aggregate_id
                    AND predecessor.source_kind = 'local-current'
                    AND ((predecessor.command_type IN ('payment.cash-created', 'payment.manual-created')
                          AND payment.source_operation_id IS NOT NULL)
                         OR (predecessor.command_type IN ('payment.reversed', 'payment.refunded')
                             AND reversal.source_operation_id IS NOT NULL
                             AND predecessor.engine_version = 'pos-payment-local-current-v1'
                             AND predecessor.command_contract_version = 1
                             AND typeof(predecessor.source_ack_response_blob) = 'blob'
                             AND length(predecessor.source_ack_response_blob) BETWEEN 1 AND 65536))
                    AND (predecessor.command_type IN ('payment.reversed', 'payment.refunded')
                         OR candidate.command_type != 'order.refunded'
                         OR predecessor.cloud_receipt_id IS NULL)
                    AND predecessor.local_sequence < candidate.local_sequence
                    AND predecessor.transport_state = 'acked'
                    AND predecessor.response_sha256 IS NOT NULL
                    AND predecessor.acked_at_utc IS NOT NULL
                    AND predecessor.source_command_blob IS NOT NULL
                    AND predecessor.last_error_code IS NULL
                    AND predecessor.next_attempt_at_utc IS NULL
              )
          ) OR (
              EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dependencies AS dependency
                  INNER JOIN hybrid_edge_command_v2_journal AS predecessor
                    ON predecessor.operation_id = dependency.prerequisite_operation_id
                  WHERE dependency.operation_id = candidate.operation_id
                    AND dependency.prerequisite_operation_id = candidate.predecessor_operation_id
                    AND dependency.dependency_kind = 'aggregate_fifo'
                    AND predecessor.transport_state IN ('rejected', 'dependency_rejected')
                    AND predecessor.cloud_receipt_id IS NULL
                    AND predecessor.next_attempt_at_utc IS NULL
              )
          ))
          AND NOT EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dependencies AS causal_dependency
      INNER JOIN hybrid_edge_command_v2_journal AS causal_prerequisite
          ON causal_prerequisite.operation_id =
              causal_dependency.prerequisite_operation_id
      WHERE causal_dependency.operation_id = candidate.operation_id
        AND causal_dependency.dependency_kind = 'causal'
        -- Local-current payments have a verified ingest ACK in their
        -- own receipt format, not a signed-V2 dispatch attempt. They
        -- can be causal refund prerequisites as well as FIFO heads.
        AND NOT (
            causal_prerequisite.source_kind = 'local-current'
            AND causal_prerequisite.command_type IN ('payment.cash-created', 'payment.manual-created', 'payment.reversed', 'payment.refunded')
            AND causal_prerequisite.business_id = candidate.business_id
            AND causal_prerequisite.node_id = candidate.node_id
            AND causal_prerequisite.aggregate_type = 'order'
            AND causal_prerequisite.aggregate_id = candidate.aggregate_id
            AND causal_prerequisite.local_sequence < candidate.local_sequence
            AND causal_prerequisite.transport_state = 'acked'
            AND causal_prerequisite.response_sha256 IS NOT NULL
            AND causal_prerequisite.acked_at_utc IS NOT NULL
            AND causal_prerequisite.last_error_code IS NULL
            AND causal_prerequisite.next_attempt_at_utc IS NULL
            AND typeof(causal_prerequisite.source_ack_response_blob) = 'blob'
            AND length(causal_prerequisite.source_ack_response_blob) BETWEEN 1 AND 65536
            AND ((causal_prerequisite.command_type IN ('payment.cash-created', 'payment.manual-created') AND EXISTS (
                SELECT 1 FROM hybrid_edge_local_current_order_payment_ledger AS payment
                WHERE payment.business_id = causal_prerequisite.business_id
                  AND payment.node_id = causal_prerequisite.node_id
                  AND payment.order_stable_sync_id = causal_prerequisite.aggregate_id
                  AND payment.source_operation_id = causal_prerequisite.operation_id
                  AND payment.result_sha256 = causal_prerequisite.deterministic_result_hash))
                OR (causal_prerequisite.command_type IN ('payment.reversed', 'payment.refunded')
                    AND causal_prerequisite.engine_version = 'pos-payment-local-current-v1'
                    AND causal_prerequisite.command_contract_version = 1
                    AND EXISTS (
                        SELECT 1 FROM hybrid_edge_local_current_order_refund_ledger AS reversal
                        WHERE reversal.business_id = causal_prerequisite.business_id
                          AND reversal.node_id = causal_prerequisite.node_id
                          AND reversal.order_stable_sync_id = causal_prerequisite.aggregate_id
                          AND reversal.source_operation_id = causal_prerequisite.operation_id
                          AND reversal.result_sha256 = causal_prerequisite.deterministic_result_hash
                          AND reversal.idempotency_key = causal_prerequisite.idempotency_key
                          AND reversal.status = 'Accepted'))))
        AND NOT (
            causal_prerequisite.transport_state IN ('rejected', 'dependency_rejected')
            AND causal_prerequisite.cloud_receipt_id IS NULL
            AND causal_prerequisite.next_attempt_at_utc IS NULL)
        AND (
            causal_prerequisite.transport_state != 'acked' OR
            causal_prerequisite.response_sha256 IS NULL OR
            causal_prerequisite.response_signing_key_id IS NULL OR
            causal_prerequisite.response_signature IS NULL OR
            causal_prerequisite.cloud_receipt_id IS NULL OR
            causal_prerequisite.server_watermark IS NULL OR
            causal_prerequisite.acked_at_utc IS NULL OR
            causal_prerequisite.last_error_code IS NOT NULL OR
            causal_prerequisite.next_attempt_at_utc IS NOT NULL OR
            NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_attempts
                    AS causal_terminal_ack
                WHERE causal_terminal_ack.operation_id =
                        causal_prerequisite.operation_id
                  AND causal_terminal_ack.attempt_state = 'terminal'
                  AND causal_terminal_ack.response_disposition = 'acked'
                  AND causal_terminal_ack.response_sha256 IS
                        causal_prerequisite.response_sha256
                  AND causal_terminal_ack.response_signing_key_id IS
                        causal_prerequisite.response_signing_key_id
                  AND causal_terminal_ack.response_signature IS
                        causal_prerequisite.response_signature
                  AND causal_terminal_ack.response_protection_key_id
                        IS NOT NULL
                  AND length(causal_terminal_ack.protected_response_sha256) = 64
                  AND typeof(causal_terminal_ack.protected_response_blob) = 'blob'
                  AND length(causal_terminal_ack.protected_response_blob) > 0
                  AND causal_terminal_ack.cloud_receipt_id IS
                        causal_prerequisite.cloud_receipt_id
                  AND causal_terminal_ack.server_watermark IS
                        causal_prerequisite.server_watermark
                  AND causal_terminal_ack.response_verified_at_utc IS
                        causal_prerequisite.acked_at_utc
                  AND causal_terminal_ack.terminalized_at_utc IS
                        causal_prerequisite.acked_at_utc
                  AND causal_terminal_ack.attempt_number = (
                      SELECT MAX(current_attempt.attempt_number)
                      FROM hybrid_edge_command_v2_dispatch_attempts
                          AS current_attempt
                      WHERE current_attempt.operation_id =
                          causal_prerequisite.operation_id))))
      )
  )
  AND NOT COALESCE(
          candidate.transport_state = 'pending'
          AND candidate.command_type = 'inventory.stock-mutation'
          AND candidate.aggregate_type = 'inventory-item'
          AND candidate.retry_count = 0
          AND ($releaseHeldStockByAge IS NOT 1 OR
               COALESCE(candidate.updated_at_utc > $parkedDeferredBeforeUtc, 1))
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_dispatch_attempts AS held_stock_attempt
              WHERE held_stock_attempt.operation_id = candidate.operation_id),
          0)
  AND NOT EXISTS (
      -- The signed refund sender and local-current payment sender
      -- share one drawer. Only background dispatch waits for the
      -- previous cash effect; local SQLite acceptance never does.
      SELECT 1
      FROM hybrid_edge_local_current_cash_movements AS candidate_cash
      JOIN hybrid_edge_local_current_cash_movements AS previous_cash
        ON previous_cash.business_id = candidate_cash.business_id
       AND previous_cash.node_id = candidate_cash.node_id
       AND previous_cash.cash_shift_stable_sync_id = candidate_cash.cash_shift_stable_sync_id
       AND previous_cash.resulting_cash_shift_version < candidate_cash.resulting_cash_shift_version
      LEFT JOIN hybrid_edge_command_v2_journal AS previous_cash_journal
        ON previous_cash_journal.operation_id = previous_cash.source_operation_id
       AND previous_cash_journal.business_id = previous_cash.business_id
       AND previous_cash_journal.node_id = previous_cash.node_id
       AND previous_cash_journal.receipt_id = previous_cash.receipt_id
       AND previous_cash_journal.local_sequence = previous_cash.local_sequence
       AND previous_cash_journal.deterministic_result_hash = previous_cash.result_sha256
      WHERE candidate_cash.source_operation_id = candidate.operation_id
        AND candidate_cash.business_id = candidate.business_id
        AND candidate_cash.node_id = candidate.node_id
        AND candidate_cash.local_sequence = candidate.local_sequence
        AND (previous_cash_journal.operation_id IS NULL OR previous_cash_journal.transport_state NOT IN ('acked', 'rejected', 'dependency_rejected'))
        AND NOT (
            previous_cash_journal.transport_state = 'pending' AND
            COALESCE(previous_cash_journal.last_error_code, '') = 'hybrid_edge_v2_dispatch_deferred' AND
            COALESCE(
                (SELECT MIN(parked_attempt.response_verified_at_utc)
                 FROM hybrid_edge_command_v2_dispatch_attempts AS parked_attempt
                 WHERE parked_attempt.operation_id = previous_cash_journal.operation_id
                   AND parked_attempt.attempt_state = 'terminal'
                   AND parked_attempt.response_disposition = 'deferred') <= $parkedDeferredBeforeUtc,
                0))
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS parked_order
            WHERE parked_order.business_id = previous_cash_journal.business_id
              AND parked_order.aggregate_type = previous_cash_journal.aggregate_type
              AND parked_order.aggregate_id = previous_cash_journal.aggregate_id
              AND parked_order.local_sequence <= previous_cash_journal.local_sequence
                  AND (parked_order.transport_state = 'quarantined' OR
                       (parked_order.transport_state = 'pending'
                        AND parked_order.source_kind = 'local-current'
                        AND parked_order.retry_count >= 1
                        AND parked_order.last_error_code IS NOT NULL
                        AND substr(parked_order.last_error_code, 1, 5) <> 'edge_'
                        AND parked_order.last_error_code <> 'local_current_dispatch_claim_expired')))
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS parked_cash
            WHERE candidate.command_type = 'payment.cash-created'
              AND parked_cash.operation_id = previous_cash_journal.operation_id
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
  )
ORDER BY candidate.local_sequence
LIMIT $maximumOperationCount;
""";
}
