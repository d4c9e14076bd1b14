/*
 * Builds the next revision of a locally stored current order from the overlay entries that one
 * journaled command wrote, all inside a SQLite transaction the caller supplies. First it checks
 * that the write context is bound to this order and revision, either as a plain transition or as
 * one side of a table merge. Then it reads the stored header and returns early if the same
 * operation already produced the next revision. A missing, invalidated or drifted row, or an
 * overlay set that doesn't give exactly one candidate, invalidates the bound row instead of
 * writing. Otherwise it composes the new order from the previous snapshot and that overlay,
 * carries per-item and ledger state forward, and hands the result to ApplyAcceptedCoreAsync.
 */
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    private async ValueTask ApplySnapshotCoreV1Async(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            LocalCurrentOrderKey key,
            long expectedRevision,
            LocalCurrentOrderTableMergeBindingV1? tableMergeBinding,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        ValidateKey(key);
        // The reads and writes below pass both objects together, so a transaction opened on a
        // different connection is rejected before anything runs.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current-order transaction belongs to another connection.",
                nameof(transaction));
        }
        // Without a table-merge binding, the context must bind this key moving from
        // expectedRevision to expectedRevision + 1. The checked addition throws at long.MaxValue
        // instead of wrapping.
        if (tableMergeBinding is null)
        {
            RequireContextBinding(
                context,
                key,
                expectedRevision,
                checked(expectedRevision + 1));
        }
        else
        {
            RequireTableMergeTargetContextBinding(context, tableMergeBinding);
            // For a table merge, the key must be the source or the target order, and
            // expectedRevision must equal the revision bound for that side. For example, if the
            // key is the target and ExpectedTargetRevision is 7, only 7 passes. If the source and
            // target keys are equal, the source revision is used.
            if (!key.Equals(tableMergeBinding.SourceKey) &&
                !key.Equals(tableMergeBinding.TargetKey))
            {
                throw InvalidCurrentRow(
                    "The table-merge materialization key is not one of its bound orders.");
            }
            long boundRevision = key.Equals(tableMergeBinding.SourceKey)
                ? tableMergeBinding.ExpectedSourceRevision
                : tableMergeBinding.ExpectedTargetRevision;
            if (boundRevision != expectedRevision)
            {
                throw InvalidCurrentRow(
                    "The table-merge materialization revision is not bound to its order.");
            }
        }
        LocalCurrentOrderStore.Header? current =
            await ReadHeaderAsync(
                connection,
                transaction,
                key,
                cancellationToken).ConfigureAwait(false);
        // This is an exact replay that is already applied: a live header at expectedRevision + 1
        // whose last operation id matches this command ordinally. For example, with
        // expectedRevision 4, a stored revision 5 from the same operation means there is nothing
        // left to do.
        if (context.IsExactDuplicate &&
            current is not null &&
            !current.IsInvalidated &&
            current.Revision == checked(expectedRevision + 1) &&
            string.Equals(
                current.LastOperationId,
                context.Command.OperationId,
                StringComparison.Ordinal))
        {
            return;
        }
        // The row can only advance from exactly expectedRevision. A missing, invalidated or
        // differently numbered row is invalidated, with a reason built from a fixed prefix and the
        // command type.
        if (current is null || current.IsInvalidated || current.Revision != expectedRevision)
        {
            await InvalidateBoundRowAsync(
                connection,
                transaction,
                context,
                key,
                expectedRevision,
                "local_current_not_materialized:" + context.Command.CommandType,
                false,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // With no aggregate overlay store there is nothing to compose from, so the row is
        // invalidated the same way.
        if (_aggregateOverlays is null)
        {
            await InvalidateBoundRowAsync(
                connection,
                transaction,
                context,
                key,
                expectedRevision,
                "local_current_not_materialized:" + context.Command.CommandType,
                false,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain =
            await _aggregateOverlays.ReadActiveChainAsync(
                connection,
                transaction,
                key.BusinessId,
                key.NodeId,
                "order",
                key.OrderStableSyncId,
                cancellationToken,
                false,
                false,
                context.Command.OperationId)
            .ConfigureAwait(false);
        // Only chain entries written by this operation and producing expectedRevision + 1 count.
        // Other entries in the active chain are ignored here.
        HybridEdgeAggregateOverlayEntryV2[] activeAggregates = chain
            .Where(entry =>
                entry.Row.SourceOperationId == context.Command.OperationId &&
                entry.Row.ResultAggregateRevision == checked(expectedRevision + 1))
            .ToArray();
        // The discount overlay store is optional. Without it, the discount candidates stay empty
        // and only aggregate entries can satisfy the count check below.
        HybridEdgePosOrderDiscountStoredOverlayV2[] activeDiscounts =
            Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
        if (_discountOverlays is not null)
        {
            IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts =
                await _discountOverlays.ReadActiveAsync(
                    connection,
                    transaction,
                    key.BusinessId,
                    key.NodeId,
                    key.OrderStableSyncId,
                    cancellationToken).ConfigureAwait(false);
            activeDiscounts = discounts
                .Where(discount =>
                    string.Equals(discount.Payload.OperationId,
                        context.Command.OperationId,
                        StringComparison.Ordinal) &&
                    discount.Payload.ResultingOrderVersion == checked(expectedRevision + 1))
                .ToArray();
        }
        // Exactly one overlay must describe this transition. Zero leaves nothing to apply, and two
        // or more (for example one aggregate entry plus one matching discount) are ambiguous. Both
        // cases invalidate the row.
        if (activeAggregates.Length + activeDiscounts.Length != 1)
        {
            await InvalidateBoundRowAsync(
                connection,
                transaction,
                context,
                key,
                expectedRevision,
                "local_current_not_materialized:" + context.Command.CommandType,
                false,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // An InvalidDataException thrown anywhere in the try block sets this flag, so the row is
        // invalidated after the block instead of the exception propagating. Other exception types
        // are not caught here.
        int deserializationFallback = 0;
        try
        {
            LocalCurrentOrderReadResult previous =
                await ReadCoreAsync(
                    connection,
                    transaction,
                    key,
                    expectedRevision,
                    cancellationToken,
                    true).ConfigureAwait(false);
            // If the previous snapshot at expectedRevision cannot be read in full, there is no
            // base to compose onto.
            if (!previous.IsAvailable || previous.Current is null)
            {
                await InvalidateBoundRowAsync(
                    connection,
                    transaction,
                    context,
                    key,
                    expectedRevision,
                    "local_current_not_materialized:" + context.Command.CommandType,
                    false,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            DraviLin.PosKernel.PosOpenOrderSnapshot previousOrder =
                ToOpenOrder(previous);
            // The previous state is built with fixed flags and null or default fields. Only
            // sendOnRecovery is taken from the previous order, through the courier check.
            // reconstructedItems is a default ImmutableArray, not an empty one.
            bool awaitingCreate = false;
            bool sendOnRecovery = IsCourier(previousOrder);
            bool paymentSettled = false;
            bool returnAllowed = true;
            bool redoAllowed = true;
            bool hasCheckout = false;
            bool awaitingPublish = false;
            bool idempotent = false;
            long? discountVersion = null;
            long? jobSequence = null;
            ImmutableArray<DraviLin.PosKernel.PosOpenOrderItemSnapshot>
                reconstructedItems = default;
            HybridEdgeCurrentOrderStateV1 previousState =
                new(
                    previousOrder,
                    null,
                    awaitingCreate,
                    sendOnRecovery,
                    paymentSettled,
                    returnAllowed,
                    redoAllowed,
                    null,
                    hasCheckout,
                    null,
                    null,
                    awaitingPublish,
                    idempotent,
                    null,
                    discountVersion,
                    null,
                    null,
                    jobSequence,
                    reconstructedItems,
                    null,
                    null);
            // Compose applies the single matching overlay to the previous state to produce the
            // order at expectedRevision + 1 for this business, node and order id.
            var composed = HybridEdgeCurrentOrderComposerV1.Compose(
                    previousState,
                    activeAggregates,
                    activeDiscounts,
                    key.BusinessId,
                    key.NodeId,
                    key.OrderStableSyncId,
                    checked(expectedRevision + 1),
                    false,
                    null,
                    null,
                    false);
            // Returned quantities and stock movement references are captured from the previous
            // rows, keyed by item stable sync id with ordinal comparison. They are passed to
            // FromOpenOrder along with the composed order. A duplicate item id makes ToDictionary
            // throw an ArgumentException, which the catch below does not handle.
            Dictionary<string, decimal?> preReturnQuantities = previous.Current.Items
                .ToDictionary(item => item.OrderItemStableSyncId,
                    item => item.ReturnedQuantity,
                    StringComparer.Ordinal);
            Dictionary<string, string?> preReturnStockMovements = previous.Current.Items
                .ToDictionary(item => item.OrderItemStableSyncId,
                    item => item.StockMovementRef,
                    StringComparer.Ordinal);
            // Cancellation tombstones from the previous snapshot are kept only when their quantity
            // is above zero. They are appended after the composed items, so the composed order is
            // persisted unchanged when there are none.
            ImmutableArray<DraviLin.PosKernel.PosOpenOrderItemSnapshot>
                durableTombstoneItems = ReadCancellationTombstones(previous)
                    .Where(item => item.Quantity > 0m)
                    .ToImmutableArray();
            DraviLin.PosKernel.PosOpenOrderSnapshot persistedOrder =
                durableTombstoneItems.IsEmpty
                    ? composed.Order
                    : composed.Order with
                    {
                        Items = composed.Order.Items.AddRange(durableTombstoneItems)
                    };
            // Migration status and the payment, refund and stock-movement ledger states are copied
            // unchanged from the previous read.
            LocalCurrentOrderSnapshot currentSnapshot = FromOpenOrder(
                key,
                persistedOrder,
                preReturnQuantities,
                previous.Current.MigrationPending,
                previous.PaymentLedgerState,
                previous.RefundLedgerState,
                previous.StockMovementState,
                preReturnStockMovements);
            // The result hash comes from whichever overlay array holds the single match. The count
            // check above guarantees the other array is empty, so exactly one index-0 access is
            // reached.
            string aggregateResultSha = activeAggregates.Length == 1
                ? activeAggregates[0].ResultSha256
                : activeDiscounts[0].Payload.ResultSha256;
            // The accepted write names expectedRevision as its base revision and leaves the last
            // three fields at their defaults.
            LocalCurrentOrderAcceptedWrite accepted = new(
                key,
                expectedRevision,
                currentSnapshot,
                RequireResultSha(aggregateResultSha),
                default,
                default,
                default);
            // The operation binding carries the command's id, creation time and duplicate flag, so
            // the stored header records which operation produced this revision.
            await ApplyAcceptedCoreAsync(
                connection,
                transaction,
                new LocalCurrentOrderOperationBinding(
                    context.Command.OperationId,
                    context.Command.CreatedAtUtc,
                    context.IsExactDuplicate),
                accepted,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            deserializationFallback = 1;
        }
        // Invalidation is awaited here, outside the catch block, and uses the same reason as the
        // other failed paths.
        if (deserializationFallback == 1)
        {
            await InvalidateBoundRowAsync(
                connection,
                transaction,
                context,
                key,
                expectedRevision,
                "local_current_not_materialized:" + context.Command.CommandType,
                false,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
