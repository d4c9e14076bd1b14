/*
 * Validates, converts and compares the local current-order records (keys, snapshots, item facts,
 * payment, refund and stock ledgers, headers) and binds snapshot fields to SQLite command
 * parameters. Write paths call the binding checks against the V2 journal command context, then
 * ValidateAcceptedWrite, which validates the key, then the snapshot and its items, then each
 * ledger. Stored data problems raise InvalidCurrentRow, while a bad caller-supplied key or text
 * raises ArgumentException. HasSameSnapshot and HasSameItem compare two snapshots field by field,
 * and can skip ledger states or returned quantities that the history does not hold. Option lists
 * go to and from a JSON column in canonical order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Ensures the journal command being written is for exactly this order key and this revision
    /// step. The command must target aggregate type "order" with the key's business, node and order
    /// id, expect version previousRevision, and the write must advance the revision by exactly one.
    /// For example, previousRevision 4 needs ExpectedAggregateVersion 4 and resultingRevision 5.
    /// Because the checks short-circuit left to right, a non-negative previousRevision of
    /// long.MaxValue reaches the checked addition and throws OverflowException rather than
    /// InvalidCurrentRow.
    /// </summary>
    private static void RequireContextBinding(
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        LocalCurrentOrderKey key,
        long previousRevision,
        long resultingRevision)
    {
        // A context without a command cannot be bound to any row, so it is rejected before any
        // field is read.
        var command = context.Command ?? throw InvalidCurrentRow(
            "The local current-order row is invalid.");
        if (command.BusinessId != key.BusinessId ||
            !StringComparer.Ordinal.Equals(command.NodeId, key.NodeId) ||
            !StringComparer.Ordinal.Equals(command.AggregateType, "order") ||
            !StringComparer.Ordinal.Equals(command.AggregateId, key.OrderStableSyncId) ||
            command.ExpectedAggregateVersion != previousRevision ||
            previousRevision < 0 ||
            resultingRevision != checked(previousRevision + 1) ||
            !IsBounded(command.OperationId, MaximumHistoryCursorLength))
        {
            throw InvalidCurrentRow(
                "The local current-order side-effect is not bound to the V2 journal command.");
        }
    }
    /// <summary>
    /// Same idea as RequireContextBinding for a table merge. The command must parse as a merge
    /// binding whose source and target keys and both expected revisions all equal the ones the
    /// caller expects.
    /// </summary>
    private static void RequireTableMergeTargetContextBinding(
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        LocalCurrentOrderTableMergeBindingV1 expected)
    {
        var command = context.Command ?? throw InvalidCurrentRow(
            "The local current-order row is invalid.");
        // TryCreate can return true with a null result in principle, so actual is checked for null
        // before its members are read.
        if (!LocalCurrentOrderTableMergeBindingV1.TryCreate(command, out var actual) ||
            actual is null ||
            !Equals(actual.SourceKey, expected.SourceKey) ||
            actual.ExpectedSourceRevision != expected.ExpectedSourceRevision ||
            !Equals(actual.TargetKey, expected.TargetKey) ||
            actual.ExpectedTargetRevision != expected.ExpectedTargetRevision ||
            !IsBounded(command.OperationId, MaximumHistoryCursorLength))
        {
            throw InvalidCurrentRow(
                "The local current-order table-merge target is not bound to the V2 journal command.");
        }
    }
    /// <summary>
    /// Validates an accepted write in full before it is persisted. The key comes first, then the
    /// revision arithmetic and result hash, then the snapshot, then each ledger.
    /// </summary>
    private static void ValidateAcceptedWrite(
        LocalCurrentOrderAcceptedWrite write)
    {
        ValidateKey(write.Key);
        // The order of these conditions matters. Snapshot is tested for null before its Revision
        // is read. long.MaxValue is excluded before the checked increment, so the addition cannot
        // overflow. The snapshot must be exactly one revision past PreviousRevision, for example 0
        // leading to 1.
        if (write.PreviousRevision < 0 ||
            write.PreviousRevision == long.MaxValue ||
            write.Snapshot is null ||
            write.Snapshot.Revision != checked(write.PreviousRevision + 1) ||
            !IsSha256(write.ResultSha256))
        {
            throw InvalidCurrentRow(
                "The local current-order accepted write is invalid.");
        }

        // The snapshot is validated before the stock references. ValidateStockReferences reads
        // snapshot.Items, which would throw on a default array that ValidateSnapshot rejects
        // first.
        ValidateSnapshot(write.Snapshot, write.Key);
        ValidatePaymentFacts(write.PaymentLedger);
        ValidateRefundFacts(write.RefundLedger);
        // Each stock reference must name an item present in this snapshot, so this check depends
        // on the snapshot already being accepted.
        ValidateStockReferences(write.StockMovementReferences, write.Snapshot);
    }
    /// <summary>
    /// Converts a kernel open-order snapshot into the local snapshot shape. It carries over every
    /// order and item field and adds the returned quantities, the stock references and the ledger
    /// states supplied by the caller. Either dictionary may be null, in which case no item gets a
    /// value from it.
    /// </summary>
    private static LocalCurrentOrderSnapshot FromOpenOrder(
        LocalCurrentOrderKey key,
        PosOpenOrderSnapshot order,
        IReadOnlyDictionary<string, decimal?>? returnedByItemId,
        bool migrationPending,
        LocalCurrentOrderFactState paymentLedgerState,
        LocalCurrentOrderFactState refundLedgerState,
        LocalCurrentOrderFactState stockMovementState,
        IReadOnlyDictionary<string, string>? stockRefByItemId = null)
    {
        // The order must belong to the key, and a default Items array would throw when its Length
        // is read below.
        if (!StringComparer.Ordinal.Equals(
                key.OrderStableSyncId,
                order.OrderStableSyncId) ||
            order.Items.IsDefault)
        {
            throw InvalidCurrentRow(
                "The order snapshot does not bind to the local current-order key.");
        }

        var items = ImmutableArray.CreateBuilder<
            LocalCurrentOrderItemFact>(order.Items.Length);
        foreach (var item in order.Items)
        {
            // Returned quantity rule. A value in the dictionary wins, even a null one. Otherwise
            // an item with nothing paid gets 0, and a paid item gets null, meaning unknown. For
            // example, an item absent from the map with QuantityPaid 2 gets null, while one with
            // QuantityPaid 0 gets 0.
            var returned = returnedByItemId is not null &&
                returnedByItemId.TryGetValue(
                    item.OrderItemStableSyncId, out var quantity)
                    ? quantity
                    : item.QuantityPaid == decimal.Zero ? 0m : null;
            // A default option array stays default, which is distinct from an empty array, so "no
            // option facts" survives the conversion. SerializeOptions later stores a default array
            // as NULL and an empty one as "[]".
            var options = item.SelectedOptions.IsDefault
                ? default(ImmutableArray<LocalCurrentOrderItemOption>)
                : item.SelectedOptions
                    .Select(static option => new LocalCurrentOrderItemOption(
                        option.OptionGroupStableSyncId,
                        option.OptionStableSyncId,
                        option.OptionGroupName,
                        option.OptionName,
                        option.PriceDelta))
                    .ToImmutableArray();
            items.Add(new LocalCurrentOrderItemFact(
                item.OrderItemStableSyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                returned,
                item.TotalPrice,
                item.UnitPrice,
                item.OptionsExtraPerUnit,
                item.ExtraChargePerUnit,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed,
                item.ProductStableSyncId,
                item.ProductName,
                item.VariantStableSyncId,
                item.VariantName,
                item.Notes,
                item.CreatedAtUtc,
                item.MenuStableSyncId,
                item.MenuItemInstanceIndex,
                item.MenuInstance,
                item.MenuItemSelectionType,
                item.MenuItemSyncId,
                item.MenuChoiceGroupName,
                options,
                stockRefByItemId is not null &&
                    stockRefByItemId.TryGetValue(
                        item.OrderItemStableSyncId, out var stockRef)
                        ? stockRef
                        : null,
                item.Complimentary,
                item.TaxPercentage,
                item.IsHeld,
                item.FiredAtUtc));
        }

        // The snapshot revision is taken from the kernel order's Version, and the three ledger
        // states are set by the caller rather than derived here.
        return new LocalCurrentOrderSnapshot(
            order.OrderStableSyncId,
            order.Version,
            order.Status,
            order.CurrencyCode,
            order.TotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.FinalAmount,
            order.AmountPaid,
            order.AmountDue,
            order.ChangeAmount,
            items.ToImmutable(),
            migrationPending,
            order.TableStableSyncId,
            order.OrderType,
            order.DeliveryStatus,
            order.IsPrePaid,
            order.IsActuallyDelivered,
            order.IsDeliveryWorkflowBypassed,
            paymentLedgerState,
            refundLedgerState,
            stockMovementState);
    }
    /// <summary>
    /// Returns the hash unchanged so the call can be written inline, and throws when it is not a
    /// SHA-256 value.
    /// </summary>
    private static string RequireResultSha(string resultSha256)
    {
        if (!IsSha256(resultSha256))
        {
            throw InvalidCurrentRow(
                "A deterministic result SHA-256 is required for local current materialization.");
        }

        return resultSha256;
    }
    /// <summary>
    /// Checks order-level invariants. The snapshot must belong to the key and have a positive
    /// revision, a non-empty status, a currency code of 1 to 16 characters, at most MaximumItems
    /// items, money-valued amounts and known ledger states. It then checks each item and rejects
    /// duplicate item ids.
    /// </summary>
    private static void ValidateSnapshot(
        LocalCurrentOrderSnapshot snapshot,
        LocalCurrentOrderKey key)
    {
        if (!StringComparer.Ordinal.Equals(
                snapshot.OrderStableSyncId,
                key.OrderStableSyncId) ||
            snapshot.Revision <= 0 ||
            snapshot.Status is not { Length: > 0 } ||
            snapshot.CurrencyCode is not { Length: > 0 and <= 16 } ||
            snapshot.Items.IsDefault ||
            snapshot.Items.Length > MaximumItems ||
            !IsMoney(snapshot.TotalAmount) ||
            !IsMoney(snapshot.DiscountAmount) ||
            !IsMoney(snapshot.TaxAmount) ||
            !IsMoney(snapshot.FinalAmount) ||
            !IsMoney(snapshot.AmountPaid) ||
            !IsMoney(snapshot.AmountDue) ||
            !IsMoney(snapshot.ChangeAmount) ||
            !IsFactState(snapshot.PaymentLedgerState) ||
            !IsFactState(snapshot.RefundLedgerState) ||
            !IsFactState(snapshot.StockMovementState))
        {
            throw InvalidCurrentRow(
                "The local current-order snapshot is invalid.");
        }

        // Ordinal comparison, so ids differing only in case count as distinct items.
        // HasSameSnapshot relies on this uniqueness when it builds its lookup by id.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in snapshot.Items)
        {
            ValidateItem(item);
            if (!itemIds.Add(item.OrderItemStableSyncId))
            {
                throw InvalidCurrentRow(
                    "The local current-order snapshot contains duplicate item identities.");
            }
        }
    }
    /// <summary>
    /// Range and length checks for one item. Paid and returned quantities must each lie between 0
    /// and Quantity. Menu instance indexes are limited to 1 to 10,000 and menu instances to 1 to
    /// 1,000,000. Notes may be up to 2048 characters. The options must pass ValidateOptions.
    /// </summary>
    private static void ValidateItem(LocalCurrentOrderItemFact item)
    {
        // ReturnedQuantity can be null, as FromOpenOrder shows. A lifted comparison with null
        // yields false, so a null returned quantity passes both of its range checks. The same
        // applies to any other nullable value compared here.
        if (item is null ||
            !IsBounded(item.OrderItemStableSyncId, MaximumHistoryCursorLength) ||
            item.Revision <= 0 ||
            item.Revision == long.MaxValue ||
            item.Quantity < decimal.Zero ||
            item.QuantityPaid < decimal.Zero ||
            item.QuantityPaid > item.Quantity ||
            item.ReturnedQuantity < decimal.Zero ||
            item.ReturnedQuantity > item.Quantity ||
            !IsMoney(item.TotalPrice) ||
            !IsMoney(item.UnitPrice) ||
            !IsMoney(item.OptionsExtraPerUnit) ||
            !IsMoney(item.ExtraChargePerUnit) ||
            !IsBounded(item.Status, MaximumHistoryCursorLength) ||
            !IsBounded(item.PreparationStatus, MaximumHistoryCursorLength) ||
            !IsOptionalBounded(item.ProductStableSyncId, MaximumHistoryCursorLength) ||
            !IsOptionalBounded(item.ProductName, MaximumHistorySetAsideRows) ||
            !IsOptionalBounded(item.VariantStableSyncId, MaximumHistoryCursorLength) ||
            !IsOptionalBounded(item.VariantName, MaximumHistorySetAsideRows) ||
            !IsOptionalBounded(item.Notes, 2048) ||
            !IsOptionalBounded(item.MenuStableSyncId, MaximumHistoryCursorLength) ||
            item.MenuItemInstanceIndex is < 1 or > 10_000 ||
            item.MenuInstance is < 1 or > 1_000_000 ||
            !IsOptionalBounded(item.MenuItemSelectionType, 64) ||
            !IsOptionalBounded(item.MenuItemSyncId, MaximumHistoryCursorLength) ||
            !IsOptionalBounded(item.MenuChoiceGroupName, MaximumHistorySetAsideRows) ||
            !IsOptionalBounded(item.StockMovementRef, MaximumHistoryCursorLength) ||
            !IsUtcOrNull(item.CreatedAtUtc) ||
            !ValidateOptions(item.SelectedOptions))
        {
            throw InvalidCurrentRow("A local current-order item fact is invalid.");
        }
    }
    /// <summary>
    /// A default array means no payment ledger was supplied and is accepted as-is. An empty array
    /// is also accepted.
    /// </summary>
    private static void ValidatePaymentFacts(ImmutableArray<LocalCurrentOrderPaymentLedgerFact> facts)
    {
        if (facts.IsDefault)
        {
            return;
        }

        if (facts.Length > MaximumLedgerEntries)
        {
            throw InvalidCurrentRow("The local payment ledger exceeds its bound.");
        }

        // Three separate uniqueness sets. Payment ids, source operation ids and historical
        // identities must each be unique across the ledger. Null source or historical identities
        // are not counted.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var sourceIdentities = new HashSet<string>(StringComparer.Ordinal);
        var historicalIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            // The && binds tighter than the ||, so a "local-operation" fact additionally requires
            // a non-null, bounded PaymentTypeStableSyncId. Amount must be strictly positive, and
            // Captured must lie between 0 and Tendered. For example, Tendered 20 with Captured 25
            // is rejected.
            if (fact is null ||
                !IsBounded(fact.PaymentStableSyncId,
                    MaximumHistoryCursorLength) ||
                !identities.Add(fact.PaymentStableSyncId) ||
                !IsValidLedgerSourceIdentity(
                    fact.SourceKind,
                    fact.SourceOperationId,
                    fact.HistoricalIdentity) ||
                (fact.SourceOperationId is not null &&
                    !sourceIdentities.Add(fact.SourceOperationId)) ||
                (fact.HistoricalIdentity is not null &&
                    !historicalIdentities.Add(fact.HistoricalIdentity)) ||
                !IsOptionalBounded(fact.PaymentTypeStableSyncId,
                    MaximumHistoryCursorLength) ||
                StringComparer.Ordinal.Equals(
                    fact.SourceKind, "local-operation") &&
                    !IsBounded(fact.PaymentTypeStableSyncId,
                        MaximumHistoryCursorLength) ||
                !IsMoney(fact.Amount) ||
                fact.Amount <= decimal.Zero ||
                !IsMoney(fact.Tendered) ||
                fact.Tendered < decimal.Zero ||
                fact.Captured < decimal.Zero ||
                fact.Captured > fact.Tendered ||
                !IsBounded(fact.CurrencyCode, 16) ||
                !IsBounded(fact.Status, 64) ||
                !IsOptionalBounded(fact.TenderCategory, 64) ||
                !IsOptionalBounded(fact.CollectionMode, 64) ||
                !IsOptionalBounded(fact.IdempotencyKey, 256) ||
                !IsOptionalSha256(fact.ResultSha256) ||
                !IsUtc(fact.OccurredAtUtc) ||
                !Enum.IsDefined(fact.Lifecycle) ||
                !ValidatePaymentItemAllocations(fact))
            {
                throw InvalidCurrentRow(
                    "A local current payment ledger fact is invalid.");
            }
        }
    }
    /// <summary>
    /// Mirrors ValidatePaymentFacts for refunds. A default array is accepted, and the ledger size
    /// and three identity sets are enforced the same way. A refund may point at its payment by
    /// source operation or historical identity, and each pointer is length-checked only when
    /// present.
    /// </summary>
    private static void ValidateRefundFacts(ImmutableArray<LocalCurrentOrderRefundLedgerFact> facts)
    {
        if (facts.IsDefault)
        {
            return;
        }

        if (facts.Length > MaximumLedgerEntries)
        {
            throw InvalidCurrentRow("The local refund ledger exceeds its bound.");
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        var sourceIdentities = new HashSet<string>(StringComparer.Ordinal);
        var historicalIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            // The unparenthesised && clauses each bind before the surrounding ||, so each optional
            // identity is checked or added only when it is non-null. Amount must be strictly
            // positive, the reason may be up to 2048 characters, and payment allocations and item
            // returns get their own checks.
            if (fact is null ||
                !IsBounded(fact.RefundStableSyncId,
                    MaximumHistoryCursorLength) ||
                !identities.Add(fact.RefundStableSyncId) ||
                !IsValidLedgerSourceIdentity(
                    fact.SourceKind,
                    fact.SourceOperationId,
                    fact.HistoricalIdentity) ||
                fact.SourceOperationId is not null &&
                    !sourceIdentities.Add(fact.SourceOperationId) ||
                fact.HistoricalIdentity is not null &&
                    !historicalIdentities.Add(fact.HistoricalIdentity) ||
                fact.PaymentSourceOperationId is not null &&
                    !IsBounded(fact.PaymentSourceOperationId,
                        MaximumHistoryCursorLength) ||
                fact.PaymentHistoricalIdentity is not null &&
                    !IsBounded(fact.PaymentHistoricalIdentity,
                        MaximumHistoryCursorLength) ||
                !IsMoney(fact.Amount) ||
                fact.Amount <= decimal.Zero ||
                !IsBounded(fact.CurrencyCode, 16) ||
                !IsBounded(fact.Status, 64) ||
                !IsOptionalBounded(fact.Reason, 2048) ||
                !IsOptionalBounded(fact.IdempotencyKey, 256) ||
                !IsOptionalSha256(fact.ResultSha256) ||
                !IsUtc(fact.OccurredAtUtc) ||
                !Enum.IsDefined(fact.RefundKind) ||
                !ValidateRefundPaymentAllocations(fact) ||
                !ValidateItemReturns(fact))
            {
                throw InvalidCurrentRow(
                    "A local current refund ledger fact is invalid.");
            }
        }
    }
    /// <summary>
    /// Validates stock movement references against the snapshot they accompany. Reference ids must
    /// be unique, and every reference must name an item id in that snapshot.
    /// </summary>
    private static void ValidateStockReferences(
        ImmutableArray<LocalCurrentOrderStockMovementReference> facts,
        LocalCurrentOrderSnapshot snapshot)
    {
        if (facts.IsDefault)
        {
            return;
        }

        if (facts.Length > MaximumStockReferences)
        {
            throw InvalidCurrentRow("The local stock-reference count exceeds its bound.");
        }

        // Lookup of the snapshot's item ids, which ValidateSnapshot has already confirmed are
        // unique and non-default.
        var itemIds = snapshot.Items
            .Select(static item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        var referenceIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            if (fact is null ||
                !IsBounded(fact.ReferenceId, MaximumHistoryCursorLength) ||
                !referenceIds.Add(fact.ReferenceId) ||
                !IsValidLedgerSourceIdentity(
                    fact.SourceKind,
                    fact.SourceOperationId,
                    fact.HistoricalIdentity) ||
                !IsBounded(fact.OrderItemStableSyncId, MaximumHistoryCursorLength) ||
                !itemIds.Contains(fact.OrderItemStableSyncId) ||
                !IsOptionalBounded(fact.MovementStableSyncId,
                    MaximumHistoryCursorLength) ||
                !IsOptionalBounded(fact.Reason, 256) ||
                !IsOptionalSha256(fact.ResultSha256) ||
                !IsUtc(fact.OccurredAtUtc))
            {
                throw InvalidCurrentRow("A local stock movement reference is invalid.");
            }
        }
    }
    /// <summary>
    /// Checks a stored header row. The revision must be between 0 and long.MaxValue, exclusive of
    /// the maximum. An invalidated header must have no status, and a migration-pending header that
    /// is not invalidated must have one. LastOperationId may be null but is otherwise
    /// length-checked. updated_at_utc must parse as a UTC timestamp.
    /// </summary>
    private static void ValidateHeader(LocalCurrentOrderStore.Header header)
    {
        if (header.Revision < 0 ||
            header.Revision == long.MaxValue ||
            !IsFactState(header.PaymentLedgerState) ||
            !IsFactState(header.RefundLedgerState) ||
            !IsFactState(header.StockMovementState) ||
            (header.MigrationPending &&
                !header.IsInvalidated &&
                header.Status is null) ||
            (header.IsInvalidated && header.Status is not null) ||
            (!IsBounded(header.LastOperationId, MaximumHistoryCursorLength) &&
                header.LastOperationId is not null) ||
            !IsOptionalSha256(header.LastResultSha256) ||
            !IsUtc(ParseTimestamp(header.UpdatedAtUtc, "updated_at_utc")))
        {
            throw InvalidCurrentRow("The local current-order header is invalid.");
        }
    }
    /// <summary>
    /// Field-by-field equality of two snapshots. availableFacts lists the history facts actually
    /// present. A ledger state whose flag is absent is not compared, and returned quantities are
    /// compared only when ItemReturns is set. The default All compares everything.
    /// </summary>
    private static bool HasSameSnapshot(
        LocalCurrentOrderSnapshot left,
        LocalCurrentOrderSnapshot right,
        LocalCurrentOrderHistoryFactSet availableFacts =
            LocalCurrentOrderHistoryFactSet.All)
    {
        // String fields use C# string equality, which is ordinal. The item counts are compared
        // here so that the later per-id match over left's items also covers every item in right.
        if (left.OrderStableSyncId != right.OrderStableSyncId ||
            left.Revision != right.Revision ||
            left.Status != right.Status ||
            left.CurrencyCode != right.CurrencyCode ||
            left.TotalAmount != right.TotalAmount ||
            left.DiscountAmount != right.DiscountAmount ||
            left.TaxAmount != right.TaxAmount ||
            left.FinalAmount != right.FinalAmount ||
            left.AmountPaid != right.AmountPaid ||
            left.AmountDue != right.AmountDue ||
            left.ChangeAmount != right.ChangeAmount ||
            left.MigrationPending != right.MigrationPending ||
            left.TableStableSyncId != right.TableStableSyncId ||
            left.OrderType != right.OrderType ||
            left.DeliveryStatus != right.DeliveryStatus ||
            left.IsPrePaid != right.IsPrePaid ||
            left.IsActuallyDelivered != right.IsActuallyDelivered ||
            left.IsDeliveryWorkflowBypassed != right.IsDeliveryWorkflowBypassed ||
            ((availableFacts &
                LocalCurrentOrderHistoryFactSet.PaymentHistory) != 0 &&
                left.PaymentLedgerState != right.PaymentLedgerState) ||
            ((availableFacts &
                LocalCurrentOrderHistoryFactSet.RefundHistory) != 0 &&
                left.RefundLedgerState != right.RefundLedgerState) ||
            ((availableFacts &
                LocalCurrentOrderHistoryFactSet.StockMovementReferences) != 0 &&
                left.StockMovementState != right.StockMovementState) ||
            left.Items.Length != right.Items.Length)
        {
            return false;
        }

        // ToDictionary throws on duplicate ids, so right's items must have unique ids, as
        // ValidateSnapshot guarantees for validated snapshots.
        var rightById = right.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var compareReturnedQuantity = (availableFacts &
            LocalCurrentOrderHistoryFactSet.ItemReturns) != 0;
        // Each left item must find an item with the same id in right and match it field by field.
        // Item order does not matter.
        return left.Items.All(item => rightById.TryGetValue(
                item.OrderItemStableSyncId,
                out var other) &&
            HasSameItem(item, other, compareReturnedQuantity));
    }
    /// <summary>
    /// Compares every persisted item field, including the stock reference, and skips only the
    /// returned quantity when the caller says that fact is unavailable. Complimentary values and
    /// selected options are compared through dedicated helpers rather than with ==.
    /// </summary>
    private static bool HasSameItem(
        LocalCurrentOrderItemFact left,
        LocalCurrentOrderItemFact right,
        bool compareReturnedQuantity = true) =>
        left.OrderItemStableSyncId == right.OrderItemStableSyncId &&
        left.Revision == right.Revision &&
        left.Quantity == right.Quantity &&
        left.QuantityPaid == right.QuantityPaid &&
        (!compareReturnedQuantity ||
            left.ReturnedQuantity == right.ReturnedQuantity) &&
        left.TotalPrice == right.TotalPrice &&
        left.UnitPrice == right.UnitPrice &&
        left.OptionsExtraPerUnit == right.OptionsExtraPerUnit &&
        left.ExtraChargePerUnit == right.ExtraChargePerUnit &&
        left.Status == right.Status &&
        left.PreparationStatus == right.PreparationStatus &&
        left.IsPreparationWorkflowBypassed ==
            right.IsPreparationWorkflowBypassed &&
        left.ProductStableSyncId == right.ProductStableSyncId &&
        left.ProductName == right.ProductName &&
        left.VariantStableSyncId == right.VariantStableSyncId &&
        left.VariantName == right.VariantName &&
        left.Notes == right.Notes &&
        left.CreatedAtUtc == right.CreatedAtUtc &&
        left.MenuStableSyncId == right.MenuStableSyncId &&
        left.MenuItemInstanceIndex == right.MenuItemInstanceIndex &&
        left.MenuInstance == right.MenuInstance &&
        left.MenuItemSelectionType == right.MenuItemSelectionType &&
        left.MenuItemSyncId == right.MenuItemSyncId &&
        left.MenuChoiceGroupName == right.MenuChoiceGroupName &&
        left.StockMovementRef == right.StockMovementRef &&
        HasSameComplimentary(left.Complimentary, right.Complimentary) &&
        left.TaxPercentage == right.TaxPercentage &&
        left.IsHeld == right.IsHeld &&
        left.FiredAtUtc == right.FiredAtUtc &&
        HasSameOptions(left.SelectedOptions, right.SelectedOptions);
    private static bool HasSameOptions(
        ImmutableArray<LocalCurrentOrderItemOption> left,
        ImmutableArray<LocalCurrentOrderItemOption> right) =>
        HybridEdgeOptionSetV1.SameLocalOptions(left, right);
    /// <summary>
    /// Options are optional, so a default array is valid. At most 256 options are allowed, each
    /// with bounded group and option ids, an option id unique within the item, optional bounded
    /// names and a money-valued price delta.
    /// </summary>
    private static bool ValidateOptions(
        ImmutableArray<LocalCurrentOrderItemOption> options)
    {
        if (options.IsDefault)
        {
            return true;
        }

        if (options.Length > 256)
        {
            return false;
        }

        // Ordinal set. Because All stops at the first failure, the set is only meaningful within
        // this one call.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        return options.All(option => option is not null &&
            IsBounded(option.OptionGroupStableSyncId,
                MaximumHistoryCursorLength) &&
            IsBounded(option.OptionStableSyncId,
                MaximumHistoryCursorLength) &&
            ids.Add(option.OptionStableSyncId) &&
            IsOptionalBounded(option.OptionGroupName,
                MaximumHistorySetAsideRows) &&
            IsOptionalBounded(option.OptionName,
                MaximumHistorySetAsideRows) &&
            IsMoney(option.PriceDelta));
    }
    /// <summary>
    /// Produces the JSON stored in the options column. A default array becomes NULL, and any other
    /// array is written in HybridEdgeOptionSetV1's canonical order, so an empty array becomes "[]".
    /// </summary>
    private static string? SerializeOptions(
        ImmutableArray<LocalCurrentOrderItemOption> options) =>
        options.IsDefault
            ? null
            : JsonSerializer.Serialize(
                HybridEdgeOptionSetV1.Canonical(options).ToArray());
    /// <summary>
    /// Reads the options column back. SQL NULL yields a default array, which is the reverse of
    /// SerializeOptions. Deserialized values are revalidated, and malformed JSON becomes
    /// InvalidCurrentRow with the parse error attached as the inner exception.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderItemOption> ParseOptions(
        SqliteDataReader reader,
        int ordinal)
    {
        var json = ReadNullableString(reader, ordinal);
        if (json is null)
        {
            return default;
        }

        try
        {
            var values = JsonSerializer.Deserialize<
                ImmutableArray<LocalCurrentOrderItemOption>>(json);
            // A stored JSON literal null deserializes to a default array and is rejected here.
            // Only SQL NULL means "no options".
            if (values.IsDefault || !ValidateOptions(values))
            {
                throw InvalidCurrentRow(
                    "The local current-order option facts are invalid.");
            }

            return values;
        }
        catch (JsonException exception)
        {
            throw InvalidCurrentRow(
                "The local current-order option facts are invalid.", exception);
        }
    }
    /// <summary>
    /// Binds the key and every snapshot column to named SQLite parameters. The names must match the
    /// SQL text of the command they are added to.
    /// </summary>
    private static void AddSnapshotParameters(
        SqliteCommand command,
        LocalCurrentOrderKey key,
        LocalCurrentOrderSnapshot snapshot)
    {
        AddKeyParameters(command, key);
        AddParameter(command, "$revision", snapshot.Revision);
        AddParameter(command, "$status", snapshot.Status);
        AddParameter(command, "$currencyCode", snapshot.CurrencyCode);
        // Money amounts are bound as text produced by DecimalText rather than as numeric values.
        AddParameter(command, "$totalAmount", DecimalText(snapshot.TotalAmount));
        AddParameter(command, "$discountAmount", DecimalText(snapshot.DiscountAmount));
        AddParameter(command, "$taxAmount", DecimalText(snapshot.TaxAmount));
        AddParameter(command, "$finalAmount", DecimalText(snapshot.FinalAmount));
        AddParameter(command, "$amountPaid", DecimalText(snapshot.AmountPaid));
        AddParameter(command, "$amountDue", DecimalText(snapshot.AmountDue));
        AddParameter(command, "$changeAmount", DecimalText(snapshot.ChangeAmount));
        AddNullableParameter(command, "$tableStableSyncId", snapshot.TableStableSyncId);
        AddNullableParameter(command, "$orderType", snapshot.OrderType);
        AddNullableParameter(command, "$deliveryStatus", snapshot.DeliveryStatus);
        // Booleans are stored as the integers 1 and 0, so these parameters are never actually
        // null.
        AddNullableParameter(command, "$isPrePaid", snapshot.IsPrePaid ? 1 : 0);
        AddNullableParameter(command, "$isActuallyDelivered", snapshot.IsActuallyDelivered ? 1 : 0);
        AddNullableParameter(command, "$isDeliveryWorkflowBypassed", snapshot.IsDeliveryWorkflowBypassed ? 1 : 0);
        // Ledger states are stored as their integer enum values, and ValidateHeader's IsFactState
        // check applies to them when they are read back.
        AddParameter(command, "$paymentLedgerState", (int)snapshot.PaymentLedgerState);
        AddParameter(command, "$refundLedgerState", (int)snapshot.RefundLedgerState);
        AddParameter(command, "$stockMovementState", (int)snapshot.StockMovementState);
        AddParameter(command, "$migrationPending", snapshot.MigrationPending ? 1 : 0);
    }
    private static void AddKeyParameters(
        SqliteCommand command,
        LocalCurrentOrderKey key)
    {
        AddParameter(command, "$businessId", key.BusinessId);
        AddParameter(command, "$nodeId", key.NodeId);
        AddParameter(command, "$orderStableSyncId", key.OrderStableSyncId);
    }
    /// <summary>
    /// Binds a value as given. A null value is passed straight to AddWithValue, unlike
    /// AddNullableParameter, which substitutes DBNull.Value.
    /// </summary>
    private static void AddParameter(
        SqliteCommand command,
        string name,
        object? value) => command.Parameters.AddWithValue(name, value);
    private static void AddNullableParameter(
        SqliteCommand command,
        string name,
        object? value) =>
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    /// <summary>
    /// Builds a key from raw column or argument values and validates it in the same step, returning
    /// the validated key.
    /// </summary>
    private static LocalCurrentOrderKey CreateKey(
        int businessId,
        string nodeId,
        string orderStableSyncId) =>
        ValidateKey(new LocalCurrentOrderKey(
            businessId,
            nodeId,
            orderStableSyncId));
    /// <summary>
    /// A key needs a positive business id plus node and order ids that pass the length bound.
    /// Unlike the row checks, a bad key raises ArgumentException naming the key parameter. The key
    /// is returned so the call can be used inline.
    /// </summary>
    private static LocalCurrentOrderKey ValidateKey(LocalCurrentOrderKey key)
    {
        if (key.BusinessId <= 0 ||
            !IsBounded(key.NodeId, MaximumHistoryCursorLength) ||
            !IsBounded(key.OrderStableSyncId, MaximumHistoryCursorLength))
        {
            throw new ArgumentException(
                "The local current-order key is invalid.",
                nameof(key));
        }

        return key;
    }
    /// <summary>
    /// Returns value unchanged when it passes IsBounded with the given maximum, and otherwise
    /// throws ArgumentException naming parameterName.
    /// </summary>
    private static string RequireText(
        string value,
        string parameterName,
        int maximumLength)
    {
        if (!IsBounded(value, maximumLength))
        {
            throw new ArgumentException(
                $"The {parameterName} value is invalid.",
                parameterName);
        }

        return value;
    }
}
