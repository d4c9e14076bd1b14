/*
 * Decides whether a floor table may be taken by a new order on a local node, and rebuilds the
 * table's current occupancy. It does this by combining a given floor table, the node cache's
 * newest copy of that table, a chain of local overlay transitions and rows from the local
 * current-orders table. Reads and checks each come in two forms: one opens its own connection and
 * deferred transaction, the other runs inside the caller's transaction after checking that the
 * transaction belongs to the connection. Every path first swaps in the cached table when its
 * occupancy version is newer, then replays overlay entries, then reconciles with active local
 * orders, where a paid bill that can yield the table does not count as holding it. Guard wraps a
 * journal side effect so this check runs in the same transaction before the inner side effect is
 * applied.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Orders.Tables;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps only references to the stores it reads through, so nothing carries over from one call to
/// the next.
/// </summary>
internal sealed class HybridEdgeCurrentTableAvailability
{
    private readonly LocalNodeDatabaseService DatabaseService;
    private readonly ILocalCurrentOrderStore CurrentOrderStore;
    private readonly HybridEdgeAggregateOverlayStoreV2 OverlayStore;

    /// <summary>
    /// Optional; when null, the node-cache lookup is skipped and callers work with the table they
    /// passed in.
    /// </summary>
    private readonly LocalNodeEdgeBundleCacheStore? NodeFloorCacheStore;

    public HybridEdgeCurrentTableAvailability(
        LocalNodeDatabaseService database,
        ILocalCurrentOrderStore orders,
        HybridEdgeAggregateOverlayStoreV2 overlays,
        LocalNodeEdgeBundleCacheStore? nodeFloors = null)
    {
        DatabaseService = database;
        CurrentOrderStore = orders;
        OverlayStore = overlays;
        NodeFloorCacheStore = nodeFloors;
    }

    // Prefers the node's cached table when it carries a newer occupancy version;
    // a failed cache read falls back to the given table.
    private async Task<PosFloorTableV3> ResolveNodeKnownTableAsync(
        int businessId,
        string nodeId,
        PosFloorTableV3 table,
        CancellationToken cancellationToken)
    {
        // No lookup is tried without a cache store, a positive business id and a non-blank node
        // id.
        if (NodeFloorCacheStore is null || businessId <= 0 || string.IsNullOrWhiteSpace(nodeId))
        {
            return table;
        }

        PosFloorTableV3? known;
        try
        {
            // Asks for this single table id, using an ordinal set, and looks the result up again
            // by the same id.
            var values = await NodeFloorCacheStore
                .ReadNodeNewestTablesAsync(
                    businessId,
                    nodeId,
                    new HashSet<string>(StringComparer.Ordinal) { table.SyncId },
                    cancellationToken)
                .ConfigureAwait(false);

            // TryGetValue leaves known null when the cache has no entry for the table, which the
            // check below turns into a fallback.
            values.TryGetValue(table.SyncId, out known);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException and
            not OutOfMemoryException and
            not StackOverflowException and
            not AccessViolationException)
        {
            // An ordinary read failure falls back to the given table, while cancellation and the
            // excluded critical exceptions still propagate.
            return table;
        }

        // The cached copy is used only when it is strictly newer: cached version 7 against given
        // version 5 takes the cache, while equal versions keep the given table.
        if (known is null ||
            !string.Equals(known.SyncId, table.SyncId, StringComparison.Ordinal) ||
            known.OccupancyVersion <= table.OccupancyVersion)
        {
            return table;
        }

        // A closed table always reads "Closed", "Available" is normalised to "Free", and any other
        // status passes through unchanged.
        var status = known.IsClosed
            ? "Closed"
            : known.Status is "Available" ? "Free" : known.Status;

        // Layout fields (area key, name, capacity, position, QR binding) stay from the given
        // table, and only the occupancy and order fields come from the cache.
        return new PosFloorTableV3(
            table.SyncId,
            table.AreaStableReadKey,
            table.Name,
            table.Capacity,
            table.Position,
            known.IsActive,
            known.IsClosed,
            status,
            known.OccupancyVersion,
            known.ActiveOrderSyncId,
            known.OrderVersion,
            table.QrAccessBound);
    }

    /// <summary>
    /// Opens its own connection and deferred transaction, delegates to the overload below, then
    /// commits.
    /// </summary>
    internal async Task<PosTableOccupancySnapshot> ReadCurrentSnapshotAsync(
        int businessId,
        string nodeId,
        PosFloorTableV3 table,
        CancellationToken cancellationToken)
    {
        await using var connection = await DatabaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var snapshot = await ReadCurrentSnapshotAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            table,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// Builds the occupancy snapshot inside the caller's transaction. Invalid or inconsistent local
    /// data throws InvalidDataException instead of returning a guess.
    /// </summary>
    internal async Task<PosTableOccupancySnapshot> ReadCurrentSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        PosFloorTableV3 table,
        CancellationToken cancellationToken)
    {
        // A transaction from another connection throws here, whereas IsAvailableAsync returns
        // false in the same case.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new InvalidDataException("The current table transaction is invalid.");
        }
        table = await ResolveNodeKnownTableAsync(businessId, nodeId, table, cancellationToken).ConfigureAwait(false);
        var snapshot = new PosTableOccupancySnapshot(
            table.SyncId,
            table.OccupancyVersion,
            table.IsActive,
            table.IsClosed,
            table.Status,
            table.ActiveOrderSyncId);
        // Overlay entries for this table are sorted by LocalSequence so they replay in local
        // order.
        var ordered = (await OverlayStore.ReadActiveChainAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "table",
            table.SyncId,
            cancellationToken,
            true,
            false,
            null)
            .ConfigureAwait(false))
            .OrderBy(static entry => entry.LocalSequence);
        foreach (var entry in ordered)
        {
            // Entries already covered by the snapshot are skipped: at version 5, an entry that
            // results in 5 or lower is ignored.
            if (entry.ResultingAggregateVersion <= snapshot.OccupancyVersion)
            {
                continue;
            }
            // The next entry must start exactly at the current version; at version 5, an entry
            // going from 6 to 7 means a step is missing and throws.
            if (entry.PreviousAggregateVersion != snapshot.OccupancyVersion)
            {
                throw new InvalidDataException("The current table transition has a revision gap.");
            }
            // The payload buffer is zeroed in the finally block whether parsing succeeds or
            // throws.
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                string status; string? occupying; string operationId; string commandHash; string resultHash;
                long previous; long resulting;
                // Each supported command type is mapped into the same seven values so the checks
                // after the switch apply equally to all; any other type throws.
                switch (entry.CommandType)
                {
                    case "order.table-move-requested":
                        {
                            var move = HybridEdgePosOrderTableMoveOverlayPayloadV2.Parse(payload);
                            (status, occupying, operationId, commandHash, resultHash, previous, resulting) =
                                (move.ResultingStatus, move.ResultingOccupyingOrderStableSyncId, move.OperationId, move.CommandSha256, move.KernelResultSha256, move.PreviousAggregateVersion, move.ResultingAggregateVersion);
                            // A move payload must name this table as a "table" aggregate, or it is
                            // rejected.
                            if (move.AggregateType != "table" || move.AggregateId != table.SyncId)
                            {
                                throw new InvalidDataException("The table move identity is invalid.");
                            }
                            break;
                        }
                    case "order.table-merge-requested":
                        {
                            var merge = HybridEdgePosOrderTableMergeOverlayPayloadV2.Parse(payload);
                            (status, occupying, operationId, commandHash, resultHash, previous, resulting) =
                                (merge.ResultingStatus, merge.ResultingOccupyingOrderStableSyncId, merge.OperationId, merge.CommandSha256, merge.KernelResultSha256, merge.PreviousAggregateVersion, merge.ResultingAggregateVersion);
                            // The same identity rule holds for merges as for moves.
                            if (merge.AggregateType != "table" || merge.AggregateId != table.SyncId)
                            {
                                throw new InvalidDataException("The table merge identity is invalid.");
                            }
                            break;
                        }
                    case "table.operational-state-changed":
                        {
                            var state = HybridEdgePosTableOperationalStateOverlayPayloadV2.Parse(payload);
                            (status, occupying, operationId, commandHash, resultHash, previous, resulting) =
                                (state.ResultingStatus, null, state.OperationId, state.CommandSha256, state.KernelResultSha256, state.PreviousTableVersion, state.ResultingTableVersion);
                            if (state.TableStableSyncId != table.SyncId)
                            {
                                throw new InvalidDataException("The table state identity is invalid.");
                            }
                            break;
                        }
                    default:
                        throw new InvalidDataException("The table transition is unsupported.");
                }
                // The parsed payload must agree with the entry's own operation id, both hashes and
                // both versions, and must carry a status.
                if (status is null || operationId != entry.OperationId || commandHash != entry.CommandSha256 ||
                    resultHash != entry.ResultSha256 || previous != entry.PreviousAggregateVersion || resulting != entry.ResultingAggregateVersion)
                {
                    throw new InvalidDataException("The protected table transition is invalid.");
                }
                // Advancing the version here is what makes the next entry's previous version line
                // up. IsClosed is derived from an ordinal match on "Closed".
                snapshot = snapshot with
                {
                    OccupancyVersion = resulting,
                    Status = status,
                    IsClosed = string.Equals(status, "Closed", StringComparison.Ordinal),
                    OccupyingOrderStableSyncId = occupying
                };
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        }
        // Counts an order as active when it is invalidated or migration-pending whatever its
        // status, or when its status is outside the released set, compared case-insensitively.
        // LIMIT 2 is enough to detect a conflict.
        var activeIds = new List<string>();
        await using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            query.CommandText = """
SELECT order_stable_sync_id FROM hybrid_edge_local_current_orders
WHERE business_id=$business AND node_id=$node AND table_stable_sync_id=$table
  AND (is_invalidated <> 0 OR migration_pending <> 0 OR
       status COLLATE NOCASE NOT IN
           ('Completed','Cancelled','Refunded','PartiallyRefunded','Merged'))
LIMIT 2;
""";
            query.Parameters.AddWithValue("$business", businessId);
            query.Parameters.AddWithValue("$node", nodeId);
            query.Parameters.AddWithValue("$table", table.SyncId);
            await using var rows = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await rows.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                activeIds.Add(rows.GetString(0));
            }
        }
        // With two rows, the table is still consistent if one of them is a paid bill that can
        // yield.
        if (activeIds.Count > 1)
        {
            // A paid bill that can yield the table is ignored; exactly one
            // holding order must remain.
            var holding = new List<string>(activeIds.Count);
            foreach (var activeId in activeIds)
            {
                if (!await IsYieldingPaidBillAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        table.SyncId,
                        activeId,
                        cancellationToken).ConfigureAwait(false))
                {
                    holding.Add(activeId);
                }
            }
            // If both orders yield, or both hold, the table is in conflict; for ids A and B where
            // A yields, holding becomes [B] and B is used.
            if (holding.Count != 1)
            {
                throw new InvalidDataException("The table has conflicting active orders.");
            }
            activeIds = holding;
        }
        // The single holding order must be readable and not pending migration; it becomes the
        // occupant, and the status becomes Occupied unless the table is closed.
        if (activeIds.Count == 1)
        {
            var located = await CurrentOrderStore.ReadAsync(connection, transaction, new LocalCurrentOrderKey(businessId, nodeId, activeIds[0]), cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!located.IsAvailable || located.Current is not { MigrationPending: false })
            {
                throw new InvalidDataException("The active table order is unavailable.");
            }
            snapshot = snapshot with { OccupyingOrderStableSyncId = activeIds[0], Status = snapshot.IsClosed ? "Closed" : "Occupied" };
        }
        else if (snapshot.OccupyingOrderStableSyncId is { } activeId)
        {
            // With no local holder, an occupant left by replay is dropped only when its local
            // record moved to another table or reached a released status. If it is the table's own
            // active order, its revision must also be at least the table's order version.
            var located = await CurrentOrderStore.ReadAsync(connection, transaction, new LocalCurrentOrderKey(businessId, nodeId, activeId), cancellationToken: cancellationToken).ConfigureAwait(false);
            if (located.IsAvailable && located.Current is { MigrationPending: false } current &&
                !(string.Equals(activeId, table.ActiveOrderSyncId, StringComparison.Ordinal) &&
                  (table.OrderVersion is not { } currentVersion || current.Revision < currentVersion)) &&
                (!string.Equals(current.TableStableSyncId, table.SyncId, StringComparison.Ordinal) || IsReleasedTableOrderStatus(current.Status)))
            {
                // Dropping the occupant frees the table unless it is closed.
                snapshot = snapshot with { OccupyingOrderStableSyncId = null, Status = snapshot.IsClosed ? "Closed" : "Free" };
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Runs the check in its own connection and deferred transaction; the transaction is disposed
    /// without a commit.
    /// </summary>
    internal async Task<bool> IsAvailableAsync(
        int businessId,
        string nodeId,
        PosFloorTableV3 table,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId = null,
        Func<string, PosTableBillYieldCandidate?>? signedBill = null)
    {
        await using var connection = await DatabaseService
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        return await IsAvailableAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            table,
            cancellationToken,
            exactRetryOrderStableSyncId,
            signedBill).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the snapshot read, bad inputs or a mismatched transaction return false rather than
    /// throw.
    /// </summary>
    internal async Task<bool> IsAvailableAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        PosFloorTableV3 table,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId = null,
        Func<string, PosTableBillYieldCandidate?>? signedBill = null)
    {
        if (!ReferenceEquals(transaction.Connection, connection) ||
            businessId <= 0 || string.IsNullOrWhiteSpace(nodeId))
        {
            return false;
        }

        table = await ResolveNodeKnownTableAsync(
            businessId,
            nodeId,
            table,
            cancellationToken).ConfigureAwait(false);

        // An inactive table is never available, whatever the orders say.
        if (!table.IsActive)
        {
            return false;
        }

        // This status replays only operational-state entries, so moves and merges in the chain do
        // not change it.
        var status = await ReadCurrentStatusAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            table,
            cancellationToken).ConfigureAwait(false);
        // "Occupied" passes on to the checks below because the holding order may still be a
        // yielding bill; "Closed" and any other status fail here.
        if (status is not ("Free" or "Available" or "Occupied"))
        {
            return false;
        }

        string? yieldingLocalOrder = null;
        // Uses the same notion of an active local order as the snapshot read.
        await using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            query.CommandText = """
SELECT order_stable_sync_id
FROM hybrid_edge_local_current_orders
WHERE business_id = $business AND node_id = $node
  AND table_stable_sync_id = $table
  AND (is_invalidated <> 0 OR migration_pending <> 0 OR
       status COLLATE NOCASE NOT IN
           ('Completed', 'Cancelled', 'Refunded', 'PartiallyRefunded', 'Merged'))
LIMIT 2;
""";
            query.Parameters.AddWithValue("$business", businessId);
            query.Parameters.AddWithValue("$node", nodeId);
            query.Parameters.AddWithValue("$table", table.SyncId);

            await using var rows = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var activeIds = new List<string>(2);
            while (await rows.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                activeIds.Add(rows.GetString(0));
                // Reading stops at two rows, which is enough to tell one holder from a conflict.
                if (activeIds.Count > 1)
                {
                    break;
                }
            }
            // A single active order that is a yielding paid bill does not block the table; it is
            // remembered for the checks below.
            if (activeIds.Count == 1 &&
                await IsYieldingPaidBillAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    table.SyncId,
                    activeIds[0],
                    cancellationToken).ConfigureAwait(false))
            {
                yieldingLocalOrder = activeIds[0];
            }
            else if (activeIds.Count > 0)
            {
                // Any other active local order blocks the table, with one exception: a single row
                // that is the exact retry order, on a table with no recorded active order or order
                // version. Two rows always return false.
                return activeIds.Count == 1 &&
                       table.ActiveOrderSyncId is null &&
                       table.OrderVersion is null &&
                       exactRetryOrderStableSyncId is not null &&
                       string.Equals(activeIds[0], exactRetryOrderStableSyncId, StringComparison.Ordinal);
            }
        }

        // The remaining checks concern the order the table itself records as active.
        var previousOrder = table.ActiveOrderSyncId;
        if (previousOrder is null)
        {
            // With no recorded order, the table is available if a yielding local order was found,
            // or if it has no order version and reads Free or Available.
            return yieldingLocalOrder is not null ||
                   (table.OrderVersion is null &&
                    status is "Free" or "Available");
        }
        // The recorded order is the yielding local order, which already passed the yield rule.
        if (string.Equals(previousOrder, yieldingLocalOrder, StringComparison.Ordinal))
        {
            return true;
        }

        var located = await CurrentOrderStore.ReadAsync(
            connection,
            transaction,
            new LocalCurrentOrderKey(businessId, nodeId, previousOrder),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Without a local record, only the signed bill can decide, and only when no yielding local
        // order was found; a null callback or a null candidate gives false.
        if (!located.IsAvailable || located.Current is null)
        {
            return yieldingLocalOrder is null &&
                   signedBill?.Invoke(previousOrder) is { } signedCurrent &&
                   PosTableBillYieldRule.CanYield(signedCurrent);
        }
        var current = located.Current;
        // The local record must not be pending migration and must be at least as new as the
        // table's order version; table version 4 with local revision 3 gives false, as does a
        // table with no order version.
        if (current is null ||
            current.MigrationPending ||
            table.OrderVersion is not { } previousVersion ||
            current.Revision < previousVersion)
        {
            return false;
        }
        // Available when the order has moved to another table, reached a released status, or is
        // itself a yielding paid bill.
        return !string.Equals(current.TableStableSyncId, table.SyncId, StringComparison.Ordinal) ||
               IsReleasedTableOrderStatus(current.Status) ||
               (yieldingLocalOrder is null &&
                await IsYieldingPaidBillAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    table.SyncId,
                    previousOrder,
                    cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Builds a yield candidate from the local order's operational projection, its account-transfer
    /// marker and whether it sits on this table, then applies the yield rule. An order that cannot
    /// be projected is treated as not yielding.
    /// </summary>
    private async Task<bool> IsYieldingPaidBillAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string tableSyncId,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        var located = await CurrentOrderStore.ReadAsync(
            connection,
            transaction,
            new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!LocalCurrentOrderStore.TryCreateOperationalProjection(located, out var order) ||
            order is null)
        {
            return false;
        }
        // The order counts as transferred when the marker read returns any id for it.
        var transferred = (await HybridEdgeCustomerAccountTransferMarkerV1
            .ReadTransferredOrderIdsAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                [orderStableSyncId],
                cancellationToken).ConfigureAwait(false)).Count != 0;
        return PosTableBillYieldRule.CanYield(new PosTableBillYieldCandidate(
            order.Status,
            order.AmountDue,
            transferred,
            string.Equals(order.TableStableSyncId, tableSyncId, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Returns a lookup over the open orders in a signed floor payload, used as the fallback when
    /// no local order record exists. Two open orders with the same id make SingleOrDefault throw
    /// rather than return null.
    /// </summary>
    internal static Func<string, PosTableBillYieldCandidate?> SignedBillsFrom(
        PosFloorPayloadV3 payload,
        string trustedPayloadSha256,
        string tableSyncId) =>
        orderStableSyncId =>
        {
            var order = payload.OrderDetails.Data?.OpenOrders.SingleOrDefault(
                order => string.Equals(order.SyncId, orderStableSyncId, StringComparison.Ordinal));
            if (order is null)
            {
                return null;
            }
            try
            {
                // A mapping failure returns null, which IsAvailableAsync treats as not yielding.
                // The transfer flag is set only when HasActiveCustomerAccountCharge is true, so
                // null counts as false.
                var snapshot = PosFloorOpenOrderSnapshotMapper
                    .MapTrustedOrder(order, trustedPayloadSha256);
                return new PosTableBillYieldCandidate(
                    snapshot.Status,
                    snapshot.AmountDue,
                    order.HasActiveCustomerAccountCharge == true,
                    string.Equals(order.TableSyncId, tableSyncId, StringComparison.Ordinal));
            }
            catch (PosFloorOpenOrderSnapshotMappingException)
            {
                return null;
            }
        };

    /// <summary>
    /// The same five released statuses as the SQL, but matched ordinally and case-sensitively here,
    /// whereas the SQL uses NOCASE.
    /// </summary>
    private static bool IsReleasedTableOrderStatus(string status) =>
        status is "Completed" or "Cancelled" or "Refunded" or "PartiallyRefunded" or "Merged";

    /// <summary>
    /// Derives the status from the table plus operational-state entries only, in the order the
    /// chain returns them, without sorting.
    /// </summary>
    private async Task<string> ReadCurrentStatusAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        PosFloorTableV3 table,
        CancellationToken cancellationToken)
    {
        var status = table.IsClosed ? "Closed" : table.Status;
        var version = table.OccupancyVersion;
        foreach (var entry in await OverlayStore.ReadActiveChainAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "table",
            table.SyncId,
            cancellationToken,
            false,
            false,
            null).ConfigureAwait(false))
        {
            // Moves, merges and other commands are ignored for status purposes.
            if (entry.CommandType != "table.operational-state-changed")
            {
                continue;
            }
            // Operational entries must carry the expected payload kind and target this table, or
            // the whole read fails.
            if (entry.PayloadKind != "pos-table-operational-state-v1" ||
                entry.AggregateType != "table" ||
                entry.AggregateId != table.SyncId)
            {
                throw new InvalidDataException("The local table state is invalid.");
            }
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var operational = HybridEdgePosTableOperationalStateOverlayPayloadV2.Parse(payload);
                if (operational.OperationId != entry.OperationId ||
                    operational.TableStableSyncId != table.SyncId ||
                    operational.PreviousTableVersion != entry.PreviousAggregateVersion ||
                    operational.ResultingTableVersion != entry.ResultingAggregateVersion ||
                    operational.CommandSha256 != entry.CommandSha256 ||
                    operational.KernelResultSha256 != entry.ResultSha256)
                {
                    throw new InvalidDataException("The local table state is invalid.");
                }
                var operationalResulting = operational.ResultingTableVersion;
                // Entries at or below the table's own version are already reflected in its status.
                if (operationalResulting <= table.OccupancyVersion) continue;
                // Applied versions must strictly increase: with table version 3 and 5 already
                // applied, a later entry resulting in 4 or 5 throws.
                if (operationalResulting <= version)
                {
                    throw new InvalidDataException("The local table state is out of order.");
                }
                version = operationalResulting;
                status = operational.ResultingStatus;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        }
        return status;
    }

    /// <summary>
    /// Wraps a journal side effect in an admission check bound to this table and optional signed
    /// bill lookup.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect Guard(
        PosFloorTableV3 table,
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner,
        Func<string, PosTableBillYieldCandidate?>? signedBill = null) =>
        new TableAdmission(this, table, inner, signedBill);

    /// <summary>
    /// Side effect that admits a command only while the table is available, then runs the wrapped
    /// side effect.
    /// </summary>
    private sealed class TableAdmission : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeCurrentTableAvailability Availability;
        private readonly PosFloorTableV3 Table;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect Inner;
        private readonly Func<string, PosTableBillYieldCandidate?>? SignedBill;

        public TableAdmission(
            HybridEdgeCurrentTableAvailability availability,
            PosFloorTableV3 table,
            IHybridEdgeCommandJournalV2TransactionalSideEffect inner,
            Func<string, PosTableBillYieldCandidate?>? signedBill)
        {
            Availability = availability;
            Table = table;
            Inner = inner;
            SignedBill = signedBill;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // Exact duplicates bypass the check; every other command must pass it in the same
            // transaction, and no retry order id is passed here.
            if (!context.IsExactDuplicate &&
                !await Availability.IsAvailableAsync(
                    connection,
                    transaction,
                    context.Command.BusinessId,
                    context.Command.NodeId,
                    Table,
                    cancellationToken,
                    signedBill: SignedBill).ConfigureAwait(false))
            {
                // Throwing here stops the inner side effect from running.
                throw new InvalidDataException("The current local table is occupied or unavailable.");
            }
            await Inner.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
