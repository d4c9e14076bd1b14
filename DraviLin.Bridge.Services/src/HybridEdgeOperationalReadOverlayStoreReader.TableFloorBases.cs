/*
 * Rebuilds a verified base state for one order from locally journaled protected commands (table
 * moves, table merges and refunds). For each command it re-reads the command, loads the pinned
 * bundle generations through the cache store and bundle verifier, and checks the resulting
 * snapshot against the overlay entry. Candidates are visited in local-sequence then ordinal
 * operation-id order and folded pairwise. Higher order versions replace lower ones, while
 * same-version fragments must agree and have their customer and item-return facts merged. Any
 * disagreement throws the invalid-overlay exception instead of returning a partial state. All
 * store reads share the caller's connection and transaction.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader
    : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Folds one more current-order state into the running selection, checking customer/financial
    /// coherence on each non-null input it examines. A strictly higher Order.Version wins outright
    /// and the loser contributes nothing; those paths return through
    /// BindCurrentOperationalPredecessor with no payment predecessor. Equal versions must be
    /// equivalent and are merged field by field, and that merged result takes its predecessor from
    /// MergeCurrentOperationalPredecessors instead.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1? SelectCurrentSignedBase(
        HybridEdgeCurrentOrderStateV1? selected,
        HybridEdgeCurrentOrderStateV1? candidate)
    {
        // A null candidate leaves the selection unchanged apart from rebinding, and two nulls
        // yield null.
        if (candidate is null)
        {
            if (selected is not null)
            {
                RequireCurrentOrderCustomerFinancialBaseCoherence(selected);
            }

            return selected is null
                ? null
                : BindCurrentOperationalPredecessor(selected, currentPaymentPredecessor: null);
        }

        if (selected is null)
        {
            RequireCurrentOrderCustomerFinancialBaseCoherence(candidate);
            return BindCurrentOperationalPredecessor(candidate, currentPaymentPredecessor: null);
        }

        RequireCurrentOrderCustomerFinancialBaseCoherence(selected);
        RequireCurrentOrderCustomerFinancialBaseCoherence(candidate);

        // Example: selected at version 7 and candidate at version 8 returns the candidate alone,
        // so facts carried only by version 7 are dropped rather than merged across versions.
        if (candidate.Order.Version > selected.Order.Version)
        {
            return BindCurrentOperationalPredecessor(candidate, currentPaymentPredecessor: null);
        }

        if (candidate.Order.Version < selected.Order.Version)
        {
            return BindCurrentOperationalPredecessor(selected, currentPaymentPredecessor: null);
        }

        // From here both states have the same version, so they must describe the same order state
        // or the overlay is rejected.
        if (!HasEquivalentCurrentOrderState(candidate, selected))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Revenue-center identity is absence-monotone: a contributor that
        // carries it cannot be erased by another contributor's absence.
        string? selectedRevenueCenter = selected.RevenueCenterStableSyncId;
        // Example: selected "A" with candidate null keeps "A", selected null with candidate "B"
        // takes "B", and "A" against "B" throws.
        if (selectedRevenueCenter is not null
            && candidate.RevenueCenterStableSyncId is string candidateRevenueCenter
            && !string.Equals(selectedRevenueCenter, candidateRevenueCenter, StringComparison.Ordinal))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Notes conflict only when both sides claim canonical notes; a side without them never
        // overrides the other.
        if (candidate.HasCanonicalNotes
            && selected.HasCanonicalNotes
            && !string.Equals(
                candidate.CanonicalNotes,
                selected.CanonicalNotes,
                StringComparison.Ordinal))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Captured once so that the notes value and the HasCanonicalNotes flag below are chosen
        // from the same side, with the selected side preferred.
        bool selectedHasPreferredNotes = selected.HasCanonicalNotes;

        // When this reports ambiguity, the ambiguity is recorded against the selected order
        // version in the result below.
        var predecessorResult = MergeCurrentOperationalPredecessors(selected, candidate);

        // Every boolean flag is OR-ed, so true from either side survives. The delivery snapshot
        // hash and version stay with the selected side only when its snapshot version is non-null
        // and equals its order version. Otherwise both come from the candidate, possibly as nulls.
        // The courier prefers the selected side's non-null value.
        return selected with
        {
            RevenueCenterStableSyncId = selectedRevenueCenter
                ?? candidate.RevenueCenterStableSyncId,
            HasCustomerOrOpenAccountLedgerHistory = selected.HasCustomerOrOpenAccountLedgerHistory
                || candidate.HasCustomerOrOpenAccountLedgerHistory,
            IsCourierCollection = selected.IsCourierCollection
                || candidate.IsCourierCollection,
            HasUnsupportedPaymentHistory = selected.HasUnsupportedPaymentHistory
                || candidate.HasUnsupportedPaymentHistory,
            IsLocallyCreated = selected.IsLocallyCreated || candidate.IsLocallyCreated,
            HasActiveLocalOverlay = selected.HasActiveLocalOverlay || candidate.HasActiveLocalOverlay,

            // Customer identity is absence-monotone across local operation
            // fragments: a signed customer/zone/address fact can never be
            // erased by another fragment's unrelated absence.
            CustomerFinancialBase = MergeCurrentOrderCustomerFinancialBases(
                selected.CustomerFinancialBase,
                candidate.CustomerFinancialBase),

            // Active returns are exact-root unions. A selected historical
            // quantity is a strict floor for the same SKU; a candidate's newer
            // root already includes the selected fact and may replace it.
            ItemReturns = MergeCurrentOrderItemReturns(
                selected.ItemReturns,
                candidate.ItemReturns,
                selected.Order),
            CanonicalNotes = selectedHasPreferredNotes
                ? selected.CanonicalNotes
                : candidate.CanonicalNotes,
            HasCanonicalNotes = selectedHasPreferredNotes || candidate.HasCanonicalNotes,
            CanonicalDeliverySnapshotSha256 =
                selected.CanonicalDeliverySnapshotVersion
                    == selected.Order.Version
                && selected.CanonicalDeliverySnapshotVersion is not null
                ? selected.CanonicalDeliverySnapshotSha256
                : candidate.CanonicalDeliverySnapshotSha256,
            CanonicalDeliverySnapshotVersion =
                selected.CanonicalDeliverySnapshotVersion
                    == selected.Order.Version
                && selected.CanonicalDeliverySnapshotVersion is not null
                ? selected.CanonicalDeliverySnapshotVersion
                : candidate.CanonicalDeliverySnapshotVersion,
            CanonicalDeliveryCourier = selected.CanonicalDeliveryCourier
                ?? candidate.CanonicalDeliveryCourier,
            OperationalPredecessor = predecessorResult.Predecessor,
            OperationalPredecessorAmbiguityVersion = predecessorResult.Ambiguous
                ? selected.Order.Version
                : null,
        };
    }

    /// <summary>
    /// Folds one verified protected floor candidate into the selection. The first candidate or a
    /// higher version wins and is coherence-checked alone. A lower version keeps the selection.
    /// Equal versions must be equivalent; the later fragment becomes the base and the other only
    /// adds customer and item-return facts.
    /// </summary>
    private static VerifiedCurrentProtectedFloorBase? SelectCurrentProtectedFloorCandidate(
        VerifiedCurrentProtectedFloorBase? selected,
        VerifiedCurrentProtectedFloorBase candidate)
    {
        // Only the state that is returned is coherence-checked here; the discarded lower-version
        // state is not.
        if (selected is null || candidate.State.Order.Version > selected.State.Order.Version)
        {
            RequireCurrentOrderCustomerFinancialBaseCoherence(candidate.State);
            return candidate;
        }

        if (candidate.State.Order.Version < selected.State.Order.Version)
        {
            RequireCurrentOrderCustomerFinancialBaseCoherence(selected.State);
            return selected;
        }

        if (!HasEquivalentCurrentProtectedFloorState(candidate, selected))
        {
            throw InvalidCurrentLocalOverlay();
        }

        RequireCurrentOrderCustomerFinancialBaseCoherence(candidate.State);
        RequireCurrentOrderCustomerFinancialBaseCoherence(selected.State);

        // The later fragment is preferred: higher LocalSequence, or on an equal sequence the
        // ordinally greater OperationId, since && binds tighter than ||. Example: both at sequence
        // 4 with ids "op-b" and "op-a" prefers "op-b".
        VerifiedCurrentProtectedFloorBase preferred = candidate.LocalSequence > selected.LocalSequence
            || candidate.LocalSequence == selected.LocalSequence
            && string.CompareOrdinal(candidate.OperationId, selected.OperationId) > 0
            ? candidate
            : selected;
        // Identity comparison works because preferred is always one of the two references chosen
        // above.
        VerifiedCurrentProtectedFloorBase other = ReferenceEquals(preferred, candidate)
            ? selected
            : candidate;

        // Absence in a later fragment of the same version cannot erase the
        // customer identity or item-return facts carried by the other one.
        return preferred with
        {
            State = preferred.State with
            {
                CustomerFinancialBase = MergeCurrentOrderCustomerFinancialBases(
                    preferred.State.CustomerFinancialBase,
                    other.State.CustomerFinancialBase),
                ItemReturns = MergeCurrentOrderItemReturns(
                    preferred.State.ItemReturns,
                    other.State.ItemReturns,
                    preferred.State.Order),
            },
        };
    }

    /// <summary>
    /// Produces the verified floor state for an order from its table-move and table-merge journal
    /// entries. It returns null when either the cache store or the bundle verifier is unavailable,
    /// or when no such entries exist. Otherwise it returns the highest-version state after folding.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?> ReadVerifiedCurrentTableFloorBaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        CancellationToken cancellationToken)
    {
        // The fields are copied to locals so that the null check and every later use see the same
        // instances.
        LocalNodeEdgeBundleCacheStore? cacheStore = _cacheStore;
        HybridEdgeBundleVerifier? bundleVerifier = _bundleVerifier;
        if (cacheStore is null || bundleVerifier is null)
        {
            return null;
        }

        VerifiedCurrentProtectedFloorBase? selected = null;
        // The ordering here matches the fold's tie-break key, so the outcome does not depend on
        // the order in which entries were supplied.
        foreach (HybridEdgeAggregateOverlayEntryV2 entry in aggregateEntries
            .Where(entry => entry.CommandType is
                "order.table-move-requested"
                or "order.table-merge-requested")
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal))
        {
            // Cancellation is checked before each entry's reads begin.
            cancellationToken.ThrowIfCancellationRequested();
            // The filter admits only two command types, so anything that is not a move reaches the
            // merge reader.
            VerifiedCurrentProtectedFloorBase candidate = entry.CommandType
                    == "order.table-move-requested"
                ? await ReadVerifiedCurrentTableMoveFloorCandidateAsync(
                    cacheStore,
                    bundleVerifier,
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    entry,
                    cancellationToken).ConfigureAwait(false)
                : await ReadVerifiedCurrentTableMergeFloorCandidateAsync(
                    cacheStore,
                    bundleVerifier,
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    entry,
                    cancellationToken).ConfigureAwait(false);

            // Each candidate is verified before folding, so one invalid entry fails the whole read
            // rather than being skipped.
            selected = SelectCurrentProtectedFloorCandidate(selected, candidate);
        }

        // Null only when no move or merge entries were present.
        return selected?.State;
    }

    /// <summary>
    /// Verifies one table-move entry. It parses and checks the overlay, reads the exact command,
    /// and requires its bootstrap and floor pins. It then loads both verified generations, rebuilds
    /// the move snapshot and checks it against the overlay. Finally it derives the customer and
    /// item-return facts from the validated floor payload.
    /// </summary>
    private async Task<VerifiedCurrentProtectedFloorBase>
        ReadVerifiedCurrentTableMoveFloorCandidateAsync(
            LocalNodeEdgeBundleCacheStore cacheStore,
            HybridEdgeBundleVerifier bundleVerifier,
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken)
    {
        HybridEdgePosOrderTableMoveOverlayPayloadV2 overlay =
            ParseVerifiedCurrentTableMoveOrderOverlay(entry);
        // The entry must belong to the order being read; a move recorded for another order is
        // rejected.
        if (!string.Equals(overlay.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // The command is read inside the same transaction so that it matches the journal entries
        // already read.
        HybridEdgeTypedPosCommandV2 command = await _store
            .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                entry,
                cancellationToken).ConfigureAwait(false);
        // Pins the command to this business, node and order with the move command type and payload
        // kind, and outputs the two generation pins to load.
        RequireVerifiedCurrentTableFloorPins(
            command,
            entry,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedCommandType: "order.table-move-requested",
            expectedPayloadKind: "pos-order-table-move-order-v2",
            out HybridEdgeCommandDispatchBundlePinV2 bootstrapPin,
            out HybridEdgeCommandDispatchBundlePinV2 floorPin);
        using HybridEdgeCommandJournalV2ExactGeneration bootstrap = await cacheStore
            .ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                bootstrapPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        using HybridEdgeCommandJournalV2ExactGeneration floor = await cacheStore
            .ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                floorPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        using HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations = new(
            ImmutableArray.Create(bootstrap, floor));
        // The snapshot is built only from the command and the two exact generations loaded above.
        PosOrderTableMoveSnapshot snapshot =
            HybridEdgePosOrderTableMoveFloorSourceV3.CreateVerifiedCurrentFloorSnapshot(
                command,
                exactGenerations);
        // Only the moved order matters here; the table facts are checked against the overlay
        // below.
        PosOpenOrderSnapshot orderSnapshot = snapshot.SourceOrder;
        // The snapshot must show the order exactly as it stood before the move, that is, at the
        // entry's previous aggregate version, and with the overlay's source and target tables.
        if (!string.Equals(
                orderSnapshot.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
            || orderSnapshot.Version != entry.PreviousAggregateVersion
            || !string.Equals(
                snapshot.SourceTable.TableStableSyncId,
                overlay.SourceTableStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                snapshot.TargetTable.TableStableSyncId,
                overlay.TargetTableStableSyncId,
                StringComparison.Ordinal))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // The floor payload is validated against the command's own business, user scope hash and
        // role version, not against the caller's arguments.
        PosFloorPayloadV3 payload = PosFloorPayloadV3Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        HybridEdgeCurrentOrderCustomerFinancialStateV1 customerFinancialBase =
            TryCreateVerifiedCurrentOrderCustomerFinancialBase(
                orderSnapshot,
                payload);
        // No notes are passed, so move-derived states have HasCanonicalNotes false and never
        // conflict on notes when folded.
        HybridEdgeCurrentOrderStateV1 state =
            CreateVerifiedCurrentTableOrderState(
                orderSnapshot,
                customerFinancialBase,
                itemReturns: TryCreateVerifiedCurrentOrderItemReturns(
                    orderSnapshot,
                    payload));
        // Sequence and operation id feed the equal-version tie-break; the last value is the
        // normalized order hash of the snapshot order.
        return new VerifiedCurrentProtectedFloorBase(
            state,
            entry.LocalSequence,
            entry.OperationId,
            PosPaymentCreateKernel.ComputeNormalizedOrderSha256(orderSnapshot));
    }

    /// <summary>
    /// Finds the journal entry that actually carries a merge command. If the requested order is the
    /// merge source, its own entry is used. If it is the target, the source order's terminal chain
    /// is searched for the single matching merge transition.
    /// </summary>
    private async Task<CurrentTableMergePrimaryEntry>
        ResolveCurrentTableMergePrimaryEntryAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string requestedOrderStableSyncId,
            HybridEdgeAggregateOverlayEntryV2 requestedEntry,
            CancellationToken cancellationToken)
    {
        HybridEdgePosOrderTableMergeOverlayPayloadV2 requestedOverlay =
            ParseVerifiedCurrentTableMergeOrderOverlay(requestedEntry);
        bool requestedIsSource = string.Equals(
            requestedOrderStableSyncId,
            requestedOverlay.SourceOrderStableSyncId,
            StringComparison.Ordinal);
        bool requestedIsTarget = string.Equals(
            requestedOrderStableSyncId,
            requestedOverlay.TargetOrderStableSyncId,
            StringComparison.Ordinal);
        // Exactly one side must match: a merge whose source and target ids are equal, or one that
        // names neither, is rejected.
        if (requestedIsSource == requestedIsTarget)
        {
            throw InvalidCurrentLocalOverlay();
        }

        if (requestedIsSource)
        {
            return new CurrentTableMergePrimaryEntry(
                requestedEntry,
                requestedOverlay,
                RequestedIsSource: true);
        }

        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain =
            await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                requestedOverlay.SourceOrderStableSyncId,
                cancellationToken).ConfigureAwait(false);
        // A null chain is rejected. Take(2) is enough to tell zero, one and several matches apart
        // without reading further.
        HybridEdgeAggregateOverlayEntryV2[] sourceTransitions = (chain ?? throw InvalidCurrentLocalOverlay())
            .Where(candidate =>
                string.Equals(
                    candidate.OperationId,
                    requestedEntry.OperationId,
                    StringComparison.Ordinal)
                && candidate.CommandType == "order.table-merge-requested"
                && string.Equals(
                    candidate.AggregateId,
                    requestedOverlay.SourceOrderStableSyncId,
                    StringComparison.Ordinal)
                && candidate.PreviousAggregateVersion ==
                    requestedOverlay.PreviousSourceOrderVersion
                && candidate.ResultingAggregateVersion ==
                    requestedOverlay.ResultingSourceOrderVersion)
            .Take(2)
            .ToArray();
        // Zero matches means the source side is absent, and two means it is duplicated; both are
        // invalid.
        if (sourceTransitions.Length != 1)
        {
            throw InvalidCurrentLocalOverlay();
        }

        HybridEdgeAggregateOverlayEntryV2 sourceEntry = sourceTransitions[0];
        HybridEdgePosOrderTableMergeOverlayPayloadV2 sourceOverlay =
            ParseVerifiedCurrentTableMergeOrderOverlay(sourceEntry);
        // The source entry's overlay must describe the same merge as the target's overlay before
        // the source entry stands in for it.
        if (!HasEquivalentCurrentTableMergeBinding(
                sourceOverlay,
                requestedOverlay))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // The requested side's overlay is returned together with the source entry, so version
        // checks can later use the requested side's expectations.
        return new CurrentTableMergePrimaryEntry(
            sourceEntry,
            requestedOverlay,
            RequestedIsSource: false);
    }

    /// <summary>
    /// Verifies one table-merge entry for either side of the merge. The command is read from the
    /// source entry and pinned against the source order. The snapshot must show both orders at
    /// their pre-merge versions and on the overlay's tables. The requested side's order then
    /// becomes the candidate state.
    /// </summary>
    private async Task<VerifiedCurrentProtectedFloorBase>
        ReadVerifiedCurrentTableMergeFloorCandidateAsync(
            LocalNodeEdgeBundleCacheStore cacheStore,
            HybridEdgeBundleVerifier bundleVerifier,
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken)
    {
        CurrentTableMergePrimaryEntry primary = await
            ResolveCurrentTableMergePrimaryEntryAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                entry,
                cancellationToken).ConfigureAwait(false);
        HybridEdgePosOrderTableMergeOverlayPayloadV2 overlay = primary.RequestedOverlay;
        bool isSource = primary.RequestedIsSource;
        HybridEdgeAggregateOverlayEntryV2 sourceEntry = primary.SourceEntry;
        HybridEdgeTypedPosCommandV2 command = await _store
            .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                sourceEntry,
                cancellationToken).ConfigureAwait(false);
        // The command lives on the source order's chain, so the pins are checked against the
        // source order id even when the target was requested.
        RequireVerifiedCurrentTableFloorPins(
            command,
            sourceEntry,
            businessId,
            nodeId,
            overlay.SourceOrderStableSyncId,
            expectedCommandType: "order.table-merge-requested",
            expectedPayloadKind: "pos-order-table-merge-order-v2",
            out HybridEdgeCommandDispatchBundlePinV2 bootstrapPin,
            out HybridEdgeCommandDispatchBundlePinV2 floorPin);
        using HybridEdgeCommandJournalV2ExactGeneration bootstrap = await cacheStore
            .ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                bootstrapPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        using HybridEdgeCommandJournalV2ExactGeneration floor = await cacheStore
            .ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                floorPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        using HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations = new(
            ImmutableArray.Create(bootstrap, floor));
        PosOrderMergeSnapshot snapshot =
            HybridEdgePosOrderTableMergeFloorSourceV3.CreateVerifiedCurrentFloorSnapshot(
                command,
                exactGenerations);
        // Both sides are checked here, not just the requested one, so a snapshot that disagrees
        // with the overlay on either order or table is rejected.
        if (!string.Equals(
                snapshot.SourceOrder.Order.OrderStableSyncId,
                overlay.SourceOrderStableSyncId,
                StringComparison.Ordinal)
            || snapshot.SourceOrder.Order.Version
                != overlay.PreviousSourceOrderVersion
            || !string.Equals(
                snapshot.TargetOrder.Order.OrderStableSyncId,
                overlay.TargetOrderStableSyncId,
                StringComparison.Ordinal)
            || snapshot.TargetOrder.Order.Version
                != overlay.PreviousTargetOrderVersion
            || !string.Equals(
                snapshot.SourceTable.TableStableSyncId,
                overlay.SourceTableStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                snapshot.TargetTable.TableStableSyncId,
                overlay.TargetTableStableSyncId,
                StringComparison.Ordinal))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Example: when the target is requested with PreviousTargetOrderVersion 12, the target
        // order state is used. Both its version and the requested entry's PreviousAggregateVersion
        // must then equal 12.
        PosOrderMergeOrderState orderState = isSource
            ? snapshot.SourceOrder
            : snapshot.TargetOrder;
        long expectedVersion = isSource
            ? overlay.PreviousSourceOrderVersion
            : overlay.PreviousTargetOrderVersion;
        if (!string.Equals(
                orderState.Order.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
            || orderState.Order.Version != expectedVersion
            || entry.PreviousAggregateVersion != expectedVersion)
        {
            throw InvalidCurrentLocalOverlay();
        }

        PosFloorPayloadV3 payload = PosFloorPayloadV3Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        HybridEdgeCurrentOrderCustomerFinancialStateV1 customerFinancialBase =
            TryCreateVerifiedCurrentOrderCustomerFinancialBase(
                orderState.Order,
                payload);
        // Unlike moves, merges pass the snapshot's notes and mark them canonical, so equal-version
        // merges with different notes will throw when folded.
        HybridEdgeCurrentOrderStateV1 state = CreateVerifiedCurrentTableOrderState(
            orderState.Order,
            customerFinancialBase,
            orderState.Notes,
            hasCanonicalNotes: true,
            itemReturns: TryCreateVerifiedCurrentOrderItemReturns(
                orderState.Order,
                payload));
        // The normalized hash is taken from the chosen side's order, not from the source.
        return new VerifiedCurrentProtectedFloorBase(
            state,
            entry.LocalSequence,
            entry.OperationId,
            PosPaymentCreateKernel.ComputeNormalizedOrderSha256(
                orderState.Order));
    }

    /// <summary>
    /// Produces the verified floor state from refund entries. Each one is read, its floor and
    /// targets pins are verified, the refund's current state is resolved and the floor open-order
    /// snapshot is mapped and cross-checked. Each verified candidate is then folded into the
    /// selection. It returns null when the cache store or verifier is missing or there are no
    /// refund entries.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?>
        ReadVerifiedCurrentRefundFloorBaseAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            CancellationToken cancellationToken)
    {
        LocalNodeEdgeBundleCacheStore? cacheStore = _cacheStore;
        HybridEdgeBundleVerifier? bundleVerifier = _bundleVerifier;
        if (cacheStore is null || bundleVerifier is null)
        {
            return null;
        }

        VerifiedCurrentProtectedFloorBase? selected = null;
        foreach (HybridEdgeAggregateOverlayEntryV2 entry in aggregateEntries
            .Where(entry => entry.CommandType == "order.refunded")
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            HybridEdgeTypedPosCommandV2 command = await _store
                .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken).ConfigureAwait(false);
            // Unlike table floors, refunds pin a floor generation and a targets generation, with
            // no bootstrap generation.
            RequireVerifiedCurrentRefundFloorPins(
                command,
                entry,
                businessId,
                nodeId,
                orderStableSyncId,
                out HybridEdgeCommandDispatchBundlePinV2 floorPin,
                out HybridEdgeCommandDispatchBundlePinV2 targetsPin);
            HybridEdgeCommandJournalV2ExactGeneration floor = await cacheStore
                .ReadExactVerifiedGenerationAsync(
                    connection,
                    transaction,
                    command,
                    floorPin,
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false);
            // The nested using blocks keep both generations alive while the set and the resolved
            // state use them, and dispose them even when a check throws.
            using (floor)
            {
                HybridEdgeCommandJournalV2ExactGeneration targets = await cacheStore
                    .ReadExactVerifiedGenerationAsync(
                        connection,
                        transaction,
                        command,
                        targetsPin,
                        bundleVerifier,
                        cancellationToken).ConfigureAwait(false);
                using (targets)
                {
                    using HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations = new(
                        ImmutableArray.Create(floor, targets));
                    // Resolves the refund's read base from the command and both generations; its
                    // snapshot is then required to be at the entry's previous version.
                    PosOrderRefundRuntimeCurrentState currentState = await
                        HybridEdgeCurrentOrderRefundStateResolverV2
                            .ResolveVerifiedReadBaseAsync(
                                _store,
                                connection,
                                transaction,
                                command,
                                exactGenerations,
                                cancellationToken).ConfigureAwait(false);

                    PosOpenOrderSnapshot order;
                    try
                    {
                        // Mapping uses the floor pin's payload hash as the digest and targets the
                        // requested order.
                        order = PosFloorOpenOrderSnapshotMapper
                            .MapCanonicalPayloadWithTrustedDigest(
                                floor.CanonicalPayloadUtf8,
                                floor.Pin.PayloadSha256,
                                command.BusinessId,
                                command.UserScopeSha256,
                                command.RoleVersion,
                                orderStableSyncId);
                    }
                    catch (PosFloorOpenOrderSnapshotMappingException exception)
                    {
                        // Mapping failures are rethrown as InvalidDataException with the original
                        // as inner exception, so callers see one failure type.
                        throw new InvalidDataException(
                            "The exact refund floor snapshot is invalid.",
                            exception);
                    }

                    // The floor order may be older than the refund base: any version from 1 up to
                    // the entry's previous version passes. The resolved refund state must sit
                    // exactly at that previous version. Example: with a previous version of 9, a
                    // floor at 6 passes, but floors at 0 or 10 are rejected. Currency code and
                    // order type must match across both.
                    if (!string.Equals(
                            order.OrderStableSyncId,
                            orderStableSyncId,
                            StringComparison.Ordinal)
                        || order.Version <= 0L
                        || order.Version > entry.PreviousAggregateVersion
                        || !string.Equals(
                            currentState.Snapshot.OrderStableSyncId,
                            orderStableSyncId,
                            StringComparison.Ordinal)
                        || currentState.Snapshot.OrderVersion != entry.PreviousAggregateVersion
                        || !string.Equals(
                            currentState.Snapshot.CurrencyCode,
                            order.CurrencyCode,
                            StringComparison.Ordinal)
                        || !string.Equals(
                            currentState.Snapshot.OrderType,
                            order.OrderType,
                            StringComparison.Ordinal))
                    {
                        throw InvalidCurrentLocalOverlay();
                    }

                    // Refund floors are validated with the V2 payload validator, while table
                    // floors use V3.
                    PosFloorPayloadV2 payload =
                        PosFloorPayloadV2Validator.ParseAndValidate(
                            floor.CanonicalPayloadUtf8,
                            command.BusinessId,
                            command.UserScopeSha256,
                            command.RoleVersion);
                    HybridEdgeCurrentOrderCustomerFinancialStateV1 customerFinancialBase =
                        TryCreateVerifiedCurrentOrderCustomerFinancialBase(
                            order,
                            payload);
                    HybridEdgeCurrentOrderStateV1 state =
                        CreateVerifiedCurrentTableOrderState(
                            order,
                            customerFinancialBase,
                            itemReturns: TryCreateVerifiedCurrentOrderItemReturns(
                                order,
                                payload));
                    // The candidate is folded inside the loop, so later refunds at the same
                    // version merge their facts with earlier ones.
                    selected = SelectCurrentProtectedFloorCandidate(
                        selected,
                        new VerifiedCurrentProtectedFloorBase(
                            state,
                            entry.LocalSequence,
                            entry.OperationId,
                            PosPaymentCreateKernel.ComputeNormalizedOrderSha256(
                                order)));
                }
            }
        }

        // Null when no refund entries exist.
        return selected?.State;
    }

    /// <summary>
    /// Builds a current-order state from snapshot facts only. The fourth argument is true only for
    /// an exact, case-sensitive "Delivery" order type with AmountDue above zero, and the fifth
    /// copies HasRefundHistory. The remaining flags are false and the other optional facts are null
    /// or default unless the caller passes notes or item returns.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 CreateVerifiedCurrentTableOrderState(
        PosOpenOrderSnapshot snapshot,
        HybridEdgeCurrentOrderCustomerFinancialStateV1 customerFinancialBase,
        string? canonicalNotes = null,
        bool hasCanonicalNotes = false,
        HybridEdgeCurrentOrderItemReturnsV1? itemReturns = null)
        => new(
            snapshot,
            null,
            false,
            string.Equals(
                    snapshot.OrderType,
                    "Delivery",
                    StringComparison.Ordinal)
                && snapshot.AmountDue > 0.00m,
            snapshot.HasRefundHistory,
            false,
            false,
            canonicalNotes,
            hasCanonicalNotes,
            customerFinancialBase,
            itemReturns,
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            default,
            null,
            null);

    /// <summary>
    /// Parses a table-move overlay payload and requires the entry's command type, payload kind,
    /// operation, aggregate, versions and hashes to agree with it. The payload bytes are zeroed in
    /// the finally block whether parsing succeeds or throws.
    /// </summary>
    private static HybridEdgePosOrderTableMoveOverlayPayloadV2
        ParseVerifiedCurrentTableMoveOrderOverlay(
            HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] bytes = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            HybridEdgePosOrderTableMoveOverlayPayloadV2 overlay =
                HybridEdgePosOrderTableMoveOverlayPayloadV2.Parse(bytes);
            // FixedSha compares the entry's command and result hashes with the overlay's command
            // and kernel-result hashes; any single mismatch rejects the overlay.
            if (entry.CommandType != "order.table-move-requested"
                || entry.PayloadKind != "pos-order-table-move-order-v2"
                || !string.Equals(overlay.AggregateType, "order", StringComparison.Ordinal)
                || !string.Equals(
                    entry.OperationId,
                    overlay.OperationId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    entry.AggregateId,
                    overlay.AggregateId,
                    StringComparison.Ordinal)
                || entry.PreviousAggregateVersion != overlay.PreviousAggregateVersion
                || entry.ResultingAggregateVersion != overlay.ResultingAggregateVersion
                || !FixedSha(entry.CommandSha256, overlay.CommandSha256)
                || !FixedSha(entry.ResultSha256, overlay.KernelResultSha256))
            {
                throw InvalidCurrentLocalOverlay();
            }

            return overlay;
        }
        finally
        {
            // The clearing happens after the overlay has been parsed out, so the returned object
            // does not depend on these bytes.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
