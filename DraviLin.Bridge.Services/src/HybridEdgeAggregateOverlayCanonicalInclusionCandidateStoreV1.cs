/*
 * Reads journaled commands whose latest dispatch attempt ended terminally acked, re-verifies each
 * one against its protected request blob and its stored terminal ACK, and returns disposable
 * inclusion candidates that carry the decrypted request, aggregate claims and optional inventory
 * or purchase effects. Two kinds of scan feed this. The active scan pages through operations that
 * still have an active overlay and no canonicalization record. The refresh scan pages through
 * already canonicalized order operations, taking one representative per order and identity, under
 * a cursor kept per target or recovery scope. Both queries return the same 32 columns, which
 * MaterializeAsync reads by position. Each page runs in one deferred transaction, moves its cursor
 * only after commit, and disposes the candidates it has built if anything fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Enumerates exact post-ACK local aggregate overlays.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionCandidateStoreV1
    : IHybridEdgeAggregateOverlayCanonicalInclusionCandidateSourceV1
{
    /// <summary>
    /// Page size of the active scan; only a page filled to exactly this many rows lets the active
    /// cursor advance instead of resetting to zero.
    /// </summary>
    private const int MaximumActiveScanCount = 128;
    /// <summary>
    /// Page size of a refresh read; one extra row is requested as a probe to tell whether more rows
    /// lie beyond the page.
    /// </summary>
    private const int MaximumRefreshScanCount = 4;
    /// <summary>
    /// Upper bound on claims per operation, checked in ReadClaimsAsync and also interpolated into
    /// the refresh SQL's claim-count filter.
    /// </summary>
    private const int MaximumBundleSize = 32;
    /// <summary>
    /// Supplies connections and the terminal ACK response verifier used in MaterializeAsync.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Unprotects request blobs; its KeyId must equal the key id stored with the attempt before any
    /// blob is unprotected.
    /// </summary>
    private readonly IHybridEdgeCommandJournalV2Protector _protector;
    /// <summary>
    /// Guards _activeCursorLocalSequence, but only for the single read before a scan and the single
    /// write after commit, not across the awaited queries.
    /// </summary>
    private readonly object _activeCursorGate = new();
    /// <summary>
    /// Exclusive lower bound on journal local_sequence for the next active scan; zero means scan
    /// from the start.
    /// </summary>
    private long _activeCursorLocalSequence;
    /// <summary>
    /// Guards every access to _refreshCursor, including the property and reset method below.
    /// </summary>
    private readonly object _refreshCursorGate = new();
    /// <summary>
    /// Refresh paging state keyed by scan scope; read before each refresh page and completed after
    /// that page's transaction commits.
    /// </summary>
    private readonly HybridEdgeCanonicalRefreshCursor _refreshCursor = new();

    /// <summary>
    /// Requires a database; when no protector is given a default
    /// HybridEdgeCommandJournalV2Protector is created, so stored key ids must match that instance's
    /// KeyId or every candidate fails verification.
    /// </summary>
    public HybridEdgeAggregateOverlayCanonicalInclusionCandidateStoreV1(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2Protector? protector = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _protector = protector ?? new HybridEdgeCommandJournalV2Protector();
    }

    /// <summary>
    /// Reports the refresh cursor's HasMore under the gate, so the value is not read while a
    /// refresh page is completing the cursor.
    /// </summary>
    public bool HasMoreRefreshCandidates
    {
        get
        {
            lock (_refreshCursorGate)
            {
                return _refreshCursor.HasMore;
            }
        }
    }

    /// <summary>
    /// Delegates to the cursor's ResetFailedScan under the same gate that refresh reads use.
    /// </summary>
    public void ResetRefreshCursor()
    {
        lock (_refreshCursorGate)
        {
            _refreshCursor.ResetFailedScan();
        }
    }

    /// <summary>
    /// Selects acked journal operations that have a terminal acked attempt, still have an active
    /// overlay and have no canonicalization record, paged after $afterLocalSequence. The MAX
    /// subquery picks the highest-numbered terminal acked attempt, and the outer WHERE repeats its
    /// conditions so each operation joins to that attempt only. The 32 columns are read by position
    /// in MaterializeAsync and RequireExactDispatch, so their order must stay identical to the
    /// refresh query's final SELECT.
    /// </summary>
    private const string SelectActiveCandidatesSql = """
        SELECT j.local_sequence, j.operation_id, j.command_type,
               j.business_id, j.branch_id, j.node_id, j.device_id,
               j.user_id, j.user_scope_sha256, j.role_version,
               j.idempotency_key, j.command_sha256,
               j.command_payload_sha256, j.kernel_canonical_input_hash,
               j.deterministic_result_hash, j.aggregate_type,
               j.aggregate_id, j.expected_aggregate_version,
               j.permission_lease_id, j.fencing_epoch,
               j.capability_token_sha256, j.cloud_bridge_device_id,
               j.bridge_token_id, j.parent_principal_lease_id,
               p.required_user_permissions_sha256, j.receipt_id,
               a.attempt_id, a.request_sha256, a.request_length,
               a.request_protection_key_id, a.protected_request_sha256,
               a.protected_request_blob
        FROM hybrid_edge_command_v2_journal AS j
        INNER JOIN hybrid_edge_command_v2_permission_evidence AS p
          ON p.operation_id = j.operation_id
        INNER JOIN hybrid_edge_command_v2_dispatch_attempts AS a
          ON a.operation_id = j.operation_id
         AND a.attempt_number = (
             SELECT MAX(latest.attempt_number)
             FROM hybrid_edge_command_v2_dispatch_attempts AS latest
             WHERE latest.operation_id = j.operation_id
               AND latest.attempt_state = 'terminal'
               AND latest.response_disposition = 'acked')
        WHERE j.transport_state = 'acked'
          AND j.local_sequence > $afterLocalSequence
          AND a.attempt_state = 'terminal'
          AND a.response_disposition = 'acked'
          AND EXISTS (
              SELECT 1 FROM hybrid_edge_aggregate_overlays AS overlay
              WHERE overlay.operation_id = j.operation_id
                AND overlay.state = 'active')
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_aggregate_overlay_canonicalizations AS c
              WHERE c.operation_id = j.operation_id)
        ORDER BY j.local_sequence, j.operation_id
        LIMIT $limit;
        """;

    /// <summary>
    /// Returns every claim of one operation joined to the overlay on the same aggregate, in
    /// claim_ordinal order, with the operation's total overlay count as column 12. A claim without
    /// a matching overlay drops out of the inner join, which the ordinal, bundle-size and count
    /// checks in ReadClaimsAsync then expose.
    /// </summary>
    private const string SelectClaimsSql = """
        SELECT c.aggregate_type, c.aggregate_id,
               c.previous_aggregate_version,
               c.resulting_aggregate_version, c.claim_ordinal,
               c.bundle_size, c.claim_state, o.state, o.command_type,
               o.result_sha256, o.command_sha256,
               o.resulting_aggregate_version,
               (SELECT COUNT(*)
                FROM hybrid_edge_aggregate_overlays AS all_overlays
                WHERE all_overlays.operation_id = c.operation_id)
        FROM hybrid_edge_command_v2_aggregate_claims AS c
        INNER JOIN hybrid_edge_aggregate_overlays AS o
          ON o.operation_id = c.operation_id
         AND o.aggregate_type = c.aggregate_type
         AND o.aggregate_id = c.aggregate_id
        WHERE c.operation_id = $operationId
        ORDER BY c.claim_ordinal;
        """;

    /// <summary>
    /// Reads one page of active-overlay candidates in a single transaction; the returned candidates
    /// are owned, and must be disposed, by the caller.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>> ReadAsync(
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the catch can dispose every candidate built before a
        // failure.
        var materialized = new List<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>();
        try
        {
            await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            // All queries of this page, including the claim and effect reads inside
            // MaterializeAsync, run on this one transaction.
            await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            long afterLocalSequence;
            lock (_activeCursorGate)
            {
                afterLocalSequence = _activeCursorLocalSequence;
            }
            // The two empty lists bind no target or recovery parameters; the active SQL has no
            // such placeholders.
            var rows = await ReadRowsAsync(
                connection,
                transaction,
                SelectActiveCandidatesSql,
                MaximumActiveScanCount,
                afterLocalSequence,
                [],
                [],
                cancellationToken).ConfigureAwait(false);
            // Wraps around: if the cursor sits past every remaining candidate, the scan restarts
            // from zero in the same call. Example: after a full page ending at local_sequence 900,
            // a scan after 900 finds nothing, so rows at or below 900 that are still active are
            // read again.
            if (rows.Count == 0 && afterLocalSequence != 0L)
            {
                rows = await ReadRowsAsync(
                    connection,
                    transaction,
                    SelectActiveCandidatesSql,
                    MaximumActiveScanCount,
                    0L,
                    [],
                    [],
                    cancellationToken).ConfigureAwait(false);
            }
            // Rows are materialized in local_sequence order; a row that fails verification throws
            // and aborts the whole page rather than being skipped.
            foreach (object?[] row in rows)
            {
                // Checked per row because each materialization unprotects a blob and runs several
                // further queries.
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = await MaterializeAsync(
                    connection,
                    transaction,
                    row,
                    HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.ActiveOverlayCanonicalization,
                    cancellationToken).ConfigureAwait(false);
                // Null means the ACK had no canonical effect; such rows are left out of the result
                // but still count toward the cursor decision below.
                if (candidate is not null)
                {
                    materialized.Add(candidate);
                }
            }
            // The cursor moves only after commit, so a failed page leaves it unchanged and the
            // next call rescans the same range.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            lock (_activeCursorGate)
            {
                // Example: 128 rows whose last local_sequence is 900 set the cursor to 900; 50
                // rows, or none, reset it to zero so the next scan starts over.
                _activeCursorLocalSequence = rows.Count != MaximumActiveScanCount
                    ? 0L
                    : (long)rows[^1][0]!;
            }
            return materialized.AsReadOnly();
        }
        catch
        {
            // The caller never receives these on failure, so they are disposed here before the
            // exception propagates.
            foreach (HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate in materialized)
            {
                candidate.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Unscoped refresh: with neither targets nor scopes the SQL filter becomes 1 = 1 and the
    /// cursor is read under a null scope key.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>> ReadRefreshAsync(
        CancellationToken cancellationToken)
    {
        return await ReadRefreshCoreAsync(null, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh limited to the given order targets; invalid targets are dropped later, and a set
    /// with no valid target yields an empty page.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>> ReadRefreshAsync(
        IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targets);
        return await ReadRefreshCoreAsync(targets, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh limited to business and node recovery scopes; invalid scopes are dropped before the
    /// query is built.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>> ReadRefreshRecoveryAsync(
        IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1> scopes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        return await ReadRefreshCoreAsync(null, scopes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the valid targets that still have an order journal row with an active or
    /// canonicalized overlay, rebuilt from the query result; this query runs without an explicit
    /// transaction.
    /// </summary>
    public async Task<IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>>
        ReadRefreshRetryTargetsAsync(
            IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Sorted the same way as in ReadRefreshCoreAsync; index i in the generated SQL and in the
        // bindings below both refer to targetList[i].
        var targetList = targets
            .Where(static value => value.IsValid)
            .OrderBy(static value => value.BusinessId)
            .ThenBy(static value => value.NodeId, StringComparer.Ordinal)
            .ThenBy(static value => value.OrderStableSyncId, StringComparer.Ordinal)
            .ToArray();
        // An empty list would leave an empty OR group in the generated SQL, so an empty set is
        // returned without touching the database.
        if (targetList.Length == 0)
        {
            return new HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>();
        }

        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = BuildRefreshRetryTargetsSql(targetList);
        for (int index = 0; index < targetList.Length; index++)
        {
            HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1 target = targetList[index];
            command.Parameters.AddWithValue($"$targetBusinessId{index}", target.BusinessId);
            command.Parameters.AddWithValue($"$targetNodeId{index}", target.NodeId);
            command.Parameters.AddWithValue(
                $"$targetOrderStableSyncId{index}", target.OrderStableSyncId);
        }

        var retryTargets = new HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns are business_id, node_id and aggregate_id; DISTINCT folds several journal
            // rows of one order into one target.
            retryTargets.Add(new HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        }
        return retryTargets;
    }

    /// <summary>
    /// Shared refresh path: builds the target filter, reads one bounded page of canonicalized order
    /// operations after the scope's cursor, materializes them for order-head refresh and completes
    /// the cursor for that scope after commit.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>>
        ReadRefreshCoreAsync(
            IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>? targets,
            IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>? recoveryScopes,
            CancellationToken cancellationToken)
    {
        var materialized = new List<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>();
        try
        {
            await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            // Sorting makes the generated SQL, the parameter bindings and the scope key
            // independent of the set's enumeration order, so the same set always resumes the same
            // cursor.
            var targetList = targets?
                .Where(static value => value.IsValid)
                .OrderBy(static value => value.BusinessId)
                .ThenBy(static value => value.NodeId, StringComparer.Ordinal)
                .ThenBy(static value => value.OrderStableSyncId, StringComparer.Ordinal)
                .ToArray()
                ?? [];
            var recoveryScopeList = recoveryScopes?
                .Where(static value => value.IsValid)
                .OrderBy(static value => value.BusinessId)
                .ThenBy(static value => value.NodeId, StringComparer.Ordinal)
                .ToArray()
                ?? [];
            // A scope key can describe only one kind of filter, so supplying both is rejected; the
            // connection and transaction opened above are still disposed by their await using
            // scopes.
            if (targets is not null && recoveryScopes is not null)
            {
                throw new ArgumentException(
                    "A refresh read cannot combine order targets and recovery scopes.");
            }
            // Example: one valid target (7, "n1", "o9") gives "targets:" plus "7", "n1" and "o9"
            // joined by U+001E; a supplied set with no valid member gives "targets:empty",
            // distinct from the null key of the unscoped refresh.
            string? scanScopeKey = targets is null && recoveryScopes is null
                ? null
                : targets is not null
                    ? targetList.Length == 0
                        ? "targets:empty"
                        : $"targets:{BuildRefreshTargetKey(targetList)}"
                    : recoveryScopeList.Length == 0
                        ? "scopes:empty"
                        : $"scopes:{BuildRefreshScopeKey(recoveryScopeList)}";
            long afterLocalSequence;
            lock (_refreshCursorGate)
            {
                // For the unscoped refresh the key really is null; the ! only silences the
                // nullable warning.
                afterLocalSequence = _refreshCursor.Read(scanScopeKey!);
            }
            // includeAllTargets is true only when both inputs are null. Example: a target set
            // whose members are all invalid leaves targetList empty, the predicate becomes 1 = 0,
            // no rows come back and the cursor is completed with 0 and no more rows.
            var rows = await ReadRowsAsync(
                connection,
                transaction,
                BuildRefreshCandidatesSql(
                    targetList,
                    recoveryScopeList,
                    targets is null && recoveryScopes is null),
                MaximumRefreshScanCount + 1,
                afterLocalSequence,
                targetList,
                recoveryScopeList,
                cancellationToken).ConfigureAwait(false);
            // Example: five rows mean a fifth lies beyond the page, so the list is trimmed to four
            // and hasMoreWithinBound is true; four or fewer rows mean the scope is exhausted.
            bool hasMoreWithinBound = rows.Count > MaximumRefreshScanCount;
            if (hasMoreWithinBound)
            {
                rows.RemoveRange(MaximumRefreshScanCount,
                    rows.Count - MaximumRefreshScanCount);
            }
            // Only the kept rows are materialized; the probe row is never unprotected.
            foreach (object?[] row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With the refresh purpose MaterializeAsync never returns null, because only the
                // active purpose skips ACKs without canonical effect; claims and effects are
                // expected to be canonicalized.
                var candidate = await MaterializeAsync(
                    connection,
                    transaction,
                    row,
                    HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.CanonicalOrderHeadRefresh,
                    cancellationToken).ConfigureAwait(false);
                if (candidate is not null)
                {
                    materialized.Add(candidate);
                }
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            lock (_refreshCursorGate)
            {
                // The cursor is given the local_sequence of the last kept row, or 0 for an empty
                // page, plus whether a probe row was seen.
                _refreshCursor.CompletePage(
                    scanScopeKey!,
                    rows.Count == 0 ? 0L : Convert.ToInt64(rows[^1][0]),
                    hasMoreWithinBound);
            }
            return materialized.AsReadOnly();
        }
        catch
        {
            // The caller never receives these on failure, so they are disposed before rethrowing.
            foreach (HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate in materialized)
            {
                candidate.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Turns one candidate row into a verified candidate: unprotects the request bound to the
    /// journal identity, checks hashes and lengths, compares the parsed dispatch with every journal
    /// column, reads the verified terminal ACK and the claims, and attaches effects. It returns
    /// null only for an active-scan ACK without canonical effect; every other mismatch throws
    /// InvalidDataException.
    /// </summary>
    private async Task<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1?> MaterializeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        object?[] row,
        HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1 purpose,
        CancellationToken cancellationToken)
    {
        // Row positions follow the shared column order: 0 local_sequence, 1 operation_id, 2
        // command_type, 3 business_id, 4 branch_id, 15 and 16 the aggregate, 21 to 23 the bridge
        // GUIDs, 26 to 31 the attempt and its protected request.
        string operationId = (string)row[1]!;
        int businessId = Convert.ToInt32(row[3]);
        // Binds unprotection to the journal identity, so a blob copied onto another operation's
        // row does not unprotect under that row's context.
        var context = new HybridEdgeCommandJournalV2ProtectionContext(
            operationId,
            businessId,
            (string)row[5]!,
            (string)row[6]!,
            (string)row[7]!,
            (string)row[15]!,
            (string)row[16]!,
            Convert.ToInt64(row[17]),
            (string)row[18]!,
            Convert.ToInt64(row[19]),
            (string)row[20]!,
            Guid.ParseExact((string)row[21]!, "D"),
            Guid.ParseExact((string)row[22]!, "D"),
            Guid.ParseExact((string)row[23]!, "D"),
            (string)row[24]!,
            (string)row[11]!);
        // Same array as row[31]; the finally block zeroes it, so the row no longer holds the blob
        // once materialization ends.
        byte[] protectedRequest = (byte[])row[31]!;
        byte[]? request = null;
        try
        {
            // The blob must have been protected under the current key id and must hash to the
            // stored protected_request_sha256 before it is unprotected.
            if (!string.Equals((string)row[29]!, _protector.KeyId, StringComparison.Ordinal) ||
                !FixedSha(Sha(protectedRequest), (string)row[30]!))
            {
                throw Invalid();
            }
            request = _protector.Unprotect(protectedRequest, context);
            // The plaintext must match the attempt's recorded request_length and request_sha256.
            if (request.Length != Convert.ToInt32(row[28]) ||
                !FixedSha(Sha(request), (string)row[27]!))
            {
                throw Invalid();
            }
            var parsed = HybridEdgeCommandDispatchRequestV3.Parse(request);
            // Throws unless the parsed dispatch agrees with every journal, permission and attempt
            // column of the row.
            RequireExactDispatch(row, parsed);
            // Reads the verified terminal ACK for this operation within the page's transaction.
            HybridEdgeVerifiedCommandDispatchResponseV2? ack =
                await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                    connection,
                    transaction,
                    operationId,
                    _database.TerminalAckResponseVerifierV2,
                    _protector,
                    cancellationToken).ConfigureAwait(false);
            // The ACK must exist, belong to the same attempt and echo the same request hash.
            if (ack is null || !string.Equals(ack.AttemptId, (string)row[26]!, StringComparison.Ordinal) ||
                !FixedSha(ack.RequestSha256, (string)row[27]!))
            {
                throw Invalid();
            }
            // Active scan only: an ACK without canonical effect is skipped silently by returning
            // null, and ReadAsync leaves it out of the page.
            if (purpose == HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.ActiveOverlayCanonicalization &&
                !HybridEdgeCommandResultStatusV1.HasCanonicalEffect(ack))
            {
                return null;
            }
            // The ! only asserts to the compiler; a null or non-canonical receipt id fails the
            // check below.
            string terminalReceiptId = ack.CloudReceiptId!;
            // The receipt id must be a non-empty lowercase D-format GUID and the result hash 64
            // lowercase hex characters.
            if (!CanonicalGuid(terminalReceiptId) ||
                ack.ResultSha256 is not { } terminalResultSha256 ||
                !LowerSha(terminalResultSha256))
            {
                throw Invalid();
            }
            // Refresh reads require canonicalized overlays, active scans require active ones; the
            // same mapping is repeated as expectedState below for the effect reads.
            var claims = await ReadClaimsAsync(
                connection,
                transaction,
                row,
                terminalResultSha256,
                purpose == HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.CanonicalOrderHeadRefresh
                    ? "canonicalized"
                    : "active",
                cancellationToken).ConfigureAwait(false);
            // ReadClaimsAsync has already rejected duplicate aggregates, so at most one claim
            // matches the journal's own aggregate.
            HybridEdgeAggregateOverlayCanonicalInclusionClaimV1? primary = claims.SingleOrDefault(
                value => string.Equals(value.AggregateType, (string)row[15]!, StringComparison.Ordinal) &&
                         string.Equals(value.AggregateId, (string)row[16]!, StringComparison.Ordinal));
            // The primary claim must exist and its resulting version must equal the version
            // reported by the ACK.
            if (primary is null ||
                ack.ResultingAggregateVersion != primary.ResultingAggregateVersion)
            {
                throw Invalid();
            }
            string expectedState = purpose ==
                    HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.CanonicalOrderHeadRefresh
                ? "canonicalized"
                : "active";
            // Built with the database alone and used here only to read inclusion effects inside
            // the current transaction.
            var materializationStore = new HybridEdgeAggregateOverlayStoreV2(
                _database, null, null, null, null, null);
            // Inventory effects are read only when some claim targets an order-item-inventory
            // aggregate; otherwise the empty dictionary is used.
            ImmutableDictionary<string, HybridEdgeInventoryInclusionEffectV1> inventoryEffects =
                claims.Any(static c => c.AggregateType == "order-item-inventory")
                    ? await materializationStore.ReadInventoryInclusionEffectsAsync(
                        connection,
                        transaction,
                        operationId,
                        expectedState,
                        cancellationToken).ConfigureAwait(false)
                    : ImmutableDictionary<string, HybridEdgeInventoryInclusionEffectV1>.Empty;
            // A purchase effect hash is read only when the primary aggregate is a
            // purchase-document.
            string? purchaseEffectSha256 = primary.AggregateType == "purchase-document"
                ? await materializationStore.ReadPurchaseInclusionEffectAsync(
                    connection,
                    transaction,
                    operationId,
                    expectedState,
                    cancellationToken).ConfigureAwait(false)
                : null;
            // Ownership of the plaintext passes to the candidate; clearing request keeps the
            // finally block from zeroing the buffer the candidate now holds.
            byte[] requestOwnership = request;
            request = null;
            // Column 21 is passed as its original string even though it was parsed into the
            // protection context; the idempotency key is passed only as the SHA-256 hex of its
            // UTF-8 bytes.
            return new HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1(
                Convert.ToInt64(row[0]),
                operationId,
                businessId,
                row[4] is DBNull ? (long?)null : Convert.ToInt64(row[4]),
                (string)row[5]!,
                (string)row[6]!,
                (string)row[21]!,
                (string)row[7]!,
                (string)row[8]!,
                Convert.ToInt32(row[9]),
                (string)row[2]!,
                ShaUtf8((string)row[10]!),
                (string)row[11]!,
                (string)row[12]!,
                (string)row[13]!,
                (string)row[14]!,
                (string)row[15]!,
                (string)row[16]!,
                (string)row[26]!,
                (string)row[27]!,
                terminalReceiptId,
                terminalResultSha256,
                claims,
                requestOwnership,
                purpose)
            {
                InventoryEffects = inventoryEffects,
                PurchaseEffectSha256 = purchaseEffectSha256,
            };
        }
        catch (Exception error) when (
            error is ArgumentException or InvalidDataException or
            InvalidOperationException or FormatException or
            CryptographicException or OverflowException)
        {
            // The listed types include InvalidDataException, so failures raised by Invalid() above
            // are caught too and every one surfaces as a new InvalidDataException with the
            // original as inner exception.
            throw Invalid(error);
        }
        finally
        {
            // Runs on success and failure alike, wiping the protected blob held in the row.
            CryptographicOperations.ZeroMemory(protectedRequest);
            if (request is not null)
            {
                // request is non-null here only when a failure occurred after unprotection and
                // before ownership passed to the candidate.
                CryptographicOperations.ZeroMemory(request);
            }
        }
    }

    /// <summary>
    /// Throws unless the parsed dispatch request matches the row field by field, using ordinal
    /// string comparison and fixed-time hash comparison.
    /// </summary>
    private static void RequireExactDispatch(
        object?[] row,
        HybridEdgeCommandDispatchRequestV3 request)
    {
        HybridEdgeCommandDispatchEnvelopeV2 envelope = request.Envelope;
        HybridEdgeTypedPosCommandV2 command = envelope.Command;
        // Admission is optional; when absent, the three bridge GUID comparisons are skipped.
        HybridEdgeOperationAdmissionV3? admission = request.Admission;
        // Example: a DBNull branch_id expects command.BranchId to be null. A null
        // RequiredUserPermissionsSha256 fails, because LowerSha rejects null and so FixedSha
        // returns false.
        if (!string.Equals(envelope.AttemptId, (string)row[26]!, StringComparison.Ordinal) ||
            !string.Equals(envelope.LocalReceiptId, (string)row[25]!, StringComparison.Ordinal) ||
            envelope.LocalSequence != Convert.ToInt64(row[0]) ||
            !string.Equals(command.OperationId, (string)row[1]!, StringComparison.Ordinal) ||
            !string.Equals(command.CommandType, (string)row[2]!, StringComparison.Ordinal) ||
            command.BusinessId != Convert.ToInt32(row[3]) ||
            command.BranchId != (row[4] is DBNull ? (long?)null : Convert.ToInt64(row[4])) ||
            !string.Equals(command.NodeId, (string)row[5]!, StringComparison.Ordinal) ||
            !string.Equals(command.DeviceId, (string)row[6]!, StringComparison.Ordinal) ||
            !string.Equals(command.UserId, (string)row[7]!, StringComparison.Ordinal) ||
            !FixedSha(command.UserScopeSha256, (string)row[8]!) ||
            command.RoleVersion != Convert.ToInt32(row[9]) ||
            !string.Equals(command.IdempotencyKey, (string)row[10]!, StringComparison.Ordinal) ||
            !FixedSha(envelope.CommandSha256, (string)row[11]!) ||
            !FixedSha(envelope.CommandPayloadSha256, (string)row[12]!) ||
            !FixedSha(envelope.KernelCanonicalInputHash, (string)row[13]!) ||
            !FixedSha(envelope.DeterministicResultHash, (string)row[14]!) ||
            !string.Equals(command.AggregateType, (string)row[15]!, StringComparison.Ordinal) ||
            !string.Equals(command.AggregateId, (string)row[16]!, StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion != Convert.ToInt64(row[17]) ||
            !string.Equals(envelope.PermissionLeaseId, (string)row[18]!, StringComparison.Ordinal) ||
            envelope.FencingEpoch != Convert.ToInt64(row[19]) ||
            !FixedSha(envelope.CapabilityTokenSha256, (string)row[20]!) ||
            (admission is not null && (
                admission.CloudBridgeDeviceId != Guid.ParseExact((string)row[21]!, "D") ||
                admission.BridgeTokenId != Guid.ParseExact((string)row[22]!, "D") ||
                admission.ParentPrincipalLeaseId != Guid.ParseExact((string)row[23]!, "D"))) ||
            !FixedSha(envelope.RequiredUserPermissionsSha256!, (string)row[24]!))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Reads and validates the operation's claim bundle, which ReadClaimsAsync returns only when it
    /// is complete, contiguous and consistent with the journal row.
    /// </summary>
    private static async Task<ImmutableArray<HybridEdgeAggregateOverlayCanonicalInclusionClaimV1>>
        ReadClaimsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            object?[] operationRow,
            string terminalResultSha256,
            string expectedOverlayState,
            CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SelectClaimsSql;
        // Column 1 of the candidate row is the operation_id.
        command.Parameters.AddWithValue("$operationId", operationRow[1]!);
        var claims = ImmutableArray.CreateBuilder<HybridEdgeAggregateOverlayCanonicalInclusionClaimV1>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The claim keeps the overlay's result hash from column 9 and the ACK's result hash;
            // the overlay hash must also match the journal's deterministic result hash.
            var claim = new HybridEdgeAggregateOverlayCanonicalInclusionClaimV1(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.GetInt32(4),
                reader.GetInt32(5),
                reader.GetString(9),
                terminalResultSha256);
            // Example: a bundle of three must arrive with ordinals 0, 1 and 2, each with
            // bundle_size 3 and an overlay count of 3. Each claim's state must be active even on
            // refresh, while the overlay state must match expectedOverlayState, and the overlay
            // must carry the journal's command type, hashes and the claim's resulting version.
            if (reader.GetInt32(4) != claims.Count ||
                reader.GetInt32(5) is < 1 or > MaximumBundleSize ||
                reader.GetInt32(5) != reader.GetInt32(12) ||
                !string.Equals(reader.GetString(6), "active", StringComparison.Ordinal) ||
                !string.Equals(reader.GetString(7), expectedOverlayState, StringComparison.Ordinal) ||
                !string.Equals(reader.GetString(8), (string)operationRow[2]!, StringComparison.Ordinal) ||
                !FixedSha(reader.GetString(9), (string)operationRow[14]!) ||
                !FixedSha(reader.GetString(10), (string)operationRow[11]!) ||
                reader.GetInt64(11) != reader.GetInt64(3))
            {
                throw Invalid();
            }
            claims.Add(claim);
        }
        // Rejects an empty bundle, a bundle_size that differs from the number of claims read, and
        // any aggregate claimed twice.
        if (claims.Count == 0 || claims.Any(value => value.BundleSize != claims.Count) ||
            claims.Select(static value => (value.AggregateType, value.AggregateId)).Distinct().Count() != claims.Count)
        {
            throw Invalid();
        }
        return claims.ToImmutable();
    }

    /// <summary>
    /// Runs a candidate query and copies every row into an object array, so values outlive the
    /// reader and null columns stay as DBNull.
    /// </summary>
    private static async Task<List<object?[]>> ReadRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        int limit,
        long? afterLocalSequence,
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets,
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>
            recoveryScopes,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Refresh callers pass one more than the page size here so the extra row can serve as the
        // probe.
        command.Parameters.AddWithValue("$limit", limit);
        // Every caller in this class passes a value, which both candidate queries require.
        if (afterLocalSequence is { } value)
        {
            command.Parameters.AddWithValue("$afterLocalSequence", value);
        }
        // Names use the index within the sorted lists, matching the names
        // BuildRefreshCandidatesSql generates from the same lists.
        for (int index = 0; index < targets.Count; index++)
        {
            HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1 target = targets[index];
            command.Parameters.AddWithValue($"$targetBusinessId{index}", target.BusinessId);
            command.Parameters.AddWithValue($"$targetNodeId{index}", target.NodeId);
            command.Parameters.AddWithValue(
                $"$targetOrderStableSyncId{index}", target.OrderStableSyncId);
        }
        // Bound only for recovery refreshes; their names match the predicate built from the same
        // sorted list.
        for (int index = 0; index < recoveryScopes.Count; index++)
        {
            HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1 scope =
                recoveryScopes[index];
            command.Parameters.AddWithValue($"$recoveryBusinessId{index}", scope.BusinessId);
            command.Parameters.AddWithValue($"$recoveryNodeId{index}", scope.NodeId);
        }
        var rows = new List<object?[]>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Copies by field count; both candidate queries produce the 32 columns
            // MaterializeAsync indexes.
            rows.Add(Enumerable.Range(0, reader.FieldCount)
                .Select(reader.GetValue)
                .ToArray());
        }
        return rows;
    }

    /// <summary>
    /// Lowercase hex of SHA-256, the form that LowerSha and FixedSha accept.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value)
        => Convert.ToHexStringLower(SHA256.HashData(value));

    /// <summary>
    /// Joins targets with U+001F and fields with U+001E; because the list is sorted first, equal
    /// sets produce equal keys.
    /// </summary>
    private static string BuildRefreshTargetKey(
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)
    {
        return string.Join('\u001F', targets.Select(static value =>
            $"{value.BusinessId}\u001E{value.NodeId}\u001E{value.OrderStableSyncId}"));
    }
    /// <summary>
    /// Same layout as the target key, with only business and node per scope.
    /// </summary>
    private static string BuildRefreshScopeKey(
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1> scopes)
    {
        return string.Join('\u001F', scopes.Select(static value =>
            $"{value.BusinessId}\u001E{value.NodeId}"));
    }
    /// <summary>
    /// Builds one parenthesised OR term per target, so an empty list would leave an empty group;
    /// the caller returns early in that case.
    /// </summary>
    private static string BuildRefreshRetryTargetsSql(
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)
    {
        return """
            SELECT DISTINCT j.business_id, j.node_id, j.aggregate_id
            FROM hybrid_edge_command_v2_journal AS j
            WHERE j.aggregate_type = 'order'
              AND (
            """ + string.Join(" OR ", Enumerable.Range(0, targets.Count)
                .Select(static index =>
                    $"(j.business_id = $targetBusinessId{index} AND " +
                    $"j.node_id = $targetNodeId{index} AND " +
                    $"j.aggregate_id = $targetOrderStableSyncId{index})"))
            + """
            )
              AND EXISTS (
                  SELECT 1
                  FROM hybrid_edge_aggregate_overlays AS overlay
                  WHERE overlay.operation_id = j.operation_id
                    AND overlay.aggregate_type = j.aggregate_type
                    AND overlay.aggregate_id = j.aggregate_id
                    AND overlay.state IN ('active', 'canonicalized'))
            ORDER BY j.business_id, j.node_id, j.aggregate_id;
            """;
    }

    /// <summary>
    /// Builds the refresh SQL by filling the target filter placeholder; internal rather than
    /// private, so other code in the assembly can use it.
    /// </summary>
    internal static string BuildRefreshCandidatesSql(
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets,
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>
            recoveryScopes,
        bool includeAllTargets)
    {
        // Example: two targets give two ANDed triples joined by OR; recovery scopes give business
        // and node pairs; with neither and includeAllTargets false the filter is 1 = 0 and matches
        // nothing.
        string predicate = includeAllTargets
            ? "1 = 1"
            : targets.Count != 0
                ? string.Join(" OR ", Enumerable.Range(0, targets.Count)
                    .Select(static index =>
                        $"(j.business_id = $targetBusinessId{index} AND " +
                        $"j.node_id = $targetNodeId{index} AND " +
                        $"j.aggregate_id = $targetOrderStableSyncId{index})"))
                : recoveryScopes.Count != 0
                    ? string.Join(" OR ", Enumerable.Range(0, recoveryScopes.Count)
                    .Select(static index =>
                        $"(j.business_id = $recoveryBusinessId{index} AND " +
                        $"j.node_id = $recoveryNodeId{index})"))
                    : "1 = 0";
        // The predicate is wrapped in parentheses so its OR terms cannot bind with the surrounding
        // ANDs.
        return SelectRefreshCandidatesSql.Replace(
            "/*TARGET_FILTER*/",
            $"({predicate})",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// eligible keeps acked order operations with a terminal acked attempt, a matching
    /// canonicalization record, a canonicalized overlay on the order, one to 32 claims and only the
    /// five listed aggregate types. ranked numbers each identity and order group by the highest
    /// order claim version, then local_sequence, then operation_id, descending. The final SELECT
    /// keeps rank 1 only, so each group yields one representative, and applies the cursor after
    /// ranking. Static readonly rather than const because MaximumBundleSize is interpolated.
    /// </summary>
    private static readonly string SelectRefreshCandidatesSql = $$"""
        WITH eligible AS (
            SELECT j.local_sequence, j.operation_id,
                   j.business_id, j.branch_id, j.node_id, j.device_id,
                   j.user_id, j.user_scope_sha256, j.role_version,
                   j.cloud_bridge_device_id, j.aggregate_type,
                   j.aggregate_id,
                   (SELECT MAX(primary_claim.resulting_aggregate_version)
                    FROM hybrid_edge_command_v2_aggregate_claims AS
                        primary_claim
                    WHERE primary_claim.operation_id = j.operation_id
                      AND primary_claim.aggregate_type = 'order'
                      AND primary_claim.aggregate_id = j.aggregate_id)
                       AS primary_resulting_aggregate_version
            FROM hybrid_edge_command_v2_journal AS j
            INNER JOIN hybrid_edge_command_v2_permission_evidence AS p
              ON p.operation_id = j.operation_id
            INNER JOIN hybrid_edge_command_v2_dispatch_attempts AS a
              ON a.operation_id = j.operation_id
             AND a.attempt_number = (
                 SELECT MAX(latest.attempt_number)
                 FROM hybrid_edge_command_v2_dispatch_attempts AS latest
                 WHERE latest.operation_id = j.operation_id
                   AND latest.attempt_state = 'terminal'
                   AND latest.response_disposition = 'acked')
            INNER JOIN hybrid_edge_aggregate_overlay_canonicalizations AS c
              ON c.operation_id = j.operation_id
             AND c.business_id = j.business_id
             AND c.node_id = j.node_id
             AND c.command_type = j.command_type
             AND c.command_sha256 = j.command_sha256
            WHERE j.transport_state = 'acked'
              AND /*TARGET_FILTER*/
              AND j.aggregate_type = 'order'
              AND a.attempt_state = 'terminal'
              AND a.response_disposition = 'acked'
              AND EXISTS (
                  SELECT 1
                  FROM hybrid_edge_aggregate_overlays AS overlay
                  WHERE overlay.operation_id = j.operation_id
                    AND overlay.aggregate_type = j.aggregate_type
                    AND overlay.aggregate_id = j.aggregate_id
                    AND overlay.state = 'canonicalized')
              AND (
                  SELECT COUNT(*)
                  FROM hybrid_edge_command_v2_aggregate_claims AS topology_claim
                  WHERE topology_claim.operation_id = j.operation_id) BETWEEN 1 AND
                  {{MaximumBundleSize}}
              AND NOT EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_aggregate_claims AS unsupported_claim
                  WHERE unsupported_claim.operation_id = j.operation_id
                    AND (unsupported_claim.aggregate_type IS NULL OR
                         unsupported_claim.aggregate_type NOT IN (
                             'customer', 'order', 'table',
                             'order-item-inventory', 'cash-shift')))
        ), ranked AS (
            SELECT eligible.local_sequence, eligible.operation_id,
                   eligible.business_id, eligible.branch_id,
                   eligible.node_id, eligible.device_id, eligible.user_id,
                   eligible.user_scope_sha256, eligible.role_version,
                   eligible.cloud_bridge_device_id, eligible.aggregate_type,
                   eligible.aggregate_id,
                   eligible.primary_resulting_aggregate_version,
                   ROW_NUMBER() OVER (
                       PARTITION BY
                           eligible.business_id,
                           eligible.branch_id,
                           eligible.role_version,
                           eligible.node_id,
                           eligible.device_id,
                           eligible.cloud_bridge_device_id,
                           eligible.user_id,
                           eligible.user_scope_sha256,
                           eligible.aggregate_type,
                           eligible.aggregate_id
                       ORDER BY
                           eligible.primary_resulting_aggregate_version DESC,
                           eligible.local_sequence DESC,
                           eligible.operation_id DESC) AS representative_rank
            FROM eligible
        )
        SELECT j.local_sequence, j.operation_id, j.command_type,
               j.business_id, j.branch_id, j.node_id, j.device_id,
               j.user_id, j.user_scope_sha256, j.role_version,
               j.idempotency_key, j.command_sha256,
               j.command_payload_sha256, j.kernel_canonical_input_hash,
               j.deterministic_result_hash, j.aggregate_type,
               j.aggregate_id, j.expected_aggregate_version,
               j.permission_lease_id, j.fencing_epoch,
               j.capability_token_sha256, j.cloud_bridge_device_id,
               j.bridge_token_id, j.parent_principal_lease_id,
               p.required_user_permissions_sha256, j.receipt_id,
               a.attempt_id, a.request_sha256, a.request_length,
               a.request_protection_key_id, a.protected_request_sha256,
               a.protected_request_blob
        FROM ranked
        INNER JOIN hybrid_edge_command_v2_journal AS j
          ON j.operation_id = ranked.operation_id
         AND j.local_sequence = ranked.local_sequence
         AND j.business_id = ranked.business_id
         AND j.node_id = ranked.node_id
         AND j.aggregate_type = ranked.aggregate_type
         AND j.aggregate_id = ranked.aggregate_id
        INNER JOIN hybrid_edge_command_v2_permission_evidence AS p
          ON p.operation_id = j.operation_id
        INNER JOIN hybrid_edge_command_v2_dispatch_attempts AS a
          ON a.operation_id = j.operation_id
         AND a.attempt_number = (
             SELECT MAX(latest.attempt_number)
             FROM hybrid_edge_command_v2_dispatch_attempts AS latest
             WHERE latest.operation_id = j.operation_id
               AND latest.attempt_state = 'terminal'
               AND latest.response_disposition = 'acked')
        INNER JOIN hybrid_edge_aggregate_overlay_canonicalizations AS c
          ON c.operation_id = j.operation_id
         AND c.business_id = j.business_id
         AND c.node_id = j.node_id
         AND c.command_type = j.command_type
         AND c.command_sha256 = j.command_sha256
        WHERE ranked.representative_rank = 1
          AND ranked.local_sequence > $afterLocalSequence
          AND a.attempt_state = 'terminal'
          AND a.response_disposition = 'acked'
        ORDER BY ranked.local_sequence, ranked.operation_id
        LIMIT $limit;
        """;

    /// <summary>
    /// Hashes the UTF-8 bytes of a string and zeroes the byte copy afterwards.
    /// </summary>
    private static string ShaUtf8(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            return Sha(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters of 0-9 and a-f; uppercase hex and null are rejected.
    /// </summary>
    private static bool LowerSha(string value)
        => value is { Length: 64 } && value.All(static c =>
            (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));

    /// <summary>
    /// Compares two lowercase SHA-256 hex strings as bytes in fixed time; a malformed side makes
    /// the result false rather than throwing.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!LowerSha(left) || !LowerSha(right)) return false;
        // Both strings passed LowerSha, so each decodes to exactly 32 bytes.
        byte[] x = Convert.FromHexString(left), y = Convert.FromHexString(right);
        try { return CryptographicOperations.FixedTimeEquals(x, y); }
        finally
        {
            // Decoded copies are wiped whatever the comparison result.
            CryptographicOperations.ZeroMemory(x);
            CryptographicOperations.ZeroMemory(y);
        }
    }

    /// <summary>
    /// Example: an uppercase GUID string parses but fails the round trip because ToString("D")
    /// yields lowercase; an all-zero GUID is also rejected.
    /// </summary>
    private static bool CanonicalGuid(string value)
        => Guid.TryParseExact(value, "D", out Guid parsed) &&
           parsed != Guid.Empty &&
           string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// The single exception type for every verification failure in this class, optionally wrapping
    /// the original cause.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null)
        => new(
            "The ACKed aggregate-overlay inclusion candidate is invalid.",
            inner);
}
