/*
 * Holds the SQLite statement text for a local command journal: commands are inserted as pending
 * rows, pinned to the cache bundles they were built from, linked by aggregate-order and causal
 * dependencies, and moved through dispatching, acked, rejected, deferred, ack-uncertain and
 * quarantined states. Dispatch selection is assembled from private fragments whose parentheses
 * open in one fragment and close in a later one, so concatenation order is part of each query's
 * meaning. The selection queries re-check the same columns the insert and mark statements write.
 * Timestamps, hashes and error codes must therefore be written consistently for a settled row to
 * release the rows queued behind it.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Every member is a compile-time string constant, so fragments are joined with "\n" at compile
/// time and nothing is built at run time; parameters use SQLite's $name form and must be bound by
/// whoever runs the statement.
/// </summary>
internal static class HybridEdgeCommandJournalV2StoreSql
{
    /// <summary>
    /// Yields a single 0 or 1. The OR counts a hit when either the operation id or the idempotency
    /// key is already present, even if the other differs. The second EXISTS makes an identity that
    /// now survives only as a compact receipt count the same as one still in the journal.
    /// </summary>
    internal const string HasReplayIdentity = """
SELECT EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_journal
    WHERE operation_id = $operationId OR idempotency_key = $idempotencyKey
) OR EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_compact_receipts
    WHERE operation_id = $operationId OR idempotency_key = $idempotencyKey
);
""";

    /// <summary>
    /// Because the filter is an OR, two different journal rows can come back, one matching the
    /// operation id and another matching the key; ordering by local_sequence keeps their order
    /// stable. The inner join drops rows without permission evidence, while the left join leaves
    /// authority_epoch and the digest NULL when no fence matches. IS makes two NULL branch ids
    /// equal, which matters because InsertJournal always writes branch_id as NULL. The forty
    /// columns come in the same order as the dispatch candidates and SelectDispatchingByOperation,
    /// so the same ordinal positions apply to all three.
    /// </summary>
    internal const string SelectByIdentity = """
SELECT
    journal.local_sequence,
    journal.receipt_id,
    journal.operation_id,
    journal.idempotency_key,
    journal.command_type,
    journal.business_id,
    journal.branch_id,
    journal.node_id,
    journal.device_id,
    journal.user_id,
    journal.user_scope_sha256,
    journal.role_version,
    journal.command_contract_version,
    journal.engine_version,
    journal.aggregate_type,
    journal.aggregate_id,
    journal.expected_aggregate_version,
    journal.predecessor_operation_id,
    journal.created_at_utc,
    journal.permission_lease_id,
    journal.fencing_epoch,
    journal.capability_token_sha256,
    journal.cloud_bridge_device_id,
    journal.bridge_token_id,
    journal.parent_principal_lease_id,
    permission_evidence.required_user_permissions_json,
    permission_evidence.required_user_permissions_sha256,
    journal.request_fingerprint_sha256,
    journal.command_protection_key_id,
    journal.protected_command_sha256,
    journal.protected_command_blob,
    journal.command_sha256,
    journal.command_payload_sha256,
    journal.kernel_canonical_input_hash,
    journal.deterministic_result_hash,
    journal.transport_state,
    journal.retry_count,
    branch_authority.authority_epoch,
    branch_authority.authority_digest_sha256,
    journal.last_error_code
FROM hybrid_edge_command_v2_journal AS journal
JOIN hybrid_edge_command_v2_permission_evidence
    AS permission_evidence
  ON permission_evidence.operation_id = journal.operation_id
LEFT JOIN hybrid_edge_command_v2_branch_authority_fence
    AS branch_authority
  ON branch_authority.operation_id = journal.operation_id
 AND branch_authority.fenced_business_id = journal.business_id
 AND branch_authority.fenced_branch_id IS journal.branch_id
 AND branch_authority.fenced_bridge_device_id =
        journal.cloud_bridge_device_id
WHERE journal.operation_id = $operationId
   OR journal.idempotency_key = $idempotencyKey
ORDER BY journal.local_sequence;
""";

    /// <summary>
    /// Strict selection: full eligibility, including the contiguous-version rule for local-current
    /// payment heads, then the per-device admission order, then the plain cash-drawer wait with no
    /// parked exemptions, ORDER BY and LIMIT. Moving any fragment breaks the parenthesis nesting.
    /// </summary>
    internal const string SelectNextPendingDispatch = SelectNextPendingDispatchEligibility + "\n" +
        SelectNextPendingDispatchDeviceAdmissionOrder + "\n" +
        SelectNextPendingDispatchCashOrderAndLimit;

    /// <summary>
    /// Per-aggregate selection: the simple-trust eligibility, with no admission-order check,
    /// followed by the cash-drawer wait that lets parked lanes and stuck never-sent cash rows stop
    /// blocking.
    /// </summary>
    internal const string SelectNextPendingDispatchPerAggregate =
        SelectNextPendingDispatchSimpleTrustEligibility + "\n" +
        SelectNextPendingDispatchCashOrderUnlessParkedAndLimit;

    /// <summary>
    /// Adds one top-level WHERE term after the simple-trust eligibility has closed its outer
    /// parenthesis, holding back pending inventory-item stock mutations that have never been
    /// retried and have no dispatch attempt. When $releaseHeldStockByAge is 1, a row is held only
    /// while updated_at_utc is later than $parkedDeferredBeforeUtc, and a NULL updated_at_utc
    /// counts as held; any other value, NULL included, holds the row regardless of age. The outer
    /// COALESCE turns a NULL result into "not held", and once retry_count rises above 0 the hold no
    /// longer applies.
    /// </summary>
    internal const string SelectNextPendingDispatchPerAggregateHoldingInventoryStock =
        SelectNextPendingDispatchSimpleTrustEligibility + """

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

""" + SelectNextPendingDispatchCashOrderUnlessParkedAndLimit;

    /// <summary>
    /// Builds a single WHERE condition out of nested pieces. The aggregate-predecessor piece leaves
    /// the local-current payment EXISTS open. The contiguous-version piece adds to it, and the
    /// head-tail piece closes it. The causal-prerequisite piece closes the predecessor alternatives
    /// and opens the causal NOT EXISTS, which the unsettled piece completes before closing every
    /// remaining parenthesis.
    /// </summary>
    private const string SelectNextPendingDispatchEligibility =
        SelectNextPendingDispatchAggregatePredecessor + "\n" +
        SelectNextPendingDispatchLocalCurrentContiguousVersion + "\n" +
        SelectNextPendingDispatchLocalCurrentHeadTail + "\n" +
        SelectNextPendingDispatchCausalPrerequisites + "\n" +
        SelectNextPendingDispatchCausalUnsettled;

    /// <summary>
    /// Leaves out the contiguous-version check, so a local-current payment head need not sit
    /// exactly one aggregate version below the candidate. It adds a release for FIFO predecessors
    /// that were rejected and settled, and it lets rejected causal prerequisites stop blocking. The
    /// rest of the nesting is the same as the strict form.
    /// </summary>
    private const string SelectNextPendingDispatchSimpleTrustEligibility =
        SelectNextPendingDispatchAggregatePredecessor + "\n" +
        SelectNextPendingDispatchLocalCurrentHeadTail + "\n" +
        SelectNextPendingDispatchRejectedAggregatePredecessor + "\n" +
        SelectNextPendingDispatchCausalPrerequisites + "\n" +
        SelectNextPendingDispatchUnlessCausalRejected + "\n" +
        SelectNextPendingDispatchCausalUnsettled;

    /// <summary>
    /// Opens the SELECT shared by both eligibility forms and ends inside an unclosed EXISTS, so it
    /// only works when the head-tail fragment follows. The inner joins drop any candidate that
    /// lacks permission evidence or a matching branch fence. A candidate carrying the
    /// dependency-terminalization error code skips every predecessor and causal check. Otherwise
    /// its FIFO predecessor must be absent, or acked with its highest-numbered attempt terminal and
    /// echoing the journal's response hash, signing key, signature, receipt, watermark and ack
    /// time, or be a local-current order payment found in a ledger.
    /// </summary>
    private const string SelectNextPendingDispatchAggregatePredecessor = """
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
              -- of a refunded order waited forever (2026-10-25).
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
""";

    /// <summary>
    /// Requires the local-current payment head to be exactly one version below the candidate, or
    /// lower with a gap that a later acked row fills. Example: head at version 4, candidate at 7; a
    /// row at version 6 of the same node and aggregate, with local_sequence between the two, must
    /// be acked and have a terminal acked attempt whose values match. These checks use = rather
    /// than IS, so NULL response fields never satisfy them.
    /// </summary>
    private const string SelectNextPendingDispatchLocalCurrentContiguousVersion = """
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
""";

    /// <summary>
    /// Closes the local-current EXISTS. The head must precede the candidate, be acked with a
    /// response hash and ack time, keep its source command blob, and have no error or scheduled
    /// retry. Together with the clauses above, a created payment needs a payment-ledger row with
    /// the same order, source operation and result hash. A reversal or refund needs an Accepted
    /// refund-ledger row with the same idempotency key, the fixed engine version, contract 1 and a
    /// 1 to 65536 byte ack blob. An order.refunded candidate behind a created payment passes only
    /// while that payment has no cloud receipt id.
    /// </summary>
    private const string SelectNextPendingDispatchLocalCurrentHeadTail = """
                    AND predecessor.local_sequence < candidate.local_sequence
                    AND predecessor.transport_state = 'acked'
                    AND predecessor.response_sha256 IS NOT NULL
                    AND predecessor.acked_at_utc IS NOT NULL
                    AND predecessor.source_command_blob IS NOT NULL
                    AND predecessor.last_error_code IS NULL
                    AND predecessor.next_attempt_at_utc IS NULL
              )
""";

    /// <summary>
    /// Closes the local-current alternative and opens one more. A FIFO predecessor that ended
    /// rejected or dependency_rejected, with no cloud receipt and no scheduled retry, also releases
    /// the candidate, so successors stop waiting on an operation that can never be acked. The
    /// closing parentheses come from the causal-prerequisite fragment.
    /// </summary>
    private const string SelectNextPendingDispatchRejectedAggregatePredecessor = """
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
""";

    /// <summary>
    /// The leading "))" closes the predecessor alternatives and their group. The NOT EXISTS then
    /// holds the candidate while any causal prerequisite is neither an exempt local-current payment
    /// nor settled; the settled test is appended by the fragment that completes this subquery. To
    /// be exempt, a prerequisite must be on the same business, node and order as the candidate,
    /// earlier in local_sequence, acked, carry a 1 to 65536 byte ack blob, and match a ledger row.
    /// A local-current payment on another order is therefore not exempt.
    /// </summary>
    private const string SelectNextPendingDispatchCausalPrerequisites = """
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
""";

    /// <summary>
    /// Appended inside the causal NOT EXISTS in the simple-trust form only. It makes a rejected or
    /// dependency-rejected causal prerequisite, with no receipt and no scheduled retry, stop
    /// counting as blocking. In the strict form such a prerequisite is never acked, so the
    /// candidate keeps waiting unless it carries the terminalization error code.
    /// </summary>
    private const string SelectNextPendingDispatchUnlessCausalRejected = """
        AND NOT (
            causal_prerequisite.transport_state IN ('rejected', 'dependency_rejected')
            AND causal_prerequisite.cloud_receipt_id IS NULL
            AND causal_prerequisite.next_attempt_at_utc IS NULL)
""";

    /// <summary>
    /// Treats a causal prerequisite as unsettled if any journal ack field is missing, an error is
    /// set, a retry is scheduled, or its highest-numbered attempt is not a terminal ack echoing the
    /// journal's values. Example: if attempt 2 acked but an attempt 3 row exists, MAX is 3 and
    /// attempt 2 no longer settles it. The trailing parentheses close the attempt subquery, the
    /// causal NOT EXISTS, the group and the outer condition, so this fragment must be the last
    /// piece of eligibility.
    /// </summary>
    private const string SelectNextPendingDispatchCausalUnsettled = """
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
""";

    /// <summary>
    /// Holds a candidate while an earlier admission from the same business, node, device and bridge
    /// device, under the same key generation, clock epoch and signing key, lacks a verified
    /// terminal attempt. Example: admissions 7 and 8 come from one device. Admission 8 waits until
    /// 7 has a terminal attempt with a 64-character protected response hash and a non-empty blob.
    /// That attempt must be an ack echoed by an acked journal row, a rejection whose code follows
    /// the hybrid_edge_v2_dispatch_ prefix in the journal's error code, or a rejection with no
    /// receipt or watermark. A candidate with no admission row is never held here.
    /// </summary>
    private const string SelectNextPendingDispatchDeviceAdmissionOrder = """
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
""";

    /// <summary>
    /// Holds a candidate while any earlier-versioned movement in the same cash shift has no journal
    /// row matching all six join columns, result hash included, or has a journal row that is not
    /// yet acked, rejected or dependency_rejected. A candidate with no cash movement row is never
    /// held. The closing ORDER BY puts the oldest eligible rows first, and LIMIT caps the batch at
    /// $maximumOperationCount.
    /// </summary>
    private const string SelectNextPendingDispatchCashOrderAndLimit = """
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
""";

    /// <summary>
    /// Runs the same cash-drawer wait but leaves its NOT EXISTS open, so the parked exemptions can
    /// be added to the subquery before the close fragment supplies the same ORDER BY and LIMIT.
    /// </summary>
    private const string SelectNextPendingDispatchCashOrderUnlessParkedAndLimit =
        SelectNextPendingDispatchCashOrder + "\n" +
        SelectNextPendingDispatchCashOrderUnlessParked + "\n" +
        SelectNextPendingDispatchCashOrderCloseAndLimit;

    /// <summary>
    /// Matches the body of the plain cash wait but omits the closing parenthesis, so the
    /// unless-parked fragment and then the close fragment must follow. Example: a candidate whose
    /// movement reaches shift version 5 waits on the movements that reached versions 3 and 4, not
    /// just 4.
    /// </summary>
    private const string SelectNextPendingDispatchCashOrder = """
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
""";

    /// <summary>
    /// Starts with AND and refers to the alias parked_order, so any statement that includes it must
    /// alias a journal row with that name. It matches quarantined rows, and pending local-current
    /// rows retried at least once that carry an error code whose first five characters are not
    /// "edge_" and which is not the claim-expired code. A row with retry_count 0 or a NULL error
    /// code does not match.
    /// </summary>
    internal const string LaneReleasedParkedOrder = """
                  AND (parked_order.transport_state = 'quarantined' OR
                       (parked_order.transport_state = 'pending'
                        AND parked_order.source_kind = 'local-current'
                        AND parked_order.retry_count >= 1
                        AND parked_order.last_error_code IS NOT NULL
                        AND substr(parked_order.last_error_code, 1, 5) <> 'edge_'
                        AND parked_order.last_error_code <> 'local_current_dispatch_claim_expired'))
""";

    /// <summary>
    /// Each condition lets a previous cash movement stop blocking. First, a previous row deferred
    /// and still pending stops blocking once its earliest terminal deferred attempt was verified at
    /// or before $parkedDeferredBeforeUtc; with no deferred attempt MIN is NULL, COALESCE yields 0,
    /// and it keeps blocking. Second, it stops blocking when its aggregate has a lane-released row
    /// at or before its sequence. Third, for a payment.cash-created candidate only, a never-sent
    /// previous cash row that is itself stuck stops blocking. The final ")" closes the parked_cash
    /// NOT EXISTS.
    /// </summary>
    private const string SelectNextPendingDispatchCashOrderUnlessParked = """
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

""" + LaneReleasedParkedOrder + """
)
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS parked_cash
            WHERE candidate.command_type = 'payment.cash-created'
              AND parked_cash.operation_id = previous_cash_journal.operation_id

""" + NeverSentParkedCashJournal + ")";

    /// <summary>
    /// Starts with AND, refers to the alias parked_cash and needs $parkedDeferredBeforeUtc bound.
    /// It matches a pending row with retry_count 0, no dispatch attempt, and an update at or before
    /// the cutoff. That row must also be stuck behind either an earlier same-aggregate row that is
    /// neither acked nor a settled rejection, or a causal prerequisite that is unsettled or missing
    /// from the journal, where the LEFT JOIN yields NULL.
    /// </summary>
    internal const string NeverSentParkedCashJournal = """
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
                                 AND parked_cash_prerequisite.next_attempt_at_utc IS NULL)))))
""";

    /// <summary>
    /// Closes the open cash-wait NOT EXISTS, then orders by local_sequence so the oldest eligible
    /// rows come first, and caps the batch at $maximumOperationCount.
    /// </summary>
    private const string SelectNextPendingDispatchCashOrderCloseAndLimit = """
  )
ORDER BY candidate.local_sequence
LIMIT $maximumOperationCount;
""";

    /// <summary>
    /// Matches an identity the same way SelectByIdentity does, so two receipts can come back, one
    /// for the operation id and one for the key. The column order differs from the journal reads:
    /// local_sequence is eighteenth, and the authority fields and terminal_state come from the
    /// receipt itself. operational_envelope_sha256 is NULL when no identity row matches all six
    /// join keys.
    /// </summary>
    internal const string SelectCompactReceiptByIdentity = """
SELECT
    receipt.receipt_id,
    receipt.operation_id,
    receipt.idempotency_key,
    receipt.command_type,
    receipt.business_id,
    receipt.branch_id,
    receipt.node_id,
    receipt.device_id,
    receipt.user_id,
    receipt.user_scope_sha256,
    receipt.role_version,
    receipt.command_contract_version,
    receipt.engine_version,
    receipt.aggregate_type,
    receipt.aggregate_id,
    receipt.expected_aggregate_version,
    receipt.predecessor_operation_id,
    receipt.local_sequence,
    receipt.request_fingerprint_sha256,
    receipt.command_sha256,
    receipt.command_payload_sha256,
    receipt.kernel_canonical_input_hash,
    receipt.deterministic_result_hash,
    receipt.branch_authority_epoch,
    receipt.branch_authority_digest_sha256,
    receipt.terminal_state,
    compact_identity.operational_envelope_sha256
FROM hybrid_edge_command_v2_compact_receipts AS receipt
LEFT JOIN hybrid_edge_command_v2_compact_operational_identities_v1
    AS compact_identity
  ON compact_identity.operation_id = receipt.operation_id
 AND compact_identity.idempotency_key = receipt.idempotency_key
 AND compact_identity.business_id = receipt.business_id
 AND compact_identity.node_id = receipt.node_id
 AND compact_identity.receipt_id = receipt.receipt_id
 AND compact_identity.local_sequence = receipt.local_sequence
WHERE receipt.operation_id = $operationId
   OR receipt.idempotency_key = $idempotencyKey
ORDER BY receipt.local_sequence;
""";

    /// <summary>
    /// The recursive CTE collects every operation that depends on $operationId, directly or
    /// transitively, over dependencies of any kind; UNION removes duplicates, which also stops the
    /// recursion on cycles. Example: B depends on the rejected A and C depends on B, so B and C are
    /// returned. Only pending rows without the terminalization code are kept, and IS NOT lets a
    /// NULL error code pass. They must share the device identity and be admitted later under the
    /// same key generation, clock epoch and signing key. If the rejected operation has no admission
    /// row, the result is empty.
    /// </summary>
    internal const string SelectDependentSuffixForRejection = """
WITH RECURSIVE dependent_suffix(operation_id) AS (
    SELECT dependency.operation_id
    FROM hybrid_edge_command_v2_dependencies AS dependency
    WHERE dependency.prerequisite_operation_id = $operationId

    UNION

    SELECT dependency.operation_id
    FROM hybrid_edge_command_v2_dependencies AS dependency
    INNER JOIN dependent_suffix AS predecessor
        ON predecessor.operation_id =
            dependency.prerequisite_operation_id
)
SELECT journal.operation_id, journal.retry_count
FROM hybrid_edge_command_v2_journal AS journal
INNER JOIN dependent_suffix
    ON dependent_suffix.operation_id = journal.operation_id
INNER JOIN hybrid_edge_operation_admission_v3 AS rejected_admission
    ON rejected_admission.operation_id = $operationId
INNER JOIN hybrid_edge_command_v2_journal AS rejected_journal
    ON rejected_journal.operation_id = rejected_admission.operation_id
INNER JOIN hybrid_edge_operation_admission_v3 AS dependent_admission
    ON dependent_admission.operation_id = journal.operation_id
WHERE journal.transport_state = 'pending'
  AND journal.last_error_code IS NOT
      'hybrid_edge_v3_dependency_terminalization_pending'
  AND rejected_journal.business_id = journal.business_id
  AND rejected_journal.node_id = journal.node_id
  AND rejected_journal.device_id = journal.device_id
  AND rejected_journal.cloud_bridge_device_id =
      journal.cloud_bridge_device_id
  AND dependent_admission.admission_sequence >
      rejected_admission.admission_sequence
  AND dependent_admission.key_generation =
      rejected_admission.key_generation
  AND dependent_admission.clock_epoch_id =
      rejected_admission.clock_epoch_id
  AND dependent_admission.signing_key_id =
      rejected_admission.signing_key_id
ORDER BY dependent_admission.admission_sequence,
         journal.local_sequence;
""";

    /// <summary>
    /// Changes a row only if it is still pending. Clearing next_attempt_at_utc makes it eligible at
    /// once. The error code it writes bypasses the predecessor and causal checks in dispatch
    /// selection, and UpdateJournalToDispatching, MarkDeferred and MarkJournalAckUncertain carry it
    /// forward. MarkAcked clears it, and MarkRejected overwrites it.
    /// </summary>
    internal const string MarkDependentDependencyTerminalizationPending = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    next_attempt_at_utc = NULL,
    last_error_code = 'hybrid_edge_v3_dependency_terminalization_pending',
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'pending';
""";

    /// <summary>
    /// Lists unresolved rows, meaning any state other than acked, rejected, dependency_rejected or
    /// quarantined, that match this command type, versions, business, node, device, user scope and
    /// required-permission hash. The branch test treats a NULL $branchId as matching only NULL
    /// branch rows. USING joins on operation_id, and rows without permission evidence are dropped.
    /// </summary>
    internal const string SelectUnresolvedLeaseIdsByStateIdentity = """
SELECT
    permission_lease_id,
    transport_state,
    cloud_bridge_device_id,
    bridge_token_id,
    parent_principal_lease_id,
    fencing_epoch,
    capability_token_sha256
FROM hybrid_edge_command_v2_journal
JOIN hybrid_edge_command_v2_permission_evidence
  USING (operation_id)
WHERE transport_state NOT IN (
        'acked',
        'rejected',
        'dependency_rejected',
        'quarantined')
  AND command_type = $commandType
  AND command_contract_version = $commandContractVersion
  AND engine_version = $engineVersion
  AND business_id = $businessId
  AND (
      ($branchId IS NULL AND branch_id IS NULL) OR
      branch_id = $branchId)
  AND node_id = $nodeId
  AND device_id = $localDeviceId
  AND user_id = $userId
  AND user_scope_sha256 = $userScopeSha256
  AND role_version = $roleVersion
  AND required_user_permissions_sha256 =
      $requiredUserPermissionsSha256
ORDER BY local_sequence;
""";

    /// <summary>
    /// Reads one row by operation id with no transport-state filter, so the returned
    /// transport_state column shows where the row stands. The inner joins mean a row without
    /// permission evidence or a matching branch fence yields nothing, and LIMIT 1 caps the result.
    /// </summary>
    internal const string SelectDispatchingByOperation = """
SELECT
    journal.local_sequence,
    journal.receipt_id,
    journal.operation_id,
    journal.idempotency_key,
    journal.command_type,
    journal.business_id,
    journal.branch_id,
    journal.node_id,
    journal.device_id,
    journal.user_id,
    journal.user_scope_sha256,
    journal.role_version,
    journal.command_contract_version,
    journal.engine_version,
    journal.aggregate_type,
    journal.aggregate_id,
    journal.expected_aggregate_version,
    journal.predecessor_operation_id,
    journal.created_at_utc,
    journal.permission_lease_id,
    journal.fencing_epoch,
    journal.capability_token_sha256,
    journal.cloud_bridge_device_id,
    journal.bridge_token_id,
    journal.parent_principal_lease_id,
    permission_evidence.required_user_permissions_json,
    permission_evidence.required_user_permissions_sha256,
    journal.request_fingerprint_sha256,
    journal.command_protection_key_id,
    journal.protected_command_sha256,
    journal.protected_command_blob,
    journal.command_sha256,
    journal.command_payload_sha256,
    journal.kernel_canonical_input_hash,
    journal.deterministic_result_hash,
    journal.transport_state,
    journal.retry_count,
    branch_authority.authority_epoch,
    branch_authority.authority_digest_sha256,
    journal.last_error_code
FROM hybrid_edge_command_v2_journal AS journal
JOIN hybrid_edge_command_v2_permission_evidence
    AS permission_evidence
  ON permission_evidence.operation_id = journal.operation_id
JOIN hybrid_edge_command_v2_branch_authority_fence
    AS branch_authority
  ON branch_authority.operation_id =
        journal.operation_id
 AND branch_authority.fenced_business_id = journal.business_id
 AND branch_authority.fenced_branch_id IS journal.branch_id
 AND branch_authority.fenced_bridge_device_id =
        journal.cloud_bridge_device_id
WHERE journal.operation_id = $operationId
LIMIT 1;
""";

    /// <summary>
    /// Returns the aggregate's latest operation, local sequence and expected version, or no row
    /// when the aggregate has no fence yet. That no-row case is where InsertFence applies rather
    /// than UpdateFence.
    /// </summary>
    internal const string SelectAggregateFence = """
SELECT
    latest_operation_id,
    latest_local_sequence,
    latest_expected_aggregate_version
FROM hybrid_edge_command_v2_aggregate_fences
WHERE business_id = $businessId
  AND aggregate_type = $aggregateType
  AND aggregate_id = $aggregateId;
""";

    /// <summary>
    /// Counts an aggregate's journal rows, leaving out rejected and dependency-rejected rows and
    /// acked receipt.print-requested rows; a pending or failed print request still counts.
    /// </summary>
    internal const string SelectAggregateJournalCount = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId
  AND aggregate_type = $aggregateType
  AND aggregate_id = $aggregateId
  AND transport_state NOT IN (
      'rejected',
      'dependency_rejected')
  AND NOT (
      command_type = 'receipt.print-requested'
      AND transport_state = 'acked');
""";

    /// <summary>
    /// Yields 0 or 1. branch_id is fixed at 0, matching the cache_branch_id that both pin inserts
    /// write, and every identity, version and payload hash must match a manifest whose
    /// integrity_state is 'verified'.
    /// </summary>
    internal const string SelectVerifiedGeneration = """
SELECT EXISTS (
    SELECT 1
    FROM edge_cache_manifests
    WHERE bundle_type = $bundleType
      AND business_id = $businessId
      AND branch_id = 0
      AND user_scope_sha256 = $userScopeSha256
      AND role_version = $roleVersion
      AND node_id = $nodeId
      AND device_id = $deviceId
      AND generation_id = $generationId
      AND snapshot_version = $snapshotVersion
      AND payload_sha256 = $payloadSha256
      AND integrity_state = 'verified'
);
""";

    /// <summary>
    /// Every new row starts pending with retry_count 0, branch_id NULL, and all response, receipt,
    /// watermark, ack and error fields NULL. A matching fence left-joined by SelectByIdentity must
    /// therefore store a NULL branch. RETURNING gives back the local_sequence the database
    /// assigned, which orders every dispatch and identity read.
    /// </summary>
    internal const string InsertJournal = """
INSERT INTO hybrid_edge_command_v2_journal (
    receipt_id,
    operation_id,
    idempotency_key,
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
    $aggregateType,
    $aggregateId,
    $expectedAggregateVersion,
    $predecessorOperationId,
    $createdAtUtc,
    $permissionLeaseId,
    $fencingEpoch,
    $capabilityTokenSha256,
    $cloudBridgeDeviceId,
    $bridgeTokenId,
    $parentPrincipalLeaseId,
    $requestFingerprintSha256,
    $commandProtectionKeyId,
    $protectedCommandSha256,
    $protectedCommandBlob,
    $commandSha256,
    $commandPayloadSha256,
    $kernelCanonicalInputHash,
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

    /// <summary>
    /// Writes a generic pin with cache_branch_id fixed at 0. SelectPins later joins it to a
    /// manifest on all ten identity columns to report that manifest's current integrity_state.
    /// </summary>
    internal const string InsertPin = """
INSERT INTO hybrid_edge_command_v2_bundle_pins (
    operation_id,
    pin_ordinal,
    bundle_type,
    business_id,
    cache_branch_id,
    user_scope_sha256,
    role_version,
    node_id,
    device_id,
    generation_id,
    snapshot_version,
    payload_sha256,
    pinned_at_utc)
VALUES (
    $operationId,
    $pinOrdinal,
    $bundleType,
    $businessId,
    0,
    $userScopeSha256,
    $roleVersion,
    $nodeId,
    $deviceId,
    $generationId,
    $snapshotVersion,
    $payloadSha256,
    $pinnedAtUtc);
""";

    /// <summary>
    /// Has the same shape as InsertPin but targets the protected pin table. SelectPins reports
    /// these rows with the literal state 'protected_cash_fence' instead of looking up a manifest.
    /// </summary>
    internal const string InsertProtectedPin = """
INSERT INTO hybrid_edge_command_v2_protected_pins (
    operation_id,
    pin_ordinal,
    bundle_type,
    business_id,
    cache_branch_id,
    user_scope_sha256,
    role_version,
    node_id,
    device_id,
    generation_id,
    snapshot_version,
    payload_sha256,
    pinned_at_utc)
VALUES (
    $operationId,
    $pinOrdinal,
    $bundleType,
    $businessId,
    0,
    $userScopeSha256,
    $roleVersion,
    $nodeId,
    $deviceId,
    $generationId,
    $snapshotVersion,
    $payloadSha256,
    $pinnedAtUtc);
""";

    /// <summary>
    /// The dependency kind is fixed to 'aggregate_fifo'. That is the kind the FIFO predecessor
    /// checks, SelectAggregateDependencyCount and the rejection suffix walk look for.
    /// </summary>
    internal const string InsertDependency = """
INSERT INTO hybrid_edge_command_v2_dependencies (
    operation_id,
    prerequisite_operation_id,
    dependency_kind,
    created_at_utc)
VALUES (
    $operationId,
    $prerequisiteOperationId,
    'aggregate_fifo',
    $createdAtUtc);
""";

    /// <summary>
    /// Creates the first fence row for an aggregate. UpdateFence then advances it only from an
    /// exact previous state.
    /// </summary>
    internal const string InsertFence = """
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
""";

    /// <summary>
    /// A compare-and-swap: the row changes only if all three previous values still match. Example:
    /// a fence at (A, 10, 4) moves to (B, 12, 5) only when $previousOperationId is A,
    /// $previousLocalSequence is 10 and $previousExpectedAggregateVersion is 4. Otherwise zero rows
    /// are affected and the fence is left as it was.
    /// </summary>
    internal const string UpdateFence = """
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

    /// <summary>
    /// Combines both pin tables. A generic pin gets the manifest's integrity_state, or NULL when no
    /// manifest matches all ten columns, and a protected pin gets 'protected_cash_fence'. UNION ALL
    /// keeps duplicates, so an ordinal present in both tables yields two rows, sorted by
    /// pin_ordinal.
    /// </summary>
    internal const string SelectPins = """
SELECT
    pin.pin_ordinal,
    pin.bundle_type,
    pin.business_id,
    pin.cache_branch_id,
    pin.user_scope_sha256,
    pin.role_version,
    pin.node_id,
    pin.device_id,
    pin.generation_id,
    pin.snapshot_version,
    pin.payload_sha256,
    pin.integrity_state
FROM (
    SELECT
        generic_pin.pin_ordinal,
        generic_pin.bundle_type,
        generic_pin.business_id,
        generic_pin.cache_branch_id,
        generic_pin.user_scope_sha256,
        generic_pin.role_version,
        generic_pin.node_id,
        generic_pin.device_id,
        generic_pin.generation_id,
        generic_pin.snapshot_version,
        generic_pin.payload_sha256,
        manifest.integrity_state
    FROM hybrid_edge_command_v2_bundle_pins AS generic_pin
    LEFT JOIN edge_cache_manifests AS manifest
      ON manifest.bundle_type = generic_pin.bundle_type
     AND manifest.business_id = generic_pin.business_id
     AND manifest.branch_id = generic_pin.cache_branch_id
     AND manifest.user_scope_sha256 =
         generic_pin.user_scope_sha256
     AND manifest.role_version = generic_pin.role_version
     AND manifest.node_id = generic_pin.node_id
     AND manifest.device_id = generic_pin.device_id
     AND manifest.generation_id = generic_pin.generation_id
     AND manifest.snapshot_version = generic_pin.snapshot_version
     AND manifest.payload_sha256 = generic_pin.payload_sha256
    WHERE generic_pin.operation_id = $operationId

    UNION ALL

    SELECT
        protected_pin.pin_ordinal,
        protected_pin.bundle_type,
        protected_pin.business_id,
        protected_pin.cache_branch_id,
        protected_pin.user_scope_sha256,
        protected_pin.role_version,
        protected_pin.node_id,
        protected_pin.device_id,
        protected_pin.generation_id,
        protected_pin.snapshot_version,
        protected_pin.payload_sha256,
        'protected_cash_fence' AS integrity_state
    FROM hybrid_edge_command_v2_protected_pins AS protected_pin
    WHERE protected_pin.operation_id = $operationId
) AS pin
ORDER BY pin.pin_ordinal;
""";

    /// <summary>
    /// Counts the aggregate-FIFO link for one exact operation and predecessor pair, so a result of
    /// 0 means that link is missing.
    /// </summary>
    internal const string SelectAggregateDependencyCount = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_dependencies
WHERE operation_id = $operationId
  AND prerequisite_operation_id = $predecessorOperationId
  AND dependency_kind = 'aggregate_fifo';
""";

    /// <summary>
    /// Counts every dependency row of the operation, of any kind, regardless of prerequisite.
    /// </summary>
    internal const string SelectAnyAggregateDependencyCount = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_dependencies
WHERE operation_id = $operationId;
""";

    /// <summary>
    /// Applies only from pending, dispatching or ack_uncertain, so an acked, rejected or already
    /// quarantined row is left alone with zero rows affected. It also increments retry_count,
    /// unlike MarkConflictQuarantined.
    /// </summary>
    internal const string Quarantine = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'quarantined',
    retry_count = retry_count + 1,
    next_attempt_at_utc = NULL,
    last_error_code = $errorCode,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state IN (
      'pending',
      'dispatching',
      'ack_uncertain');
""";

    /// <summary>
    /// Claims a row only from pending. Incrementing retry_count from 0 to 1 ends the held-stock
    /// hold and the never-sent parked-cash match, both of which require 0, and it satisfies the
    /// lane-release retry_count &gt;= 1 test. The terminalization code survives, and any other
    /// error code is cleared.
    /// </summary>
    internal const string UpdateJournalToDispatching = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'dispatching',
    retry_count = retry_count + 1,
    next_attempt_at_utc = NULL,
    last_error_code = CASE
        WHEN last_error_code =
            'hybrid_edge_v3_dependency_terminalization_pending'
        THEN 'hybrid_edge_v3_dependency_terminalization_pending'
        ELSE NULL
    END,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'pending';
""";

    /// <summary>
    /// Records the attempt as 'prepared' with request contract version 2. The mark statements then
    /// advance it only while the same request_sha256 and a matching claim are present.
    /// </summary>
    internal const string InsertDispatchAttempt = """
INSERT INTO hybrid_edge_command_v2_dispatch_attempts (
    attempt_id,
    operation_id,
    local_sequence,
    attempt_number,
    request_contract_version,
    attempt_nonce_sha256,
    command_sha256,
    command_payload_sha256,
    kernel_canonical_input_hash,
    deterministic_result_hash,
    permission_lease_id,
    fencing_epoch,
    request_sha256,
    request_length,
    request_protection_key_id,
    protected_request_sha256,
    protected_request_blob,
    attempt_state,
    created_at_utc,
    updated_at_utc)
VALUES (
    $attemptId,
    $operationId,
    $localSequence,
    $attemptNumber,
    2,
    $attemptNonceSha256,
    $commandSha256,
    $commandPayloadSha256,
    $kernelCanonicalInputHash,
    $deterministicResultHash,
    $permissionLeaseId,
    $fencingEpoch,
    $requestSha256,
    $requestLength,
    $requestProtectionKeyId,
    $protectedRequestSha256,
    $protectedRequestBlob,
    'prepared',
    $createdAtUtc,
    $updatedAtUtc);
""";

    /// <summary>
    /// The claim ties an attempt to one dispatcher and token hash until expires_at_utc. The
    /// send-started and terminal marks require expires_at_utc to be strictly later than their own
    /// timestamp.
    /// </summary>
    internal const string InsertDispatchClaim = """
INSERT INTO hybrid_edge_command_v2_dispatch_claims (
    operation_id,
    attempt_id,
    dispatcher_id,
    claim_token_sha256,
    claimed_at_utc,
    expires_at_utc)
VALUES (
    $operationId,
    $attemptId,
    $dispatcherId,
    $claimTokenSha256,
    $claimedAtUtc,
    $expiresAtUtc);
""";

    /// <summary>
    /// Applies only from dispatching. The stored response fields and $ackedAtUtc must equal those
    /// passed to MarkDispatchAttemptAcked, because the eligibility and admission checks compare
    /// acked_at_utc with the attempt's response_verified_at_utc and terminalized_at_utc.
    /// canonical_response_body is cleared.
    /// </summary>
    internal const string MarkAcked = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'acked',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    canonical_response_body = NULL,
    cloud_receipt_id = $cloudReceiptId,
    server_watermark = $serverWatermark,
    acked_at_utc = $ackedAtUtc,
    last_error_code = NULL,
    next_attempt_at_utc = NULL,
    updated_at_utc = $ackedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'dispatching';
""";

    /// <summary>
    /// Applies only from dispatching. For the admission-order check to treat this row as settled,
    /// $reasonCode must equal the hybrid_edge_v2_dispatch_ prefix followed by the attempt's
    /// rejection code, for example that prefix plus R for a rejection code R.
    /// </summary>
    internal const string MarkRejected = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'rejected',
    last_error_code = $reasonCode,
    next_attempt_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'dispatching';
""";

    /// <summary>
    /// Applies only from dispatching, writes a fixed error code and, unlike Quarantine, leaves
    /// retry_count unchanged. The quarantined state matches the lane-release condition, so a
    /// conflict on an order stops that aggregate's parked cash movements from blocking.
    /// </summary>
    internal const string MarkConflictQuarantined = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'quarantined',
    last_error_code = 'hybrid_edge_v2_dispatch_conflict',
    next_attempt_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'dispatching';
""";

    /// <summary>
    /// Returns the row to pending with a scheduled retry, so it becomes eligible again only once
    /// next_attempt_at_utc &lt;= $now. The deferred error code written here is the one the
    /// parked-cash exemption looks for, and the terminalization code is kept instead when present.
    /// </summary>
    internal const string MarkDeferred = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    last_error_code = CASE
        WHEN last_error_code =
            'hybrid_edge_v3_dependency_terminalization_pending'
        THEN 'hybrid_edge_v3_dependency_terminalization_pending'
        ELSE 'hybrid_edge_v2_dispatch_deferred'
    END,
    next_attempt_at_utc = $nextAttemptAtUtc,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'dispatching';
""";

    /// <summary>
    /// Advances only a 'prepared' attempt whose request hash matches and whose claim belongs to
    /// this dispatcher and token and has not expired at $sendStartedAtUtc. Otherwise zero rows
    /// change.
    /// </summary>
    internal const string MarkDispatchAttemptSendStarted = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'send_started',
    send_started_at_utc = $sendStartedAtUtc,
    updated_at_utc = $sendStartedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state = 'prepared'
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256
        AND claim.expires_at_utc > $sendStartedAtUtc);
""";

    /// <summary>
    /// Applies only from dispatching. Dispatch selection picks ack_uncertain rows up again only
    /// when $includeAckUncertain is 1. The terminalization code is kept, and any other code is
    /// replaced by $errorCode.
    /// </summary>
    internal const string MarkJournalAckUncertain = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'ack_uncertain',
    last_error_code = CASE
        WHEN last_error_code =
            'hybrid_edge_v3_dependency_terminalization_pending'
        THEN 'hybrid_edge_v3_dependency_terminalization_pending'
        ELSE $errorCode
    END,
    next_attempt_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'dispatching';
""";

    /// <summary>
    /// Accepts a prepared or send-started attempt and requires the matching claim but not its
    /// expiry, so it still applies after the claim has lapsed.
    /// </summary>
    internal const string MarkDispatchAttemptAckUncertain = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'ack_uncertain',
    last_transport_code = $transportCode,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state IN ('prepared', 'send_started')
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256);
""";

    /// <summary>
    /// Sets response_verified_at_utc and terminalized_at_utc both to $ackedAtUtc; the selection
    /// checks require those to equal the journal's acked_at_utc. A 64-character protected response
    /// hash and a non-empty blob are also required there, and the claim must still be unexpired at
    /// $ackedAtUtc.
    /// </summary>
    internal const string MarkDispatchAttemptAcked = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'terminal',
    response_disposition = 'acked',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    response_protection_key_id = $responseProtectionKeyId,
    protected_response_sha256 = $protectedResponseSha256,
    protected_response_blob = $protectedResponseBlob,
    cloud_receipt_id = $cloudReceiptId,
    server_watermark = $serverWatermark,
    response_verified_at_utc = $ackedAtUtc,
    terminalized_at_utc = $ackedAtUtc,
    updated_at_utc = $ackedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state IN (
      'prepared',
      'send_started',
      'response_verified')
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256
        AND claim.expires_at_utc > $ackedAtUtc);
""";

    /// <summary>
    /// Stores the rejection terminally with both timestamps set to $verifiedAtUtc. A rejection with
    /// no receipt or watermark is enough, on its own, to release later admissions from the
    /// admission-order wait.
    /// </summary>
    internal const string MarkDispatchAttemptRejected = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'terminal',
    response_disposition = 'rejected',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    response_protection_key_id = $responseProtectionKeyId,
    protected_response_sha256 = $protectedResponseSha256,
    protected_response_blob = $protectedResponseBlob,
    rejection_code = $rejectionCode,
    response_verified_at_utc = $verifiedAtUtc,
    terminalized_at_utc = $verifiedAtUtc,
    updated_at_utc = $verifiedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state IN (
      'prepared',
      'send_started',
      'response_verified')
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256
        AND claim.expires_at_utc > $verifiedAtUtc);
""";

    /// <summary>
    /// Shares the claim, request-hash and state guards of the other terminal marks. The 'conflict'
    /// disposition matches none of the acked or rejected branches in the dispatch checks, so it
    /// never counts as settling a prerequisite or an earlier admission.
    /// </summary>
    internal const string MarkDispatchAttemptConflict = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'terminal',
    response_disposition = 'conflict',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    response_protection_key_id = $responseProtectionKeyId,
    protected_response_sha256 = $protectedResponseSha256,
    protected_response_blob = $protectedResponseBlob,
    rejection_code = $rejectionCode,
    response_verified_at_utc = $verifiedAtUtc,
    terminalized_at_utc = $verifiedAtUtc,
    updated_at_utc = $verifiedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state IN (
      'prepared',
      'send_started',
      'response_verified')
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256
        AND claim.expires_at_utc > $verifiedAtUtc);
""";

    /// <summary>
    /// Records the deferral terminally. response_verified_at_utc becomes the time read by MIN in
    /// SelectDeferredBeyondCap and the parked-cash exemption, so the first deferral fixes when
    /// those age limits start.
    /// </summary>
    internal const string MarkDispatchAttemptDeferred = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'terminal',
    response_disposition = 'deferred',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    response_protection_key_id = $responseProtectionKeyId,
    protected_response_sha256 = $protectedResponseSha256,
    protected_response_blob = $protectedResponseBlob,
    retry_after_utc = $retryAfterUtc,
    response_verified_at_utc = $verifiedAtUtc,
    terminalized_at_utc = $verifiedAtUtc,
    updated_at_utc = $verifiedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state IN (
      'prepared',
      'send_started',
      'response_verified')
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256
        AND claim.expires_at_utc > $verifiedAtUtc);
""";

    /// <summary>
    /// Removes the claim for one attempt. The attempt-marking statements that require that claim
    /// then change nothing for it.
    /// </summary>
    internal const string DeleteDispatchClaim = """
DELETE FROM hybrid_edge_command_v2_dispatch_claims
WHERE operation_id = $operationId
  AND attempt_id = $attemptId;
""";

    /// <summary>
    /// DISTINCT collapses a predecessor linked both as FIFO and as causal into one row. When
    /// $settleRejected is 1, local-current reversals that ended rejected with no receipt or retry
    /// are left out; any other value keeps them.
    /// </summary>
    internal const string SelectLocalCurrentReversalPrerequisites = """
SELECT DISTINCT predecessor.operation_id
FROM hybrid_edge_command_v2_dependencies AS dependency
JOIN hybrid_edge_command_v2_journal AS predecessor
  ON predecessor.operation_id = dependency.prerequisite_operation_id
WHERE dependency.operation_id = $operationId
  AND dependency.dependency_kind IN ('aggregate_fifo', 'causal')
  AND predecessor.source_kind = 'local-current'
  AND predecessor.command_type = 'payment.reversed'
  AND NOT ($settleRejected = 1
           AND predecessor.transport_state IN ('rejected', 'dependency_rejected')
           AND predecessor.cloud_receipt_id IS NULL
           AND predecessor.next_attempt_at_utc IS NULL);
""";

    /// <summary>
    /// Yields 1 when the operation has at least $maximumDeferrals terminal deferrals or its first
    /// deferral was verified at or before $firstDeferredBeforeUtc. With no deferrals, MIN is NULL,
    /// so a positive cap gives false OR NULL, which COALESCE turns into 0. Example: with a cap of 3
    /// and two recent deferrals it returns 0; a third returns 1; a cap of 0 always returns 1.
    /// </summary>
    internal const string SelectDeferredBeyondCap = """
SELECT COALESCE(
    COUNT(*) >= $maximumDeferrals OR
        MIN(response_verified_at_utc) <= $firstDeferredBeforeUtc,
    0)
FROM hybrid_edge_command_v2_dispatch_attempts
WHERE operation_id = $operationId
  AND attempt_state = 'terminal'
  AND response_disposition = 'deferred';
""";
}
