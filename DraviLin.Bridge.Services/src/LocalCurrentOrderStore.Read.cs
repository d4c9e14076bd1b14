/*
 * Reads one local current order's child rows (items, payment and refund ledgers, stock-movement
 * references and opaque stock movements) from SQLite inside a transaction the caller supplies, and
 * writes the order's header row. Every read rents a command, binds the business, node and order
 * key, streams rows in a fixed ORDER BY, and turns text-stored decimals and timestamps into values
 * through shared parse helpers that are told which field they are parsing. Every read also
 * enforces a row bound and throws InvalidCurrentRow when one more row arrives after the bound is
 * reached. The two ledger reads first load maps keyed by the entry id, then join them to each row
 * in memory. Header writes use a plain insert for a new order and a revision-guarded update for an
 * existing one, and each must affect exactly one row.
 */
using System.Collections.Immutable;
using System.Text;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore,
        ILocalCurrentOrderHistoryCursorStore,
        ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Builds the item list for one order in item-id order, then runs it through three steps in a
    /// fixed sequence: complimentary, tax rates, item holds. Each step receives the array the
    /// previous one returned, so the caller gets the output of the last step, not the raw rows.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderItemFact>> ReadItemsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken
    )
    {
        using var commandLease = RentReadCommand(
            connection,
            nameof(ReadItemsAsync),
            1844
        );
        var command = commandLease.Command;
        // The command joins the caller's transaction, so this read sees the same state as the
        // other reads and writes made in that transaction.
        command.Transaction = transaction;
        command.CommandText =
            """
SELECT order_item_stable_sync_id, revision, quantity,
       quantity_paid, returned_quantity, total_price, unit_price,
       options_extra_per_unit, extra_charge_per_unit, status,
       preparation_status, is_preparation_workflow_bypassed,
       product_stable_sync_id, product_name,
       variant_stable_sync_id, variant_name, notes,
       created_at_utc, menu_stable_sync_id,
       menu_item_instance_index, menu_instance,
       menu_item_selection_type, menu_item_sync_id,
       menu_choice_group_name, selected_options_json,
       stock_movement_ref
FROM hybrid_edge_local_current_order_items
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
ORDER BY order_item_stable_sync_id;
""";
        // Supplies the business, node and order values for the three placeholders in the WHERE
        // clause, so only this order's items are returned.
        AddKeyParameters(command, key);

        var result = ImmutableArray.CreateBuilder<LocalCurrentOrderItemFact>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The check runs before Add, so at most MaximumItems rows are accepted. With a bound
            // of N, row N+1 throws instead of being dropped silently, so a caller never receives a
            // truncated item list.
            if (result.Count == MaximumItems)
            {
                throw InvalidCurrentRow(
                    "The local current-order item count exceeds its bound.",
                    null
                );
            }
            var itemKey = reader.GetString(0);
            // Quantities and money are stored as text and parsed by ParseDecimal, which gets the
            // column name for its error message. Column 11 maps to true only when it equals 1, so
            // 0 or any other integer reads as false. The last four arguments are not read from
            // this table; they start as null, null, false and null.
            result.Add(
                new LocalCurrentOrderItemFact(
                    itemKey,
                    reader.GetInt64(1),
                    ParseDecimal(reader.GetString(2), "quantity"),
                    ParseDecimal(reader.GetString(3), "quantity_paid"),
                    ReadNullableDecimal(reader, 4, "returned_quantity"),
                    ParseDecimal(reader.GetString(5), "total_price"),
                    ParseDecimal(reader.GetString(6), "unit_price"),
                    ParseDecimal(reader.GetString(7), "options_extra_per_unit"),
                    ParseDecimal(reader.GetString(8), "extra_charge_per_unit"),
                    reader.GetString(9),
                    reader.GetString(10),
                    reader.GetInt32(11) == 1,
                    ReadNullableString(reader, 12),
                    ReadNullableString(reader, 13),
                    ReadNullableString(reader, 14),
                    ReadNullableString(reader, 15),
                    ReadNullableString(reader, 16),
                    ReadNullableTimestamp(reader, 17),
                    ReadNullableString(reader, 18),
                    ReadNullableInt32(reader, 19),
                    ReadNullableInt32(reader, 20),
                    ReadNullableString(reader, 21),
                    ReadNullableString(reader, 22),
                    ReadNullableString(reader, 23),
                    ParseOptions(reader, 24),
                    ReadNullableString(reader, 25),
                    (PosOpenOrderItemComplimentarySnapshot?)null,
                    (decimal?)null,
                    false,
                    (DateTimeOffset?)null
                )
            );
        }

        var items = result.ToImmutable();
        if (
            items.Any(static value => value is null)
        )
        {
            throw InvalidCurrentRow("The local current-order row is invalid.", null);
        }
        // Each step receives the previous step's output and runs on the same connection and
        // transaction as the item query, so reordering the calls changes which array each step
        // sees.
        items = await AttachComplimentaryAsync(
            connection,
            transaction,
            key,
            items,
            cancellationToken
        ).ConfigureAwait(false);
        items = await AttachTaxRatesAsync(
            connection,
            transaction,
            key,
            items,
            cancellationToken
        ).ConfigureAwait(false);
        return await AttachItemHoldsAsync(
            connection,
            transaction,
            key,
            items,
            cancellationToken
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the order's payment ledger, leaving out entries tied to rejected or reconciled
    /// operations, with each entry's allocations joined in from a map keyed by payment id.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderPaymentLedgerFact>>
        ReadPaymentLedgerAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken
        )
    {
        using var commandLease = RentReadCommand(
            connection,
            nameof(ReadPaymentLedgerAsync),
            1930
        );
        var command = commandLease.Command;
        command.Transaction = transaction;
        // A row is dropped when its source operation is journaled as rejected or
        // dependency_rejected for the same business and node, or when a metadata key equal to the
        // reconciled-money prefix plus the operation id exists. A NULL source_operation_id matches
        // neither subquery, because both comparisons yield NULL, so such rows are kept. Ordering
        // by time and then by id keeps ties in a stable order.
        command.CommandText =
            """
SELECT payment_stable_sync_id, source_operation_id,
       payment_type_stable_sync_id, amount, currency_code, status,
       occurred_at_utc, tender_category, collection_mode,
       idempotency_key, result_sha256, source_kind,
       historical_identity, payment_lifecycle, tendered_amount,
       captured_amount
FROM hybrid_edge_local_current_order_payment_ledger AS ledger
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND NOT EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_journal AS rejected
    WHERE rejected.operation_id = ledger.source_operation_id
      AND rejected.business_id = ledger.business_id
      AND rejected.node_id = ledger.node_id
      AND rejected.transport_state IN ('rejected', 'dependency_rejected'))
AND NOT EXISTS (
    SELECT 1 FROM local_node_metadata AS reconciled_money
    WHERE reconciled_money.key =
        'hybrid_edge_reconciled_money_v1:' ||
        ledger.source_operation_id)
ORDER BY occurred_at_utc, payment_stable_sync_id;
""";
        AddKeyParameters(command, key);
        // The allocation map is loaded before this command's reader is opened, so the lookup for
        // each row is only an in-memory probe by payment id.
        var allocationsByPayment = await ReadPaymentAllocationMapAsync(
            connection,
            transaction,
            key,
            cancellationToken
        ).ConfigureAwait(false);
        var result = ImmutableArray.CreateBuilder<LocalCurrentOrderPaymentLedgerFact>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Same bound rule as the items read: MaximumLedgerEntries rows are accepted, and the
            // next row throws.
            if (result.Count == MaximumLedgerEntries)
            {
                throw InvalidCurrentRow(
                    "The local payment ledger exceeds its bound.",
                    null
                );
            }
            // A NULL source_kind falls back to "local-operation". The lifecycle column is an
            // integer checked by ParseEnum. A payment with no map entry gets the default value of
            // the allocation type. Tendered and captured amounts stay null when the column is NULL
            // and are otherwise parsed from text.
            result.Add(
                new LocalCurrentOrderPaymentLedgerFact(
                    reader.GetString(0),
                    ReadNullableString(reader, 1),
                    ReadNullableString(reader, 2),
                    ParseDecimal(reader.GetString(3), "payment.amount"),
                    reader.GetString(4),
                    reader.GetString(5),
                    ParseTimestamp(reader.GetString(6), "payment.occurred_at_utc"),
                    ReadNullableString(reader, 7),
                    ReadNullableString(reader, 8),
                    ReadNullableString(reader, 9),
                    ReadNullableString(reader, 10),
                    ReadNullableString(reader, 11) ?? "local-operation",
                    ReadNullableString(reader, 12),
                    ParseEnum<LocalCurrentOrderPaymentLifecycle>(
                        reader.GetInt32(13),
                        "payment.lifecycle"
                    ),
                    allocationsByPayment.TryGetValue(
                        reader.GetString(0),
                        out var allocations
                    )
                        ? allocations
                        : default,
                    reader.IsDBNull(14)
                        ? null
                        : ParseDecimal(reader.GetString(14), "payment.tendered_amount"),
                    reader.IsDBNull(15)
                        ? null
                        : ParseDecimal(reader.GetString(15), "payment.captured_amount")
                )
            );
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// Returns the order's effective refund ledger. Raw refund rows are read with the same
    /// exclusions as payments, joined to allocation and item-return maps, and then handed to
    /// ReadEffectiveRefundMirrorsAsync.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderRefundLedgerFact>>
        ReadRefundLedgerAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken
        )
    {
        using var commandLease = RentReadCommand(
            connection,
            nameof(ReadRefundLedgerAsync),
            2005
        );
        var command = commandLease.Command;
        command.Transaction = transaction;
        // Uses the same rejected-journal and reconciled-money filters as the payment ledger, so a
        // refund whose operation was rejected or reconciled does not appear, while a refund with a
        // NULL source operation id is kept.
        command.CommandText =
            """
SELECT refund_stable_sync_id, source_operation_id,
       payment_source_operation_id, amount, currency_code, status,
       occurred_at_utc, reason, idempotency_key, result_sha256,
       source_kind, historical_identity,
       payment_source_historical_identity, refund_kind
FROM hybrid_edge_local_current_order_refund_ledger AS ledger
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND NOT EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_journal AS rejected
    WHERE rejected.operation_id = ledger.source_operation_id
      AND rejected.business_id = ledger.business_id
      AND rejected.node_id = ledger.node_id
      AND rejected.transport_state IN ('rejected', 'dependency_rejected'))
AND NOT EXISTS (
    SELECT 1 FROM local_node_metadata AS reconciled_money
    WHERE reconciled_money.key =
        'hybrid_edge_reconciled_money_v1:' ||
        ledger.source_operation_id)
ORDER BY occurred_at_utc, refund_stable_sync_id;
""";
        AddKeyParameters(command, key);
        // Both maps are keyed by refund id and are loaded before the reader opens. A refund
        // missing from either map gets the default value for that map's entry type.
        var allocationsByRefund = await ReadRefundAllocationMapAsync(
            connection,
            transaction,
            key,
            cancellationToken
        ).ConfigureAwait(false);
        var itemReturnsByRefund = await ReadItemReturnMapAsync(
            connection,
            transaction,
            key,
            cancellationToken
        ).ConfigureAwait(false);
        var result = ImmutableArray.CreateBuilder<LocalCurrentOrderRefundLedgerFact>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (result.Count == MaximumLedgerEntries)
            {
                throw InvalidCurrentRow(
                    "The local refund ledger exceeds its bound.",
                    null
                );
            }
            // A NULL source_kind becomes "local-operation", and the refund kind is an integer
            // checked by ParseEnum. Columns 1, 2 and 7 to 12 may be NULL, while the id, amount,
            // currency, status and time must be present.
            result.Add(
                new LocalCurrentOrderRefundLedgerFact(
                    reader.GetString(0),
                    ReadNullableString(reader, 1),
                    ReadNullableString(reader, 2),
                    ParseDecimal(reader.GetString(3), "refund.amount"),
                    reader.GetString(4),
                    reader.GetString(5),
                    ParseTimestamp(reader.GetString(6), "refund.occurred_at_utc"),
                    ReadNullableString(reader, 7),
                    ReadNullableString(reader, 8),
                    ReadNullableString(reader, 9),
                    ReadNullableString(reader, 10) ?? "local-operation",
                    ReadNullableString(reader, 11),
                    ReadNullableString(reader, 12),
                    ParseEnum<LocalCurrentOrderRefundKind>(reader.GetInt32(13), "refund.kind"),
                    allocationsByRefund.TryGetValue(reader.GetString(0), out var allocations)
                        ? allocations
                        : default,
                    itemReturnsByRefund.TryGetValue(reader.GetString(0), out var itemReturns)
                        ? itemReturns
                        : default
                )
            );
        }
        // The reader is closed here, before ReadEffectiveRefundMirrorsAsync issues its own query
        // on the same connection and transaction. The await using disposal at method exit then
        // runs on a reader that is already disposed.
        await reader.DisposeAsync().ConfigureAwait(false);
        // The raw ledger is not returned directly; the caller receives whatever
        // ReadEffectiveRefundMirrorsAsync produces from it.
        return await ReadEffectiveRefundMirrorsAsync(
            connection,
            transaction,
            key,
            result.ToImmutable(),
            cancellationToken
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the order's stock-movement references, ordered by occurrence time and then by
    /// reference id. The order item id is read as required, while the source operation, movement
    /// id, reason and hash may be NULL.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderStockMovementReference>>
        ReadStockReferencesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken
        )
    {
        using var commandLease = RentReadCommand(
            connection,
            nameof(ReadStockReferencesAsync),
            2084
        );
        var command = commandLease.Command;
        command.Transaction = transaction;
        command.CommandText =
            """
SELECT reference_id, source_operation_id,
       order_item_stable_sync_id, movement_stable_sync_id,
       quantity_delta, reason, occurred_at_utc, result_sha256,
       source_kind, historical_identity
FROM hybrid_edge_local_current_order_stock_movement_refs
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
ORDER BY occurred_at_utc, reference_id;
""";
        AddKeyParameters(command, key);
        var result = ImmutableArray.CreateBuilder<LocalCurrentOrderStockMovementReference>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // At most MaximumStockReferences rows are accepted; the next row throws.
            if (result.Count == MaximumStockReferences)
            {
                throw InvalidCurrentRow(
                    "The local stock-reference count exceeds its bound.",
                    null
                );
            }
            // A NULL source_kind falls back to "local-operation", the same default the two ledgers
            // use.
            result.Add(
                new LocalCurrentOrderStockMovementReference(
                    reader.GetString(0),
                    ReadNullableString(reader, 1),
                    reader.GetString(2),
                    ReadNullableString(reader, 3),
                    ParseDecimal(reader.GetString(4), "stock.quantity_delta"),
                    ReadNullableString(reader, 5),
                    ParseTimestamp(reader.GetString(6), "stock.occurred_at_utc"),
                    ReadNullableString(reader, 7),
                    ReadNullableString(reader, 8) ?? "local-operation",
                    ReadNullableString(reader, 9)
                )
            );
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// Returns the order's opaque stock movements, ordered by occurrence time and then by movement
    /// id, and maps all 25 columns into one fact per row.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact>>
        ReadOpaqueStockMovementsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken
        )
    {
        using var commandLease = RentReadCommand(
            connection,
            nameof(ReadOpaqueStockMovementsAsync),
            2134
        );
        var command = commandLease.Command;
        command.Transaction = transaction;
        command.CommandText =
            """
SELECT movement_id, historical_identity, source_operation_id,
       canonical_stock_movement_id, ingredient_id, unit_id,
       movement_type, quantity_delta, requested_quantity_change,
       cost_at_time, total_cost, reference_type, reference_id,
       reference_number, notes, reason, stock_before, stock_after,
       supplier_id, canonical_order_id, created_by_user_id,
       created_by_user_name, occurred_at_utc, source_kind,
       source_fact_sha256
FROM hybrid_edge_local_current_order_opaque_stock_movements
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
ORDER BY occurred_at_utc, movement_id;
""";
        AddKeyParameters(command, key);
        var result = ImmutableArray.CreateBuilder<LocalCurrentOrderOpaqueStockMovementFact>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Unlike the other reads, this bound is a literal: 8192 rows are accepted, and an
            // 8193rd throws.
            if (result.Count == 8192)
            {
                throw InvalidCurrentRow(
                    "The local opaque stock-movement count exceeds its bound.",
                    null
                );
            }
            // Columns 3 to 5 must be non-null integers, while 12, 18 and 19 are nullable integers
            // read behind an IsDBNull guard. Unlike the other reads, source_kind and the fact hash
            // are required strings with no fallback, so a NULL in either makes GetString throw.
            result.Add(
                new LocalCurrentOrderOpaqueStockMovementFact(
                    reader.GetString(0),
                    reader.GetString(1),
                    ReadNullableString(reader, 2),
                    reader.GetInt32(3),
                    reader.GetInt32(4),
                    reader.GetInt32(5),
                    reader.GetString(6),
                    ParseDecimal(reader.GetString(7), "opaque_stock.quantity_delta"),
                    ReadNullableDecimal(
                        reader,
                        8,
                        "opaque_stock.requested_quantity_change"
                    ),
                    ReadNullableDecimal(reader, 9, "opaque_stock.cost_at_time"),
                    ReadNullableDecimal(reader, 10, "opaque_stock.total_cost"),
                    ReadNullableString(reader, 11),
                    reader.IsDBNull(12) ? null : reader.GetInt32(12),
                    ReadNullableString(reader, 13),
                    ReadNullableString(reader, 14),
                    ReadNullableString(reader, 15),
                    ReadNullableDecimal(reader, 16, "opaque_stock.stock_before"),
                    ReadNullableDecimal(reader, 17, "opaque_stock.stock_after"),
                    reader.IsDBNull(18) ? null : reader.GetInt32(18),
                    reader.IsDBNull(19) ? null : reader.GetInt32(19),
                    ReadNullableString(reader, 20),
                    ReadNullableString(reader, 21),
                    ParseTimestamp(reader.GetString(22), "opaque_stock.occurred_at_utc"),
                    reader.GetString(23),
                    reader.GetString(24)
                )
            );
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// Inserts the header row for an order that has no header yet, filling its values from the
    /// accepted write's snapshot and the operation binding.
    /// </summary>
    private static async Task InsertHeaderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderAcceptedWrite write,
        LocalCurrentOrderOperationBinding binding,
        CancellationToken cancellationToken
    )
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The new row starts valid, with is_invalidated 0 and no reason, and is marked as a local
        // operation with no source generation, watermark or payload hash. $revision is bound once
        // but written to both revision and logical_canonical_revision.
        command.CommandText =
            """
INSERT INTO hybrid_edge_local_current_orders (
    business_id, node_id, order_stable_sync_id, revision, status,
    currency_code, total_amount, discount_amount, tax_amount,
    final_amount, amount_paid, amount_due, change_amount,
    table_stable_sync_id, order_type, delivery_status, is_pre_paid,
    is_actually_delivered, is_delivery_workflow_bypassed,
    payment_ledger_state, refund_ledger_state, stock_movement_state,
    migration_pending, is_invalidated, invalidation_reason,
     last_operation_id, last_result_sha256, updated_at_utc,
      source_kind, source_generation_id, source_watermark,
      source_payload_sha256,
      logical_canonical_revision)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $revision, $status,
    $currencyCode, $totalAmount, $discountAmount, $taxAmount,
    $finalAmount, $amountPaid, $amountDue, $changeAmount,
    $tableStableSyncId, $orderType, $deliveryStatus, $isPrePaid,
    $isActuallyDelivered, $isDeliveryWorkflowBypassed,
    $paymentLedgerState, $refundLedgerState, $stockMovementState,
     $migrationPending, 0, NULL, $operationId, $resultSha256,
      $updatedAtUtc, 'local-operation', NULL, NULL, NULL, $revision);
""";
        // The snapshot supplies the key and all order fields, and the binding supplies the
        // operation id and time. The result hash comes from the write itself.
        AddSnapshotParameters(command, key, write.Snapshot);
        AddParameter(command, "$operationId", binding.OperationId);
        AddParameter(command, "$resultSha256", write.ResultSha256);
        // The update time is the binding's creation time, not the current clock, so the stored
        // value depends only on the binding.
        AddParameter(command, "$updatedAtUtc", FormatUtc(binding.CreatedAtUtc));
        try
        {
            // Any affected-row count other than 1 throws. A SqliteException from the insert, such
            // as a constraint violation, is caught and rethrown as InvalidCurrentRow with the
            // original exception attached.
            if (
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false)
                != 1
            )
            {
                throw InvalidCurrentRow(
                    "The local current-order header was not inserted exactly once.",
                    null
                );
            }
        }
        catch (SqliteException exception)
        {
            throw InvalidCurrentRow(
                "The local current-order header could not be inserted.",
                exception
            );
        }
    }

    /// <summary>
    /// Advances an existing header to the write's new snapshot, but only from the exact revision
    /// the write was based on.
    /// </summary>
    private static async Task UpdateHeaderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderAcceptedWrite write,
        LocalCurrentOrderOperationBinding binding,
        CancellationToken cancellationToken
    )
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // This is a compare-and-set on revision: the row changes only if its stored revision still
        // equals write.PreviousRevision and it is not invalidated. For example, with stored
        // revision 5, PreviousRevision 5 and snapshot revision 6, one row is updated. If another
        // write has already moved the row to 6, no row matches and the method throws. A successful
        // update also resets the source fields to a local operation.
        command.CommandText =
            """
UPDATE hybrid_edge_local_current_orders
SET revision = $revision,
    status = $status,
    currency_code = $currencyCode,
    total_amount = $totalAmount,
    discount_amount = $discountAmount,
    tax_amount = $taxAmount,
    final_amount = $finalAmount,
    amount_paid = $amountPaid,
    amount_due = $amountDue,
    change_amount = $changeAmount,
    table_stable_sync_id = $tableStableSyncId,
    order_type = $orderType,
    delivery_status = $deliveryStatus,
    is_pre_paid = $isPrePaid,
    is_actually_delivered = $isActuallyDelivered,
    is_delivery_workflow_bypassed = $isDeliveryWorkflowBypassed,
    payment_ledger_state = $paymentLedgerState,
    refund_ledger_state = $refundLedgerState,
    stock_movement_state = $stockMovementState,
    migration_pending = $migrationPending,
    is_invalidated = 0,
    invalidation_reason = NULL,
     last_operation_id = $operationId,
     last_result_sha256 = $resultSha256,
     updated_at_utc = $updatedAtUtc,
      source_kind = 'local-operation',
      source_generation_id = NULL,
      source_watermark = NULL,
      source_payload_sha256 = NULL,
     logical_canonical_revision = $revision
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND revision = $previousRevision
  AND is_invalidated = 0;
""";
        AddSnapshotParameters(command, key, write.Snapshot);
        // $previousRevision is bound only for the WHERE guard, while $revision from the snapshot
        // becomes the new stored value and the new logical_canonical_revision.
        AddParameter(command, "$previousRevision", write.PreviousRevision);
        AddParameter(command, "$operationId", binding.OperationId);
        AddParameter(command, "$resultSha256", write.ResultSha256);
        AddParameter(command, "$updatedAtUtc", FormatUtc(binding.CreatedAtUtc));
        // Unlike InsertHeaderAsync, a SqliteException here is not caught and propagates unchanged.
        // A missing row, a stale revision and an invalidated row all surface as the same
        // zero-count error.
        if (
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1
        )
        {
            throw InvalidCurrentRow(
                "The local current-order header was not advanced exactly once.",
                null
            );
        }
    }
}
