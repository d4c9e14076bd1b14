/*
 * Records accepted order writes and invalidations in the SQLite current-order table, and folds the
 * stored facts back into open-order snapshots. ApplyAcceptedAsync checks its arguments and the
 * journal context, allocates a local order number, then hands off to ApplyAcceptedCoreAsync. That
 * method either verifies an exact duplicate or writes the header, replaces the items and appends
 * the ledgers. Both invalidation entry points end in InvalidateBoundRowAsync. All reads and writes
 * run on the caller's connection and transaction. The projection methods build a
 * PosOpenOrderSnapshot from a read result, and the payment projection recomputes final, paid and
 * due amounts from the ledgers.
 */
using System.Data;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore
    , ILocalCurrentOrderHistoryCursorStore
    , ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Every check here runs before any SQL. After the arguments, the write and its journal binding
    /// are validated, then the order number is allocated, and only then is the row touched. The
    /// binding passed on carries the command's operation id, its creation time and the
    /// exact-duplicate flag.
    /// </summary>
    private async ValueTask ApplyAcceptedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        LocalCurrentOrderAcceptedWrite write,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        // Every command below is attached to this transaction, so a transaction from a different
        // connection is refused up front rather than mixing two connections in one write.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current-order transaction belongs to another connection.",
                nameof(transaction));
        }

        ValidateAcceptedWrite(write);
        // The context is checked against the key and against the step from PreviousRevision to
        // Snapshot.Revision, so the journal command and the row change describe the same revision
        // step.
        RequireContextBinding(
            context,
            write.Key,
            write.PreviousRevision,
            write.Snapshot.Revision);

        // The allocation runs in the same transaction as the row write. Its time comes from the
        // anchored operational clock, and falls back to system UTC when there is no clock or it
        // yields no value.
        await HybridEdgeLocalOrderNumberService.AllocateAsync(
            connection,
            transaction,
            context,
            _operationalClock?.TryReadAnchoredUtcNow() ?? DateTimeOffset.UtcNow,
            cancellationToken).ConfigureAwait(false);

        // The duplicate flag is passed along so that the core verifies a replay instead of writing
        // it a second time.
        await ApplyAcceptedCoreAsync(
            connection,
            transaction,
            new LocalCurrentOrderOperationBinding(
                context.Command.OperationId,
                context.Command.CreatedAtUtc,
                context.IsExactDuplicate),
            write,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks one order row as invalidated. The journal context is bound to the step from
    /// expectedRevision to expectedRevision + 1, while InvalidateBoundRowAsync writes the row at
    /// expectedRevision.
    /// </summary>
    private async ValueTask InvalidateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        LocalCurrentOrderKey key,
        long expectedRevision,
        string reason,
        bool migrationPending,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        ValidateKey(key);
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current-order transaction belongs to another connection.",
                nameof(transaction));
        }

        // Checked arithmetic makes an expectedRevision of long.MaxValue throw OverflowException
        // instead of wrapping to long.MinValue.
        RequireContextBinding(
            context,
            key,
            expectedRevision,
            checked(expectedRevision + 1));
        await InvalidateBoundRowAsync(
            connection,
            transaction,
            context,
            key,
            expectedRevision,
            reason,
            migrationPending,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same invalidation to the target row of a table merge. The key and expected
    /// revision come from the merge binding, and the binding check is specific to the merge target.
    /// </summary>
    private async ValueTask InvalidateTableMergeTargetAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        LocalCurrentOrderTableMergeBindingV1 binding,
        string reason,
        bool migrationPending,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(binding);
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current-order transaction belongs to another connection.",
                nameof(transaction));
        }

        RequireTableMergeTargetContextBinding(context, binding);
        await InvalidateBoundRowAsync(
            connection,
            transaction,
            context,
            binding.TargetKey,
            binding.ExpectedTargetRevision,
            reason,
            migrationPending,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by both invalidation paths, after the caller has checked the context. There are three
    /// cases: an exact duplicate is only verified, a missing row is inserted already invalidated,
    /// and an existing row at or below expectedRevision is overwritten.
    /// </summary>
    private async ValueTask InvalidateBoundRowAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        LocalCurrentOrderKey key,
        long expectedRevision,
        string reason,
        bool migrationPending,
        CancellationToken cancellationToken)
    {
        var existing = await ReadHeaderAsync(
            connection,
            transaction,
            key,
            cancellationToken).ConfigureAwait(false);
        // A replayed command must find the row already invalidated by this same operation, with
        // the same revision, reason and migration flag. Nothing is written, and any mismatch
        // throws rather than accepting a different change under a reused operation id.
        if (context.IsExactDuplicate)
        {
            if (existing is null ||
                !existing.IsInvalidated ||
                existing.Revision != expectedRevision ||
                !string.Equals(
                    existing.LastOperationId,
                    context.Command.OperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    existing.InvalidationReason,
                    reason,
                    StringComparison.Ordinal) ||
                existing.MigrationPending != migrationPending)
            {
                throw InvalidCurrentRow(
                    "An exact invalidation duplicate does not bind to the stored row.");
            }

            return;
        }

        // When no row exists, an invalidated header is created at expectedRevision, so the
        // invalidation is still recorded.
        if (existing is null)
        {
            await InsertInvalidatedHeaderAsync(
                connection,
                transaction,
                key,
                expectedRevision,
                reason,
                migrationPending,
                context,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // A row at a later revision, live or invalidated, must not be moved back to an earlier one.
        if (existing.Revision > expectedRevision)
        {
            throw InvalidCurrentRow(
                "The local current-order row changed before invalidation.");
        }

        // Item rows are removed in the same transaction as the header update, so an invalidated
        // header keeps no items.
        await DeleteCurrentItemsAsync(
            connection,
            transaction,
            key,
            cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            // Clears every order value to NULL, resets the three fact states to 0 and moves the
            // revision to expectedRevision. The WHERE clause repeats the stored revision and flag
            // read earlier, so a concurrent change matches zero rows. For example, stored revision
            // 3 with expectedRevision 5 becomes invalidated at 5. An already invalidated row at 5
            // is rewritten with the new reason and operation id.
            command.CommandText =
@"UPDATE hybrid_edge_local_current_orders
SET revision = $expectedRevision,
    status = NULL,
    currency_code = NULL,
    total_amount = NULL,
    discount_amount = NULL,
    tax_amount = NULL,
    final_amount = NULL,
    amount_paid = NULL,
    amount_due = NULL,
    change_amount = NULL,
    table_stable_sync_id = NULL,
    order_type = NULL,
    delivery_status = NULL,
    is_pre_paid = NULL,
    is_actually_delivered = NULL,
    is_delivery_workflow_bypassed = NULL,
    payment_ledger_state = 0,
    refund_ledger_state = 0,
    stock_movement_state = 0,
    migration_pending = $migrationPending,
    is_invalidated = 1,
    invalidation_reason = $reason,
    last_operation_id = $operationId,
    last_result_sha256 = NULL,
    updated_at_utc = $updatedAtUtc
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND revision = $storedRevision
  AND is_invalidated = $storedInvalidated;";
            AddKeyParameters(command, key);
            command.Parameters.AddWithValue("$expectedRevision", expectedRevision);
            command.Parameters.AddWithValue("$storedRevision", existing.Revision);
            command.Parameters.AddWithValue("$storedInvalidated", existing.IsInvalidated ? 1 : 0);
            command.Parameters.AddWithValue("$migrationPending", migrationPending ? 1 : 0);
            command.Parameters.AddWithValue("$reason", reason);
            command.Parameters.AddWithValue("$operationId", context.Command.OperationId);
            command.Parameters.AddWithValue("$updatedAtUtc", FormatUtc(context.Command.CreatedAtUtc));
            var updated = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Any count other than one, including zero after a concurrent change, aborts the
            // invalidation.
            if (updated != 1)
            {
                throw InvalidCurrentRow(
                    "The local current-order row was not invalidated exactly once.");
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns the header for the key, or null when no row exists. The column order in the SELECT
    /// must match the positional Header constructor. The three state columns are parsed with their
    /// column names, and an integer flag counts as true only when it equals 1. ValidateHeader runs
    /// before the header is returned.
    /// </summary>
    private static async Task<Header?> ReadHeaderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        // The lease is disposed on every exit path, including the early null return.
        using (var commandLease = RentReadCommand(connection, nameof(ReadHeaderAsync)))
        {
        var command = commandLease.Command;
        command.Transaction = transaction;
        command.CommandText =
@"SELECT revision, status, currency_code, total_amount,
       discount_amount, tax_amount, final_amount, amount_paid,
       amount_due, change_amount, table_stable_sync_id,
       order_type, delivery_status, is_pre_paid,
       is_actually_delivered, is_delivery_workflow_bypassed,
       payment_ledger_state, refund_ledger_state,
       stock_movement_state, migration_pending, is_invalidated,
       invalidation_reason, last_operation_id,
       last_result_sha256, updated_at_utc
FROM hybrid_edge_local_current_orders
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
LIMIT 1;";
        AddKeyParameters(command, key);
        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            var header = new Header(
                reader.GetInt64(0),
                ReadNullableString(reader, 1),
                ReadNullableString(reader, 2),
                ReadNullableString(reader, 3),
                ReadNullableString(reader, 4),
                ReadNullableString(reader, 5),
                ReadNullableString(reader, 6),
                ReadNullableString(reader, 7),
                ReadNullableString(reader, 8),
                ReadNullableString(reader, 9),
                ReadNullableString(reader, 10),
                ReadNullableString(reader, 11),
                ReadNullableString(reader, 12),
                ReadNullableInt32(reader, 13),
                ReadNullableInt32(reader, 14),
                ReadNullableInt32(reader, 15),
                ParseFactState(
                    reader.GetInt32(16),
                    "payment_ledger_state"),
                ParseFactState(
                    reader.GetInt32(17),
                    "refund_ledger_state"),
                ParseFactState(
                    reader.GetInt32(18),
                    "stock_movement_state"),
                reader.GetInt32(19) == 1,
                reader.GetInt32(20) == 1,
                ReadNullableString(reader, 21),
                ReadNullableString(reader, 22),
                ReadNullableString(reader, 23),
                reader.GetString(24));
            ValidateHeader(header);
            return header;
        }
        finally
        {
            if (reader is not null)
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        }
    }

    /// <summary>
    /// Folds a read result into a snapshot and throws when there is no current row or no order
    /// type. HasPayments is set when the payment ledger is not empty, and HasRefunds only when some
    /// refund is not a Reversal. The hash is computed over the full item list before the
    /// WithoutCancellationTombstones step runs.
    /// </summary>
    private static PosOpenOrderSnapshot ToOpenOrder(LocalCurrentOrderReadResult current)
    {
        var row = current.Current
            ?? throw InvalidCurrentRow("The local current-order row is invalid.");
        if (string.IsNullOrEmpty(row.OrderType))
        {
            throw InvalidCurrentRow(
                "A local current order type is required to fold an order overlay.");
        }

        // Item conversion throws on an option that has no group name or no option name, which
        // aborts the whole fold.
        var reducedItems = row.Items.Select(ToOpenOrderItem)
            .ToImmutableArray();
        var reducedOrder = new PosOpenOrderSnapshot(
            string.Empty,
            row.OrderStableSyncId,
            row.Revision,
            row.TableStableSyncId,
            row.OrderType,
            row.Status,
            row.CurrencyCode,
            row.TotalAmount,
            row.DiscountAmount,
            row.TaxAmount,
            row.FinalAmount,
            row.AmountPaid,
            row.AmountDue,
            row.ChangeAmount,
            row.IsPrePaid,
            row.DeliveryStatus,
            row.IsDeliveryWorkflowBypassed,
            current.PaymentLedger.Length > 0,
            current.RefundLedger.Any(refund =>
                refund.RefundKind != LocalCurrentOrderRefundKind.Reversal),
            false,
            reducedItems,
            row.IsActuallyDelivered);
        return PosOrderItemActivity.WithoutCancellationTombstones(
            reducedOrder with
            {
                SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(reducedOrder)
            });
    }

    /// <summary>
    /// Returns the items that PosOrderItemActivity classifies as cancellation tombstones. The
    /// result is empty for null facts, a missing current row, a default or empty item list, or when
    /// any item fails conversion with InvalidDataException.
    /// </summary>
    internal static ImmutableArray<PosOpenOrderItemSnapshot> ReadCancellationTombstones(
        LocalCurrentOrderReadResult? facts)
    {
        var row = facts?.Current;
        if (row is null || row.Items.IsDefaultOrEmpty)
        {
            return ImmutableArray<PosOpenOrderItemSnapshot>.Empty;
        }

        try
        {
            return row.Items
                .Where(item => PosOrderItemActivity.IsCancellationTombstone(
                    item.Quantity,
                    item.QuantityPaid,
                    item.TotalPrice,
                    item.Status))
                .Select(ToOpenOrderItem)
                .ToImmutableArray();
        }
        catch (InvalidDataException)
        {
            return ImmutableArray<PosOpenOrderItemSnapshot>.Empty;
        }
    }

    /// <summary>
    /// Copies an item field by field into the snapshot shape. Default SelectedOptions become an
    /// empty array, while an option missing its group name or option name throws.
    /// </summary>
    private static PosOpenOrderItemSnapshot ToOpenOrderItem(LocalCurrentOrderItemFact item)
    {
        var options = item.SelectedOptions.IsDefault
            ? ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty
            : item.SelectedOptions.Select(option =>
            {
                if (option.OptionGroupName is null || option.OptionName is null)
                {
                    throw InvalidCurrentRow("A selected local order option is incomplete.");
                }

                return new PosOrderCreateSelectedOptionResult(
                    option.OptionGroupStableSyncId,
                    option.OptionGroupName,
                    option.OptionStableSyncId,
                    option.OptionName,
                    option.PriceDelta);
            }).ToImmutableArray();
        return new PosOpenOrderItemSnapshot(
            item.OrderItemStableSyncId,
            item.Quantity,
            item.QuantityPaid,
            item.TotalPrice,
            item.Status,
            item.PreparationStatus,
            item.IsPreparationWorkflowBypassed,
            item.ProductStableSyncId,
            item.ProductName,
            item.VariantStableSyncId,
            item.VariantName,
            options,
            item.UnitPrice,
            item.OptionsExtraPerUnit,
            item.Notes,
            item.CreatedAtUtc,
            item.MenuStableSyncId,
            item.ExtraChargePerUnit,
            item.Revision,
            item.MenuItemSyncId,
            item.MenuItemInstanceIndex,
            item.MenuInstance,
            item.MenuItemSelectionType,
            item.MenuChoiceGroupName,
            item.Complimentary,
            item.TaxPercentage,
            item.IsHeld,
            item.FiredAtUtc);
    }

    /// <summary>
    /// Returns true only when the facts can serve as the live order. The guards reject unavailable
    /// facts, a missing row, pending migration at either level, an observed revision different from
    /// the row revision, and revisions of 0 or less or of long.MaxValue.
    /// </summary>
    internal static bool TryCreateOperationalProjection(
        LocalCurrentOrderReadResult? facts,
        out PosOpenOrderSnapshot? projected)
    {
        projected = null;
        var current = facts?.Current;
        if (facts?.IsAvailable != true || current is null ||
            facts.MigrationPending || current.MigrationPending ||
            facts.ObservedRevision != current.Revision ||
            current.Revision is <= 0 or long.MaxValue)
        {
            return false;
        }

        try
        {
            projected = ToOpenOrder(facts);
            // When the versions differ, projected stays set but the result is false, so callers
            // must test the return value and not only null.
            return projected.Version == current.Revision;
        }
        catch (InvalidDataException)
        {
            projected = null;
            return false;
        }
    }

    /// <summary>
    /// Starts from the operational projection. When refunds exist and the payment projection
    /// succeeds with the same AmountDue, the payment projection replaces it, bringing its
    /// recomputed FinalAmount, AmountPaid and hash. Otherwise the base projection stands, so the
    /// result is true whenever the base succeeds.
    /// </summary>
    internal static bool TryCreateOperationalReadProjection(
        LocalCurrentOrderReadResult? facts,
        out PosOpenOrderSnapshot? projected)
    {
        if (!TryCreateOperationalProjection(facts, out projected) || projected is null)
        {
            return false;
        }

        // The null-forgiving operator rests on the base method returning false for null facts.
        if (!facts!.RefundLedger.IsDefaultOrEmpty &&
            TryCreatePaymentProjection(
                facts,
                out var paymentProjected,
                out _) &&
            paymentProjected is not null &&
            paymentProjected.AmountDue == projected.AmountDue)
        {
            projected = paymentProjected;
        }

        return true;
    }

    /// <summary>
    /// Recomputes final, paid and due amounts from the ledgers. reason keeps the incomplete marker
    /// on every false return and is set to empty only on success.
    /// </summary>
    internal static bool TryCreatePaymentProjection(
        LocalCurrentOrderReadResult? facts,
        out PosOpenOrderSnapshot? projected,
        out string reason)
    {
        projected = null;
        reason = "local-current-payment-projection-incomplete";
        // Both ledger states must be Known and none of the three fact arrays may be default. Empty
        // arrays are accepted.
        if (facts?.IsAvailable != true || facts.Current is null ||
            facts.PaymentLedgerState != LocalCurrentOrderFactState.Known ||
            facts.RefundLedgerState != LocalCurrentOrderFactState.Known ||
            facts.PaymentLedger.IsDefault ||
            facts.RefundLedger.IsDefault ||
            facts.ItemReturnFacts.IsDefault)
        {
            return false;
        }

        PosOpenOrderSnapshot paymentOrder;
        try
        {
            paymentOrder = ToOpenOrder(facts);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        // Every payment needs a captured amount above zero, and a null payment also fails this
        // because its Captured reads as null. Every refund must be non-null with a positive
        // amount. A negative stored FinalAmount is refused.
        if (paymentOrder.FinalAmount < 0m ||
            facts.PaymentLedger.Any(payment =>
                payment?.Captured is not > 0m) ||
            facts.RefundLedger.Any(refund =>
                refund is null || refund.Amount <= 0m))
        {
            return false;
        }

        // A refund whose sync id appears among the item-return facts counts as order-level, just
        // like an Order refund.
        var itemReturnKeys = facts.ItemReturnFacts
            .Select(value => value.RefundStableSyncId)
            .ToHashSet(StringComparer.Ordinal);

        var grossRequired = 0m;
        foreach (var payment in facts.PaymentLedger)
        {
            grossRequired += payment.Captured!.Value;
        }

        var grossRefunded = 0m;
        var orderLevelRefunded = 0m;
        // Order-level refunds reduce both the final amount and the paid amount. An unlinked Stock
        // or Historical refund abandons the projection. Any other kind reduces only the paid
        // amount.
        foreach (var refund in facts.RefundLedger)
        {
            grossRefunded += refund.Amount;
            if (refund.RefundKind == LocalCurrentOrderRefundKind.Order ||
                itemReturnKeys.Contains(refund.RefundStableSyncId))
            {
                orderLevelRefunded += refund.Amount;
                continue;
            }

            if (refund.RefundKind is LocalCurrentOrderRefundKind.Stock or
                LocalCurrentOrderRefundKind.Historical)
            {
                return false;
            }
        }

        // The basis is total minus discount. It, the total refunded against captured and the
        // order-level refunds against the basis must all stay in range.
        var financialBasis = paymentOrder.TotalAmount -
                             paymentOrder.DiscountAmount;
        if (financialBasis < 0m ||
            grossRefunded > grossRequired ||
            orderLevelRefunded > financialBasis)
        {
            return false;
        }

        // Example: total 100 and discount 10 give a basis of 90. A capture of 90, an order refund
        // of 20 and a reversal of 5 give final 70, paid 65 and due 5. Rounding keeps two places
        // away from zero, so 10.005 becomes 10.01.
        var immutableFinalAmount = decimal.Round(
            financialBasis - orderLevelRefunded,
            2,
            MidpointRounding.AwayFromZero);
        var immutableAmountPaid = decimal.Round(
            grossRequired - grossRefunded,
            2,
            MidpointRounding.AwayFromZero);
        var immutableAmountDue = decimal.Round(
            immutableFinalAmount - immutableAmountPaid,
            2,
            MidpointRounding.AwayFromZero);
        // The stored FinalAmount may equal either the basis before refunds or the already reduced
        // value. Any other value, or a negative computed amount, means the row and the ledgers
        // disagree.
        if ((paymentOrder.FinalAmount != financialBasis &&
             paymentOrder.FinalAmount != immutableFinalAmount) ||
            immutableFinalAmount < 0m || immutableAmountPaid < 0m ||
            immutableAmountDue < 0m)
        {
            return false;
        }

        // The hash is recomputed so that it covers the replaced amounts.
        var projectedOrder = paymentOrder with
        {
            FinalAmount = immutableFinalAmount,
            AmountPaid = immutableAmountPaid,
            AmountDue = immutableAmountDue,
        };
        projected = projectedOrder with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(projectedOrder)
        };
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// True only for the exact, case-sensitive order type "Delivery" with an amount still due above
    /// zero.
    /// </summary>
    private static bool IsCourier(PosOpenOrderSnapshot order) =>
        string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal) &&
        order.AmountDue > 0m;

    /// <summary>
    /// Handles exact duplicates by checking only. Otherwise it writes the header, records the
    /// completion, replaces the items and appends the ledgers and stock references, in that order,
    /// inside the caller's transaction.
    /// </summary>
    private async ValueTask ApplyAcceptedCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderOperationBinding binding,
        LocalCurrentOrderAcceptedWrite write,
        CancellationToken cancellationToken)
    {
        var key = write.Key;
        var existing = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // A replay must find a live header at the snapshot revision with the same operation id and
        // result hash. It then rereads every fact set at that revision and checks that all ledger
        // facts are present, and nothing is written.
        if (binding.IsExactDuplicate)
        {
            if (existing is null ||
                existing.IsInvalidated ||
                existing.Revision != write.Snapshot.Revision ||
                !string.Equals(existing.LastOperationId, binding.OperationId, StringComparison.Ordinal) ||
                !string.Equals(existing.LastResultSha256, write.ResultSha256, StringComparison.Ordinal))
            {
                throw InvalidCurrentRow(
                    "An exact duplicate does not bind to the stored local current-order row.");
            }

            var storedDuplicate = await ReadCoreAsync(
                    connection,
                    transaction,
                    key,
                    write.Snapshot.Revision,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!storedDuplicate.IsAvailable ||
                storedDuplicate.Current is null ||
                !HasSameSnapshot(
                    storedDuplicate.Current,
                    write.Snapshot,
                    LocalCurrentOrderHistoryFactSet.All) ||
                !await ContainsAllLedgerFactsAsync(
                    connection,
                    transaction,
                    key,
                    write,
                    cancellationToken).ConfigureAwait(false))
            {
                throw InvalidCurrentRow(
                    "An exact duplicate does not reproduce the local current-order facts.");
            }
            return;
        }

        // A missing row is accepted only for a first write with PreviousRevision 0. An existing
        // row must be live and exactly at PreviousRevision. For example, stored 4 with previous 4
        // is updated, while stored 4 with previous 3 throws.
        var expectedRevision = write.PreviousRevision;
        if (existing is null)
        {
            if (expectedRevision != 0)
            {
                throw InvalidCurrentRow("The local current-order predecessor is missing.");
            }
            await InsertHeaderAsync(connection, transaction, key, write, binding, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            if (existing.IsInvalidated || existing.Revision != expectedRevision)
            {
                throw InvalidCurrentRow(
                    "The local current-order predecessor revision is not current.");
            }
            await UpdateHeaderAsync(connection, transaction, key, write, binding, cancellationToken)
                .ConfigureAwait(false);
        }

        // Receives the status from before this write, which is null for a new row, together with
        // the new snapshot.
        await NoteLocalCompletionAsync(
            connection,
            transaction,
            key,
            existing?.Status,
            write.Snapshot,
            binding.CreatedAtUtc,
            cancellationToken).ConfigureAwait(false);
        // Items are deleted and then inserted again, so items absent from the new snapshot
        // disappear.
        await DeleteCurrentItemsAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false);
        await InsertCurrentItemsAsync(
            connection,
            transaction,
            key,
            write.Snapshot.Items,
            cancellationToken).ConfigureAwait(false);
        // The payment ledger, refund ledger and stock references are passed to append methods
        // after the header and items are written.
        await AppendPaymentLedgerAsync(
            connection,
            transaction,
            key,
            write.PaymentLedger,
            cancellationToken).ConfigureAwait(false);
        await AppendRefundLedgerAsync(
            connection,
            transaction,
            key,
            write.RefundLedger,
            cancellationToken).ConfigureAwait(false);
        await AppendStockReferencesAsync(
            connection,
            transaction,
            key,
            write.StockMovementReferences,
            cancellationToken).ConfigureAwait(false);
    }
}
