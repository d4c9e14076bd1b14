/*
 * Builds a receipt sidecar for one current local order at a requested revision, or returns null if
 * any check fails. Every read runs on one connection inside one deferred SQLite transaction, so
 * the current order, the retained operation chain, the POS discount chain and any sales-history
 * rows all come from the same snapshot. Each payment and refund ledger row is matched by operation
 * id and result hash against the combined chain transitions. Payments with no chain transition
 * fall back to a sales-history receipt, which adds both a transition and a receipt inclusion. The
 * transaction is committed only after every check passes, and the sidecar is built after that.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    public async Task<HybridEdgeCurrentOrderReceiptSidecarV1?> ReadCurrentOrderReceiptSidecarAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long revision,
        CancellationToken cancellationToken)
    {
        // Only revisions 1 through 4096 are served, and a missing database or discount store also
        // yields null, so later code can rely on both being present.
        var database = _database;
        if (database is null ||
            _discounts is null ||
            revision <= 0 ||
            revision > 4096) return null;

        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Every read below passes this connection and transaction, which keeps them on one
        // snapshot; any early return disposes the transaction without committing it.
        await using var tx = connection.BeginTransaction(deferred: true);

        var key = new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId);
        // This coordinator is used only for reads.
        var coordinator = new LocalCurrentOrderStore(
            database,
            _store,
            _discounts);
        var current = await coordinator.ReadAsync(
            connection,
            tx,
            key,
            revision,
            cancellationToken).ConfigureAwait(false);

        // If no operational read projection can be formed from the current order, the read yields
        // null.
        if (!LocalCurrentOrderStore.TryCreateOperationalReadProjection(current, out var operationalProjection) ||
            operationalProjection is null)
        {
            return null;
        }
        var currentState = current.Current;
        // The head must be settled and fully local: it has current state, no pending migration, a
        // local-operation source, a last accepted operation id and hash, and both ledgers known
        // and initialized; IsDefault catches an uninitialized immutable array.
        if (currentState is null ||
            current.MigrationPending ||
            current.SourceKind != "local-operation" ||
            current.LastAcceptedOperationId is null ||
            current.LastAcceptedResultSha256 is null ||
            current.PaymentLedgerState != LocalCurrentOrderFactState.Known ||
            current.RefundLedgerState != LocalCurrentOrderFactState.Known ||
            current.PaymentLedger.IsDefault ||
            current.RefundLedger.IsDefault) return null;

        // The sidecar is deliberately one snapshot-pinned SQLite read.  The
        // head is never trusted alone: before serializing the receipt
        // ledger, the matching operation row, durable local sequence, and
        // immutable canonical sales-history row must all agree, retaining
        // aggregate versions 1..N with no gap or reordering.
        var exactRetainedChain = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
            connection,
            tx,
            businessId,
            nodeId,
            orderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var exactPosDiscountChain = await _discounts.ReadExactCurrentTerminalProjectionEntriesInTransactionAsync(
            connection,
            tx,
            businessId,
            nodeId,
            orderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        // Rejects a missing chain, an empty retained chain, more than 4096 entries combined, any
        // opaque entry, or anything other than exactly one order.created entry moving version 0 to
        // 1; for example, two such creation entries return null.
        if (exactRetainedChain is null ||
            exactPosDiscountChain is null ||
            exactRetainedChain.Count == 0 ||
            exactRetainedChain.Count + exactPosDiscountChain.Count > 4096 ||
            exactRetainedChain.Any(entry => entry.Opaque) ||
            exactPosDiscountChain.Any(entry => entry.Opaque) ||
            exactRetainedChain.Count(entry =>
                entry.CommandType == "order.created" &&
                entry.PreviousAggregateVersion == 0 &&
                entry.ResultingAggregateVersion == 1) != 1)
        {
            return null;
        }
        // The inclusions from the two chains become a builder so that history-backed inclusions
        // can be appended while payments are checked.
        var exactCurrent = HybridEdgeOperationalReadOverlayStoreReader.CreateReceiptInclusions(
            orderStableSyncId,
            exactRetainedChain,
            exactPosDiscountChain);
        var receiptInclusions = exactCurrent.ToBuilder();
        // Both chains are mapped into one transition shape; the list stays mutable because
        // history-backed transitions are added later.
        var currentReceiptTransitions = exactRetainedChain
            .Select(entry => new CurrentReceiptTransition(
                entry.OperationId,
                entry.LocalSequence,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.ResultSha256))
            .Concat(exactPosDiscountChain.Select(entry => new CurrentReceiptTransition(
                entry.Payload.OperationId,
                entry.LocalSequence,
                entry.Payload.PreviousOrderVersion,
                entry.Payload.ResultingOrderVersion,
                entry.Payload.ResultSha256)))
            .ToList();
        // Operation ids are compared ordinally, and any id that appears twice across the two
        // chains makes the whole read return null.
        var operations = new Dictionary<string, CurrentReceiptTransition>(StringComparer.Ordinal);
        foreach (var transition in currentReceiptTransitions)
        {
            if (!operations.TryAdd(transition.OperationId, transition))
            {
                return null;
            }
        }
        int paymentRowCount = 0;
        // Each payment row must name a local-operation source with an operation id, or the read
        // returns null.
        foreach (var row in current.PaymentLedger)
        {
            if (row.SourceKind != "local-operation" ||
                row.SourceOperationId is null)
            {
                return null;
            }

            // A chain-backed payment counts only if its hash equals the hash of the transition
            // with the same operation id.
            if (operations.TryGetValue(row.SourceOperationId, out var aggregateTransition))
            {
                if (aggregateTransition.ResultSha256 != row.ResultSha256)
                {
                    return null;
                }
                paymentRowCount++;
                continue;
            }

            // This keeps the inclusion count at 4096 or below before a history-backed receipt is
            // appended.
            if (receiptInclusions.Count >= 4096)
            {
                return null;
            }

            // New POS sales are carried by this exact aggregate chain.
            // Legacy tender facts without such a chain still prove their
            // original durable receipt through the immutable sales-history
            // table.  No editable POS tender row can cross this boundary.
            var historyRow = await LocalCurrentOrderStore.ReadPaymentHistoryReceiptAsync(
                connection,
                tx,
                key,
                currentState,
                row,
                cancellationToken).ConfigureAwait(false);
            if (historyRow is null)
            {
                return null;
            }

            // The history receipt is treated as a single-step transition into its original order
            // version; for example, original version 5 gives 4 to 5.
            var historyTransition = new CurrentReceiptTransition(
                row.SourceOperationId,
                historyRow.LocalSequence,
                historyRow.OriginalOrderVersion - 1,
                historyRow.OriginalOrderVersion,
                historyRow.ResultSha256);
            // This rejects a second payment row with the same operation id, and the transition is
            // recorded so later refund and timeline checks can see it.
            if (!operations.TryAdd(row.SourceOperationId, historyTransition))
            {
                return null;
            }
            currentReceiptTransitions.Add(historyTransition);
            receiptInclusions.Add(new HybridEdgeLocalOperationalOrderReceiptInclusion(
                row.SourceOperationId,
                historyRow.ReceiptId,
                historyRow.LocalSequence,
                historyRow.ResultSha256,
                orderStableSyncId,
                historyRow.OriginalOrderVersion));
            paymentRowCount++;
        }
        // Both chain-backed and history-backed payments increment this count. With no payment
        // rows at all, the count stays at zero and the read returns nothing.
        if (paymentRowCount == 0 ||
            current.RefundLedger.Any(row =>
                !operations.TryGetValue(row.SourceOperationId, out var transition) ||
                transition.ResultSha256 != row.ResultSha256) ||
            !HybridEdgeOperationalReadOverlayStoreReader.HasCompleteCurrentReceiptTimeline(
                currentReceiptTransitions,
                receiptInclusions,
                current,
                revision))
        {
            // Also reached when a refund row names an unknown operation or carries a different
            // hash, or when the combined transitions and inclusions do not form a complete
            // timeline for this revision.
            return null;
        }
        // Tail provenance is derived from both chains, and a null result rejects the sidecar.
        var retainedTail = HybridEdgeOperationalReadOverlayStoreReader.CreateCurrentTailProvenance(
            exactRetainedChain,
            exactPosDiscountChain);
        if (retainedTail is null) return null;
        // History-backed inclusions were appended out of order, so sorting by local sequence puts
        // all inclusions in durable sequence order.
        receiptInclusions.Sort((left, right) =>
            left.LocalSequence.CompareTo(right.LocalSequence));

        // End the multi-table read snapshot before returning the sidecar.
        // It no longer escapes into later restore/import work.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The head operation id and hash come from the current order read, while the tail and
        // inclusions come from the verified chains.
        var sidecar = new HybridEdgeCurrentOrderReceiptSidecarV1(
            businessId,
            nodeId,
            orderStableSyncId,
            revision,
            current.LastAcceptedOperationId,
            current.LastAcceptedResultSha256,
            retainedTail,
            receiptInclusions.ToImmutable());
        return sidecar;
    }
}
