/*
 * Reads and checks the chain of aggregate overlay rows for one business, node, aggregate type and
 * aggregate id, cross-checking each overlay against its command journal row, its aggregate claim
 * and any canonicalization record. Two ReadActiveChainAsync overloads lead into
 * ReadProjectionScopeAsync: one opens its own connection and deferred transaction, the other
 * reuses a caller's open connection and transaction. Both first run the complete-claim-bundle
 * check, then run the projection query. The query filters rows by state and transport state,
 * rejects inconsistent evidence by throwing InvalidOverlay, and checks that operation ids,
 * receipts, sequences and versions are unique and ordered. RequireExactClaimsAsync separately
 * checks that a write bundle matches its stored claims row for row.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Instance-owned read cache for typed protected commands, built with a label and a numeric
    /// argument; every read through this store instance shares it.
    /// </summary>
    private readonly HybridEdgeVerifiedEvidenceReadCache<
        HybridEdgeTypedPosCommandV2> _verifiedProtectedCommands =
            new("command", 33554432);
    /// <summary>
    /// Companion instance-owned read cache for overlay entries, built the same way with its own
    /// label and numeric argument.
    /// </summary>
    private readonly HybridEdgeVerifiedEvidenceReadCache<
        HybridEdgeAggregateOverlayEntryV2> _verifiedOverlayEntries =
            new("overlay", 67108864);

    /// <summary>
    /// Passes through the database's settled-operation registry, so callers reach it through the
    /// store.
    /// </summary>
    internal HybridEdgeSettledOperationRegistryV1 SettledOperations => _database.SettledOperations;

    internal HybridEdgeAggregateOverlayStoreV2(LocalNodeDatabaseService database,
        IHybridEdgeAggregateOverlayProtectorV2? protector = null,
        TimeProvider? timeProvider = null,
        IHybridEdgeCommandJournalV2Protector? journalProtector = null,
        IHybridEdgeAggregateOverlayAuthorityProofProtectorV2? authorityProofProtector = null,
        LocalNodeEventBroadcastService? events = null)
    {
        // The database is the only required dependency; a null database fails at construction.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // Each protector left null falls back to a new default implementation, so later code can
        // rely on all three being set.
        _protector = protector ?? new HybridEdgeAggregateOverlayProtectorV2();
        _journalProtector = journalProtector ?? new HybridEdgeCommandJournalV2Protector();
        _authorityProofProtector = authorityProofProtector
            ?? new HybridEdgeAggregateOverlayAuthorityProofProtectorV2();
        // Timestamps come from the injected clock, which makes time controllable; it is the system
        // clock when none is given.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Unlike the protectors, the event broadcaster has no default and may remain null.
        _events = events;

        // All three protector key ids must pass the same IsBounded check against one shared limit
        // before the store can be used.
        if (!IsBounded(_protector.KeyId, MaximumActiveInventoryCanonicalizationOperations)
            || !IsBounded(_journalProtector.KeyId, MaximumActiveInventoryCanonicalizationOperations)
            || !IsBounded(_authorityProofProtector.KeyId, MaximumActiveInventoryCanonicalizationOperations))
        {
            // A failure in any of the three key ids reports the protector parameter name,
            // whichever protector caused it.
            throw new ArgumentException("The aggregate overlay protector is invalid.",
                nameof(protector));
        }
    }

    /// <summary>
    /// Requires writes to be non-empty, since the claims are looked up by the first write's
    /// operation id. Row i, in claim_ordinal order, must match writes[i] field by field, carry
    /// ordinal i and bundle size writes.Count, and have a lifecycle fitting its journal transport
    /// state. Example: two writes need exactly ordinals 0 and 1, each with bundle_size 2. A missing
    /// row, a third row or any mismatch throws InvalidOverlay.
    /// </summary>
    private static async Task RequireExactClaimsAsync(SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            // The inner join drops claims that have no journal row, so such a claim shows up as a
            // missing row and the write count check catches it.
            command.CommandText = """
                SELECT claim.business_id, claim.node_id, claim.aggregate_type,
                       claim.aggregate_id,
                       previous_aggregate_version,
                       resulting_aggregate_version, claim_ordinal, bundle_size,
                       claim_state, released_at_utc, journal.transport_state
                FROM hybrid_edge_command_v2_aggregate_claims AS claim
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = claim.operation_id
                WHERE claim.operation_id = $operationId
                ORDER BY claim_ordinal;
                """;
            AddParameter(command, "$operationId", writes[0].OperationId);
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                for (int index = 0; index < writes.Count; index++)
                {
                    // Running out of rows before every write is matched means the stored bundle is
                    // smaller than the write list.
                    if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        throw InvalidOverlay();

                    HybridEdgeAggregateOverlayWriteV2 write = writes[index];
                    if (reader.GetInt32(0) != write.BusinessId
                        || !string.Equals(reader.GetString(1), write.NodeId, StringComparison.Ordinal)
                        || !string.Equals(reader.GetString(2), write.AggregateType, StringComparison.Ordinal)
                        || !string.Equals(reader.GetString(3), write.AggregateId, StringComparison.Ordinal)
                        || reader.GetInt64(4) != write.PreviousAggregateVersion
                        || reader.GetInt64(5) != write.ResultingAggregateVersion
                        || reader.GetInt32(6) != index
                        || reader.GetInt32(7) != writes.Count
                        || !HasValidClaimLifecycle(reader.GetString(8),
                            reader.IsDBNull(9) ? null : reader.GetString(9),
                            reader.GetString(10)))
                    {
                        throw InvalidOverlay();
                    }
                }

                // Any row left after the last write means the stored bundle is larger than the
                // write list.
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    throw InvalidOverlay();
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await command.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rejected or dependency_rejected commands must have their claim released with a release time;
    /// every other transport state needs an active claim with no release time. Example:
    /// ("released", "2024…", "acked") is false, and ("active", null, "pending") is true.
    /// </summary>
    private static bool HasValidClaimLifecycle(string claimState, string? releasedAtUtc,
        string transportState)
        => transportState is "rejected" or "dependency_rejected"
            ? claimState == "released" && releasedAtUtc != null
            : claimState == "active" && releasedAtUtc == null;

    /// <summary>
    /// A single write goes through the composite path as a one-element bundle, so single and
    /// multi-aggregate writes share one side-effect implementation.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateTransactionalSideEffect(
        HybridEdgeAggregateOverlayWriteV2 write)
        => CreateCompositeTransactionalSideEffect(new[] { write });

    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        ReadActiveChainAsync(int businessId, string nodeId, string aggregateType,
            string aggregateId, CancellationToken cancellationToken)
    {
        // Scope arguments are validated before any connection is opened.
        ValidateScope(businessId, nodeId, aggregateType, aggregateId);
        SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // A deferred transaction keeps the bundle check and the projection read on one
            // consistent snapshot of the database.
            SqliteTransaction transaction = connection.BeginTransaction(true);
            try
            {
                // Every claim bundle touching this aggregate must be complete before any overlay
                // row is trusted.
                await RequireCompleteClaimBundlesAsync(connection, transaction, businessId,
                    nodeId, aggregateType, aggregateId, cancellationToken)
                    .ConfigureAwait(false);
                List<HybridEdgeAggregateOverlayEntryV2> entries = await
                    ReadProjectionScopeAsync(connection, transaction, businessId,
                        nodeId, aggregateType, aggregateId, cancellationToken)
                    .ConfigureAwait(false);
                // The transaction only reads, so committing just ends it; the list is returned
                // read-only.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return entries.AsReadOnly();
            }
            catch
            {
                // CancellationToken.None keeps a cancelled caller from also cancelling the
                // rollback.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs inside a caller's connection and transaction and neither commits nor rolls back; that
    /// stays with the caller. The optional flags pass straight through to ReadProjectionScopeAsync,
    /// and exactOperationId narrows both the bundle check and the read to one operation.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        ReadActiveChainAsync(SqliteConnection connection,
            SqliteTransaction transaction, int businessId, string nodeId,
            string aggregateType, string aggregateId,
            CancellationToken cancellationToken,
            bool includeCanonicalized = false,
            bool includeCorrectedStockHistory = false,
            string? exactOperationId = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, aggregateType, aggregateId);
        // The transaction must belong to this exact connection object, and the connection must be
        // open; otherwise the read could run outside the caller's transaction.
        if (!ReferenceEquals(transaction.Connection, connection)
            || connection.State != ConnectionState.Open)
        {
            throw InvalidOverlay();
        }

        await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
            aggregateType, aggregateId, cancellationToken, exactOperationId: exactOperationId)
            .ConfigureAwait(false);
        return (await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
            aggregateType, aggregateId, cancellationToken, includeCanonicalized,
            exactOperationId: exactOperationId,
            includeCorrectedStockHistory: includeCorrectedStockHistory)
            .ConfigureAwait(false)).AsReadOnly();
    }

    /// <summary>
    /// Filters and checks the overlay rows for one aggregate scope and returns them in
    /// local_sequence order. Each row is checked against its journal and claim columns, sorted into
    /// skip, include or throw by overlay state and transport state, and then deduplicated. Optional
    /// parameters add SQL filters or later exclusion passes. The checks after the loop (ordering,
    /// disjoint terminal acks, signed-base exclusion, single segment) run on the collected list.
    /// </summary>
    private async Task<List<HybridEdgeAggregateOverlayEntryV2>> ReadProjectionScopeAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId,
        string nodeId, string aggregateType, string aggregateId,
        CancellationToken cancellationToken, bool includeCanonicalized = false,
        long? maximumResultingAggregateVersion = null,
        long? excludeCanonicalizedResultingAggregateVersionAtOrBelow = null,
        string? canonicalizedCustomerReadBaseJson = null,
        long? excludeVerifiedActiveAckedResultingAggregateVersionAtOrBelow = null,
        bool canonicalizedCashMovementsOnly = false,
        string? exactRetiredOperationId = null,
        bool includeCorrectedOrderHistory = false,
        bool canonicalizedInventoryPredecessorsOnly = false,
        string? exactOperationId = null,
        bool includeCorrectedStockHistory = false,
        DateTimeOffset? canonicalInventoryReadBaseUtc = null,
        string? orderProjectionId = null,
        string? canonicalInventoryOperationIdsJson = null,
        bool attachDisjointTerminalAcks = true,
        bool includeCorrectedCashLifecycleHistory = false,
        string? canonicalizedCashReadBaseJson = null,
        bool excludeReconciledMoneyOperations = false,
        string? canonicalTableOperationIdsJson = null,
        string? retiredStockIdsJson = null,
        bool requireSingleSegment = false,
        string? operationId = null,
        bool active = false,
        bool includeBounded = false,
        string? parentOperationId = null,
        bool requireCompleteClaimBundle = false)
    {
        // operationId and parentOperationId both pin the read to one operation; active keeps
        // canonicalized rows out, includeBounded lets them in.
        exactOperationId ??= operationId ?? parentOperationId;
        // active overrides both inclusion flags: with active true, canonicalized rows are never
        // included, even if includeCanonicalized or includeBounded is true.
        includeCanonicalized = !active && (includeCanonicalized || includeBounded);
        if (requireCompleteClaimBundle)
        {
            await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
                aggregateType, aggregateId, cancellationToken, exactOperationId: exactOperationId)
                .ConfigureAwait(false);
        }
        // Constant SQL fragments are spliced into the text, and all caller values are bound as
        // parameters. The exactOperationId clause is only added when it is non-null.
        SqliteCommand command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            // The claim join also matches aggregate type and id, so a multi-aggregate bundle
            // yields only this aggregate's claim row. The canonicalization join must match
            // operation, business, node, command type and command hash, so a record for a
            // different command leaves canon.operation_id null.
            command.CommandText = $"""
                SELECT o.operation_id, o.receipt_id, o.local_sequence,
                       o.business_id, o.node_id, o.aggregate_type,
                       o.aggregate_id, o.command_type,
                       o.previous_aggregate_version,
                       o.resulting_aggregate_version, o.command_sha256,
                       o.result_sha256, o.payload_kind, o.payload_sha256,
                       o.protection_key_id, o.protected_payload_sha256,
                       o.protected_payload_blob, o.state, j.transport_state,
                       j.operation_id, j.receipt_id, j.local_sequence,
                       j.business_id, j.branch_id, j.node_id,
                       j.aggregate_type, j.aggregate_id, j.command_type,
                       j.expected_aggregate_version, j.command_sha256,
                       j.deterministic_result_hash,
                       j.command_protection_key_id,
                       j.protected_command_sha256,
                       j.protected_command_blob,
                       c.operation_id, c.business_id, c.node_id,
                       c.aggregate_type, c.aggregate_id,
                       c.previous_aggregate_version,
                       c.resulting_aggregate_version,
                        c.claim_ordinal, c.bundle_size,
                        c.claim_state, c.released_at_utc,
                        canon.operation_id
                FROM hybrid_edge_aggregate_overlays AS o
                LEFT JOIN hybrid_edge_command_v2_journal AS j
                  ON j.operation_id = o.operation_id
                LEFT JOIN hybrid_edge_command_v2_aggregate_claims AS c
                  ON c.operation_id = o.operation_id
                 AND c.aggregate_type = o.aggregate_type
                 AND c.aggregate_id = o.aggregate_id
                LEFT JOIN hybrid_edge_aggregate_overlay_canonicalizations AS canon
                  ON canon.operation_id = o.operation_id
                 AND canon.business_id = o.business_id
                 AND canon.node_id = o.node_id
                 AND canon.command_type = o.command_type
                 AND canon.command_sha256 = o.command_sha256
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = $aggregateType
                  AND o.aggregate_id = $aggregateId
                  AND ($orderProjectionId IS NULL OR
                      o.operation_id IN ({OrderProjectionOperationsSql}))
                  {(exactOperationId == null ? "" : "AND o.operation_id = $exactOperationId")}
                  AND ($exactRetiredOperationId IS NULL OR
                       o.operation_id = $exactRetiredOperationId AND
                       o.state = 'discarded')
                  AND ($maximumResultingAggregateVersion IS NULL OR
                       o.resulting_aggregate_version <=
                           $maximumResultingAggregateVersion)
                  AND ($excludeCanonicalizedResultingAggregateVersionAtOrBelow
                           IS NULL OR
                       o.state <> 'canonicalized' OR
                       o.resulting_aggregate_version >
                           $excludeCanonicalizedResultingAggregateVersionAtOrBelow)
                  AND ($canonicalizedCustomerReadBaseJson IS NULL OR
                       o.state <> 'canonicalized' OR
                       o.operation_id IN ({CanonicalizedCustomerReadOperationsSql}))
                  AND ($canonicalizedCashMovementsOnly = 0 OR o.state <> 'canonicalized' OR
                       o.command_type = 'cash-movement.created' OR
                       $canonicalizedCashReadBaseJson IS NOT NULL AND
                       o.operation_id IN ({CanonicalizedCashReadOperationsSql}))
                  AND ($canonicalizedInventoryPredecessorsOnly = 0 OR o.state <> 'canonicalized' OR
                       o.operation_id IN ({(canonicalInventoryOperationIdsJson == null
                           ? CanonicalizedInventoryReadOperationsSql
                           : PreparedInventoryReadOperationsSql)}))
                  AND ($canonicalTableOperationIdsJson IS NULL OR o.state <> 'canonicalized' OR
                       o.operation_id IN ({PreparedTableReadOperationsSql}))
                  AND ($excludeReconciledMoney = 0 OR NOT EXISTS (
                       SELECT 1 FROM local_node_metadata AS reconciled_money
                       WHERE reconciled_money.key =
                           $reconciledMoneyPrefix || o.operation_id))
                  AND ($retiredStockIdsJson IS NULL OR o.state <> 'active' OR
                       o.aggregate_type NOT IN ('order-item-inventory', 'inventory-item', 'purchase-document') OR
                       o.operation_id NOT IN (SELECT value FROM json_each($retiredStockIdsJson)))
                ORDER BY o.local_sequence, o.operation_id;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$aggregateType", aggregateType);
            AddParameter(command, "$aggregateId", aggregateId);
            // Null-valued parameters are bound on purpose, so each "$x IS NULL OR …" clause
            // switches its filter off.
            AddParameter(command, "$orderProjectionId", orderProjectionId);
            AddParameter(command, "$exactRetiredOperationId", exactRetiredOperationId);
            AddParameter(command, "$exactOperationId", exactOperationId);
            AddParameter(command, "$maximumResultingAggregateVersion",
                maximumResultingAggregateVersion);
            AddParameter(command,
                "$excludeCanonicalizedResultingAggregateVersionAtOrBelow",
                excludeCanonicalizedResultingAggregateVersionAtOrBelow);
            AddParameter(command, "$canonicalizedCustomerReadBaseJson",
                canonicalizedCustomerReadBaseJson);
            // Boolean switches are bound as 1 or 0, because the SQL tests them with "= 0".
            AddParameter(command, "$canonicalizedCashMovementsOnly",
                canonicalizedCashMovementsOnly ? 1 : 0);
            AddParameter(command, "$canonicalizedCashReadBaseJson",
                canonicalizedCashReadBaseJson);
            AddParameter(command, "$canonicalizedInventoryPredecessorsOnly",
                canonicalizedInventoryPredecessorsOnly ? 1 : 0);
            AddParameter(command, "$excludeReconciledMoney",
                excludeReconciledMoneyOperations ? 1 : 0);
            AddParameter(command, "$canonicalTableOperationIdsJson",
                canonicalTableOperationIdsJson);
            AddParameter(command, "$retiredStockIdsJson", retiredStockIdsJson);
            // Money reconciliation is recorded as local_node_metadata keys made of this prefix
            // plus the operation id, which the NOT EXISTS clause rebuilds for each row.
            AddParameter(command, "$reconciledMoneyPrefix",
                "hybrid_edge_reconciled_money_v1:");
            // A read-base time is bound in FormatNow's format, or as null when absent.
            AddParameter(command, "$canonicalInventoryReadBaseUtc",
                canonicalInventoryReadBaseUtc.HasValue
                    ? FormatNow(canonicalInventoryReadBaseUtc.Value)
                    : null);
            // Bound only when non-null, matching the inventory predecessor clause, which switches
            // to the prepared fragment in that case.
            if (canonicalInventoryOperationIdsJson != null)
                AddParameter(command, "$canonicalInventoryOperationIdsJson",
                    canonicalInventoryOperationIdsJson);
            List<HybridEdgeAggregateOverlayEntryV2> entries = new();
            // These four sets enforce that no two returned entries share an operation id, receipt
            // id, local sequence or resulting version.
            HashSet<string> operationIds = new(StringComparer.Ordinal);
            HashSet<string> receiptIds = new(StringComparer.Ordinal);
            HashSet<long> localSequences = new();
            HashSet<long> resultingVersions = new();
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Rows failing the journal and claim cross-check throw before their state is
                    // examined.
                    RequireJournalEvidence(reader);
                    string state = reader.GetString(17);
                    string transportState = reader.GetString(18);
                    // Corrected history covers only discarded rows that the journal acked, and
                    // only for the command types whose flag the caller set. Example: a discarded,
                    // acked "inventory.stock-mutation" counts only when
                    // includeCorrectedStockHistory is true.
                    bool correctedHistory =
                        state == "discarded"
                            && transportState == "acked"
                            && (includeCorrectedOrderHistory
                                && reader.GetString(7) is
                                    "order.item-quantity-updated"
                                    or "order.note-updated"
                                    or "order.item-note-updated"
                                || includeCorrectedStockHistory
                                    && reader.GetString(7)
                                        == "inventory.stock-mutation"
                                || includeCorrectedCashLifecycleHistory
                                    && reader.GetString(7)
                                        == "cash-shift.lifecycle");
                    // A discarded row with a released, timestamped claim is skipped without error
                    // when no retired operation or corrected history was asked for.
                    if (state == "discarded"
                        && exactRetiredOperationId == null
                        && !correctedHistory
                        && reader.GetString(43) == "released"
                        && !reader.IsDBNull(44))
                    {
                        continue;
                    }
                    // Outside the requested retired or corrected cases, a row must have a claim
                    // lifecycle that fits its transport state.
                    if (!(state == "discarded"
                            && (exactRetiredOperationId != null || correctedHistory)
                        || HasValidClaimLifecycle(reader.GetString(43),
                            reader.IsDBNull(44) ? null : reader.GetString(44),
                            transportState)))
                    {
                        throw InvalidOverlay();
                    }
                    if (state == "discarded")
                    {
                        // A corrected stock mutation may keep a claim lifecycle valid for its
                        // transport state, instead of being released.
                        bool correctedStockClaimLifecycleValid = correctedHistory
                            && reader.GetString(7) == "inventory.stock-mutation"
                            && HasValidClaimLifecycle(reader.GetString(43),
                                reader.IsDBNull(44) ? null : reader.GetString(44),
                                transportState);
                        // An ordinary discarded row needs a terminal transport state. A requested
                        // retired or corrected row needs an acked transport state, and a released
                        // claim with a release time unless the stock-mutation exception applies.
                        if (exactRetiredOperationId == null
                            && !correctedHistory
                                ? !IsTerminalTransportState(transportState)
                                : (transportState != "acked" ||
                                    !correctedStockClaimLifecycleValid
                                        && (reader.GetString(43) != "released"
                                            || reader.IsDBNull(44))))
                        {
                            throw InvalidOverlay();
                        }

                        // Ordinary discarded rows are checked but never returned.
                        if (exactRetiredOperationId == null && !correctedHistory)
                            continue;
                    }
                    else
                    {
                        if (state == "canonicalized")
                        {
                            // A canonicalized row is valid only when acked. When canonicalized
                            // rows are requested, it must also have a matching canonicalization
                            // record whose operation id equals the overlay's.
                            if (transportState != "acked"
                                || includeCanonicalized
                                    && (reader.IsDBNull(45)
                                        || !string.Equals(reader.GetString(45),
                                            reader.GetString(0),
                                            StringComparison.Ordinal)))
                            {
                                throw InvalidOverlay();
                            }

                            // Canonicalized rows that are not requested are checked, then left
                            // out.
                            if (!includeCanonicalized)
                                continue;
                        }
                        else if (state != "active" || !IsVisibleTransportState(transportState))
                        {
                            throw InvalidOverlay();
                        }
                    }

                    var entry = ReadEntry(reader, reader.GetString(18));
                    // A corrected-history row that lacks a verified terminal ack result is dropped
                    // silently rather than failing the read.
                    if (correctedHistory
                        && !await HasVerifiedTerminalAckResultAsync(connection, transaction,
                            entry, cancellationToken)
                            .ConfigureAwait(false))
                    {
                        continue;
                    }
                    // Corrected cash-shift lifecycle rows must also have a valid source, or the
                    // read fails.
                    if (correctedHistory && entry.CommandType == "cash-shift.lifecycle")
                        await RequireCorrectedCashLifecycleSourceAsync(connection,
                            transaction, entry, cancellationToken).ConfigureAwait(false);
                    // Runs before the uniqueness check, so the stored entry carries any refund
                    // idempotency key.
                    entry = await AttachProtectedRefundIdempotencyKeyAsync(connection,
                        transaction, entry, cancellationToken).ConfigureAwait(false);
                    // Example: two rows with resulting version 5 fail at resultingVersions.Add,
                    // even if their operation ids differ.
                    if (!operationIds.Add(entry.OperationId)
                        || !receiptIds.Add(entry.ReceiptId)
                        || !localSequences.Add(entry.LocalSequence)
                        || !resultingVersions.Add(entry.ResultingAggregateVersion))
                    {
                        throw InvalidOverlay();
                    }

                    entries.Add(entry);
                }

                // The reader is closed before the follow-up checks; the finally block also
                // disposes it, covering exits from inside the loop.
                await reader.DisposeAsync().ConfigureAwait(false);
                // Ordering and non-overlap are checked on the full kept set before any exclusion
                // pass removes entries.
                RequireOrderedNonOverlapping(entries);
                // Customer staleness needs the full unsettled settlement relation,
                // not merely rows whose key/effect ids happen to be disjoint.
                // Attaching it for every customer projection turns a broad listing
                // or money query into an avoidable quadratic crypto/read workload
                // after those pairs already passed ordinary aggregate-term checks;
                // require it only when a settlement follower explicitly asks.
                if (attachDisjointTerminalAcks)
                {
                    await AttachVerifiedDisjointTerminalAcksAsync(connection, transaction,
                        entries, cancellationToken).ConfigureAwait(false);
                }
                // Not every ack proves settlement order: a canonical cash-out
                // effect must order adjacent command-only shift/movement ACKs,
                // but it does not make sales or inventory currency their
                // prerequisite. Exclude an active base end only after joining it
                // to the immutable deterministic effect's canonical cash
                // effective version exactly, in either adjacent direction.
                // That orders refund/state-follower visibility without making a
                // bounded trailing ordinary command inherit unrelated ancestry.
                if (excludeVerifiedActiveAckedResultingAggregateVersionAtOrBelow
                    .HasValue)
                {
                    // Entries at or below this resulting version are passed to the signed-base
                    // exclusion step, which may remove them from the list.
                    long excludeThrough =
                        excludeVerifiedActiveAckedResultingAggregateVersionAtOrBelow
                            .GetValueOrDefault();
                    await ExcludeVerifiedActiveAckedEntriesCoveredBySignedBaseAsync(
                        connection, transaction, entries, excludeThrough,
                        cancellationToken).ConfigureAwait(false);
                    // The ordering check runs again because the exclusion step may have changed
                    // the list.
                    RequireOrderedNonOverlapping(entries);
                }
                // A single-segment read names one operation, so more than one row is invalid.
                if (requireSingleSegment && entries.Count > 1)
                    throw InvalidOverlay();
                return entries;
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await command.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Columns 19–33 are journal fields, with column 23 (branch id) required to be null. Columns
    /// 34–42 are claim fields and must all be present. Journal operation, receipt, sequence,
    /// business, node, command type, command hash and result hash must equal the overlay's, and the
    /// protected command blob must be non-empty and hash to its stored digest. Claim identity and
    /// versions must equal the overlay's, with 0 ≤ ordinal &lt; bundle size ≤
    /// MaximumAggregateBundleSize. Example: ordinal 2 with bundle size 2 fails.
    /// </summary>
    private static void RequireJournalEvidence(SqliteDataReader reader)
    {
        // Enumerable.Range(19, 15) covers indexes 19 through 33, and Range(34, 9) covers 34
        // through 42; claim state, release time and canonicalization id are checked by the caller.
        if (Enumerable.Range(19, 15).Any(index => index != 23 && reader.IsDBNull(index))
            || !reader.IsDBNull(23)
            || Enumerable.Range(34, 9).Any(reader.IsDBNull))
        {
            throw InvalidOverlay();
        }

        // The blob is hashed here, so a stored digest that no longer matches its bytes rejects the
        // row.
        byte[] commandBlob = (byte[])reader.GetValue(33);
        if (!string.Equals(reader.GetString(19), reader.GetString(0), StringComparison.Ordinal)
            || !string.Equals(reader.GetString(20), reader.GetString(1), StringComparison.Ordinal)
            || reader.GetInt64(21) != reader.GetInt64(2)
            || reader.GetInt32(22) != reader.GetInt32(3)
            || !string.Equals(reader.GetString(24), reader.GetString(4), StringComparison.Ordinal)
            || !string.Equals(reader.GetString(27), reader.GetString(7), StringComparison.Ordinal)
            || !FixedSha(reader.GetString(29), reader.GetString(10))
            || !FixedSha(reader.GetString(30), reader.GetString(11))
            || !IsBounded(reader.GetString(31), MaximumActiveInventoryCanonicalizationOperations)
            || commandBlob.Length == 0
            || !FixedSha(Sha(commandBlob), reader.GetString(32))
            || !string.Equals(reader.GetString(34), reader.GetString(0), StringComparison.Ordinal)
            || reader.GetInt32(35) != reader.GetInt32(3)
            || !string.Equals(reader.GetString(36), reader.GetString(4), StringComparison.Ordinal)
            || !string.Equals(reader.GetString(37), reader.GetString(5), StringComparison.Ordinal)
            || !string.Equals(reader.GetString(38), reader.GetString(6), StringComparison.Ordinal)
            || reader.GetInt64(39) != reader.GetInt64(8)
            || reader.GetInt64(40) != reader.GetInt64(9)
            || reader.GetInt32(41) < 0 || reader.GetInt32(42) is < 1
            or > MaximumAggregateBundleSize
            || reader.GetInt32(41) >= reader.GetInt32(42))
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// Only order aggregates whose command is a payment or order refund get the key. For those, the
    /// protected command is read back and its idempotency key is attached to a new entry; all other
    /// entries come back unchanged.
    /// </summary>
    private async Task<HybridEdgeAggregateOverlayEntryV2>
        AttachProtectedRefundIdempotencyKeyAsync(SqliteConnection connection,
            SqliteTransaction transaction, HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken)
    {
        if (entry.AggregateType != "order"
            || entry.CommandType
                is not ("payment.refunded" or "order.refunded"))
        {
            return entry;
        }

        var command = await ReadExactProtectedCommandAsync(connection, transaction,
            entry, cancellationToken).ConfigureAwait(false);
        return entry.WithProtectedCommandIdempotencyKey(command);
    }
}
