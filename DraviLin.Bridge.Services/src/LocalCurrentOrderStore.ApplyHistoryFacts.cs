/*
 * Applies one history batch for an order key inside a caller-owned SQLite transaction and returns
 * whether it was applied, replayed, deferred or reported as a conflict. It first binds refund
 * overlays that are already admitted. It then reads the stored header and history metadata, and
 * may retire or rebuild the stored order for cloud state and read them again. It compares the
 * batch's logical canonical revision and source fields against the stored ones to choose between
 * writing a merged snapshot, keeping the current one, or stopping. Ledger, stock and watermark
 * rows are appended afterwards. The caller's turn and progress objects carry the deferral clocks,
 * cloud-copy holds and the snapshot-written flag out of this method.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns Deferred when there is not enough stored or incoming state to decide yet. Returns
    /// Conflict when the batch disagrees with local state or when local work wins. Every read and
    /// write goes through the given connection and transaction.
    /// </summary>
    private async Task<LocalCurrentOrderHistoryApplyOutcome> ApplyHistoryFactsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        HistoryApplyTurn turn,
        HistoryEntryProgress progress,
        CancellationToken cancellationToken)
    {
        // Counts refund ledger rows before binding, with a default array counting as zero, so the
        // binding step's effect can be measured.
        var refundOverlaysAlreadyAdmitted = entry.RefundLedger.IsDefault
            ? 0
            : entry.RefundLedger.Length;
        entry = await BindExactAdmittedRefundOverlaysAsync(
                connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        // This is true only when binding left a non-default ledger that is shorter than before;
        // for example, 3 rows reduced to 1. A ledger reduced to default leaves it false.
        var startedWithControlledOverlays = !entry.RefundLedger.IsDefault &&
            entry.RefundLedger.Length < refundOverlaysAlreadyAdmitted;
        var key = entry.Key;
        var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        var metadata = await ReadHistoryMetadataAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // Both the fact flag and a non-null snapshot are required; either one alone does not count
        // as having a snapshot.
        var hasOrderSnapshot = (entry.AvailableFacts & LocalCurrentOrderHistoryFactSet.OrderSnapshot)
            != 0 && entry.Snapshot is not null;
        var eraseForRejectedCloud = false;
        // Cloud rebuild and retire checks run only for a live header that records a last operation
        // id.
        if (header is { IsInvalidated: false, LastOperationId: { } duplicatedOperationId })
        {
            var cloudRebuild = await TakeDueCloudRebuildInTransactionAsync(
                    connection, transaction, key, header.Revision, hasOrderSnapshot,
                    cancellationToken).ConfigureAwait(false);
            // The rejected-cloud retire is tried only when no rebuild is due, and only that path
            // can set eraseForRejectedCloud.
            if (cloudRebuild == CloudRebuildDue.NotDue)
            {
                cloudRebuild = await TakeDueCloudRejectedRetireInTransactionAsync(
                        connection, transaction, key, hasOrderSnapshot,
                        cancellationToken).ConfigureAwait(false);
                eraseForRejectedCloud = cloudRebuild == CloudRebuildDue.Retired;
            }
            // Retiring changes stored rows, so header and metadata are read again and every later
            // check sees the post-retire state.
            if (cloudRebuild == CloudRebuildDue.Retired)
            {
                header = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
                    .ConfigureAwait(false);
                metadata = await ReadHistoryMetadataAsync(connection, transaction, key, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (cloudRebuild == CloudRebuildDue.WaitsForSnapshot)
                return LocalCurrentOrderHistoryApplyOutcome.Deferred;
        }

        // With no header or an invalidated one, there is nothing to compare against, so only a
        // batch that carries a snapshot may continue.
        if (header is null || header.IsInvalidated)
        {
            if (!hasOrderSnapshot)
                return LocalCurrentOrderHistoryApplyOutcome.Deferred;
        }
        LocalCurrentOrderReadResult? currentResult = null;
        if (header is { IsInvalidated: false })
        {
            // Live headers must resolve to a current order; an unreadable one defers instead of
            // guessing.
            currentResult = await ReadCoreAsync(
                    connection, transaction, key, null, cancellationToken, includeOperationalContext: false)
                .ConfigureAwait(false);
            if (!currentResult.IsAvailable || currentResult.Current is null)
                return LocalCurrentOrderHistoryApplyOutcome.Deferred;
        }

        // The stored revision prefers metadata, then the header, then 0. For example, with no
        // metadata and header revision 7 it is 7.
        var currentRevision = metadata?.LogicalCanonicalRevision ?? header?.Revision ?? 0;
        var snapshot = entry.Snapshot;
        // An older incoming revision never overwrites the snapshot, but its ledger rows are still
        // appended further down.
        var staleRetainedSnapshot = header is { IsInvalidated: false } &&
            entry.LogicalCanonicalRevision < currentRevision;
        var staleHistoryApplied = staleRetainedSnapshot;
        var monotonicWatermarkApplied = false;
        var historyWatermarkUnchanged = false;
        var equalRevisionLateLocalAdmission = false;
        if (header is { IsInvalidated: false } &&
            entry.LogicalCanonicalRevision == currentRevision &&
            metadata is not null)
        {
            // All four source fields must match exactly, using ordinal comparison, for the batch
            // to count as the same source.
            var sourceAgreesWithCurrent =
                string.Equals(metadata.SourceKind, entry.SourceKind, StringComparison.Ordinal) &&
                string.Equals(metadata.SourceGenerationId, entry.SourceGenerationId, StringComparison.Ordinal) &&
                string.Equals(metadata.SourceWatermark, entry.SourceWatermark, StringComparison.Ordinal) &&
                string.Equals(metadata.SourcePayloadSha256, entry.SourcePayloadSha256, StringComparison.Ordinal);
            // An equal revision is accepted over the verified unpaid baseline when both the stored
            // and incoming orders have AmountPaid 0 and the same order snapshot.
            var equalAcceptedRevision =
                metadata.SourceKind == VerifiedUnpaidBaselineSource && hasOrderSnapshot &&
                currentResult?.Current is { AmountPaid: 0m } currentUnpaid &&
                snapshot is { AmountPaid: 0m } baseline &&
                HasSameSnapshot(currentUnpaid, baseline, LocalCurrentOrderHistoryFactSet.OrderSnapshot);
            var exactOverlayBasePreserved = startedWithControlledOverlays &&
                metadata.SourceKind == "local-operation" &&
                entry.RefundOverlayBindings.Any(static binding => binding.AdmittedByCurrentBounded);
            // A complete-history source can confirm a local operation at the same revision when
            // its snapshot matches the live order on the order and item-return facts that the
            // batch carries.
            equalRevisionLateLocalAdmission =
                !sourceAgreesWithCurrent && metadata.SourceKind == "local-operation" &&
                IsCompleteHistorySourceKind(entry.SourceKind) && hasOrderSnapshot &&
                currentResult?.Current is { } liveCurrent &&
                HasSameSnapshot(
                    liveCurrent,
                    snapshot,
                    entry.AvailableFacts &
                    (LocalCurrentOrderHistoryFactSet.OrderSnapshot |
                     LocalCurrentOrderHistoryFactSet.ItemReturns));
            // Compares the current order with its change zeroed. For example, current ChangeAmount
            // 2.50 and incoming 0 with otherwise equal facts counts as reconciled.
            var reconciledChangeReversal =
                hasOrderSnapshot &&
                (sourceAgreesWithCurrent || IsCompleteHistorySourceKind(entry.SourceKind)) &&
                snapshot is { ChangeAmount: 0m } &&
                currentResult?.Current is { ChangeAmount: > 0m } currentBeforeChangeReversal &&
                HasSameSnapshot(
                    currentBeforeChangeReversal with { ChangeAmount = 0m },
                    snapshot,
                    entry.AvailableFacts &
                    (LocalCurrentOrderHistoryFactSet.OrderSnapshot |
                     LocalCurrentOrderHistoryFactSet.ItemReturns));
            // Enters the disagreement path only when no exemption above holds and either the
            // sources differ or the snapshots differ on the batch's available facts.
            if (!equalAcceptedRevision && !exactOverlayBasePreserved &&
                !equalRevisionLateLocalAdmission && !reconciledChangeReversal &&
                (!sourceAgreesWithCurrent ||
                 (hasOrderSnapshot &&
                  currentResult?.Current is { } differingCurrent &&
                  !HasSameSnapshot(differingCurrent, snapshot, entry.AvailableFacts))))
            {
                // The two checks differ only in their sixth argument. The first one passing marks
                // a monotonic watermark advance; the second is tried only if the first fails.
                monotonicWatermarkApplied = hasOrderSnapshot &&
                    IsCompleteHistorySourceKind(entry.SourceKind) &&
                    !await IsReconciledOrInFlightAsync(
                            connection, transaction, key, string.Empty, cancellationToken,
                            true, true)
                        .ConfigureAwait(false);
                historyWatermarkUnchanged = !monotonicWatermarkApplied && hasOrderSnapshot &&
                    IsCompleteHistorySourceKind(entry.SourceKind) &&
                    !await IsReconciledOrInFlightAsync(
                            connection, transaction, key, string.Empty, cancellationToken,
                            false, true)
                        .ConfigureAwait(false);
                // As a last resort, the batch may still win only with a complete-history snapshot,
                // a running local-work deferral clock and approval from
                // AdoptsEqualRevisionOverLocalWorkAsync; otherwise it is a conflict.
                if (!monotonicWatermarkApplied && !historyWatermarkUnchanged)
                {
                    if (!hasOrderSnapshot ||
                        !IsCompleteHistorySourceKind(entry.SourceKind) ||
                        !HasLocalWorkDeferralClock(key) ||
                        !await AdoptsEqualRevisionOverLocalWorkAsync(
                                connection, transaction, entry, currentResult, key,
                                currentRevision, turn, progress, cancellationToken)
                            .ConfigureAwait(false))
                    {
                        return LocalCurrentOrderHistoryApplyOutcome.Conflict;
                    }
                    monotonicWatermarkApplied = true;
                }
            }

            // These cases keep the stored snapshot, so the snapshot write below is skipped.
            if (exactOverlayBasePreserved || equalRevisionLateLocalAdmission ||
                historyWatermarkUnchanged)
                staleHistoryApplied = true;
            // A cloud copy is held for the late local admission only when neither other case
            // already took over.
            if (equalRevisionLateLocalAdmission && !exactOverlayBasePreserved &&
                !historyWatermarkUnchanged)
            {
                turn.HoldsCloudCopy(key, entry.LogicalCanonicalRevision, currentRevision);
            }
        }
        if (hasOrderSnapshot && !staleHistoryApplied)
        {
            var snapshotToWrite = snapshot!;
            if (currentResult?.Current is { } currentBeforeSnapshot)
            {
                // The merge can yield a lower revision than the current order; that is treated as
                // stale and nothing is written.
                snapshotToWrite = MergeHistorySnapshot(
                    currentBeforeSnapshot, snapshotToWrite, entry.AvailableFacts);
                if (snapshotToWrite.Revision < currentBeforeSnapshot.Revision)
                    staleHistoryApplied = true;
            }
            // A newer revision over local-operation state can be deferred. It returns before any
            // snapshot or ledger row is written, and marks the key and progress as deferred.
            if (!staleHistoryApplied && header is { IsInvalidated: false } &&
                entry.LogicalCanonicalRevision > currentRevision &&
                metadata?.SourceKind == "local-operation" &&
                await ShouldDeferForLocalWorkAsync(connection, transaction, entry,
                        currentResult, key, turn, progress, cancellationToken)
                    .ConfigureAwait(false))
            {
                turn.Defer(key, entry.LogicalCanonicalRevision, currentRevision);
                progress.Deferred = true;
                return LocalCurrentOrderHistoryApplyOutcome.Conflict;
            }
            if (!staleHistoryApplied)
            {
                // After writing, the key's deferral clock is cleared and the cloud copy is held at
                // the incoming revision.
                await ApplyHistorySnapshotAsync(
                        connection, transaction, key, snapshotToWrite, entry,
                        cancellationToken).ConfigureAwait(false);
                progress.SnapshotWritten = true;
                turn.ClearClock(key);
                turn.HoldsCloudCopy(key, entry.LogicalCanonicalRevision, currentRevision);
            }
        }
        // A batch with every record array default or empty counts as having no records, which
        // decides Replayed versus Conflict for stale batches.
        var incomingHasNoMutableRecords =
            entry.PaymentLedger.IsDefaultOrEmpty &&
            entry.RefundLedger.IsDefaultOrEmpty &&
            entry.StockMovementReferences.IsDefaultOrEmpty &&
            entry.OpaqueStockMovements.IsDefaultOrEmpty;
        if (header is not { IsInvalidated: true } || hasOrderSnapshot)
        {
            // Payment rows are appended before their aliases are remembered, and the source
            // watermark is upserted after all ledger and stock rows.
            await AppendPaymentLedgerAsync(connection, transaction, key, entry.PaymentLedger, cancellationToken)
                .ConfigureAwait(false);
            await RememberCanonicalPaymentAliasesAsync(
                    connection, transaction, entry, cancellationToken)
                .ConfigureAwait(false);
            await AppendRefundLedgerAsync(connection, transaction, key, entry.RefundLedger, cancellationToken)
                .ConfigureAwait(false);
            await AppendStockReferencesAsync(connection, transaction, key, entry.StockMovementReferences, cancellationToken)
                .ConfigureAwait(false);
            await AppendOpaqueStockMovementsAsync(connection, transaction, key, entry.OpaqueStockMovements, cancellationToken)
                .ConfigureAwait(false);
            await UpsertSourceWatermarkAsync(connection, transaction, key, entry, cancellationToken).ConfigureAwait(false);
            // Extra local history enrichment runs only when a complete-history source confirmed a
            // local operation.
            if (equalRevisionLateLocalAdmission)
            {
                await EnrichConfirmedLocalHistoryAsync(
                        connection, transaction, entry, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        // A stale batch is a harmless replay only when it brought no records. For example, one
        // refund row makes it Conflict even though the row was appended.
        if (staleHistoryApplied)
            return incomingHasNoMutableRecords
                ? LocalCurrentOrderHistoryApplyOutcome.Replayed
                : LocalCurrentOrderHistoryApplyOutcome.Conflict;
        // Uses metadata read before the writes: an unchanged revision with no retire and no
        // monotonic advance is reported as Replayed; anything else is Applied.
        return !eraseForRejectedCloud && !monotonicWatermarkApplied &&
            metadata?.LogicalCanonicalRevision == entry.LogicalCanonicalRevision
            ? LocalCurrentOrderHistoryApplyOutcome.Replayed
            : LocalCurrentOrderHistoryApplyOutcome.Applied;
    }
}
