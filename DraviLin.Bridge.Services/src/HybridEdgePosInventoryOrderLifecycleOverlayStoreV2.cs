/*
 * Stores and reads per-order-item inventory lifecycle overlays in SQLite, writing them as side
 * effects inside a command-journal transaction. The two factory methods return side-effect objects
 * that hold overlays. When their ApplyAsync runs with the caller's connection, transaction and
 * write context, each overlay is checked against the journaled command, then an event row is
 * appended, the per-item head row is advanced, and a realtime event is queued. The read methods
 * return either the current head for an order item or the linked events attached to parent journal
 * entries; each re-hashes the stored canonical payload, compares it with the stored SHA-256 and
 * the requested scope, and only then parses it. Every read has a standalone overload that opens
 * its own connection and a transactional overload that requires the transaction to belong to the
 * given connection, and every payload buffer is zeroed once it has been used.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosInventoryOrderLifecycleOverlayStoreV2
{
    /// <summary>
    /// Connection source used only by the standalone read overloads; the write path and the
    /// transactional reads work on the connection the caller passes in.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    public HybridEdgePosInventoryOrderLifecycleOverlayStoreV2(
        LocalNodeDatabaseService database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Only captures the overlay. Nothing is checked or written until ApplyAsync runs, and the
    /// check against the journaled command happens at that point.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateTransactionalSideEffect(
            HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
        => new TransactionalSideEffect(this, overlay);

    /// <summary>
    /// Unlike the single-overlay factory, the LinkedTransactionalSideEffect constructor validates
    /// the overlay set at once, so an empty set, a null entry or a duplicate operation or
    /// order-item ID throws here rather than at apply time.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateLinkedTransactionalSideEffect(
            HybridEdgeTypedPosCommandV2 parentCommand,
            ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> overlays)
        => new LinkedTransactionalSideEffect(
            this,
            parentCommand,
            overlays);

    /// <summary>
    /// Standalone read. It opens its own connection, runs both migration checks and reads with no
    /// transaction, so it sees only committed data.
    /// </summary>
    internal async Task<HybridEdgePosInventoryOrderLifecycleHeadV2?> ReadHeadAsync(
        int businessId,
        string nodeId,
        string orderItemStableSyncId,
        CancellationToken cancellationToken)
    {
        // Scope is validated before any connection is opened, so bad input fails with
        // ArgumentException without touching the database.
        ValidateScope(businessId, nodeId, orderItemStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        await HybridEdgePosInventoryOrderLifecycleOverlayMigrationV2
            .RequireAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgePosInventoryOrderLifecycleCompositeSchemaMigrationV3
            .RequireAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false);
        return await ReadHeadCoreAsync(
            connection,
            null,
            businessId,
            nodeId,
            orderItemStableSyncId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Transactional overload. It skips the migration checks that the standalone overload performs
    /// and reads within the caller's transaction, so rows that transaction has written but not yet
    /// committed are visible.
    /// </summary>
    internal Task<HybridEdgePosInventoryOrderLifecycleHeadV2?> ReadHeadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderItemStableSyncId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // A transaction from a different connection throws InvalidDataException rather than
        // running a command whose transaction and connection disagree.
        if (!ReferenceEquals(transaction.Connection, connection))
            throw Invalid();
        ValidateScope(
            businessId,
            nodeId,
            orderItemStableSyncId);
        return ReadHeadCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderItemStableSyncId,
            cancellationToken);
    }

    /// <summary>
    /// Shared by both ReadHeadAsync overloads. A null transaction means the command runs outside
    /// any transaction.
    /// </summary>
    private static async Task<HybridEdgePosInventoryOrderLifecycleHeadV2?> ReadHeadCoreAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        int businessId,
        string nodeId,
        string orderItemStableSyncId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The LEFT JOIN keeps a head row even when no journal row shares its business, node and
        // local sequence; transport_state is then NULL and the head is reported as not acked.
        command.CommandText =
            """
            SELECT head.local_sequence, head.payload_sha256,
                   head.payload_canonical_utf8, journal.transport_state
            FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
            LEFT JOIN hybrid_edge_command_v2_journal AS journal
                ON journal.business_id = head.business_id
               AND journal.node_id = head.node_id
               AND journal.local_sequence = head.local_sequence
            WHERE head.business_id = $businessId
              AND head.node_id = $nodeId
              AND head.order_item_id = $orderItemId
            LIMIT 1;
            """;
        Add(command, "$businessId", businessId);
        Add(command, "$nodeId", nodeId);
        Add(
            command,
            "$orderItemId",
            orderItemStableSyncId);
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        // No head row for this business, node and order item yields null rather than an error.
        if (!await reader.ReadAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            return null;
        }
        var localSequence = reader.GetInt64(0);
        var persistedSha = reader.GetString(1);
        // The payload column is read as a byte array so it can be hashed exactly as stored.
        var payload = (byte[])reader[2];
        try
        {
            // The stored bytes are hashed again and compared with the stored hash before parsing.
            // A stored hash that is not 64 lowercase hex characters also fails, because FixedSha
            // returns false for it.
            if (!FixedSha(
                    persistedSha,
                    Sha(payload)))
                throw Invalid();
            var overlay = HybridEdgePosInventoryOrderLifecycleOverlayV2.Parse(
                payload);
            // This rejects a row whose parsed content names a different business or order item
            // than the key it was found under.
            if (overlay.BusinessId != businessId ||
                !string.Equals(
                    overlay.OrderItemStableSyncId,
                    orderItemStableSyncId,
                    StringComparison.Ordinal))
                throw Invalid();
            // The acked flag is true only when the joined journal row exists and its
            // transport_state is exactly "acked"; a NULL or any other state gives false.
            return new HybridEdgePosInventoryOrderLifecycleHeadV2(
                localSequence,
                overlay,
                !reader.IsDBNull(3) &&
                string.Equals(
                    reader.GetString(3),
                    "acked",
                    StringComparison.Ordinal));
        }
        finally
        {
            // Runs on both the success and the throw path. The overlay has already been parsed
            // from the buffer by this point.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Side-effect path for a single overlay: RequireBinding ties the overlay to the journaled
    /// command, then the shared write runs.
    /// </summary>
    private async ValueTask ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        RequireBinding(overlay, context);
        await ApplyVerifiedAsync(
            connection,
            transaction,
            overlay,
            context,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Side-effect path for one overlay of a linked set: the overlay is checked against both the
    /// journaled command and the parent command before the shared write.
    /// </summary>
    private async ValueTask ApplyLinkedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        RequireLinkedBinding(
            parentCommand,
            overlay,
            context);
        await ApplyVerifiedAsync(
            connection,
            transaction,
            overlay,
            context,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Common write for both paths. It inserts the event row, and only when that row is new does it
    /// advance the head and append the realtime event. Every statement runs on the caller's
    /// transaction, so the writes succeed or fail together with that transaction.
    /// </summary>
    private static async ValueTask ApplyVerifiedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        // The migration checks run inside the caller's transaction, before any of the tables below
        // are used.
        await HybridEdgePosInventoryOrderLifecycleOverlayMigrationV2
            .RequireAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgePosInventoryOrderLifecycleCompositeSchemaMigrationV3
            .RequireAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // The same canonical bytes and their hash are stored in both the event row and the head
        // row, so either table can be checked against the payload later.
        var payload = overlay.GetCanonicalJsonUtf8();
        try
        {
            var payloadSha = Sha(payload);
            // The event insert is attempted first; its outcome decides whether this call is a
            // replay.
            var inserted = await InsertEventAsync(
                connection,
                transaction,
                overlay,
                context,
                payload,
                payloadSha,
                cancellationToken).ConfigureAwait(false);
            // An ignored insert means an event row already blocks this one. It must match this
            // overlay and context exactly, and then the method returns without touching the head
            // or publishing again, so a replay neither advances the head twice nor emits a second
            // realtime event.
            if (!inserted)
            {
                await RequireExactEventAsync(
                    connection,
                    transaction,
                    overlay,
                    context,
                    payloadSha,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            await using var head = connection.CreateCommand();
            head.Transaction = transaction;
            // The upsert inserts a head when the item has none. On conflict it updates only when
            // the new local sequence is higher and either the stored version equals
            // previousVersion, or the stored version is lower and the stored head's journal row is
            // acked. Example: stored version 3 at sequence 10, overlay 3 to 4 at sequence 12,
            // updates. The same overlay at sequence 9 changes nothing. An overlay from 5 updates
            // only if the journal row for sequence 10 is acked.
            head.CommandText =
                """
                INSERT INTO hybrid_edge_inventory_lifecycle_heads_v2 (
                    business_id, node_id, order_id, order_item_id,
                    operation_id, local_sequence, lifecycle_version,
                    result_sha256, payload_sha256, payload_canonical_utf8,
                    updated_at_utc)
                VALUES (
                    $businessId, $nodeId, $orderId, $orderItemId,
                    $operationId, $localSequence, $resultingVersion,
                    $resultSha, $payloadSha, $payload, $updatedAtUtc)
                ON CONFLICT (business_id, node_id, order_item_id) DO UPDATE SET
                    order_id = excluded.order_id,
                    operation_id = excluded.operation_id,
                    local_sequence = excluded.local_sequence,
                    lifecycle_version = excluded.lifecycle_version,
                    result_sha256 = excluded.result_sha256,
                    payload_sha256 = excluded.payload_sha256,
                    payload_canonical_utf8 = excluded.payload_canonical_utf8,
                    updated_at_utc = excluded.updated_at_utc
                WHERE (hybrid_edge_inventory_lifecycle_heads_v2.lifecycle_version
                    = $previousVersion
                  OR (hybrid_edge_inventory_lifecycle_heads_v2.lifecycle_version
                        < $previousVersion
                      AND EXISTS (
                          SELECT 1 FROM hybrid_edge_command_v2_journal AS predecessor
                          WHERE predecessor.business_id =
                                    hybrid_edge_inventory_lifecycle_heads_v2.business_id
                            AND predecessor.node_id =
                                    hybrid_edge_inventory_lifecycle_heads_v2.node_id
                            AND predecessor.local_sequence =
                                    hybrid_edge_inventory_lifecycle_heads_v2.local_sequence
                            AND predecessor.transport_state = 'acked')))
                  AND hybrid_edge_inventory_lifecycle_heads_v2.local_sequence
                    < excluded.local_sequence;
                """;
            // BindCommon supplies every parameter the upsert refers to, including $previousVersion
            // for the conflict condition.
            BindCommon(
                head,
                overlay,
                context,
                payload,
                payloadSha);
            // A fresh insert or an allowed update affects exactly one row. Zero rows means the
            // conflict condition rejected the update, and the throw stops the event and the head
            // from being written as out of step.
            if (await head.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The inventory lifecycle overlay is not monotonic.");
            }
            // Both binding checks require overlay.BranchId to equal the command's integer BranchId
            // in invariant form, so this parse reads back that same integer, and a null branch
            // stays null.
            var branchId = overlay.BranchId is null
                ? (int?)null
                : int.Parse(
                    overlay.BranchId,
                    CultureInfo.InvariantCulture);
            // The realtime event is appended on the same transaction with the payload hash
            // attached. It is reached only for a newly inserted event, never for a replay.
            await LocalNodeDurableEventStore.AppendLocalOperationAsync(
                connection,
                transaction,
                new LocalNodeRealtimeEvent(
                    "order",
                    "inventory-availability",
                    overlay.OrderItemStableSyncId,
                    overlay.OperationStableSyncId,
                    overlay.BusinessId,
                    branchId,
                    context.Command.NodeId,
                    context.Command.DeviceId,
                    context.Command.UserId,
                    "inventory.order-stock-lifecycle",
                    overlay.PreviousLifecycleVersion.ToString(CultureInfo.InvariantCulture),
                    context.LocalSequence,
                    overlay.OccurredAtUtc,
                    overlay.OccurredAtUtc,
                    0),
                publish: true,
                payloadCanonicalHash: payloadSha,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The canonical buffer is cleared whether the write succeeded, was a replay, or threw.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Returns true when the row was added and false when INSERT OR IGNORE skipped it because of a
    /// constraint conflict; any other failure throws.
    /// </summary>
    private static async Task<bool> InsertEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        byte[] payload,
        string payloadSha,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT OR IGNORE INTO hybrid_edge_inventory_lifecycle_events_v2 (
                operation_id, receipt_id, local_sequence, business_id,
                node_id, order_id, order_item_id,
                previous_lifecycle_version, resulting_lifecycle_version,
                command_sha256, result_sha256, payload_sha256,
                payload_canonical_utf8, created_at_utc)
            VALUES (
                $operationId, $receiptId, $localSequence, $businessId,
                $nodeId, $orderId, $orderItemId,
                $previousVersion, $resultingVersion, $commandSha,
                $resultSha, $payloadSha, $payload, $updatedAtUtc);
            """;
        // created_at_utc receives the $updatedAtUtc value, which is the overlay's OccurredAtUtc in
        // round-trip "O" format.
        BindCommon(command, overlay, context, payload, payloadSha);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows == 1;
    }

    /// <summary>
    /// Requires exactly one existing event row that matches every identity, version and hash
    /// column. Example: a stored row with the same operation ID but resulting version 5, while this
    /// overlay says 4, gives a count of 0 and throws.
    /// </summary>
    private static async Task RequireExactEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        string payloadSha,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT COUNT(*)
            FROM hybrid_edge_inventory_lifecycle_events_v2
            WHERE operation_id = $operationId
              AND receipt_id = $receiptId
              AND local_sequence = $localSequence
              AND business_id = $businessId
              AND node_id = $nodeId
              AND order_id = $orderId
              AND order_item_id = $orderItemId
              AND previous_lifecycle_version = $previousVersion
              AND resulting_lifecycle_version = $resultingVersion
              AND command_sha256 = $commandSha
              AND result_sha256 = $resultSha
              AND payload_sha256 = $payloadSha;
            """;
        // The query compares payloads only through payload_sha256, so an empty array stands in for
        // the $payload parameter that BindCommon always adds.
        BindCommon(
            command,
            overlay,
            context,
            Array.Empty<byte>(),
            payloadSha);
        // COUNT(*) comes back as an integer scalar, which is converted with the invariant culture
        // before the check.
        var count = Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        if (count != 1)
            throw Invalid();
    }

    /// <summary>
    /// One binding routine for the event insert, the exact-match query and the head upsert, so all
    /// three see identical values. Receipt, local sequence and node come from the write context;
    /// the other values come from the overlay.
    /// </summary>
    private static void BindCommon(
        SqliteCommand command,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        byte[] payload,
        string payloadSha)
    {
        Add(command, "$operationId", overlay.OperationStableSyncId);
        Add(command, "$receiptId", context.ReceiptId);
        Add(command, "$localSequence", context.LocalSequence);
        Add(command, "$businessId", overlay.BusinessId);
        Add(command, "$nodeId", context.Command.NodeId);
        Add(command, "$orderId", overlay.OrderStableSyncId);
        Add(command, "$orderItemId", overlay.OrderItemStableSyncId);
        Add(
            command,
            "$previousVersion",
            overlay.PreviousLifecycleVersion);
        Add(
            command,
            "$resultingVersion",
            overlay.ResultingLifecycleVersion);
        Add(command, "$commandSha", overlay.CommandSha256);
        Add(command, "$resultSha", overlay.KernelResultSha256);
        Add(command, "$payloadSha", payloadSha);
        Add(command, "$payload", payload);
        // The round-trip "O" format keeps the full DateTime value, including its kind.
        Add(
            command,
            "$updatedAtUtc",
            overlay.OccurredAtUtc.ToString("O"));
    }

    /// <summary>
    /// Ties a single overlay to the journaled command. The command must be an
    /// inventory.order-stock-lifecycle command on an order-item-inventory aggregate, with the same
    /// business, operation ID, order item and branch, and its expected aggregate version must equal
    /// the overlay's previous lifecycle version.
    /// </summary>
    private static void RequireBinding(
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context)
    {
        var command = context.Command;
        // Exact duplicates and non-positive sequences are rejected outright. In the branch
        // comparison, command BranchId 7 becomes "7" and must equal overlay.BranchId exactly, so
        // "07" fails; a null on both sides passes.
        if (context.IsExactDuplicate ||
            context.LocalSequence <= 0 ||
            command.CommandType != "inventory.order-stock-lifecycle" ||
            command.AggregateType != "order-item-inventory" ||
            command.BusinessId != overlay.BusinessId ||
            !string.Equals(
                command.OperationId,
                overlay.OperationStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                command.AggregateId,
                overlay.OrderItemStableSyncId,
                StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion !=
                overlay.PreviousLifecycleVersion ||
            command.BranchId?.ToString(CultureInfo.InvariantCulture)
                != overlay.BranchId)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Ties one overlay of a linked set to the journaled command and to the parent command. Here
    /// the command's aggregate is the order, not the order item, and the overlay's operation ID has
    /// to be the one derived from the parent operation, the item and the action.
    /// </summary>
    private static void RequireLinkedBinding(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        HybridEdgeCommandJournalV2TransactionalWriteContext context)
    {
        var command = context.Command;
        // Only these parent command types may carry linked inventory overlays. Any other type
        // leaves parentIsItemWorkflow false and fails the check below.
        var parentIsItemWorkflow = command.CommandType is
            "order.created" or
            "order.item-status-changed" or
            "kitchen.item-workflow" or
            "delivery.lifecycle" or
            "order.menu-amended" or
            "order.item-cancelled" or
            "order.refunded" or
            "order.item-added" or
            "order.item-quantity-updated" or
            "order.item-options-replaced";
        string strategyOperationId;
        try
        {
            // Derivation errors are rethrown as the same InvalidDataException as every other
            // binding failure, so callers see a single exception type.
            strategyOperationId =
                HybridEdgePosLinkedInventoryOperationV2
                    .DeriveOperationId(
                        command.OperationId,
                        overlay.OrderItemStableSyncId,
                        overlay.Action);
        }
        catch (ArgumentException)
        {
            throw Invalid();
        }
        // Besides matching the parent's operation, type, business, branch and aggregate, the
        // command's CreatedAtUtc must equal the overlay's OccurredAtUtc. The BranchId check runs
        // twice: as an int? against the parent, then as invariant text against the overlay.
        if (context.LocalSequence <= 0 ||
            !parentIsItemWorkflow ||
            !string.Equals(
                command.OperationId,
                parentCommand.OperationId,
                StringComparison.Ordinal) ||
            !string.Equals(
                command.CommandType,
                parentCommand.CommandType,
                StringComparison.Ordinal) ||
            command.BusinessId != overlay.BusinessId ||
            command.BusinessId != parentCommand.BusinessId ||
            command.BranchId != parentCommand.BranchId ||
            !string.Equals(
                command.AggregateId,
                overlay.OrderStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                command.AggregateId,
                parentCommand.AggregateId,
                StringComparison.Ordinal) ||
            !string.Equals(
                strategyOperationId,
                overlay.OperationStableSyncId,
                StringComparison.Ordinal) ||
            command.CreatedAtUtc != overlay.OccurredAtUtc ||
            command.BranchId?.ToString(CultureInfo.InvariantCulture)
                != overlay.BranchId)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Accepts a positive business ID, a node ID of 1 to 128 characters, and an order-item ID in
    /// GUID "D" form that is not all zeros. For example, businessId 0 or a 129-character node ID
    /// throws ArgumentException.
    /// </summary>
    private static void ValidateScope(
        int businessId,
        string nodeId,
        string orderItemStableSyncId)
    {
        if (businessId <= 0 ||
            nodeId is null ||
            nodeId.Length == 0 ||
            nodeId.Length > 128 ||
            !Guid.TryParseExact(
                orderItemStableSyncId,
                "D",
                out var parsed) ||
            parsed == Guid.Empty)
        {
            throw new ArgumentException(
                "Inventory lifecycle overlay scope is invalid.");
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, which is the only form IsSha accepts, so hashes
    /// computed here always pass FixedSha's format check.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value)
        => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Returns false rather than throwing when either side is malformed. Well-formed values are
    /// decoded to 32 bytes each and compared with FixedTimeEquals.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!IsSha(left) || !IsSha(right))
            return false;
        var leftBytes = Convert.FromHexString(left);
        var rightBytes = Convert.FromHexString(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            // The decoded copies are cleared even after the comparison has returned.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Only lowercase hex digits pass, so a hash stored with uppercase letters fails the comparison
    /// even when it has the same value.
    /// </summary>
    private static bool IsSha(string? value)
        => value is { Length: 64 } &&
            value.All(static character =>
                character is >= 'a' and <= 'f' or >= '0' and <= '9');

    /// <summary>
    /// AddWithValue infers the SQLite type from the runtime value, so byte arrays bind as blobs and
    /// numbers bind as integers.
    /// </summary>
    private static void Add(
        SqliteCommand command,
        string name,
        object value)
        => command.Parameters.AddWithValue(name, value);

    /// <summary>
    /// The exception is returned, not thrown, so call sites write throw Invalid(). Every binding
    /// and integrity failure shares this one message.
    /// </summary>
    private static InvalidDataException Invalid()
        => new("The inventory lifecycle overlay binding is invalid.");

    /// <summary>
    /// Standalone lookup of one linked event, identified by the parent journal operation, the
    /// linked operation and the order item. It opens its own connection and runs both migration
    /// checks.
    /// </summary>
    internal async Task<HybridEdgePosInventoryOrderLifecycleLinkedOperationV2?>
        ReadLinkedOperationAsync(
            int businessId,
            string nodeId,
            string parentOperationStableSyncId,
            string linkedOperationStableSyncId,
            string orderItemStableSyncId,
            CancellationToken cancellationToken)
    {
        ValidateScope(businessId, nodeId, orderItemStableSyncId);
        // Both operation IDs must be canonical lowercase GUIDs before any query runs.
        RequireOperation(parentOperationStableSyncId);
        RequireOperation(linkedOperationStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        await HybridEdgePosInventoryOrderLifecycleOverlayMigrationV2
            .RequireAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgePosInventoryOrderLifecycleCompositeSchemaMigrationV3
            .RequireAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false);
        return await ReadLinkedOperationCoreAsync(
            connection,
            null,
            businessId,
            nodeId,
            parentOperationStableSyncId,
            linkedOperationStableSyncId,
            orderItemStableSyncId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Transactional overload. It performs the same argument checks as the standalone one but no
    /// migration checks, and it reads within the caller's transaction.
    /// </summary>
    internal Task<HybridEdgePosInventoryOrderLifecycleLinkedOperationV2?>
        ReadLinkedOperationAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string parentOperationStableSyncId,
            string linkedOperationStableSyncId,
            string orderItemStableSyncId,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        if (!ReferenceEquals(transaction.Connection, connection))
            throw Invalid();
        ValidateScope(businessId, nodeId, orderItemStableSyncId);
        RequireOperation(parentOperationStableSyncId);
        RequireOperation(linkedOperationStableSyncId);
        return ReadLinkedOperationCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            parentOperationStableSyncId,
            linkedOperationStableSyncId,
            orderItemStableSyncId,
            cancellationToken);
    }

    /// <summary>
    /// Returns every linked inventory event recorded under the given parent journal entries, checks
    /// each against its parent's receipt and local sequence, and sorts the result
    /// deterministically.
    /// </summary>
    internal async Task<
        IReadOnlyList<HybridEdgePosInventoryOrderLifecycleBoundLinkedOperationV2>>
        ReadBoundLinkedOperationsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> parentEntries,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(parentEntries);
        // Beyond the usual checks, the connection must already be open, and nodeId must not be
        // null, empty or whitespace.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            connection.State != ConnectionState.Open ||
            businessId <= 0 ||
            string.IsNullOrWhiteSpace(nodeId) ||
            nodeId.Length > 128)
        {
            throw Invalid();
        }
        // Parent entries are keyed by operation ID with ordinal comparison, so each returned row
        // can be matched back to exactly one parent.
        var parents = new Dictionary<
            string,
            HybridEdgeAggregateOverlayEntryV2>(
            StringComparer.Ordinal);
        foreach (var parent in parentEntries)
        {
            if (parent is null ||
                parent.BusinessId != businessId ||
                !string.Equals(
                    parent.NodeId,
                    nodeId,
                    StringComparison.Ordinal) ||
                parent.LocalSequence <= 0)
            {
                throw Invalid();
            }
            RequireOperation(parent.OperationId);
            // Two parent entries with the same operation ID throw rather than one silently
            // replacing the other.
            if (!parents.TryAdd(parent.OperationId, parent))
                throw Invalid();
        }
        // With no parents the method returns an empty array and sends no query.
        if (parents.Count == 0)
            return Array.Empty<
                HybridEdgePosInventoryOrderLifecycleBoundLinkedOperationV2>();
        var result = new List<
            HybridEdgePosInventoryOrderLifecycleBoundLinkedOperationV2>();
        // This set persists across chunks, so a child operation ID that appears twice anywhere in
        // the result throws, even when it appears under different parents.
        var childOperationIds = new HashSet<string>(StringComparer.Ordinal);
        // Keys are sorted and split into groups of at most 400, so each IN list binds a bounded
        // number of parameters. For example, 900 parents give chunks of 400, 400 and 100.
        foreach (var chunk in parents.Keys.Order(StringComparer.Ordinal)
            .Chunk(400))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Parameter names restart at $parentOperation0 in each chunk, because every chunk uses
            // a new command.
            var parameterNames = chunk.Select((_, index) =>
                $"$parentOperation{index}").ToArray();
            // The event is joined to its journal row on receipt and local sequence, and both
            // tables are filtered on business and node, so events from another scope never match.
            command.CommandText =
                """
                SELECT journal.operation_id,
                       journal.receipt_id,
                       journal.local_sequence,
                       event.operation_id,
                       event.order_item_id,
                       event.payload_sha256,
                       event.command_sha256,
                       event.result_sha256,
                       event.payload_canonical_utf8
                FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                    ON journal.receipt_id = event.receipt_id
                   AND journal.local_sequence = event.local_sequence
                WHERE journal.business_id = $businessId
                  AND journal.node_id = $nodeId
                  AND event.business_id = $businessId
                  AND event.node_id = $nodeId
                  AND journal.operation_id IN (
                """ + string.Join(", ", parameterNames) + """
                )
                ORDER BY journal.local_sequence,
                         journal.operation_id,
                         event.order_item_id,
                         event.operation_id;
                """;
            Add(command, "$businessId", businessId);
            Add(command, "$nodeId", nodeId);
            for (var i = 0; i < chunk.Length; i++)
                Add(command, parameterNames[i], chunk[i]);
            await using var reader = await command.ExecuteReaderAsync(
                cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                var parentOperationId = reader.GetString(0);
                var receiptId = reader.GetString(1);
                var localSequence = reader.GetInt64(2);
                var childOperationId = reader.GetString(3);
                var orderItemId = reader.GetString(4);
                var persistedPayloadSha = reader.GetString(5);
                var persistedCommandSha = reader.GetString(6);
                var persistedResultSha = reader.GetString(7);
                var payload = (byte[])reader.GetValue(8);
                try
                {
                    // Each row must belong to a requested parent whose receipt and local sequence
                    // match, must carry a child operation ID not seen before, and must have a
                    // payload whose hash matches the stored value.
                    if (!parents.TryGetValue(
                            parentOperationId,
                            out var parent) ||
                        localSequence != parent.LocalSequence ||
                        !string.Equals(
                            receiptId,
                            parent.ReceiptId,
                            StringComparison.Ordinal) ||
                        localSequence <= 0 ||
                        !childOperationIds.Add(childOperationId) ||
                        !FixedSha(
                            persistedPayloadSha,
                            Sha(payload)))
                    {
                        throw Invalid();
                    }
                    // Stored IDs go through the same checks as request arguments; a bad order-item
                    // or operation ID throws ArgumentException rather than InvalidDataException.
                    ValidateScope(
                        businessId,
                        nodeId,
                        orderItemId);
                    RequireOperation(childOperationId);
                    var overlay =
                        HybridEdgePosInventoryOrderLifecycleOverlayV2.Parse(
                            payload);
                    // After parsing, the stored command and result hashes and the child operation
                    // and order-item IDs must all agree with the payload's own fields.
                    if (overlay.BusinessId != businessId ||
                        !FixedSha(
                            persistedCommandSha,
                            overlay.CommandSha256) ||
                        !FixedSha(
                            persistedResultSha,
                            overlay.KernelResultSha256) ||
                        !string.Equals(
                            overlay.OperationStableSyncId,
                            childOperationId,
                            StringComparison.Ordinal) ||
                        !string.Equals(
                            overlay.OrderItemStableSyncId,
                            orderItemId,
                            StringComparison.Ordinal))
                    {
                        throw Invalid();
                    }
                    result.Add(
                        new HybridEdgePosInventoryOrderLifecycleBoundLinkedOperationV2(
                            parentOperationId,
                            localSequence,
                            overlay));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(payload);
                }
            }
        }
        // Each chunk's SQL ORDER BY sorts only within that chunk, so the combined list is sorted
        // again here with the same key order: local sequence, parent operation, order item, child
        // operation.
        return result
            .OrderBy(static value => value.LocalSequence)
            .ThenBy(
                static value => value.ParentOperationStableSyncId,
                StringComparer.Ordinal)
            .ThenBy(
                static value => value.Overlay.OrderItemStableSyncId,
                StringComparer.Ordinal)
            .ThenBy(
                static value => value.Overlay.OperationStableSyncId,
                StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Shared by both ReadLinkedOperationAsync overloads. A null transaction means the command runs
    /// outside any transaction.
    /// </summary>
    private static async Task<HybridEdgePosInventoryOrderLifecycleLinkedOperationV2?>
        ReadLinkedOperationCoreAsync(
            SqliteConnection connection,
            SqliteTransaction? transaction,
            int businessId,
            string nodeId,
            string parentOperationStableSyncId,
            string linkedOperationStableSyncId,
            string orderItemStableSyncId,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 2 fetches at most one extra row, which is enough to tell a unique match from an
        // ambiguous one without reading more.
        command.CommandText =
            """
            SELECT event.local_sequence, event.payload_sha256,
                   event.command_sha256, event.result_sha256,
                   event.payload_canonical_utf8
            FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
            INNER JOIN hybrid_edge_command_v2_journal AS journal
                ON journal.receipt_id = event.receipt_id
               AND journal.local_sequence = event.local_sequence
            WHERE journal.operation_id = $parentOperationId
              AND event.operation_id = $linkedOperationId
              AND event.business_id = $businessId
              AND event.node_id = $nodeId
              AND event.order_item_id = $orderItemId
            LIMIT 2;
            """;
        Add(
            command,
            "$parentOperationId",
            parentOperationStableSyncId);
        Add(
            command,
            "$linkedOperationId",
            linkedOperationStableSyncId);
        Add(command, "$businessId", businessId);
        Add(command, "$nodeId", nodeId);
        Add(
            command,
            "$orderItemId",
            orderItemStableSyncId);
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            return null;
        }
        var localSequence = reader.GetInt64(0);
        var persistedPayloadSha = reader.GetString(1);
        var persistedCommandSha = reader.GetString(2);
        var persistedResultSha = reader.GetString(3);
        var payload = (byte[])reader[4];
        try
        {
            // A non-positive sequence or a payload whose hash differs from the stored value is
            // rejected before the bytes are parsed.
            if (localSequence <= 0 ||
                !FixedSha(
                    persistedPayloadSha,
                    Sha(payload)))
            {
                throw Invalid();
            }
            var overlay =
                HybridEdgePosInventoryOrderLifecycleOverlayV2.Parse(
                    payload);
            if (overlay.BusinessId != businessId ||
                !FixedSha(
                    persistedCommandSha,
                    overlay.CommandSha256) ||
                !FixedSha(
                    persistedResultSha,
                    overlay.KernelResultSha256) ||
                !string.Equals(
                    overlay.OperationStableSyncId,
                    linkedOperationStableSyncId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    overlay.OrderItemStableSyncId,
                    orderItemStableSyncId,
                    StringComparison.Ordinal))
            {
                throw Invalid();
            }
            // A second matching row makes the lookup ambiguous, so the method throws instead of
            // picking one. This is checked only after the first row has passed validation.
            if (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                throw Invalid();
            }
            return new HybridEdgePosInventoryOrderLifecycleLinkedOperationV2(
                localSequence,
                overlay);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Requires a non-empty GUID written exactly as Guid.ToString("D") writes it, which is
    /// lowercase with hyphens. The round-trip comparison rejects any other spelling of the same
    /// GUID, such as uppercase letters.
    /// </summary>
    private static void RequireOperation(
        string operationStableSyncId)
    {
        if (!Guid.TryParseExact(
                operationStableSyncId,
                "D",
                out var parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(
                operationStableSyncId,
                parsed.ToString("D"),
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A canonical operation identity is required.",
                nameof(operationStableSyncId));
        }
    }

    /// <summary>
    /// Holds one overlay and forwards to the store's ApplyAsync when the journal's write context is
    /// supplied.
    /// </summary>
    private sealed class TransactionalSideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _store;
        private readonly HybridEdgePosInventoryOrderLifecycleOverlayV2 _overlay;
        public TransactionalSideEffect(
            HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 store,
            HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
        {
            _store = store;
            _overlay = overlay;
        }
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
            => _store.ApplyAsync(
                connection,
                transaction,
                _overlay,
                context,
                cancellationToken);
    }

    /// <summary>
    /// Holds a parent command and a non-empty set of overlays, each for a different order item, and
    /// applies them one after another within the same transaction.
    /// </summary>
    private sealed class LinkedTransactionalSideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _store;
        private readonly HybridEdgeTypedPosCommandV2 _parentCommand;
        private readonly ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>
            _overlays;

        internal LinkedTransactionalSideEffect(
            HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 store,
            HybridEdgeTypedPosCommandV2 parentCommand,
            ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> overlays)
        {
            _store = store
                ?? throw new ArgumentNullException(nameof(store));
            _parentCommand = parentCommand
                ?? throw new ArgumentNullException(nameof(parentCommand));
            // For example, two overlays that share an order-item ID give a distinct count of 1
            // against a length of 2, and the constructor throws.
            if (overlays.IsDefaultOrEmpty ||
                overlays.Any(overlay => overlay is null) ||
                overlays.Select(
                        overlay => overlay.OperationStableSyncId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != overlays.Length ||
                overlays.Select(
                        overlay => overlay.OrderItemStableSyncId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != overlays.Length)
            {
                throw HybridEdgePosInventoryOrderLifecycleOverlayStoreV2
                    .Invalid();
            }
            // The validated overlays are copied into a new immutable array, which ApplyAsync later
            // walks in this order.
            _overlays = ImmutableArray.Create(overlays.ToArray());
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // Every overlay is applied with the same context, so all of their events share one
            // receipt and one local sequence. The first overlay that throws stops the loop, and
            // the overlays after it are not applied.
            foreach (var overlay in _overlays)
            {
                await _store.ApplyLinkedAsync(
                    connection,
                    transaction,
                    _parentCommand,
                    overlay,
                    context,
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
