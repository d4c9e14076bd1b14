/*
 * Reads one local current-order row and its related facts inside a single SQLite transaction and
 * turns them into a read result. ReadCoreAsync reads the header first. A missing, invalidated or
 * revision-mismatched header returns early, before any fact tables are touched. Otherwise items
 * and the payment and refund ledgers are read, a snapshot is built and validated, and payment
 * facts are resolved and possibly backfilled. Stock, history, predecessor, display, numbering and
 * delivery extras are read only when includeOperationalContext is set; otherwise their states are
 * reported as Unavailable.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using DraviLin.Shared.HybridEdge;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore,
        ILocalCurrentOrderHistoryCursorStore,
        ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns Missing when no row exists and Stale when the row is invalidated or its revision
    /// differs from requiredRevision. Otherwise it returns Available with a validated snapshot,
    /// whose ledger states are downgraded to Unavailable when their facts were not fully read.
    /// </summary>
    private async Task<LocalCurrentOrderReadResult> ReadCoreAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        LocalCurrentOrderKey key,
        long? requiredRevision,
        CancellationToken cancellationToken,
        bool includeOperationalContext = false)
    {
        // A null requiredRevision does not match the pattern and means any revision is accepted. A
        // value of 0 is allowed, while -1 or long.MaxValue throws.
        if (requiredRevision is < 0 or long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(requiredRevision));
        }

        if (transaction is null)
        {
            // With no caller transaction, a deferred one is opened so that every read below sees
            // one consistent database state. The recursive call passes it as non-null, so it goes
            // straight to the read path. If that call throws, the commit is skipped and the await
            // using disposes the uncommitted transaction.
            await using SqliteTransaction ownedTransaction = connection.BeginTransaction(
                deferred: true);
            LocalCurrentOrderReadResult ownedResult = await ReadCoreAsync(
                    connection,
                    ownedTransaction,
                    key,
                    requiredRevision,
                    cancellationToken,
                    includeOperationalContext)
                .ConfigureAwait(false);
            // Committing ends the owned read transaction only after the whole result has been
            // built.
            await ownedTransaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
            return ownedResult;
        }

        Header? header = await ReadHeaderAsync(
                connection,
                transaction,
                key,
                cancellationToken)
            .ConfigureAwait(false);
        if (header is null)
        {
            return LocalCurrentOrderReadResult.Missing(key);
        }

        // Invalidation is checked before the revision comparison, so an invalidated row reports
        // its own reason even when the requested revision matches. A null stored reason falls back
        // to the fixed message.
        if (header.IsInvalidated)
        {
            return LocalCurrentOrderReadResult.Stale(
                key,
                header.Revision,
                header.MigrationPending,
                header.InvalidationReason ??
                    "The local current-order row was explicitly invalidated.");
        }

        // For example, a request for revision 5 against a stored revision of 6 returns Stale
        // carrying revision 6, and no items or ledgers are read.
        if (requiredRevision is long expected && expected != header.Revision)
        {
            return LocalCurrentOrderReadResult.Stale(
                key,
                header.Revision,
                header.MigrationPending,
                "The local current-order revision does not match the requested revision.");
        }

        ImmutableArray<LocalCurrentOrderItemFact> items =
            await ReadItemsAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> payments =
            await ReadPaymentLedgerAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken)
                .ConfigureAwait(false);
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds =
            await ReadRefundLedgerAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken)
                .ConfigureAwait(false);
        // Without operational context, the stock references and opaque movements are left as empty
        // arrays instead of being read. StockMovementState is then reported as Unavailable below,
        // so the empty arrays do not read as no movements recorded.
        ImmutableArray<LocalCurrentOrderStockMovementReference> stocks =
            includeOperationalContext
                ? await ReadStockReferencesAsync(
                        connection,
                        transaction,
                        key,
                        cancellationToken)
                    .ConfigureAwait(false)
                : ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty;
        ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact> opaque =
            includeOperationalContext
                ? await ReadOpaqueStockMovementsAsync(
                        connection,
                        transaction,
                        key,
                        cancellationToken)
                    .ConfigureAwait(false)
                : ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact>.Empty;
        HistoryMetadata? metadata = includeOperationalContext
            ? await ReadHistoryMetadataAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken)
                .ConfigureAwait(false)
            : null;
        // A null status or currency throws InvalidCurrentRow. Each stored amount is parsed by
        // ParseDecimal, which is given the column name.
        var snapshot = new LocalCurrentOrderSnapshot(
            key.OrderStableSyncId,
            header.Revision,
            header.Status ?? throw InvalidCurrentRow("The local current-order row is invalid."),
            header.CurrencyCode ??
                throw InvalidCurrentRow("The local current-order row is invalid."),
            ParseDecimal(header.TotalAmount, "total_amount"),
            ParseDecimal(header.DiscountAmount, "discount_amount"),
            ParseDecimal(header.TaxAmount, "tax_amount"),
            ParseDecimal(header.FinalAmount, "final_amount"),
            ParseDecimal(header.AmountPaid, "amount_paid"),
            ParseDecimal(header.AmountDue, "amount_due"),
            ParseDecimal(header.ChangeAmount, "change_amount"),
            items,
            header.MigrationPending,
            header.TableStableSyncId,
            header.OrderType,
            header.DeliveryStatus,
            ReadNullableBoolean(header.IsPrePaid),
            ReadNullableBoolean(header.IsActuallyDelivered),
            ReadNullableBoolean(header.IsDeliveryWorkflowBypassed),
            header.PaymentLedgerState,
            header.RefundLedgerState,
            header.StockMovementState);
        // Validation runs before predecessor and payment resolution, so both of those steps work
        // from a snapshot that has already passed its checks.
        ValidateSnapshot(snapshot, key);

        // The operational predecessor is resolved only with operational context, using the header,
        // the raw payment ledger and the history source kind taken from the metadata read above.
        HybridEdgeLocalOperationalOrderPredecessorV1? operationalPredecessor = includeOperationalContext
            ? await ResolveOperationalCurrentOrderPredecessorAsync(
                    key,
                    snapshot,
                    header,
                    metadata?.SourceKind!,
                    payments,
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false)
            : null;
        // The raw payment and refund ledgers are combined with the snapshot into effective facts.
        // Their IsComplete flag decides below whether the header's payment ledger state is passed
        // through or replaced with Unavailable.
        EffectivePaymentFacts effectivePayments =
            await ReadEffectivePaymentFactsAsync(
                    connection,
                    transaction,
                    key,
                    snapshot,
                    payments,
                    refunds,
                    cancellationToken)
                .ConfigureAwait(false);
        // Refund kinds are backfilled only when the payment facts are complete, because the
        // backfill matches refunds against effectivePayments.Payments.
        if (effectivePayments.IsComplete)
        {
            effectivePayments = effectivePayments with
            {
                Refunds = await BackfillPaymentRefundKindsAsync(
                        key,
                        effectivePayments.Refunds,
                        effectivePayments.Payments,
                        connection,
                        transaction,
                        snapshot,
                        cancellationToken)
                    .ConfigureAwait(false)
            };
        }

        // The payment state appears twice, in the snapshot and as paymentState, and both use the
        // same rule, while refundState is always the header's value. The allocation and
        // item-return lists are flattened from every fact. A default ImmutableArray is treated as
        // empty because enumerating an uninitialised ImmutableArray throws.
        var result = LocalCurrentOrderReadResult.Available(
            key,
            snapshot with
            {
                PaymentLedgerState = effectivePayments.IsComplete
                    ? header.PaymentLedgerState
                    : LocalCurrentOrderFactState.Unavailable,
                StockMovementState = includeOperationalContext
                    ? header.StockMovementState
                    : LocalCurrentOrderFactState.Unavailable
            },
            effectivePayments.Payments,
            effectivePayments.Refunds,
            stocks,
            paymentState: effectivePayments.IsComplete
                ? header.PaymentLedgerState
                : LocalCurrentOrderFactState.Unavailable,
            refundState: header.RefundLedgerState,
            stockState: includeOperationalContext
                ? header.StockMovementState
                : LocalCurrentOrderFactState.Unavailable,
            paymentItemAllocations: [.. effectivePayments.Payments
                .SelectMany(fact => fact.ItemAllocations.IsDefault
                    ? ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact>.Empty
                    : fact.ItemAllocations)],
            refundPaymentAllocations: [.. effectivePayments.Refunds
                .SelectMany(fact => fact.PaymentAllocations.IsDefault
                    ? ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact>.Empty
                    : fact.PaymentAllocations)],
            itemReturnFacts: [.. effectivePayments.Refunds
                .SelectMany(fact => fact.ItemReturns.IsDefault
                    ? ImmutableArray<LocalCurrentOrderItemReturnFact>.Empty
                    : fact.ItemReturns)],
            logicalCanonicalRevision: metadata?.LogicalCanonicalRevision,
            sourceKind: metadata?.SourceKind,
            sourceGenerationId: metadata?.SourceGenerationId,
            sourceWatermark: metadata?.SourceWatermark,
            opaqueStockMovements: opaque,
            operationalPredecessor: operationalPredecessor,
            displayIdentity: includeOperationalContext
                ? await ReadDisplayIdentityAsync(
                        connection,
                        transaction,
                        key,
                        cancellationToken)
                    .ConfigureAwait(false)
                : null,
            localOrderNumber: includeOperationalContext
                ? await HybridEdgeLocalOrderNumberService.ReadNumberAsync(
                        connection,
                        transaction,
                        key,
                        cancellationToken)
                    .ConfigureAwait(false)
                : null) with
        {
            Reason = effectivePayments.Reason,
            VerifiedPaymentAliases = effectivePayments.VerifiedAliases,
            LastAcceptedOperationId = header.LastOperationId,
            LastAcceptedResultSha256 = header.LastResultSha256,
            LocalDaily = includeOperationalContext
                ? await HybridEdgeLocalDailyOrderNumberV1.ReadOrderDisplayAsync(
                    connection,
                    transaction,
                    key.BusinessId,
                    key.NodeId,
                    key.OrderStableSyncId,
                    cancellationToken).ConfigureAwait(false)
                : null
        };
        // Delivery facts are attached only with operational context and an OrderType of exactly
        // "Delivery", compared ordinally and so case-sensitively. The read must also return
        // non-null facts whose revision is not newer than the header's. The && chain
        // short-circuits, so the cloud delivery read is skipped for other order types. For
        // example, header revision 4 with delivery facts at revision 5 yields null.
        result = result with { DeliveryFacts = includeOperationalContext &&
            string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal) &&
            await ReadCloudDeliveryFactsAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken)
                .ConfigureAwait(false) is { } deliveryFacts &&
            deliveryFacts.Revision <= header.Revision
                ? deliveryFacts
                : null };
        return result;
    }
}
