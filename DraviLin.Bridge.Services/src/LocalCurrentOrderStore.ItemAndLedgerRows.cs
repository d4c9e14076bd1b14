/*
 * Writes the SQLite rows behind one local current order inside a transaction the caller supplies.
 * It covers an invalidation tombstone header, the item rows with their side tables, and
 * append-only payment, refund and stock-movement ledgers. Item rows are replaced wholesale:
 * DeleteCurrentItemsAsync clears the item table and its three side tables before
 * InsertCurrentItemsAsync writes them back. Each ledger fact is inserted with INSERT OR IGNORE and
 * then read back by a matching Require method that compares every stored column, so replaying an
 * identical fact is harmless while a differing fact under the same identity throws.
 * ContainsAllLedgerFactsAsync reuses those Require checks without writing, and no method here
 * commits.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Inserts a header row marked invalidated (is_invalidated = 1) with the supplied reason and
    /// all three ledger states set to 0. It is stamped with the journal command's OperationId and
    /// its CreatedAtUtc instead of the current clock, so the same command always produces the same
    /// timestamp. It is a plain INSERT, not OR IGNORE: a constraint violation surfaces as a
    /// SqliteException and is rethrown through InvalidCurrentRow, and an affected-row count other
    /// than one is rejected as well.
    /// </summary>
    private static async Task InsertInvalidatedHeaderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        long revision,
        string reason,
        bool migrationPending,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to execute a command on a connection with a pending
        // transaction unless that transaction is assigned, so every command in this file binds the
        // caller's transaction first.
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO hybrid_edge_local_current_orders (
                business_id, node_id, order_stable_sync_id, revision,
                payment_ledger_state, refund_ledger_state, stock_movement_state,
                migration_pending, is_invalidated, invalidation_reason,
                last_operation_id, updated_at_utc)
            VALUES (
                $businessId, $nodeId, $orderStableSyncId, $revision,
                0, 0, 0, $migrationPending, 1, $reason,
                $operationId, $updatedAtUtc);
            """;
        // Binds the $businessId, $nodeId and $orderStableSyncId placeholders that identify the
        // order in every statement here.
        AddKeyParameters(command, key);
        AddParameter(command, "$revision", revision);
        // SQLite has no boolean type, so the flag is stored as 1 or 0.
        AddParameter(command, "$migrationPending", migrationPending ? 1 : 0);
        AddParameter(command, "$reason", reason);
        AddParameter(command, "$operationId", context.Command.OperationId);
        AddParameter(
            command,
            "$updatedAtUtc",
            FormatUtc(context.Command.CreatedAtUtc));
        try
        {
            // A successful INSERT without OR IGNORE should report exactly one affected row;
            // anything else is treated as a broken write rather than silently accepted.
            if (await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
            {
                throw InvalidCurrentRow(
                    "The local current-order invalidation tombstone was not inserted exactly once.");
            }
        }
        catch (SqliteException exception)
        {
            throw InvalidCurrentRow(
                "The local current-order invalidation tombstone could not be inserted.",
                exception);
        }
    }

    /// <summary>
    /// Removes the order's item rows and then its complimentary, tax-rate and item-hold rows. These
    /// are the same side tables that InsertCurrentItemsAsync writes after the items, so calling
    /// this before it in one transaction replaces the whole item set. No affected-row count is
    /// checked, so an order that has no items yet deletes nothing and still succeeds.
    /// </summary>
    private static async Task DeleteCurrentItemsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM hybrid_edge_local_current_order_items
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId;
            """;
        AddKeyParameters(command, key);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await DeleteComplimentaryAsync(
            connection,
            transaction,
            key,
            cancellationToken).ConfigureAwait(false);
        await DeleteTaxRatesAsync(
            connection,
            transaction,
            key,
            cancellationToken).ConfigureAwait(false);
        await DeleteItemHoldsAsync(
            connection,
            transaction,
            key,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one row per item, each carrying its own Revision, and then the complimentary history,
    /// tax rates and holds derived from the same items. Decimal amounts and quantities go through
    /// DecimalText and timestamps through FormatUtc, so they are bound as text in one consistent
    /// form. An empty array inserts no item rows but still runs the three side-table writers with
    /// nothing to write. items must be an initialized array, since enumerating a default
    /// ImmutableArray throws; unlike the ledger appenders, there is no IsDefault guard here.
    /// </summary>
    private static async Task InsertCurrentItemsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderItemFact> items,
        CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            // A fresh command per item keeps parameters from one row out of the next; await using
            // disposes it at the end of each iteration.
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO hybrid_edge_local_current_order_items (
                    business_id, node_id, order_stable_sync_id,
                    order_item_stable_sync_id, revision, quantity,
                    quantity_paid, returned_quantity, total_price, unit_price,
                    options_extra_per_unit, extra_charge_per_unit, status,
                    preparation_status, is_preparation_workflow_bypassed,
                    product_stable_sync_id, product_name,
                    variant_stable_sync_id, variant_name, notes, created_at_utc,
                    menu_stable_sync_id, menu_item_instance_index, menu_instance,
                    menu_item_selection_type, menu_item_sync_id,
                    menu_choice_group_name, selected_options_json,
                    stock_movement_ref)
                VALUES (
                    $businessId, $nodeId, $orderStableSyncId,
                    $orderItemStableSyncId, $revision, $quantity,
                    $quantityPaid, $returnedQuantity, $totalPrice, $unitPrice,
                    $optionsExtraPerUnit, $extraChargePerUnit, $status,
                    $preparationStatus, $isPreparationWorkflowBypassed,
                    $productStableSyncId, $productName,
                    $variantStableSyncId, $variantName, $notes, $createdAtUtc,
                    $menuStableSyncId, $menuItemInstanceIndex, $menuInstance,
                    $menuItemSelectionType, $menuItemSyncId,
                    $menuChoiceGroupName, $selectedOptionsJson,
                    $stockMovementRef);
                """;
            AddKeyParameters(command, key);
            AddParameter(command, "$orderItemStableSyncId", item.OrderItemStableSyncId);
            AddParameter(command, "$revision", item.Revision);
            AddParameter(command, "$quantity", DecimalText(item.Quantity));
            AddParameter(command, "$quantityPaid", DecimalText(item.QuantityPaid));
            // ReturnedQuantity is optional: only a present value is formatted, and null is handed
            // to AddNullableParameter unchanged.
            AddNullableParameter(
                command,
                "$returnedQuantity",
                item.ReturnedQuantity is { } value ? DecimalText(value) : null);
            AddParameter(command, "$totalPrice", DecimalText(item.TotalPrice));
            AddParameter(command, "$unitPrice", DecimalText(item.UnitPrice));
            AddParameter(
                command,
                "$optionsExtraPerUnit",
                DecimalText(item.OptionsExtraPerUnit));
            AddParameter(
                command,
                "$extraChargePerUnit",
                DecimalText(item.ExtraChargePerUnit));
            AddParameter(command, "$status", item.Status);
            AddParameter(command, "$preparationStatus", item.PreparationStatus);
            AddParameter(
                command,
                "$isPreparationWorkflowBypassed",
                item.IsPreparationWorkflowBypassed ? 1 : 0);
            AddNullableParameter(
                command,
                "$productStableSyncId",
                item.ProductStableSyncId);
            AddNullableParameter(command, "$productName", item.ProductName);
            AddNullableParameter(
                command,
                "$variantStableSyncId",
                item.VariantStableSyncId);
            AddNullableParameter(command, "$variantName", item.VariantName);
            AddNullableParameter(command, "$notes", item.Notes);
            // CreatedAtUtc is optional as well; when present it is formatted the same way as every
            // other timestamp in this file.
            AddNullableParameter(
                command,
                "$createdAtUtc",
                item.CreatedAtUtc is { } created
                    ? FormatUtc(created)
                    : null);
            AddNullableParameter(
                command,
                "$menuStableSyncId",
                item.MenuStableSyncId);
            AddNullableParameter(
                command,
                "$menuItemInstanceIndex",
                item.MenuItemInstanceIndex);
            AddNullableParameter(command, "$menuInstance", item.MenuInstance);
            AddNullableParameter(
                command,
                "$menuItemSelectionType",
                item.MenuItemSelectionType);
            AddNullableParameter(
                command,
                "$menuItemSyncId",
                item.MenuItemSyncId);
            AddNullableParameter(
                command,
                "$menuChoiceGroupName",
                item.MenuChoiceGroupName);
            AddNullableParameter(
                command,
                "$selectedOptionsJson",
                SerializeOptions(item.SelectedOptions));
            AddNullableParameter(
                command,
                "$stockMovementRef",
                item.StockMovementRef);
            try
            {
                var inserted = await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Exactly one row per item is required. Any SqliteException raised by the insert
                // is rewrapped with this item-specific message.
                if (inserted != 1)
                {
                    throw InvalidCurrentRow(
                        "A local current-order item was not inserted exactly once.");
                }
            }
            catch (SqliteException exception)
            {
                throw InvalidCurrentRow(
                    "A local current-order item could not be inserted.",
                    exception);
            }
        }

        // The side-table writes follow the item loop, so a failure on any item throws before any
        // of them run.
        await RecordComplimentaryHistoryCoreAsync(
            connection,
            transaction,
            key,
            items,
            cancellationToken).ConfigureAwait(false);
        await WriteTaxRatesAsync(
            connection,
            transaction,
            key,
            items,
            cancellationToken).ConfigureAwait(false);
        await WriteItemHoldsAsync(
            connection,
            transaction,
            key,
            items,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends payment facts to a ledger whose rows are never overwritten. For each fact, the row
    /// is inserted if absent, read back and compared in full, and only then are its item
    /// allocations appended, so allocations are written only under a stored payment equal to the
    /// incoming fact. Example: replaying a payment with Amount 12.50 already stored as 12.50
    /// inserts nothing and passes; replaying it with 13.00 also inserts nothing, then throws from
    /// RequirePaymentLedgerFactAsync.
    /// </summary>
    private static async Task AppendPaymentLedgerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> facts,
        CancellationToken cancellationToken)
    {
        // IsDefault is tested rather than IsEmpty because a default ImmutableArray cannot be
        // enumerated; an empty one simply skips the loop, and both append nothing.
        if (facts.IsDefault)
        {
            return;
        }

        foreach (var fact in facts)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // OR IGNORE turns a constraint conflict into a silent skip instead of an error,
            // leaving the first stored row as it was. The read-back below is what catches a
            // skipped row that differs from this fact, or a row that was never stored at all.
            command.CommandText = """
                INSERT OR IGNORE INTO hybrid_edge_local_current_order_payment_ledger (
                    business_id, node_id, order_stable_sync_id,
                    payment_stable_sync_id, source_operation_id,
                    payment_type_stable_sync_id, amount, currency_code, status,
                    tender_category, collection_mode, idempotency_key,
                    result_sha256, occurred_at_utc, source_kind,
                    historical_identity, payment_lifecycle, tendered_amount,
                    captured_amount)
                VALUES (
                    $businessId, $nodeId, $orderStableSyncId,
                    $paymentStableSyncId, $sourceOperationId,
                    $paymentTypeStableSyncId, $amount, $currencyCode, $status,
                    $tenderCategory, $collectionMode, $idempotencyKey,
                    $resultSha256, $occurredAtUtc, $sourceKind,
                    $historicalIdentity, $paymentLifecycle, $tenderedAmount,
                    $capturedAmount);
                """;
            AddKeyParameters(command, key);
            AddParameter(
                command,
                "$paymentStableSyncId",
                fact.PaymentStableSyncId);
            AddNullableParameter(
                command,
                "$sourceOperationId",
                fact.SourceOperationId);
            AddNullableParameter(
                command,
                "$paymentTypeStableSyncId",
                fact.PaymentTypeStableSyncId);
            AddParameter(command, "$amount", DecimalText(fact.Amount));
            AddParameter(command, "$currencyCode", fact.CurrencyCode);
            AddParameter(command, "$status", fact.Status);
            AddNullableParameter(command, "$tenderCategory", fact.TenderCategory);
            AddNullableParameter(command, "$collectionMode", fact.CollectionMode);
            AddNullableParameter(command, "$idempotencyKey", fact.IdempotencyKey);
            AddNullableParameter(command, "$resultSha256", fact.ResultSha256);
            AddParameter(
                command,
                "$occurredAtUtc",
                FormatUtc(fact.OccurredAtUtc));
            AddParameter(command, "$sourceKind", fact.SourceKind);
            AddNullableParameter(command, "$historicalIdentity", fact.HistoricalIdentity);
            // The lifecycle enum is stored by its integer value, so renumbering
            // LocalCurrentOrderPaymentLifecycle members would change the meaning of rows already
            // written.
            AddParameter(command, "$paymentLifecycle", (int)fact.Lifecycle);
            AddNullableParameter(command, "$tenderedAmount", DecimalText(fact.Tendered));
            AddNullableParameter(
                command,
                "$capturedAmount",
                fact.Captured is { } captured ? DecimalText(captured) : null);
            // Errors that OR IGNORE does not absorb still raise SqliteException; they are reported
            // as a conflict with the stored evidence.
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (SqliteException exception)
            {
                throw InvalidCurrentRow(
                    "A local current payment ledger fact conflicts with immutable evidence.",
                    exception);
            }

            // This must run after the insert: it proves that the row now present equals this fact,
            // whether it was just inserted or was already there.
            await RequirePaymentLedgerFactAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
            await AppendPaymentItemAllocationsAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uses the same insert-then-verify pattern as the payment ledger, keyed by RefundStableSyncId.
    /// Once the refund row is confirmed equal, its payment allocations and then its item returns
    /// are appended. A default array appends nothing.
    /// </summary>
    private static async Task AppendRefundLedgerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> facts,
        CancellationToken cancellationToken)
    {
        if (facts.IsDefault)
        {
            return;
        }

        foreach (var fact in facts)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT OR IGNORE INTO hybrid_edge_local_current_order_refund_ledger (
                    business_id, node_id, order_stable_sync_id,
                    refund_stable_sync_id, source_operation_id,
                    payment_source_operation_id, amount, currency_code, status,
                    reason, idempotency_key, result_sha256, occurred_at_utc,
                    source_kind, historical_identity,
                    payment_source_historical_identity, refund_kind)
                VALUES (
                    $businessId, $nodeId, $orderStableSyncId,
                    $refundStableSyncId, $sourceOperationId,
                    $paymentSourceOperationId, $amount, $currencyCode, $status,
                    $reason, $idempotencyKey, $resultSha256, $occurredAtUtc,
                    $sourceKind, $historicalIdentity,
                    $paymentSourceHistoricalIdentity, $refundKind);
                """;
            AddKeyParameters(command, key);
            AddParameter(
                command,
                "$refundStableSyncId",
                fact.RefundStableSyncId);
            AddNullableParameter(
                command,
                "$sourceOperationId",
                fact.SourceOperationId);
            AddNullableParameter(
                command,
                "$paymentSourceOperationId",
                fact.PaymentSourceOperationId);
            AddParameter(command, "$amount", DecimalText(fact.Amount));
            AddParameter(command, "$currencyCode", fact.CurrencyCode);
            AddParameter(command, "$status", fact.Status);
            AddNullableParameter(command, "$reason", fact.Reason);
            AddNullableParameter(command, "$idempotencyKey", fact.IdempotencyKey);
            AddNullableParameter(command, "$resultSha256", fact.ResultSha256);
            AddParameter(
                command,
                "$occurredAtUtc",
                FormatUtc(fact.OccurredAtUtc));
            AddParameter(command, "$sourceKind", fact.SourceKind);
            AddNullableParameter(command, "$historicalIdentity", fact.HistoricalIdentity);
            AddNullableParameter(
                command,
                "$paymentSourceHistoricalIdentity",
                fact.PaymentHistoricalIdentity);
            // RefundKind is stored by its integer value, so its enum numbering must stay stable
            // for existing rows.
            AddParameter(command, "$refundKind", (int)fact.RefundKind);
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (SqliteException exception)
            {
                throw InvalidCurrentRow(
                    "A local current refund ledger fact conflicts with immutable evidence.",
                    exception);
            }

            await RequireRefundLedgerFactAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
            await AppendRefundPaymentAllocationsAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
            // Item returns are written last for each refund, after its payment allocations, so
            // both hang off a refund row that has already been verified.
            await AppendItemReturnsAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uses the same insert-then-verify pattern, keyed by ReferenceId within the order. There are
    /// no dependent rows, so each fact ends with its read-back check. A default array appends
    /// nothing.
    /// </summary>
    private static async Task AppendStockReferencesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderStockMovementReference> facts,
        CancellationToken cancellationToken)
    {
        if (facts.IsDefault)
        {
            return;
        }

        foreach (var fact in facts)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT OR IGNORE INTO hybrid_edge_local_current_order_stock_movement_refs (
                    business_id, node_id, order_stable_sync_id, reference_id,
                    source_operation_id, order_item_stable_sync_id,
                    movement_stable_sync_id, quantity_delta, reason,
                    result_sha256, occurred_at_utc, source_kind,
                    historical_identity)
                VALUES (
                    $businessId, $nodeId, $orderStableSyncId, $referenceId,
                    $sourceOperationId, $orderItemStableSyncId,
                    $movementStableSyncId, $quantityDelta, $reason,
                    $resultSha256, $occurredAtUtc, $sourceKind,
                    $historicalIdentity);
                """;
            AddKeyParameters(command, key);
            AddParameter(command, "$referenceId", fact.ReferenceId);
            AddNullableParameter(command, "$sourceOperationId", fact.SourceOperationId);
            AddParameter(
                command,
                "$orderItemStableSyncId",
                fact.OrderItemStableSyncId);
            AddNullableParameter(
                command,
                "$movementStableSyncId",
                fact.MovementStableSyncId);
            AddParameter(command, "$quantityDelta", DecimalText(fact.QuantityDelta));
            AddNullableParameter(command, "$reason", fact.Reason);
            AddNullableParameter(command, "$resultSha256", fact.ResultSha256);
            AddParameter(
                command,
                "$occurredAtUtc",
                FormatUtc(fact.OccurredAtUtc));
            AddParameter(command, "$sourceKind", fact.SourceKind);
            AddNullableParameter(command, "$historicalIdentity", fact.HistoricalIdentity);
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (SqliteException exception)
            {
                throw InvalidCurrentRow(
                    "A local current stock reference conflicts with immutable evidence.",
                    exception);
            }

            await RequireStockReferenceAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Loads the stored payment row by order key and PaymentStableSyncId and throws unless a row
    /// exists and every column matches the fact. Plain strings are compared ordinally
    /// (case-sensitive), nullable strings through NullableEquals, and decimal text through
    /// DecimalEquals against the fact's decimal. The timestamp is compared after ParseTimestamp,
    /// and the lifecycle as an integer. Status alone uses the looser PaymentCaptureStatusMatches.
    /// Reader indices follow the SELECT list, not the INSERT column order.
    /// </summary>
    private static async Task RequirePaymentLedgerFactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderPaymentLedgerFact fact,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT source_operation_id, payment_type_stable_sync_id, amount,
                   currency_code, status, occurred_at_utc, tender_category,
                   collection_mode, idempotency_key, result_sha256,
                   source_kind, historical_identity, payment_lifecycle,
                   tendered_amount, captured_amount
            FROM hybrid_edge_local_current_order_payment_ledger
            WHERE business_id = $businessId AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
              AND payment_stable_sync_id = $paymentStableSyncId;
            """;
        AddKeyParameters(command, key);
        AddParameter(
            command,
            "$paymentStableSyncId",
            fact.PaymentStableSyncId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing row (ReadAsync returns false) and a mismatched column raise the same
        // exception; the || chain stops at the first failing comparison.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || !NullableEquals(ReadNullableString(reader, 0), fact.SourceOperationId)
            || !NullableEquals(ReadNullableString(reader, 1), fact.PaymentTypeStableSyncId)
            || !DecimalEquals(reader.GetString(2), fact.Amount)
            || !string.Equals(reader.GetString(3), fact.CurrencyCode, StringComparison.Ordinal)
            || !PaymentCaptureStatusMatches(reader.GetString(4), fact)
            || ParseTimestamp(
                reader.GetString(5),
                "payment.occurred_at_utc") != fact.OccurredAtUtc
            || !NullableEquals(ReadNullableString(reader, 6), fact.TenderCategory)
            || !NullableEquals(ReadNullableString(reader, 7), fact.CollectionMode)
            || !NullableEquals(ReadNullableString(reader, 8), fact.IdempotencyKey)
            || !NullableEquals(ReadNullableString(reader, 9), fact.ResultSha256)
            || !string.Equals(reader.GetString(10), fact.SourceKind, StringComparison.Ordinal)
            || !NullableEquals(ReadNullableString(reader, 11), fact.HistoricalIdentity)
            || reader.GetInt32(12) != ((int)fact.Lifecycle)
            || !NullableDecimalEquals(reader, 13, fact.Tendered)
            || !NullableDecimalEquals(reader, 14, fact.Captured))
        {
            throw InvalidCurrentRow(
                "The local current payment ledger fact is not immutable-equal.");
        }
    }

    /// <summary>
    /// Treats an exact ordinal match as equal. Otherwise it accepts a different status only for a
    /// historical import: source kind historical-api-domain-v1, no source operation id, a
    /// historical identity present, Unknown lifecycle, and a captured amount above zero. Both
    /// stored and incoming status must also be in the captured set. Example: stored "Completed"
    /// against incoming "Refunded" with Captured 25m passes; the same with Captured 0m or null
    /// fails, since `is &gt; 0m` is false for null.
    /// </summary>
    private static bool PaymentCaptureStatusMatches(
        string storedStatus,
        LocalCurrentOrderPaymentLedgerFact incoming)
    {
        if (string.Equals(
            storedStatus,
            incoming.Status,
            StringComparison.Ordinal))
        {
            return true;
        }

        // The INSERT OR IGNORE never updates the stored row, so the stored status stays the one
        // first written even when this returns true for a later status.
        return incoming.SourceKind == "historical-api-domain-v1"
            && incoming.SourceOperationId is null
            && incoming.HistoricalIdentity is not null
            && incoming.Lifecycle == LocalCurrentOrderPaymentLifecycle.Unknown
            && incoming.Captured is > 0m
            && IsHistoricalCapturedStatus(storedStatus)
            && IsHistoricalCapturedStatus(incoming.Status);
    }

    /// <summary>
    /// These are the statuses that all count as captured for the comparison above; matching is
    /// exact and case-sensitive.
    /// </summary>
    private static bool IsHistoricalCapturedStatus(string status) => status is
        "Completed" or "PartiallyRefunded" or "Refunded" or "Reversed";

    /// <summary>
    /// Checks the stored refund row for RefundStableSyncId column by column, like the payment
    /// check. Here, though, status must match exactly, and refund_kind is compared as the enum's
    /// integer. The fact's PaymentHistoricalIdentity is compared against the
    /// payment_source_historical_identity column.
    /// </summary>
    private static async Task RequireRefundLedgerFactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderRefundLedgerFact fact,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT source_operation_id, payment_source_operation_id, amount,
                   currency_code, status, occurred_at_utc, reason,
                   idempotency_key, result_sha256, source_kind,
                   historical_identity, payment_source_historical_identity,
                   refund_kind
            FROM hybrid_edge_local_current_order_refund_ledger
            WHERE business_id = $businessId AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
              AND refund_stable_sync_id = $refundStableSyncId;
            """;
        AddKeyParameters(command, key);
        AddParameter(command, "$refundStableSyncId", fact.RefundStableSyncId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || !NullableEquals(ReadNullableString(reader, 0), fact.SourceOperationId)
            || !NullableEquals(ReadNullableString(reader, 1), fact.PaymentSourceOperationId)
            || !DecimalEquals(reader.GetString(2), fact.Amount)
            || !string.Equals(reader.GetString(3), fact.CurrencyCode, StringComparison.Ordinal)
            || !string.Equals(reader.GetString(4), fact.Status, StringComparison.Ordinal)
            || ParseTimestamp(
                reader.GetString(5),
                "refund.occurred_at_utc") != fact.OccurredAtUtc
            || !NullableEquals(ReadNullableString(reader, 6), fact.Reason)
            || !NullableEquals(ReadNullableString(reader, 7), fact.IdempotencyKey)
            || !NullableEquals(ReadNullableString(reader, 8), fact.ResultSha256)
            || !string.Equals(reader.GetString(9), fact.SourceKind, StringComparison.Ordinal)
            || !NullableEquals(ReadNullableString(reader, 10), fact.HistoricalIdentity)
            || !NullableEquals(
                ReadNullableString(reader, 11),
                fact.PaymentHistoricalIdentity)
            || reader.GetInt32(12) != ((int)fact.RefundKind))
        {
            throw InvalidCurrentRow(
                "The local current refund ledger fact is not immutable-equal.");
        }
    }

    /// <summary>
    /// Checks the stored stock reference by ReferenceId. The SELECT lists occurred_at_utc before
    /// result_sha256, the reverse of the INSERT, so reader index 5 is the timestamp and 6 is the
    /// hash; keep the indices in step if the column list changes. order_item_stable_sync_id is read
    /// as non-null and compared ordinally.
    /// </summary>
    private static async Task RequireStockReferenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderStockMovementReference fact,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT source_operation_id, order_item_stable_sync_id,
                   movement_stable_sync_id, quantity_delta, reason,
                   occurred_at_utc, result_sha256, source_kind,
                   historical_identity
            FROM hybrid_edge_local_current_order_stock_movement_refs
            WHERE business_id = $businessId AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
              AND reference_id = $referenceId;
            """;
        AddKeyParameters(command, key);
        AddParameter(command, "$referenceId", fact.ReferenceId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || !NullableEquals(ReadNullableString(reader, 0), fact.SourceOperationId)
            || !string.Equals(reader.GetString(1), fact.OrderItemStableSyncId, StringComparison.Ordinal)
            || !NullableEquals(ReadNullableString(reader, 2), fact.MovementStableSyncId)
            || !DecimalEquals(reader.GetString(3), fact.QuantityDelta)
            || !NullableEquals(ReadNullableString(reader, 4), fact.Reason)
            || ParseTimestamp(
                reader.GetString(5),
                "stock.occurred_at_utc") != fact.OccurredAtUtc
            || !NullableEquals(ReadNullableString(reader, 6), fact.ResultSha256)
            || !string.Equals(reader.GetString(7), fact.SourceKind, StringComparison.Ordinal)
            || !NullableEquals(ReadNullableString(reader, 8), fact.HistoricalIdentity))
        {
            throw InvalidCurrentRow(
                "The local current stock reference is not immutable-equal.");
        }
    }

    /// <summary>
    /// Verifies, without writing, that every payment, refund and stock fact in the write is already
    /// stored with equal content. Default arrays are mapped to Empty so they are skipped. The
    /// method only ever returns true: a missing or differing fact ends in the exception thrown by
    /// the matching Require method. Header, item rows and allocations are not checked here.
    /// </summary>
    private static async Task<bool> ContainsAllLedgerFactsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderAcceptedWrite write,
        CancellationToken cancellationToken)
    {
        foreach (var fact in write.PaymentLedger.IsDefault
            ? ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty
            : write.PaymentLedger)
        {
            await RequirePaymentLedgerFactAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
        }

        foreach (var fact in write.RefundLedger.IsDefault
            ? ImmutableArray<LocalCurrentOrderRefundLedgerFact>.Empty
            : write.RefundLedger)
        {
            await RequireRefundLedgerFactAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
        }

        foreach (var fact in write.StockMovementReferences.IsDefault
            ? ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty
            : write.StockMovementReferences)
        {
            await RequireStockReferenceAsync(
                connection,
                transaction,
                key,
                fact,
                cancellationToken).ConfigureAwait(false);
        }

        // Reached only after every fact above passed its check.
        return true;
    }
}
