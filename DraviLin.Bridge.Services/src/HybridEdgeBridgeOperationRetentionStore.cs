/*
 * Prunes aged command and print detail rows from the local SQLite store, replacing them with
 * compact receipts, and deletes compact receipts whose retention has run out. PruneAsync first
 * reads candidate ids in a short deferred transaction and returns early when there is nothing to
 * do. Otherwise it takes the optional background writer turn and an immediate write transaction.
 * In that transaction it rechecks the candidates against the same rules, restricted to the ids it
 * read, and stores them in temp tables. It then writes receipts, validates every operation
 * candidate, deletes details and expired receipts between setting and clearing a guard metadata
 * row, and commits; any failure rolls the whole write back.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBridgeOperationRetentionStore
{
    /// <summary>
    /// Upper bound on how many print sources and how many operations one call selects. It is bound
    /// as $batchSize both in the detection reads and in the rechecks, so each list holds at most
    /// 128 ids.
    /// </summary>
    private const int BatchSize = 128;
    /// <summary>
    /// Upserts the prune-in-progress marker into local_node_metadata with a millisecond UTC
    /// timestamp. It is written inside the write transaction just before the deletes and removed
    /// again by ClearGuardSql before commit. A committed prune therefore leaves no marker behind,
    /// while statements running in between see it.
    /// </summary>
    private const string SetGuardSql = """
        INSERT INTO local_node_metadata(key, value, updated_at_utc)
        VALUES (
            'hybrid_edge_retention_prune_in_progress_v1',
            '1',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        ON CONFLICT(key) DO UPDATE SET
            value = excluded.value,
            updated_at_utc = excluded.updated_at_utc;
        """;
    private const string ClearGuardSql = """
        DELETE FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1';
        """;
    /// <summary>
    /// Per-connection temp tables holding the candidate ids for one prune. WITHOUT ROWID with the
    /// id as primary key lets the INSERT OR IGNORE selections drop duplicate ids.
    /// </summary>
    private const string CreateTempSql = """
        CREATE TEMP TABLE IF NOT EXISTS retention_candidate_operations (
            operation_id TEXT PRIMARY KEY
        ) WITHOUT ROWID;
        CREATE TEMP TABLE IF NOT EXISTS retention_candidate_prints (
            source_operation_id TEXT PRIMARY KEY
        ) WITHOUT ROWID;
        """;
    /// <summary>
    /// The temp tables outlive a committed prune on the same connection, so they are emptied at the
    /// start of each write transaction. Without this, ids left over from an earlier run would be
    /// pruned again.
    /// </summary>
    private const string ClearTempSql = """
        DELETE FROM retention_candidate_operations;
        DELETE FROM retention_candidate_prints;
        """;
    /// <summary>
    /// A print source qualifies when at least one of its jobs is reconciled with a timestamp before
    /// the cutoff, and none of its jobs is in any other state. GROUP BY yields one row per source,
    /// and the insert target makes the ids unique. The INSERT prefix is cut off for the detection
    /// read, and the FROM clause is rewritten for the recheck.
    /// </summary>
    private const string SelectPrintCandidatesSql = """
        INSERT OR IGNORE INTO retention_candidate_prints(source_operation_id)
        SELECT job.source_operation_id
        FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
        WHERE job.state = 'reconciled'
          AND job.reconciled_at_utc IS NOT NULL
          AND job.reconciled_at_utc < $detailCutoffUtc
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS open_job
              WHERE open_job.source_operation_id = job.source_operation_id
                AND open_job.state <> 'reconciled')
        GROUP BY job.source_operation_id
        LIMIT $batchSize;
        """;
    /// <summary>
    /// Boolean condition spliced into both the candidate selection and the validation query. It
    /// passes for any non-acked operation. It also passes for an acked operation with no claims,
    /// overlays or canonicalizations at all. Otherwise it needs a canonicalization that matches the
    /// journal's identity fields and a claim and overlay set that exactly matches the bundle. For
    /// example, bundle_size 3 needs exactly three claims with ordinals 0, 1 and 2 and exactly three
    /// overlays. Every claim must be active and paired with a canonicalized overlay of the same
    /// aggregate and versions, and vice versa.
    /// </summary>
    private const string AckedOperationDetailDispositionSql = """
        (
            journal.transport_state <> 'acked'
            OR (
                NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_command_v2_aggregate_claims AS empty_claim
                    WHERE empty_claim.operation_id = journal.operation_id)
                AND NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_aggregate_overlays AS empty_overlay
                    WHERE empty_overlay.operation_id = journal.operation_id)
                AND NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_aggregate_overlay_canonicalizations
                        AS empty_canonicalization
                    WHERE empty_canonicalization.operation_id =
                        journal.operation_id)
            )
            OR EXISTS (
                SELECT 1
                FROM hybrid_edge_aggregate_overlay_canonicalizations
                    AS canonicalization
                WHERE canonicalization.operation_id = journal.operation_id
                  AND canonicalization.business_id = journal.business_id
                  AND canonicalization.node_id = journal.node_id
                  AND canonicalization.command_type = journal.command_type
                  AND canonicalization.command_sha256 = journal.command_sha256
                  AND canonicalization.bundle_size > 0
                  AND canonicalization.bundle_size = (
                      SELECT COUNT(*)
                      FROM hybrid_edge_command_v2_aggregate_claims AS claim
                      WHERE claim.operation_id = journal.operation_id)
                  AND canonicalization.bundle_size = (
                      SELECT COUNT(DISTINCT claim.claim_ordinal)
                      FROM hybrid_edge_command_v2_aggregate_claims AS claim
                      WHERE claim.operation_id = journal.operation_id)
                  AND 0 = (
                      SELECT MIN(claim.claim_ordinal)
                      FROM hybrid_edge_command_v2_aggregate_claims AS claim
                      WHERE claim.operation_id = journal.operation_id)
                  AND canonicalization.bundle_size - 1 = (
                      SELECT MAX(claim.claim_ordinal)
                      FROM hybrid_edge_command_v2_aggregate_claims AS claim
                      WHERE claim.operation_id = journal.operation_id)
                  AND canonicalization.bundle_size = (
                      SELECT COUNT(*)
                      FROM hybrid_edge_aggregate_overlays AS overlay
                      WHERE overlay.operation_id = journal.operation_id)
                  AND NOT EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_aggregate_claims AS claim
                      WHERE claim.operation_id = journal.operation_id
                        AND (
                            claim.business_id <> journal.business_id
                            OR claim.node_id <> journal.node_id
                            OR claim.bundle_size <>
                                canonicalization.bundle_size
                            OR claim.claim_state <> 'active'
                            OR NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_aggregate_overlays AS overlay
                                WHERE overlay.operation_id =
                                        claim.operation_id
                                  AND overlay.business_id = claim.business_id
                                  AND overlay.node_id = claim.node_id
                                  AND overlay.aggregate_type =
                                        claim.aggregate_type
                                  AND overlay.aggregate_id = claim.aggregate_id
                                  AND overlay.previous_aggregate_version =
                                        claim.previous_aggregate_version
                                  AND overlay.resulting_aggregate_version =
                                        claim.resulting_aggregate_version
                                  AND overlay.command_type =
                                        journal.command_type
                                  AND overlay.command_sha256 =
                                        journal.command_sha256
                                  AND overlay.state = 'canonicalized')))
                  AND NOT EXISTS (
                      SELECT 1
                      FROM hybrid_edge_aggregate_overlays AS overlay
                      WHERE overlay.operation_id = journal.operation_id
                        AND (
                            overlay.business_id <> journal.business_id
                            OR overlay.node_id <> journal.node_id
                            OR overlay.command_type <> journal.command_type
                            OR overlay.command_sha256 <> journal.command_sha256
                            OR overlay.state <> 'canonicalized'
                            OR NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_aggregate_claims
                                    AS claim
                                WHERE claim.operation_id =
                                        overlay.operation_id
                                  AND claim.business_id = overlay.business_id
                                  AND claim.node_id = overlay.node_id
                                  AND claim.aggregate_type =
                                        overlay.aggregate_type
                                  AND claim.aggregate_id = overlay.aggregate_id
                                  AND claim.previous_aggregate_version =
                                        overlay.previous_aggregate_version
                                  AND claim.resulting_aggregate_version =
                                        overlay.resulting_aggregate_version
                                  AND claim.bundle_size =
                                        canonicalization.bundle_size
                                  AND claim.claim_state = 'active')))
            )
        )
        """;
    /// <summary>
    /// Selects terminal operations whose terminal time, acked_at_utc or else updated_at_utc, is
    /// before the cutoff and which have a branch authority fence row. An operation is excluded if
    /// it is still referenced as a predecessor, a prerequisite, an aggregate's latest operation, or
    /// a current admission head. It is also excluded if it has in-flight dispatch attempts,
    /// dispatch claims or redispatch authorizations, or fails the disposition check. Print jobs for
    /// the operation must all be reconciled before the cutoff. Oldest local_sequence comes first,
    /// up to the batch size.
    /// </summary>
    private const string SelectOperationCandidatesSql = """
        INSERT OR IGNORE INTO retention_candidate_operations(operation_id)
        SELECT journal.operation_id
        FROM hybrid_edge_command_v2_journal AS journal
        INNER JOIN hybrid_edge_command_v2_branch_authority_fence AS branch_authority
          ON branch_authority.operation_id = journal.operation_id
        WHERE journal.transport_state IN ('acked', 'rejected', 'dependency_rejected')
          AND coalesce(journal.acked_at_utc, journal.updated_at_utc) < $detailCutoffUtc
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_journal AS child
              WHERE child.predecessor_operation_id = journal.operation_id)
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_dependencies AS dependency
              WHERE dependency.prerequisite_operation_id = journal.operation_id)
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_aggregate_fences AS fence
              WHERE fence.latest_operation_id = journal.operation_id)
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_operation_admission_v3 AS admission
              INNER JOIN hybrid_edge_operation_admission_v3_heads AS head
                ON head.latest_admission_record_sha256 =
                    admission.admission_record_sha256
              WHERE admission.operation_id = journal.operation_id)
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
              WHERE attempt.operation_id = journal.operation_id
                AND attempt.attempt_state IN (
                    'prepared',
                    'send_started',
                    'response_verified',
                    'ack_uncertain'))
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_dispatch_claims AS claim
              WHERE claim.operation_id = journal.operation_id)
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                  AS authorization
              WHERE authorization.operation_id = journal.operation_id)
          AND
        """ + AckedOperationDetailDispositionSql + """
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
              WHERE job.source_operation_id = journal.operation_id
                AND (
                    job.state <> 'reconciled' OR
                    job.reconciled_at_utc IS NULL OR
                    job.reconciled_at_utc >= $detailCutoffUtc))
        ORDER BY journal.local_sequence
        LIMIT $batchSize;
        """;
    /// <summary>
    /// Returns 1 when there is expired work independent of any candidate. That means an expired
    /// command receipt whose journal row is gone, or an expired print receipt with no remaining
    /// print jobs. It also means a compact operational identity with no command receipt at all.
    /// This lets a call with no new candidates still run the cleanup deletes.
    /// </summary>
    private const string HasExpiredReceiptsSql = """
        SELECT EXISTS (
            SELECT 1 FROM hybrid_edge_command_v2_compact_receipts AS receipt
            WHERE receipt.expires_at_utc < $nowUtc AND NOT EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal AS journal
                WHERE journal.operation_id = receipt.operation_id))
        OR EXISTS (
            SELECT 1 FROM hybrid_edge_print_compact_receipts_v1 AS receipt
            WHERE receipt.expires_at_utc < $nowUtc AND NOT EXISTS (
                SELECT 1 FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
                WHERE job.source_operation_id = receipt.source_operation_id))
        OR EXISTS (
            SELECT 1 FROM hybrid_edge_command_v2_compact_operational_identities_v1 AS identity
            WHERE NOT EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_compact_receipts AS receipt
                WHERE receipt.operation_id = identity.operation_id));
        """;
    /// <summary>
    /// Counts operation candidates that must not be pruned. A candidate is counted if its journal
    /// row is gone, it is no longer in a terminal state, or it fails the disposition check. It is
    /// also counted if it lacks a compact identity, an operational identity and a compact receipt
    /// that all agree with the journal. The count must be zero, which also proves the receipt and
    /// identity inserts covered every candidate. For example, a candidate without permission
    /// evidence gets no receipt from the inner join and is counted here.
    /// </summary>
    private const string ValidateOperationCandidatesSql = """
        SELECT COUNT(*)
        FROM retention_candidate_operations AS candidate
        LEFT JOIN hybrid_edge_command_v2_journal AS journal
          ON journal.operation_id = candidate.operation_id
        WHERE journal.operation_id IS NULL
           OR journal.transport_state NOT IN (
                'acked', 'rejected', 'dependency_rejected')
           OR NOT
        """ + AckedOperationDetailDispositionSql + $"""
           OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_compact_operational_identities_v1
                    AS compact_identity
                INNER JOIN hybrid_edge_command_v2_operational_identities
                    AS identity
                  ON identity.operation_id = journal.operation_id
                INNER JOIN hybrid_edge_command_v2_compact_receipts AS receipt
                  ON receipt.operation_id = journal.operation_id
                WHERE compact_identity.operation_id = journal.operation_id
                  AND compact_identity.idempotency_key =
                      journal.idempotency_key
                  AND compact_identity.operational_envelope_sha256 =
                      identity.operational_envelope_sha256
                  AND compact_identity.business_id = journal.business_id
                  AND compact_identity.node_id = journal.node_id
                  AND compact_identity.receipt_id = journal.receipt_id
                  AND compact_identity.local_sequence =
                      journal.local_sequence
                  AND receipt.idempotency_key = journal.idempotency_key
                  AND receipt.business_id = journal.business_id
                  AND receipt.node_id = journal.node_id
                  AND receipt.receipt_id = journal.receipt_id
                  AND receipt.local_sequence = journal.local_sequence);
        """;
    /// <summary>
    /// Copies each candidate's journal row, together with its permission evidence and branch
    /// authority fence, into a compact command receipt. A candidate missing either joined row gets
    /// no receipt. The expiry takes the terminal time's first 19 characters (yyyy-MM-ddTHH:mm:ss),
    /// appends Z, and adds $expiryModifier, so fractional seconds are dropped and the result is
    /// written with three fractional digits. OR IGNORE keeps any existing receipt with a
    /// conflicting key, so the returned count covers only rows actually inserted.
    /// </summary>
    private const string InsertCommandReceiptsSql = """
        INSERT OR IGNORE INTO hybrid_edge_command_v2_compact_receipts (
            receipt_id, operation_id, idempotency_key, command_type,
            business_id, branch_id, node_id, device_id, user_id,
            user_scope_sha256, role_version, required_user_permissions_json,
            required_user_permissions_sha256, command_contract_version,
            engine_version, aggregate_type, aggregate_id,
            expected_aggregate_version, predecessor_operation_id,
            local_sequence, request_fingerprint_sha256, command_sha256,
            command_payload_sha256, kernel_canonical_input_hash,
            deterministic_result_hash, branch_authority_epoch,
            branch_authority_digest_sha256, terminal_state, cloud_receipt_id,
            server_watermark, terminal_at_utc, detailed_retired_at_utc,
            expires_at_utc)
        SELECT
            journal.receipt_id, journal.operation_id, journal.idempotency_key,
            journal.command_type, journal.business_id, journal.branch_id,
            journal.node_id, journal.device_id, journal.user_id,
            journal.user_scope_sha256, journal.role_version,
            permission.required_user_permissions_json,
            permission.required_user_permissions_sha256,
            journal.command_contract_version, journal.engine_version,
            journal.aggregate_type, journal.aggregate_id,
            journal.expected_aggregate_version,
            journal.predecessor_operation_id, journal.local_sequence,
            journal.request_fingerprint_sha256, journal.command_sha256,
            journal.command_payload_sha256,
            journal.kernel_canonical_input_hash,
            journal.deterministic_result_hash,
            branch_authority.authority_epoch,
            branch_authority.authority_digest_sha256,
            journal.transport_state, journal.cloud_receipt_id,
            journal.server_watermark,
            coalesce(journal.acked_at_utc, journal.updated_at_utc),
            $retiredAt,
            strftime(
                '%Y-%m-%dT%H:%M:%fZ',
                substr(coalesce(journal.acked_at_utc, journal.updated_at_utc),
                    1,
                    19) || 'Z',
                $expiryModifier)
        FROM hybrid_edge_command_v2_journal AS journal
        INNER JOIN hybrid_edge_command_v2_permission_evidence AS permission
          ON permission.operation_id = journal.operation_id
        INNER JOIN hybrid_edge_command_v2_branch_authority_fence AS branch_authority
          ON branch_authority.operation_id = journal.operation_id
        INNER JOIN retention_candidate_operations AS candidate
          ON candidate.operation_id = journal.operation_id;
        """;
    /// <summary>
    /// Copies a candidate's operational identity into the compact table only when a compact receipt
    /// exists that matches it on every shared key column. It must therefore run after
    /// InsertCommandReceiptsSql.
    /// </summary>
    private const string InsertCompactOperationalIdentitiesSql = """
        INSERT OR IGNORE INTO
            hybrid_edge_command_v2_compact_operational_identities_v1 (
                operation_id,
                idempotency_key,
                operational_envelope_sha256,
                business_id,
                node_id,
                receipt_id,
                local_sequence)
        SELECT
            identity.operation_id,
            identity.idempotency_key,
            identity.operational_envelope_sha256,
            identity.business_id,
            identity.node_id,
            identity.receipt_id,
            identity.local_sequence
        FROM hybrid_edge_command_v2_operational_identities AS identity
        INNER JOIN hybrid_edge_command_v2_compact_receipts AS receipt
          ON receipt.operation_id = identity.operation_id
         AND receipt.idempotency_key = identity.idempotency_key
         AND receipt.business_id = identity.business_id
         AND receipt.node_id = identity.node_id
         AND receipt.receipt_id = identity.receipt_id
         AND receipt.local_sequence = identity.local_sequence
        INNER JOIN retention_candidate_operations AS candidate
          ON candidate.operation_id = identity.operation_id;
        """;
    /// <summary>
    /// Writes one compact receipt per print source and per combination of business, node and device
    /// columns. It records the job count, the smallest lineage receipt id and the latest reconciled
    /// time. Expiry is computed from that latest time in the same way as for command receipts.
    /// </summary>
    private const string InsertPrintReceiptsSql = """
        INSERT OR IGNORE INTO hybrid_edge_print_compact_receipts_v1 (
            source_operation_id, first_lineage_receipt_id, business_id,
            node_id, local_device_id, cloud_bridge_device_id,
            print_job_count, terminal_state, terminal_at_utc,
            detailed_retired_at_utc, expires_at_utc)
        SELECT
            job.source_operation_id, min(job.lineage_receipt_id),
            job.business_id, job.node_id, job.local_device_id,
            job.cloud_bridge_device_id, count(*), 'reconciled',
            max(job.reconciled_at_utc), $retiredAt,
            strftime(
                '%Y-%m-%dT%H:%M:%fZ',
                substr(max(job.reconciled_at_utc), 1, 19) || 'Z',
                $expiryModifier)
        FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
        INNER JOIN retention_candidate_prints AS candidate
          ON candidate.source_operation_id = job.source_operation_id
        WHERE job.state = 'reconciled'
          AND job.reconciled_at_utc IS NOT NULL
        GROUP BY job.source_operation_id, job.business_id, job.node_id,
            job.local_device_id, job.cloud_bridge_device_id;
        """;
    /// <summary>
    /// Removes the cloud print claims of each candidate source, then its reconciled jobs. Jobs in
    /// any other state are left in place.
    /// </summary>
    private const string DeletePrintDetailsSql = """
        DELETE FROM hybrid_edge_local_operation_bound_cloud_print_claims_v1
        WHERE source_operation_id IN (
            SELECT source_operation_id FROM retention_candidate_prints);
        DELETE FROM hybrid_edge_local_operation_bound_print_jobs_v1
        WHERE source_operation_id IN (
            SELECT source_operation_id FROM retention_candidate_prints)
          AND state = 'reconciled';
        """;
    /// <summary>
    /// Deletes every detail row keyed by a candidate operation id across the side tables, and
    /// deletes the journal row last. The dependency delete matches rows where the candidate is the
    /// dependent operation. Rows naming it as a prerequisite cannot exist, because the selection
    /// excluded those operations.
    /// </summary>
    private const string DeleteCommandDetailsSql = """
        DELETE FROM hybrid_edge_command_v2_dispatch_attempts
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_operation_bound_print_authority_proof_v1
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_operation_bound_print_evidence_v1
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_operation_admission_v3
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_aggregate_overlay_canonicalizations
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_command_v2_aggregate_claims
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_aggregate_overlays
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_command_v2_protected_pins
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_command_v2_bundle_pins
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_command_v2_dependencies
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_command_v2_branch_authority_fence
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        DELETE FROM hybrid_edge_command_v2_journal
        WHERE operation_id IN (
            SELECT operation_id FROM retention_candidate_operations);
        """;
    /// <summary>
    /// Only receipts whose journal row no longer exists are removed. This includes operations
    /// pruned earlier in the same transaction once their expiry has passed, as happens when receipt
    /// retention is shorter than detail retention.
    /// </summary>
    private const string DeleteExpiredCommandReceiptsSql = """
        DELETE FROM hybrid_edge_command_v2_compact_receipts
        WHERE expires_at_utc < $nowUtc
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_journal AS journal
              WHERE journal.operation_id =
                    hybrid_edge_command_v2_compact_receipts.operation_id);
        """;
    /// <summary>
    /// Removes compact identities whose command receipt is gone. Run after the expired receipt
    /// delete, it also catches identities that delete has just orphaned.
    /// </summary>
    private const string DeleteExpiredCompactOperationalIdentitiesSql = """
        DELETE FROM hybrid_edge_command_v2_compact_operational_identities_v1
        WHERE NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_compact_receipts AS receipt
            WHERE receipt.operation_id =
                hybrid_edge_command_v2_compact_operational_identities_v1
                    .operation_id);
        """;
    /// <summary>
    /// Deletes expired print receipts only once no print job for that source remains.
    /// </summary>
    private const string DeleteExpiredPrintReceiptsSql = """
        DELETE FROM hybrid_edge_print_compact_receipts_v1
        WHERE expires_at_utc < $nowUtc
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
              WHERE job.source_operation_id =
                    hybrid_edge_print_compact_receipts_v1.source_operation_id);
        """;

    /// <summary>
    /// Returns counts in this order: operation candidates, print candidates, receipts inserted,
    /// details deleted and expired receipts deleted. The detail counts come from ExecuteNonQuery on
    /// multi-statement text, so they cover every delete statement in each script. When detection
    /// finds no candidates and no expired receipts, it returns default without taking the writer
    /// turn or opening a write transaction. A failure after the write transaction opens rolls back
    /// every step, so receipts are never kept without their deletes or the reverse.
    /// </summary>
    internal static async Task<HybridEdgeBridgeOperationRetentionResult> PruneAsync(
        SqliteConnection connection,
        DateTimeOffset now,
        TimeSpan detailedRetention,
        TimeSpan compactReceiptRetention,
        CancellationToken cancellationToken,
        LocalNodeSqliteWriterQueue? writerQueue = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Rows strictly older than now minus detailedRetention are eligible. Both timestamps use
        // the fixed-width FormatUtc text, so they compare as strings.
        var detailCutoff = FormatUtc(now - detailedRetention);
        var nowUtc = FormatUtc(now);
        // Whole days rounded up, for use as a SQLite date modifier. For example, 36.5 days gives
        // "+37 days" and 12 hours gives "+1 days".
        var expiryModifier = $"+{Math.Ceiling(compactReceiptRetention.TotalDays)} days";

        string[] printIds;
        string[] operationIds;
        bool hasExpiredCompactReceipts;
        // The detection reads run in a deferred transaction so the three queries see one
        // consistent snapshot without holding the write lock. The results are only hints; the
        // write transaction re-evaluates them.
        await using (var detectionTransaction = connection.BeginTransaction(
            deferred: true))
        {
            printIds = await ReadCandidateIdsAsync(
                    connection,
                    detectionTransaction,
                    SelectPrintCandidatesSql,
                    detailCutoff,
                    cancellationToken)
                .ConfigureAwait(false);
            operationIds = await ReadCandidateIdsAsync(
                    connection,
                    detectionTransaction,
                    SelectOperationCandidatesSql,
                    detailCutoff,
                    cancellationToken)
                .ConfigureAwait(false);
            // Any nonzero result from the EXISTS expression means expired or orphaned compact rows
            // exist, so the write phase must run even with no new candidates.
            await using var expiredCommand = connection.CreateCommand();
            expiredCommand.Transaction = detectionTransaction;
            expiredCommand.CommandText = HasExpiredReceiptsSql;
            expiredCommand.Parameters.AddWithValue("$nowUtc", nowUtc);
            hasExpiredCompactReceipts =
                Convert.ToInt32(
                    await expiredCommand.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false)) !=
                0;
            await detectionTransaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // Nothing to prune or expire, so the caller gets default and no writer turn is consumed.
        if (printIds.Length == 0 && operationIds.Length == 0 &&
            !hasExpiredCompactReceipts)
        {
            return default;
        }

        // When a writer queue is supplied, the background turn is held until the method exits. It
        // therefore spans the whole write transaction, including commit or rollback.
        using var writerTurn = writerQueue is null
            ? null
            : await writerQueue.AcquireBackgroundAsync(cancellationToken)
                .ConfigureAwait(false);
        // deferred: false starts an immediate transaction, which takes the write lock up front. No
        // other writer can change eligibility between the recheck and the deletes.
        await using var transaction = connection.BeginTransaction(
            deferred: false);
        var guardEnabled = false;
        try
        {
            // Temp tables are created on first use by this connection and emptied every time.
            await ExecuteAsync(connection, transaction, CreateTempSql, cancellationToken)
                .ConfigureAwait(false);
            await ExecuteAsync(connection, transaction, ClearTempSql, cancellationToken)
                .ConfigureAwait(false);
            // The recheck applies the full print selection again, but only to the ids read during
            // detection. Ids that lost eligibility since detection are dropped, and rows that
            // became eligible meanwhile wait for a later call. The count is the number of sources
            // inserted into the temp table.
            var printCandidates = await ExecuteCountAsync(
                    connection,
                    transaction,
                    RecheckPrintCandidatesSql,
                    configure: command =>
                    {
                        command.Parameters.AddWithValue(
                            "$detailCutoffUtc",
                            detailCutoff);
                        command.Parameters.AddWithValue("$batchSize", BatchSize);
                        command.Parameters.AddWithValue(
                            "$candidateIds",
                            JsonSerializer.Serialize(printIds));
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            // Same recheck for operations. Every rule, including the disposition check, is
            // re-evaluated under the write lock before anything is copied or deleted.
            var operationCandidates = await ExecuteCountAsync(
                    connection,
                    transaction,
                    RecheckOperationCandidatesSql,
                    configure: command =>
                    {
                        command.Parameters.AddWithValue(
                            "$detailCutoffUtc",
                            detailCutoff);
                        command.Parameters.AddWithValue("$batchSize", BatchSize);
                        command.Parameters.AddWithValue(
                            "$candidateIds",
                            JsonSerializer.Serialize(operationIds));
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // Receipts must exist before validation and before the journal rows are deleted,
            // because both the receipt insert and the validation read from the journal.
            var commandReceipts = await ExecuteCountAsync(
                    connection,
                    transaction,
                    InsertCommandReceiptsSql,
                    configure: command =>
                    {
                        command.Parameters.AddWithValue("$retiredAt", nowUtc);
                        command.Parameters.AddWithValue(
                            "$expiryModifier",
                            expiryModifier);
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            // Depends on the receipts just inserted, because the identity insert joins on matching
            // compact receipts.
            await ExecuteAsync(
                    connection,
                    transaction,
                    InsertCompactOperationalIdentitiesSql,
                    cancellationToken)
                .ConfigureAwait(false);
            // Print receipts are built from the jobs before DeletePrintDetailsSql removes them.
            var printReceipts = await ExecuteCountAsync(
                    connection,
                    transaction,
                    InsertPrintReceiptsSql,
                    configure: command =>
                    {
                        command.Parameters.AddWithValue("$retiredAt", nowUtc);
                        command.Parameters.AddWithValue(
                            "$expiryModifier",
                            expiryModifier);
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            // Runs after the receipt and identity inserts and before any delete. It throws if even
            // one candidate would lose its detail without a matching compact record, and the catch
            // block then rolls back the inserts.
            await EnsureOperationCandidatesRemainEligibleAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The flag is set only after the guard row is written, so the catch block tries to
            // clear it only when it may exist.
            await SetGuardAsync(connection, transaction, enabled: true, cancellationToken)
                .ConfigureAwait(false);
            guardEnabled = true;
            // No parameters are needed because both deletes select ids from the temp table.
            var printDetails = await ExecuteCountAsync(
                    connection,
                    transaction,
                    DeletePrintDetailsSql,
                    configure: _ => { },
                    cancellationToken)
                .ConfigureAwait(false);
            var commandDetails = await ExecuteCountAsync(
                    connection,
                    transaction,
                    DeleteCommandDetailsSql,
                    configure: _ => { },
                    cancellationToken)
                .ConfigureAwait(false);
            // Removes command receipts whose expiry is before now and whose journal row is gone.
            // It runs after the detail deletes so this call's pruned operations are also
            // considered.
            var expiredCommandReceipts = await ExecuteCountAsync(
                    connection,
                    transaction,
                    DeleteExpiredCommandReceiptsSql,
                    configure: command =>
                        command.Parameters.AddWithValue("$nowUtc", nowUtc),
                    cancellationToken)
                .ConfigureAwait(false);
            // Not counted in the result. Ordering after the receipt delete matters, because
            // identities are orphaned by that delete.
            await ExecuteAsync(
                    connection,
                    transaction,
                    DeleteExpiredCompactOperationalIdentitiesSql,
                    cancellationToken)
                .ConfigureAwait(false);
            // Runs after the print detail delete, so sources whose jobs were just removed are also
            // eligible once expired.
            var expiredPrintReceipts = await ExecuteCountAsync(
                    connection,
                    transaction,
                    DeleteExpiredPrintReceiptsSql,
                    configure: command =>
                        command.Parameters.AddWithValue("$nowUtc", nowUtc),
                    cancellationToken)
                .ConfigureAwait(false);
            // The guard is cleared inside the same transaction before commit, so the committed
            // state never contains it.
            await SetGuardAsync(connection, transaction, enabled: false, cancellationToken)
                .ConfigureAwait(false);
            guardEnabled = false;
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeBridgeOperationRetentionResult(
                operationCandidates,
                printCandidates,
                commandReceipts,
                printReceipts,
                commandDetails,
                printDetails,
                expiredCommandReceipts,
                expiredPrintReceipts);
        }
        catch
        {
            // Rollback would discard the guard row anyway. Clearing it first is a best-effort step
            // whose own errors are swallowed, so the original exception is the one rethrown.
            if (guardEnabled)
            {
                await TryClearGuardAsync(connection, transaction)
                    .ConfigureAwait(false);
            }

            // CancellationToken.None lets the rollback complete even when the failure came from
            // the caller's cancellation.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Fixed-width UTC text with seven fractional digits and a trailing Z, using the invariant
    /// culture. Values of this form sort chronologically when compared as strings.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value) =>
        value.UtcDateTime.ToString(
            "yyyy-MM-ddTHH:mm:ss.fffffffZ",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs only the SELECT part of an INSERT ... SELECT selection by slicing the text from its
    /// first "SELECT ". This gives the detection read the same rules as the recheck without writing
    /// into temp tables. It binds the cutoff and the batch size, and returns the first column of
    /// each row. The array can be empty.
    /// </summary>
    private static async Task<string[]> ReadCandidateIdsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string selectionSql,
        string detailCutoff,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The first "SELECT " in both selection strings is the outer select, because the INSERT
        // prefix contains no SELECT.
        command.CommandText = selectionSql[selectionSql.IndexOf(
            "SELECT ",
            StringComparison.Ordinal)..];
        command.Parameters.AddWithValue("$detailCutoffUtc", detailCutoff);
        command.Parameters.AddWithValue("$batchSize", BatchSize);
        var ids = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            ids.Add(reader.GetString(0));
        }

        return ids.ToArray();
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns what ExecuteNonQueryAsync reports as rows changed. The configure callback binds the
    /// parameters the statement needs before execution.
    /// </summary>
    private static async Task<int> ExecuteCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        Action<SqliteCommand> configure,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        configure(command);
        return await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes or removes the single guard metadata row, depending on enabled.
    /// </summary>
    private static async Task SetGuardAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        bool enabled,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = enabled ? SetGuardSql : ClearGuardSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws InvalidDataException when any operation candidate fails
    /// ValidateOperationCandidatesSql. The resulting rollback leaves every candidate's detail rows
    /// and receipts as they were before the prune began.
    /// </summary>
    private static async Task EnsureOperationCandidatesRemainEligibleAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = ValidateOperationCandidatesSql;
        if (Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)) != 0)
        {
            throw new InvalidDataException(
                "A Hybrid Edge ACK retention candidate lost its exact canonical overlay-set disposition before pruning.");
        }
    }

    /// <summary>
    /// Used only on the failure path; any exception from clearing the guard is ignored so it cannot
    /// replace the exception being handled.
    /// </summary>
    private static async Task TryClearGuardAsync(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        try
        {
            await SetGuardAsync(
                    connection,
                    transaction,
                    enabled: false,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns the print selection into a recheck limited to the detection ids. json_each expands the
    /// JSON array bound as $candidateIds, and each id is joined to its jobs. Only the outer FROM
    /// text matches the replacement, because the subquery uses the open_job alias. An empty array
    /// yields no rows.
    /// </summary>
    private static readonly string RecheckPrintCandidatesSql =
        SelectPrintCandidatesSql.Replace(
            "FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job",
            "FROM json_each($candidateIds) AS selected CROSS JOIN " +
            "hybrid_edge_local_operation_bound_print_jobs_v1 AS job " +
            "ON job.source_operation_id = selected.value",
            StringComparison.Ordinal);

    /// <summary>
    /// Same rewrite for operations. The replaced text matches only the outer journal FROM, because
    /// the other journal reference uses the child alias and the print-job subquery names a
    /// different table.
    /// </summary>
    private static readonly string RecheckOperationCandidatesSql =
        SelectOperationCandidatesSql.Replace(
            "FROM hybrid_edge_command_v2_journal AS journal",
            "FROM json_each($candidateIds) AS selected CROSS JOIN " +
            "hybrid_edge_command_v2_journal AS journal " +
            "ON journal.operation_id = selected.value",
            StringComparison.Ordinal);
}
