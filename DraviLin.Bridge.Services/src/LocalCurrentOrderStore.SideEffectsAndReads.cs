/*
 * Builds the journal side effects that keep a local SQLite copy of current orders in step with
 * accepted commands, and serves reads of that copy. CreateAsync inspects a verified command and
 * returns a refund or overlay materialization, a not-materialized invalidation, or null when the
 * command leaves the copy alone. The Create* factories validate keys, revisions and reasons first,
 * then wrap them with `this` in side-effect objects that later run against the journal's
 * connection and transaction. Read methods validate keys and delegate to ReadCoreAsync, on a
 * caller's connection or one they open. Per-order ikram data is kept as JSON in
 * local_node_metadata and attached to item facts by stable sync id.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore
    , ILocalCurrentOrderHistoryCursorStore
    , ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Deletes the order's ikram metadata row inside the caller's transaction. If no row exists for
    /// the key, the DELETE matches nothing and no error is raised.
    /// </summary>
    private static async Task DeleteComplimentaryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            // Microsoft.Data.Sqlite rejects a command run on a connection with a pending
            // transaction unless the command is enlisted in it, so the transaction is assigned
            // before execution.
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
            AddParameter(command, "$key", ComplimentaryMetadataKey(key));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Overlays stored ikram snapshots onto item facts, matched by ordinal OrderItemStableSyncId.
    /// Items without an entry keep their value, and entries for ids not among the items are
    /// ignored. For example, items A, B, C with stored entries B and D give A, C unchanged, B with
    /// the stored snapshot, and D dropped. With no metadata row, the input array is returned as is.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderItemFact>> AttachComplimentaryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderItemFact> items,
        CancellationToken cancellationToken)
    {
        string? serialized;
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
            AddParameter(command, "$key", ComplimentaryMetadataKey(key));
            // ExecuteScalar yields null when no row matches and DBNull for a NULL value. The `as
            // string` turns both, and any non-text value, into null, which means no record.
            serialized = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }

        if (serialized is null)
        {
            return items;
        }

        // The size bound is checked before deserializing, so an oversized value is rejected
        // without being parsed.
        if (serialized.Length > MaximumComplimentaryMetadataBytes)
        {
            throw InvalidCurrentRow("The local ikram record exceeds its bound.");
        }

        ComplimentaryRecord? record;
        try
        {
            // Deserializing the JSON literal null gives a null record. That case is caught by the
            // Items check below, not here.
            record = System.Text.Json.JsonSerializer.Deserialize<ComplimentaryRecord>(serialized, ComplimentaryJsonOptions);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Parse failures are rethrown as the same invalid-row error used for structural
            // problems, with the JSON exception passed along.
            throw InvalidCurrentRow("The local ikram record is invalid.", ex);
        }

        var entries = record?.Items;
        // Rejects a missing Items array, any null entry, any entry lacking an id or a
        // Complimentary value, and duplicate ids. For example, two entries with id "x" give a
        // distinct count of 1 against a length of 2. Ruling out duplicates here also keeps
        // ToDictionary below from throwing on a repeated key.
        if (entries is null
            || entries.Any(static entry => entry?.OrderItemStableSyncId is null || entry.Complimentary is null)
            || entries.Select(static entry => entry.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != entries.Length)
        {
            throw InvalidCurrentRow("The local ikram record is invalid.");
        }

        var byItem = entries.ToDictionary(
            static entry => entry.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // ValidateComplimentary runs only for entries that match an item, at the moment they are
        // attached.
        return items.Select(item => byItem.TryGetValue(item.OrderItemStableSyncId, out var entry)
            ? item with { Complimentary = ValidateComplimentary(entry.Complimentary!) }
            : item).ToImmutableArray();
    }

    /// <summary>
    /// Accepts a snapshot only if SelectedOptions is an initialized array with no null option and
    /// all three prices are zero or positive. Zero prices pass. The same instance is returned, not
    /// a copy.
    /// </summary>
    private static PosOpenOrderItemComplimentarySnapshot ValidateComplimentary(
        PosOpenOrderItemComplimentarySnapshot complimentary)
    {
        if (complimentary.SelectedOptions.IsDefault
            || complimentary.UnitPrice < 0
            || complimentary.ExtraChargePerUnit < 0
            || complimentary.TotalPrice < 0
            || complimentary.SelectedOptions.Any(static option => option is null))
        {
            throw InvalidCurrentRow("The local ikram record is invalid.");
        }

        return complimentary;
    }

    /// <summary>
    /// Two nulls compare equal, and one null against a value compares unequal. For two values, the
    /// three prices must match exactly and the option sets must match by SameKernelOptions. A
    /// default SelectedOptions on either side makes the result false even when everything else
    /// matches, and this also keeps default arrays away from SameKernelOptions.
    /// </summary>
    private static bool HasSameComplimentary(
        PosOpenOrderItemComplimentarySnapshot? left,
        PosOpenOrderItemComplimentarySnapshot? right)
    {
        return left is null || right is null
            ? left is null && right is null
            : left.UnitPrice == right.UnitPrice
                && left.ExtraChargePerUnit == right.ExtraChargePerUnit
                && left.TotalPrice == right.TotalPrice
                && !left.SelectedOptions.IsDefault
                && !right.SelectedOptions.IsDefault
                && HybridEdgeOptionSetV1.SameKernelOptions(left.SelectedOptions, right.SelectedOptions);
    }

    /// <summary>
    /// Per-instance maps safe for concurrent access. The string-keyed maps below compare keys
    /// ordinally, so ids that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<LocalCurrentOrderKey, long> _localWorkDeferrals = new();
    private readonly ConcurrentDictionary<string, string> _cloudCopyRefreshRequested = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _cloudRejectedRefreshRequested = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (DateTimeOffset RemoteVersion, DateTimeOffset Verified)> _cloudSyncedThrough = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _historySetAside = new(StringComparer.Ordinal);
    /// <summary>
    /// Has a single slot, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _paymentPageSchemaGate = new(1, 1);
    /// <summary>
    /// Only the database service is required. When no aggregate overlay store is given, CreateAsync
    /// falls back to invalidation or null instead of materializing. A missing time provider
    /// defaults to the system clock.
    /// </summary>
    public LocalCurrentOrderStore(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2? aggregateOverlays = null,
        HybridEdgePosOrderDiscountOverlayStoreV2? discountOverlays = null,
        LocalNodeEventBroadcastService? events = null,
        HybridEdgeLocalOperationalClock? operationalClock = null,
        TimeProvider? timeProvider = null)
    {
        _operationalClock = operationalClock;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _aggregateOverlays = aggregateOverlays;
        _discountOverlays = discountOverlays;
        _events = events;
    }
    /// <summary>
    /// Chooses the side effect for one verified command. It returns null for commands that never
    /// touch the local copy, refund materializations for the two refund types, and otherwise an
    /// invalidation that an overlay materialization replaces when overlays are configured.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(SqliteConnection? connection, SqliteTransaction? transaction, HybridEdgeCommandJournalV2VerifiedSideEffectContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // The connection and transaction must be both null or both present, and a present
        // transaction must belong to that connection. A mismatch throws rather than returning
        // null.
        if ((connection is null) != (transaction is null) || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw new InvalidDataException("The local current-order side-effect transaction is invalid.");
        }

        var command = context.Command ?? throw InvalidCurrentRow("The local current-order row is invalid.");
        // These commands yield no side effect: non-order aggregates, commands carrying a BranchId,
        // order creation, receipt print requests, and commands whose expected version is missing,
        // negative, or long.MaxValue.
        if (!string.Equals(command.AggregateType, "order", StringComparison.Ordinal)
            || command.BranchId is not null
            || string.Equals(command.CommandType, "order.created", StringComparison.Ordinal)
            || string.Equals(command.CommandType, "receipt.print-requested", StringComparison.Ordinal)
            || command.ExpectedAggregateVersion is not { } expectedRevision
            || expectedRevision < 0
            || expectedRevision == long.MaxValue)
        {
            return null;
        }

        var key = new LocalCurrentOrderKey(
            command.BusinessId,
            command.NodeId,
            command.AggregateId);
        // This and the payment.refunded check run before the payment-or-refund filter below. With
        // overlays configured, these two types are therefore materialized and never reach that
        // filter.
        if (string.Equals(command.CommandType, "order.refunded", StringComparison.Ordinal)
            && _aggregateOverlays is not null)
        {
            return new OrderRefundMaterializeSideEffect(
                this,
                key,
                expectedRevision);
        }

        if (string.Equals(command.CommandType, "payment.refunded", StringComparison.Ordinal)
            && _aggregateOverlays is not null)
        {
            return new PaymentRefundMaterializeSideEffect(this, key, expectedRevision);
        }

        // Payment and refund mutations leave the local copy untouched here, as do post-admission
        // overlay steps when no overlay store is present; they return null so no invalidation is
        // scheduled for them. With overlays, an overlay step is materialized below, so the copy's
        // revision follows the journal's (the version the read reports) for a later payment.
        if (IsPaymentOrRefundMutation(command.CommandType)
            || (IsPostAdmissionOrderOverlayMutation(command.CommandType) && _aggregateOverlays is null))
        {
            return null;
        }

        // Built even when overlays later replace it, so its key and reason checks still run on
        // every path that reaches here. A command type T yields the reason
        // local_current_not_materialized:T.
        var invalidate = CreateInvalidateTransactionalSideEffect(
            key,
            expectedRevision,
            $"local_current_not_materialized:{command.CommandType}",
            migrationPending: false);
        if (_aggregateOverlays is not null)
        {
            LocalCurrentOrderHistoryBatch? baseline = null;
            // A baseline is sought only when a connection is supplied. Without one, the overlay
            // side effect gets a null baseline.
            if (connection is not null)
            {
                var header = await ReadHeaderAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken).ConfigureAwait(false);
                // An unrelated advisory event may arrive before current-order
                // materialization has seen its cloud-correlated mutation.
                // Capture or update the local-only baseline independently.
                if (header is null || (header.IsInvalidated && header.Revision <= expectedRevision))
                {
                    // A baseline is attempted when there is no header row, or when the header is
                    // invalidated at or below the expected revision. For example, an invalidated
                    // header at revision 5 with expected revision 7 qualifies, but one at revision
                    // 9 does not. The attempt may still return null.
                    baseline = TryCreateVerifiedUnpaidBaseline(
                        context,
                        key,
                        expectedRevision);
                }
            }

            invalidate = new OverlayMaterializeSideEffect(
                this,
                key,
                expectedRevision,
                tableMergeBinding: null,
                baseline: baseline);
        }

        return invalidate;
    }

    /// <summary>
    /// Opens a dedicated connection that is disposed after the read and runs without an explicit
    /// transaction.
    /// </summary>
    public async Task<LocalCurrentOrderReadResult> ReadAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default)
    {
        var key = CreateKey(businessId, nodeId, orderStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await ReadAsync(connection, null, key, requiredRevision, cancellationToken)
            .ConfigureAwait(false);
    }

    // Reads every requested order under one SQLite snapshot and one prepared
    // connection.
    public async Task<IReadOnlyList<LocalCurrentOrderReadResult>> ReadManyAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<string> orderStableSyncIds,
        CancellationToken cancellationToken = default)
    {
        // Keys are built before any connection is opened, so a bad id fails without touching the
        // database. An empty list returns early without opening a connection.
        ArgumentNullException.ThrowIfNull(orderStableSyncIds);
        var keys = orderStableSyncIds
            .Select(id => CreateKey(businessId, nodeId, id))
            .ToArray();
        if (keys.Length == 0)
        {
            return [];
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction takes SQLite's read lock at the first read, and every later read
        // in the loop sees that same snapshot. If an exception escapes before the commit,
        // disposing the transaction rolls it back.
        await using var transaction = connection.BeginTransaction(deferred: true);
        using (new ReadCommandBatch(connection))
        {
            // Results come back in input order, one per id. A repeated id is read again and
            // appears again.
            var results = new List<LocalCurrentOrderReadResult>(keys.Length);
            foreach (var key in keys)
            {
                results.Add(await ReadCoreAsync(
                    connection,
                    transaction,
                    key,
                    null,
                    cancellationToken,
                    includeOperationalContext: true).ConfigureAwait(false));
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return results;
        }
    }

    public async Task<IReadOnlyList<LocalCurrentOrderKey>> ReadOperationalOrderKeysAsync(
        int businessId,
        string nodeId,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // The business id must be positive and the node id must pass IsBounded against
        // MaximumHistoryCursorLength. The limit must lie between 1 and MaximumOperationalOrderKeys
        // inclusive.
        if (businessId <= 0 || !IsBounded(nodeId, MaximumHistoryCursorLength))
        {
            throw new ArgumentException("The local current-order key scope is invalid.");
        }

        if (limit is < 1 || limit > MaximumOperationalOrderKeys)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            // Excludes invalidated rows and the four terminal statuses, matched
            // case-insensitively. Listed active statuses sort first, then the most recently
            // updated rows, with the id as a final tiebreak so equal timestamps still come back in
            // a fixed order. For example, with limit 2 and rows Pending (older), Ready (newer) and
            // an unlisted status (newest), the result is Ready, then Pending.
            command.CommandText =
                """
                SELECT order_stable_sync_id
                FROM hybrid_edge_local_current_orders
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND is_invalidated = 0 AND status COLLATE NOCASE NOT IN ('Completed', 'Cancelled', 'Refunded', 'Merged')
                ORDER BY CASE
                    WHEN status IN (
                        $statusNew,
                        $statusPending,
                        $statusProcessing,
                        $statusInProgress,
                        $statusReady,
                        $statusPaid,
                        $statusPartiallyPaid) THEN 0
                    ELSE 1
                END,
                updated_at_utc DESC,
                order_stable_sync_id
                LIMIT $limit;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$statusNew", "New");
            AddParameter(command, "$statusPending", "Pending");
            AddParameter(command, "$statusProcessing", "Processing");
            AddParameter(command, "$statusInProgress", "InProgress");
            AddParameter(command, "$statusReady", "Ready");
            AddParameter(command, "$statusPaid", "Paid");
            AddParameter(command, "$statusPartiallyPaid", "PartiallyPaid");
            AddParameter(command, "$limit", limit);
            var keys = new List<LocalCurrentOrderKey>(limit);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var key = new LocalCurrentOrderKey(
                    businessId,
                    nodeId,
                    reader.GetString(0));
                // Each id read back passes ValidateKey, so a stored id that fails key validation
                // throws instead of being returned.
                keys.Add(ValidateKey(key));
            }

            return keys.AsReadOnly();
        }
    }

    public async Task<IReadOnlyList<LocalCurrentOrderKey>?> ReadOperationalTableOrderKeysAsync(
        int businessId,
        string nodeId,
        string tableStableSyncId,
        CancellationToken cancellationToken = default)
    {
        // CreateKey is called with the table id in the order-id slot only to validate the
        // arguments. Its result is discarded.
        CreateKey(businessId, nodeId, tableStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText =
                """
                SELECT order_stable_sync_id
                FROM hybrid_edge_local_current_orders
                WHERE business_id = $businessId AND node_id = $nodeId
                  AND table_stable_sync_id = $tableId
                  AND is_invalidated = 0 AND status COLLATE NOCASE NOT IN ('Completed', 'Cancelled', 'Refunded', 'Merged')
                ORDER BY order_stable_sync_id LIMIT $limit;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$tableId", tableStableSyncId);
            // The query fetches at most 1025 rows, in id order.
            AddParameter(command, "$limit", 1025);
            var keys = new List<LocalCurrentOrderKey>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                keys.Add(ValidateKey(new LocalCurrentOrderKey(
                    businessId,
                    nodeId,
                    reader.GetString(0))));
                if (keys.Count > MaximumOperationalOrderKeys)
                {
                    // Returns null as soon as the count passes MaximumOperationalOrderKeys. This
                    // is distinct from an empty list, which means the table has no open orders.
                    return null;
                }
            }

            return keys;
        }
    }

    /// <summary>
    /// Runs on the caller's connection and optional transaction. A supplied transaction must belong
    /// to that connection, and the key is validated before the read.
    /// </summary>
    public async Task<LocalCurrentOrderReadResult> ReadAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        LocalCurrentOrderKey key,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (transaction is not null && !ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current-order transaction belongs to another connection.",
                nameof(transaction));
        }

        key = ValidateKey(key);
        return await ReadCoreAsync(
            connection,
            transaction,
            key,
            requiredRevision,
            cancellationToken,
            includeOperationalContext: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the public overload, this one takes no transaction and skips the null and ownership
    /// checks on the connection. It still validates the key.
    /// </summary>
    internal Task<LocalCurrentOrderReadResult> ReadAsync(
        SqliteConnection connection,
        LocalCurrentOrderKey key,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default)
    {
        return ReadCoreAsync(
            connection,
            transaction: null,
            ValidateKey(key),
            requiredRevision,
            cancellationToken,
            includeOperationalContext: true);
    }
    /// <summary>
    /// Validates the whole accepted write up front, so an invalid write throws here rather than
    /// when the journal later runs the side effect.
    /// </summary>
    public IHybridEdgeCommandJournalV2TransactionalSideEffect CreateApplyAcceptedTransactionalSideEffect(
        LocalCurrentOrderAcceptedWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        ValidateAcceptedWrite(write);
        return new AcceptedSideEffect(this, write);
    }

    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateTransactionalSideEffect(
        LocalCurrentOrderAcceptedWrite write)
        => CreateApplyAcceptedTransactionalSideEffect(write);

    /// <summary>
    /// Expected revision 0 is accepted here, unlike the table-merge factories, which require a
    /// strictly positive revision on both legs.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateMaterializeTransactionalSideEffect(
        LocalCurrentOrderKey key,
        long expectedRevision)
    {
        ValidateKey(key);
        if (expectedRevision is < 0 or long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        }

        return new OverlayMaterializeSideEffect(
            this,
            key,
            expectedRevision,
            tableMergeBinding: null,
            baseline: null);
    }

    // Full-cart table-merge admission has exactly two local effects in one
    // command savepoint, with the target occupying the second slot.
    // Each leg keeps its own immutable key and CAS revision.
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateMaterializeTableMergeTransactionalSideEffect(
        LocalCurrentOrderTableMergeBindingV1 binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ValidateKey(binding.SourceKey);
        ValidateKey(binding.TargetKey);
        // Both legs must carry a revision of at least 1, and neither may be long.MaxValue.
        if (binding.ExpectedSourceRevision <= 0
            || binding.ExpectedSourceRevision == long.MaxValue
            || binding.ExpectedTargetRevision <= 0
            || binding.ExpectedTargetRevision == long.MaxValue)
        {
            throw InvalidCurrentRow(
                "The table-merge current-order materialization binding is invalid.");
        }

        // Each leg receives the same binding, so either materialization can see the other order's
        // key and revision.
        return new CompositeSideEffect(
            new OverlayMaterializeSideEffect(
                this,
                binding.SourceKey,
                binding.ExpectedSourceRevision,
                binding,
                baseline: null),
            new OverlayMaterializeSideEffect(
                this,
                binding.TargetKey,
                binding.ExpectedTargetRevision,
                binding,
                baseline: null));
    }

    /// <summary>
    /// Either argument may itself be composite, so more than two effects can be chained by nesting.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect ComposeTransactionalSideEffects(
        IHybridEdgeCommandJournalV2TransactionalSideEffect first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        return new CompositeSideEffect(first, second);
    }

    /// <summary>
    /// Builds the revision-1 write for a newly created order from PreviousRevision 0. Every item
    /// line starts at 0m, and the payment and refund ledgers start empty and Known. When the result
    /// has stock intents, stock state is Unknown and the stock references are a default array;
    /// otherwise the state is Known with an empty array. An explicit resultSha256 wins over the
    /// result's own hash.
    /// </summary>
    internal static LocalCurrentOrderAcceptedWrite CreateGenesisWrite(
        LocalCurrentOrderKey key,
        PosOrderCreateResult result,
        string? resultSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Accepted || result.ResultingOrder is not { } orderSnapshot)
        {
            throw InvalidCurrentRow(
                "An accepted order-created result with a complete order snapshot is required.");
        }

        // ToDictionary throws on a repeated item id, so a snapshot with duplicate item ids cannot
        // produce a genesis write.
        var lines = orderSnapshot.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            static _ => (decimal?)0m,
            StringComparer.Ordinal);
        var snapshot = FromOpenOrder(
            key,
            orderSnapshot,
            lines,
            migrationPending: false,
            paymentLedgerState: LocalCurrentOrderFactState.Known,
            refundLedgerState: LocalCurrentOrderFactState.Known,
            stockMovementState: result.StockIntents.IsDefaultOrEmpty
                ? LocalCurrentOrderFactState.Known
                : LocalCurrentOrderFactState.Unknown,
            stockRefByItemId: null);
        var payments = ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty;
        var refunds = ImmutableArray<LocalCurrentOrderRefundLedgerFact>.Empty;
        return new LocalCurrentOrderAcceptedWrite(
            key,
            PreviousRevision: 0L,
            snapshot,
            RequireResultSha(resultSha256 ?? result.DeterministicResultHash),
            payments,
            refunds,
            result.StockIntents.IsDefaultOrEmpty
                ? ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty
                : default);
    }

    internal static LocalCurrentOrderAcceptedWrite CreateAcceptedWriteFromOrderCreate(
        LocalCurrentOrderKey key,
        PosOrderCreateResult result,
        string? resultSha256 = null)
        => CreateGenesisWrite(key, result, resultSha256);

    /// <summary>
    /// Builds the genesis write and then passes it through the same validation as any accepted
    /// write.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateApplyAcceptedTransactionalSideEffect(
            LocalCurrentOrderKey key,
            PosOrderCreateResult result,
            string? resultSha256 = null)
    {
        return CreateApplyAcceptedTransactionalSideEffect(
            CreateGenesisWrite(key, result, resultSha256));
    }

    internal ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect>
        CreateApplyAcceptedTransactionalSideEffectAsync(
            LocalCurrentOrderAcceptedWrite write,
            CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the synchronous construction, and the result is
        // wrapped in an already-completed ValueTask.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(
            CreateApplyAcceptedTransactionalSideEffect(write));
    }

    internal ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect>
        CreateApplyAcceptedTransactionalSideEffectAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderAcceptedWrite write,
            CancellationToken cancellationToken = default)
    {
        // The connection and transaction are only checked for presence and ownership. The write
        // itself never uses them.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current-order transaction belongs to another connection.",
                nameof(transaction));
        }

        // It awaits no asynchronous work before returning, so the
        // rowid and CAS observations cannot cross a transaction-lock boundary.
        return CreateApplyAcceptedTransactionalSideEffectAsync(write, cancellationToken);
    }
    /// <summary>
    /// Expected revision 0 is allowed. The reason goes through RequireText with a 256-character
    /// limit before it is stored in the side effect.
    /// </summary>
    public IHybridEdgeCommandJournalV2TransactionalSideEffect CreateInvalidateTransactionalSideEffect(
        LocalCurrentOrderKey key,
        long expectedRevision,
        string reason,
        bool migrationPending = false)
    {
        ValidateKey(key);
        if (expectedRevision is < 0 or long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        }

        var normalizedReason = RequireText(reason, nameof(reason), maximumLength: 256);
        return new InvalidateSideEffect(
            this,
            key,
            expectedRevision,
            normalizedReason,
            migrationPending);
    }

    public IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateInvalidateTableMergeTargetTransactionalSideEffect(
            LocalCurrentOrderTableMergeBindingV1 binding,
            string reason,
            bool migrationPending = false)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ValidateKey(binding.SourceKey);
        ValidateKey(binding.TargetKey);
        // Besides positive revisions, source and target must share a business and a node and must
        // name different orders. For example, a binding whose source and target have the same
        // order id is rejected.
        if (binding.ExpectedSourceRevision is <= 0 or long.MaxValue
            || binding.ExpectedTargetRevision is <= 0 or long.MaxValue
            || binding.SourceKey.BusinessId != binding.TargetKey.BusinessId
            || !string.Equals(binding.SourceKey.NodeId, binding.TargetKey.NodeId, StringComparison.Ordinal)
            || string.Equals(
                binding.SourceKey.OrderStableSyncId,
                binding.TargetKey.OrderStableSyncId,
                StringComparison.Ordinal))
        {
            throw InvalidCurrentRow(
                "The local current-order table-merge target binding is invalid.");
        }

        var normalizedReason = RequireText(reason, nameof(reason), maximumLength: 256);
        return new TableMergeTargetInvalidateSideEffect(
            this,
            binding,
            normalizedReason,
            migrationPending);
    }

    /// <summary>
    /// Forwards unchanged to CreateInvalidateTransactionalSideEffect, so it follows the same key,
    /// revision and reason rules.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateInvalidateSideEffect(
        LocalCurrentOrderKey key,
        long expectedRevision,
        string reason,
        bool migrationPending = false)
        => CreateInvalidateTransactionalSideEffect(key, expectedRevision, reason, migrationPending);
}
