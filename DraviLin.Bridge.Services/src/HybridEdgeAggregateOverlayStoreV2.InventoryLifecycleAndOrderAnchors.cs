/*
 * Reads inventory lifecycle evidence and order-create anchors from the SQLite overlay, journal,
 * claim and canonicalization tables, running its queries inside the caller's transaction. Active
 * "order-item-inventory" entries are parsed into lifecycle overlays and paired with verified
 * terminal acks. Their parent commands are then resolved either from the entry itself or from the
 * owning order's projection scope. Item-move entries are mapped back to the entry recorded on
 * their source order. Canonicalized or retained "order.created" entries are cross-checked against
 * claims, canonicalization rows, decrypted commands and acks, and checks fail by throwing rather
 * than returning partial data.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Returns one evidence record per "order-item-inventory" entry, in the order the entries
    /// arrive. Entries of other aggregate types are skipped. Any inventory entry with the wrong
    /// payload kind, or marked acked without a stored terminal ack, makes the whole call throw.
    /// </summary>
    internal async Task<ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2>>
        ReadActiveInventoryLifecycleEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            HybridEdgeCommandDispatchResponseVerifierV2 responseVerifier,
            CancellationToken cancellationToken,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>? entries = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(responseVerifier);
        // A transaction owned by another connection is reported with the same invalid-evidence
        // exception as the data checks, not as an argument error.
        if (!ReferenceEquals(transaction.Connection, connection))
            throw InvalidInventoryLifecycleEvidence();
        // Callers that already hold the active projection entries can pass them in to skip a
        // second read. When none are passed, they are loaded with the same transaction.
        entries ??= await ReadActiveProjectionEntriesInTransactionAsync(
            connection, transaction, businessId, nodeId, cancellationToken).ConfigureAwait(false);
        var inventoryEntries = entries.Where(static value =>
            string.Equals(value.AggregateType, "order-item-inventory", StringComparison.Ordinal)).ToArray();
        // Cache keyed by operation id. If one operation produced three inventory entries, its ack
        // is read and verified once, and the other two entries reuse that instance.
        var ackByParentOperation = new Dictionary<string, HybridEdgeVerifiedCommandDispatchResponseV2>(
            StringComparer.Ordinal);
        // Capacity equals the inventory entry count, and each loop pass either adds exactly one
        // item or throws. MoveToImmutable at the end therefore finds Count equal to Capacity,
        // which that method requires.
        var result = ImmutableArray.CreateBuilder<HybridEdgePosInventoryActiveLifecycleEvidenceV2>(
            inventoryEntries.Length);
        foreach (var entry in inventoryEntries)
        {
            // Checked once per entry because each pass may await a database read.
            cancellationToken.ThrowIfCancellationRequested();
            // A single entry with a different payload kind fails the whole read; it is not
            // skipped.
            if (!string.Equals(entry.PayloadKind, "pos-inventory-order-lifecycle-v2", StringComparison.Ordinal))
                throw InvalidInventoryLifecycleEvidence();
            // The payload buffer is cleared in the finally block whether Parse succeeds or throws,
            // so the decoded bytes do not outlive the parse.
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay;
            try
            {
                overlay = HybridEdgePosInventoryOrderLifecycleOverlayV2.Parse(payload);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            // Ack stays null for entries whose transport state is anything but "acked". Only acked
            // entries carry one.
            HybridEdgeVerifiedCommandDispatchResponseV2? ack = null;
            // On a cache hit, TryGetValue has already set ack, so the journal read is skipped.
            if (string.Equals(entry.TransportState, "acked", StringComparison.Ordinal) &&
                !ackByParentOperation.TryGetValue(entry.OperationId, out ack))
            {
                // A null result for an acked entry means the acked state has no terminal ack
                // behind it, and that is rejected.
                ack = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                    connection, transaction, entry.OperationId, responseVerifier, _journalProtector, cancellationToken)
                    .ConfigureAwait(false) ??
                    throw InvalidInventoryLifecycleEvidence();
                ackByParentOperation.Add(entry.OperationId, ack);
            }
            result.Add(new HybridEdgePosInventoryActiveLifecycleEvidenceV2(entry, overlay, ack));
        }
        return result.MoveToImmutable();
    }

    /// <summary>
    /// Every failure path uses this one message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException InvalidInventoryLifecycleEvidence()
        => new("The active inventory lifecycle evidence is invalid.");

    /// <summary>
    /// Resolves the protected command behind an inventory lifecycle entry. If the entry was written
    /// by the overlay's own operation, the entry is read directly. Otherwise the command is looked
    /// up on the order named by the overlay.
    /// </summary>
    internal async Task<HybridEdgeTypedPosCommandV2> ReadInventoryParentCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgePosInventoryActiveLifecycleEvidenceV2 item,
        CancellationToken cancellationToken)
    {
        var entry = item.Entry;
        // Equal ids mean the inventory entry was produced by the lifecycle operation itself, so
        // its own row identifies the command.
        if (entry.OperationId == item.Overlay.OperationStableSyncId)
            return await ReadExactProtectedCommandAsync(connection, transaction, entry, cancellationToken)
                .ConfigureAwait(false);
        // From here the lookup switches from the inventory entry's aggregate to the order whose id
        // the overlay carries, under the "order" bundle type.
        var bundleType = "order";
        await RequireCompleteClaimBundlesAsync(
            connection,
            transaction,
            entry.BusinessId,
            entry.NodeId,
            bundleType,
            item.Overlay.OrderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        // The order scope is narrowed to the inventory entry's operation id and must be a single
        // segment.
        var entries = await ReadProjectionScopeAsync(
            connection,
            transaction,
            entry.BusinessId,
            entry.NodeId,
            bundleType,
            item.Overlay.OrderStableSyncId,
            cancellationToken,
            requireSingleSegment: true,
            operationId: entry.OperationId).ConfigureAwait(false);
        // The order row must be the same journaled command as the inventory entry: exactly one
        // row, with the same local sequence, receipt id and command hash. For example, two
        // matching rows or a differing sequence both throw.
        if (entries.Count != 1 ||
            entries[0].LocalSequence != entry.LocalSequence ||
            entries[0].ReceiptId != entry.ReceiptId ||
            !FixedSha(entries[0].CommandSha256, entry.CommandSha256))
        {
            throw InvalidInventoryLifecycleEvidence();
        }
        return await ReadExactProtectedCommandAsync(
            connection, transaction, entries[0], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the single active "inventory-item" overlay written by the given operation for one
    /// item, or null when there is none. SingleOrDefault throws if more than one row comes back.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayEntryV2?> ReadInventoryCountReceiptAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string itemStableSyncId,
        string operationId,
        CancellationToken ct)
    {
        // The scope is validated before any database access.
        ValidateScope(businessId, nodeId, "inventory-item", itemStableSyncId);
        return (await ReadProjectionScopeAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "inventory-item",
            itemStableSyncId,
            ct,
            requireSingleSegment: true,
            operationId: operationId,
            active: true)).SingleOrDefault();
    }

    /// <summary>
    /// Maps an "order.items-moved" entry to the matching entry recorded on the move's source order.
    /// Any other entry, and a move entry already on its source order, is returned unchanged.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayEntryV2> ResolveItemMovePrimaryEntryInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Both the command type and the aggregate type must match before any lookup runs.
        if (entry.CommandType != "order.items-moved" || entry.AggregateType != "order")
            return entry;
        string sourceOrderStableSyncId;
        await using (var lookup = connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            // LIMIT 2 is enough to prove uniqueness: zero rows or a second row both throw below.
            // The journal row's aggregate id is taken as the source order.
            lookup.CommandText =
                """
                SELECT aggregate_id
                FROM hybrid_edge_command_v2_journal
                WHERE operation_id = $operationId
                  AND business_id = $businessId
                  AND node_id = $nodeId
                  AND aggregate_type = 'order'
                  AND command_type = $commandType
                LIMIT 2;
                """;
            AddParameter(lookup, "$operationId", entry.OperationId);
            AddParameter(lookup, "$businessId", entry.BusinessId);
            AddParameter(lookup, "$nodeId", entry.NodeId);
            AddParameter(lookup, "$commandType", entry.CommandType);
            await using var reader = await lookup.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw InvalidOverlay();
            sourceOrderStableSyncId = reader.GetString(0);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw InvalidOverlay();
        }
        // The entry already sits on the source order, so no chain lookup is needed.
        if (string.Equals(sourceOrderStableSyncId, entry.AggregateId, StringComparison.Ordinal))
            return entry;
        // A null chain is turned into InvalidOverlay by the null-coalescing throw that follows.
        var sourceLifecycle = await ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
            connection,
            transaction,
            entry.BusinessId,
            entry.NodeId,
            sourceOrderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        // A candidate must match the entry on operation, command type, source order id, local
        // sequence, command hash and result hash. Take(2) is enough to tell exactly one match
        // apart from several.
        var candidates = (sourceLifecycle ?? throw InvalidOverlay())
            .Where(candidate =>
                string.Equals(candidate.OperationId, entry.OperationId, StringComparison.Ordinal) &&
                candidate.CommandType == entry.CommandType &&
                string.Equals(candidate.AggregateId, sourceOrderStableSyncId, StringComparison.Ordinal) &&
                candidate.LocalSequence == entry.LocalSequence &&
                string.Equals(candidate.CommandSha256, entry.CommandSha256, StringComparison.Ordinal) &&
                string.Equals(candidate.ResultSha256, entry.ResultSha256, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (candidates.Length != 1)
            throw InvalidOverlay();
        return candidates[0];
    }

    /// <summary>
    /// Returns the canonicalized "order.created" entry (version 0 to 1, open-order snapshot
    /// payload) for one order, or null when no such row exists. Every other inconsistency throws,
    /// including a second row, a state mismatch, a command mismatch or a missing ack.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayEntryV2?>
        ReadExactCanonicalizedLocalOrderCreateAnchorInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "order", orderStableSyncId);
        // Besides belonging to this connection, the transaction's connection must already be open.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            connection.State != ConnectionState.Open)
        {
            throw InvalidOverlay();
        }
        // The order's claim bundles are checked before the anchor query runs.
        await RequireCompleteClaimBundlesAsync(
            connection, transaction, businessId, nodeId, "order", orderStableSyncId, cancellationToken)
            .ConfigureAwait(false);
        HybridEdgeAggregateOverlayEntryV2 entry;
        await using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            // The inner join to canonicalizations limits results to rows with a recorded
            // canonicalization. Column positions matter: state is index 17, transport_state 18,
            // claim_state 43 and released_at_utc 44, and the reads below use those indexes. LIMIT
            // 2 with a fixed order lets a duplicate be detected.
            query.CommandText =
                """
                SELECT o.operation_id, o.receipt_id, o.local_sequence,
                       o.business_id, o.node_id, o.aggregate_type,
                       o.aggregate_id, o.command_type,
                       o.previous_aggregate_version,
                       o.resulting_aggregate_version, o.command_sha256,
                       o.result_sha256, o.payload_kind, o.payload_sha256,
                       o.protection_key_id,
                       o.protected_payload_sha256,
                       o.protected_payload_blob, o.state,
                       j.transport_state, j.operation_id, j.receipt_id,
                       j.local_sequence, j.business_id, j.branch_id,
                       j.node_id, j.aggregate_type, j.aggregate_id,
                       j.command_type, j.expected_aggregate_version,
                       j.command_sha256, j.deterministic_result_hash,
                       j.command_protection_key_id,
                       j.protected_command_sha256,
                       j.protected_command_blob,
                       claim.operation_id, claim.business_id, claim.node_id,
                       claim.aggregate_type, claim.aggregate_id,
                       claim.previous_aggregate_version,
                       claim.resulting_aggregate_version,
                       claim.claim_ordinal, claim.bundle_size,
                       claim.claim_state, claim.released_at_utc
                FROM hybrid_edge_aggregate_overlays AS o
                INNER JOIN hybrid_edge_command_v2_journal AS j
                  ON j.operation_id = o.operation_id
                INNER JOIN hybrid_edge_command_v2_aggregate_claims AS claim
                  ON claim.operation_id = o.operation_id
                 AND claim.aggregate_type = o.aggregate_type
                 AND claim.aggregate_id = o.aggregate_id
                INNER JOIN hybrid_edge_aggregate_overlay_canonicalizations AS canon
                  ON canon.operation_id = o.operation_id
                 AND canon.business_id = o.business_id
                 AND canon.node_id = o.node_id
                 AND canon.command_type = o.command_type
                 AND canon.command_sha256 = o.command_sha256
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = $aggregateType
                  AND o.aggregate_id = $aggregateId
                  AND o.command_type = $commandType
                  AND o.previous_aggregate_version = 0
                  AND o.resulting_aggregate_version = 1
                  AND o.payload_kind = $payloadKind
                  AND o.state = 'canonicalized'
                ORDER BY o.local_sequence, o.operation_id
                LIMIT 2;
                """;
            AddParameter(query, "$businessId", businessId);
            AddParameter(query, "$nodeId", nodeId);
            AddParameter(query, "$aggregateType", "order");
            AddParameter(query, "$aggregateId", orderStableSyncId);
            AddParameter(query, "$commandType", "order.created");
            AddParameter(query, "$payloadKind", "pos-open-order-snapshot-v1");
            await using (var reader = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // No row means the order has no canonicalized create anchor yet, which is a normal
                // null result.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
                RequireJournalEvidence(reader);
                var transportState = reader.GetString(18);
                // The state is rechecked even though the WHERE clause filters it. The journal must
                // report "acked", and the claim state must fit that transport state, with a NULL
                // release time passed as null.
                if (!string.Equals(reader.GetString(17), "canonicalized", StringComparison.Ordinal) ||
                    !string.Equals(transportState, "acked", StringComparison.Ordinal) ||
                    !HasValidClaimLifecycle(
                        reader.GetString(43),
                        reader.IsDBNull(44) ? null : reader.GetString(44),
                        transportState))
                {
                    throw InvalidOverlay();
                }
                entry = ReadEntry(reader, transportState);
                // A second row would mean two canonicalized creates for one order, which is
                // rejected.
                if (!IsCanonicalOrderIdCandidate(entry) ||
                    await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    throw InvalidOverlay();
            }
        }
        // The protected command is read only after the reader is disposed. The command must match
        // the entry, and the ack, verified with the database's terminal-ack verifier, must match
        // the canonical order id.
        var command = await ReadExactProtectedCommandAsync(
            connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        RequireExactOrderCreateCommand(entry, command);
        var ack = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
            connection, transaction, entry.OperationId, _database.TerminalAckResponseVerifierV2,
            _journalProtector, cancellationToken).ConfigureAwait(false) ?? throw InvalidOverlay();
        RequireExactCanonicalOrderId(entry, ack);
        return entry;
    }

    /// <summary>
    /// Lists acked "order.created" entries, in active or canonicalized state, across every order of
    /// the node, capped at 1024. A minimum capture time restricts results to orders with a
    /// canonical head whose authority proof was issued later. newestWindow selects the newest N
    /// entries instead of reading from the oldest.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        ReadRetainedOrderCreateCanonicalCandidatesInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            CancellationToken cancellationToken,
            DateTimeOffset? minimumCanonicalHeadCapturedAtUtc = null,
            int? newestWindow = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Precedence means the capture-time checks apply only when a value is given: it must be
        // non-default and carry a zero UTC offset. newestWindow must lie between 0 and 1024, and a
        // window of 0 gives an empty list.
        if (businessId <= 0 || !IsBounded(nodeId, MaximumActiveInventoryCanonicalizationOperations) ||
            newestWindow is < 0 or > 1024 ||
            minimumCanonicalHeadCapturedAtUtc is { } minimumCapturedAt &&
            (minimumCapturedAt == default || minimumCapturedAt.Offset != TimeSpan.Zero) ||
            !ReferenceEquals(transaction.Connection, connection) ||
            connection.State != ConnectionState.Open)
        {
            throw InvalidOverlay();
        }
        var candidates = new List<HybridEdgeAggregateOverlayEntryV2>();
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var aggregateIds = new HashSet<string>(StringComparer.Ordinal);
        await using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            // Only the ORDER BY direction is interpolated; every value goes in as a parameter. The
            // left join keeps active rows that have no canonicalization, whose canon.operation_id
            // at index 45 is then NULL.
            query.CommandText = $"""
                SELECT o.operation_id, o.receipt_id, o.local_sequence,
                       o.business_id, o.node_id, o.aggregate_type,
                       o.aggregate_id, o.command_type,
                       o.previous_aggregate_version,
                       o.resulting_aggregate_version, o.command_sha256,
                       o.result_sha256, o.payload_kind, o.payload_sha256,
                       o.protection_key_id,
                       o.protected_payload_sha256,
                       o.protected_payload_blob, o.state,
                       j.transport_state, j.operation_id, j.receipt_id,
                       j.local_sequence, j.business_id, j.branch_id,
                       j.node_id, j.aggregate_type, j.aggregate_id,
                       j.command_type, j.expected_aggregate_version,
                       j.command_sha256, j.deterministic_result_hash,
                       j.command_protection_key_id,
                       j.protected_command_sha256,
                       j.protected_command_blob,
                       claim.operation_id, claim.business_id, claim.node_id,
                       claim.aggregate_type, claim.aggregate_id,
                       claim.previous_aggregate_version,
                       claim.resulting_aggregate_version,
                       claim.claim_ordinal, claim.bundle_size,
                       claim.claim_state, claim.released_at_utc,
                       canon.operation_id
                FROM hybrid_edge_aggregate_overlays AS o
                INNER JOIN hybrid_edge_command_v2_journal AS j
                  ON j.operation_id = o.operation_id
                INNER JOIN hybrid_edge_command_v2_aggregate_claims AS claim
                  ON claim.operation_id = o.operation_id
                 AND claim.aggregate_type = o.aggregate_type
                 AND claim.aggregate_id = o.aggregate_id
                LEFT JOIN hybrid_edge_aggregate_overlay_canonicalizations AS canon
                  ON canon.operation_id = o.operation_id
                 AND canon.business_id = o.business_id
                 AND canon.node_id = o.node_id
                 AND canon.command_type = o.command_type
                 AND canon.command_sha256 = o.command_sha256
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = $aggregateType
                  AND o.command_type = $commandType
                  AND o.previous_aggregate_version = 0
                  AND o.resulting_aggregate_version = 1
                  AND o.payload_kind = $payloadKind
                  AND o.state IN ('active', 'canonicalized')
                  AND j.transport_state = 'acked'
                  AND ($minimumCanonicalHeadCapturedAtUtc IS NULL OR
                       EXISTS (
                           SELECT 1
                           FROM hybrid_edge_canonical_order_head_attachments AS h
                           INNER JOIN hybrid_edge_aggregate_overlay_authority_proofs AS p
                             ON p.generation_id = h.authority_generation_id
                           WHERE h.business_id = o.business_id
                             AND h.node_id = o.node_id
                             AND h.order_stable_sync_id = o.aggregate_id
                             AND p.business_id = h.business_id
                             AND p.node_id = h.node_id
                             AND p.bundle_type = $canonicalInclusionBundleType
                             -- The inclusion producer uses this same signed
                             -- capture cut for payload.CapturedAtUtc and the
                             -- manifest IssuedAtUtc persisted here. This is
                             -- only a SQL candidate prefilter; the caller
                             -- still decrypts and verifies the exact payload.
                             AND p.authority_issued_at_utc >
                                 $minimumCanonicalHeadCapturedAtUtc))
                {(newestWindow is null
                        ? "ORDER BY o.local_sequence, o.operation_id LIMIT $limit;"
                        : "ORDER BY o.local_sequence DESC, o.operation_id DESC LIMIT $limit;")}
                """;
            AddParameter(query, "$businessId", businessId);
            AddParameter(query, "$nodeId", nodeId);
            AddParameter(query, "$aggregateType", "order");
            AddParameter(query, "$commandType", "order.created");
            AddParameter(query, "$payloadKind", "pos-open-order-snapshot-v1");
            AddParameter(query, "$canonicalInclusionBundleType",
                "pos-aggregate-overlay-canonical-inclusion-v1");
            // A null minimum binds as NULL, which makes the EXISTS prefilter pass for every row.
            AddParameter(query, "$minimumCanonicalHeadCapturedAtUtc",
                minimumCanonicalHeadCapturedAtUtc is null
                    ? null
                    : FormatNow(minimumCanonicalHeadCapturedAtUtc.Value));
            // Without a window the limit is 1025, one past the cap. An overfull set then reaches
            // the count check below and throws instead of being silently truncated.
            AddParameter(query, "$limit", newestWindow ?? 1025);
            await using (var reader = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                RequireJournalEvidence(reader);
                var preCanonical = reader.GetString(17);
                var transportState = reader.GetString(18);
                // A canonicalized row must have a canonicalization row whose operation id (index
                // 45) equals its own. An active row may lack one. Any other state throws, as does
                // a claim state that does not fit the transport state.
                if (!HasValidClaimLifecycle(
                        reader.GetString(43),
                        reader.IsDBNull(44) ? null : reader.GetString(44),
                        transportState) ||
                    preCanonical == "canonicalized" &&
                    (reader.IsDBNull(45) ||
                     !string.Equals(reader.GetString(45), reader.GetString(0), StringComparison.Ordinal)) ||
                    (preCanonical != "active" && preCanonical != "canonicalized")) throw InvalidOverlay();
                var entry = ReadEntry(reader, transportState);
                // A repeated operation id across rows throws, so each candidate stands for a
                // distinct operation.
                if (!IsCanonicalOrderIdCandidate(entry) || !operationIds.Add(entry.OperationId))
                    throw InvalidOverlay();
                candidates.Add(entry);
                // The set collapses several candidates on one order, so each order's bundles are
                // checked only once.
                aggregateIds.Add(entry.AggregateId);
                if (candidates.Count > 1024) throw InvalidOverlay();
            }
        }
        // Bundle checks run after the reader is closed, in ordinal id order.
        foreach (var aggregateId in aggregateIds.OrderBy(static value => value, StringComparer.Ordinal))
        {
            await RequireCompleteClaimBundlesAsync(
                connection, transaction, businessId, nodeId, "order", aggregateId, cancellationToken)
                .ConfigureAwait(false);
        }
        // The windowed query reads newest first, and reversing restores ascending order. For
        // example, a window of 2 over sequences 1 to 5 reads 5 and 4, then returns 4 and 5.
        if (newestWindow is not null) candidates.Reverse();
        return candidates.AsReadOnly();
    }

    /// <summary>
    /// Uses the shared core reader, passing "delivery.lifecycle" as its command-type argument.
    /// </summary>
    internal async Task<IReadOnlyList<string>>
        ReadRetainedTerminalDeliveryAggregateIdsInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            CancellationToken cancellationToken,
            int? newestWindow = null)
        => await ReadRetainedAckedOrderAggregateIdsCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "delivery.lifecycle",
            cancellationToken,
            newestWindow).ConfigureAwait(false);

    /// <summary>
    /// Same core reader as the delivery variant, passing null where that variant passes
    /// "delivery.lifecycle".
    /// </summary>
    internal async Task<IReadOnlyList<string>>
        ReadRetainedAckedOrderAggregateIdsInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            CancellationToken cancellationToken,
            int? newestWindow = null)
        => await ReadRetainedAckedOrderAggregateIdsCoreAsync(
            connection, transaction, businessId, nodeId, null, cancellationToken, newestWindow)
            .ConfigureAwait(false);
}
