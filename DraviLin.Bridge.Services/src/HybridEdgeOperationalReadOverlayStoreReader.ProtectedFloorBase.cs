/*
 * Rebuilds the current state of one order from signed floor snapshots that are pinned by locally
 * journaled protected commands, and merges or checks the parts such states carry. The async reader
 * gathers aggregate and discount overlay entries whose command type has a floor profile. It reads
 * each stored command through the caller's SQLite connection and transaction, checks the command's
 * identity and its single floor bundle pin, and loads and maps each pinned verified generation
 * once per generation key. Each resulting candidate goes to a selection step. The remaining
 * helpers compare order states by normalized hash, require a customer-financial base to match its
 * order, and merge customer-financial bases, item-return sets and operational predecessors from
 * two states, throwing InvalidCurrentLocalOverlay when two exact values disagree.
 */
using Microsoft.Data.Sqlite;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns null when the cache store or bundle verifier is absent, or when no journaled entry
    /// yields a floor. Otherwise it returns the chosen candidate's state with a scope built from
    /// that candidate's command. A source that has a profile but fails the identity, signature,
    /// mapping or version checks throws rather than being skipped, so one bad sibling fails the
    /// whole read.
    /// </summary>
    private async global::System.Threading.Tasks.Task<(global::DraviLin.Bridge.Services.HybridEdgeCurrentOrderStateV1 State, global::DraviLin.Bridge.Services.HybridEdgeOperationalReadOverlayStoreReader.CurrentFloorScope Scope)?> ReadVerifiedCurrentProtectedFloorBaseAsync(global::Microsoft.Data.Sqlite.SqliteConnection connection, global::Microsoft.Data.Sqlite.SqliteTransaction transaction, int businessId, string nodeId, string orderStableSyncId, global::System.Collections.Generic.IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries, global::System.Collections.Generic.IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries, global::System.Threading.CancellationToken cancellationToken)
    {
        // Without both a cache store and a bundle verifier no signed generation can be read, so no
        // floor base is produced.
        if (_cacheStore is null || _bundleVerifier is null)
        {
            return null;
        }

        // Sources from both journals are pooled so they can be ordered together, and each list is
        // first filtered to command types that have a floor profile.
        var sources = new global::System.Collections.Generic.List<CurrentProtectedFloorSource>();
        foreach (var entry in aggregateEntries
                     .Where(entry => TryGetCurrentProtectedFloorProfile(entry.CommandType, out _))
                     .OrderBy(entry => entry.LocalSequence)
                     .ThenBy(entry => entry.OperationId, StringComparer.Ordinal))
        {
            // The stored command is read for this exact entry through the same connection and
            // transaction as the rest of this method.
            var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(connection, transaction, entry, cancellationToken).ConfigureAwait(false);
            // The aggregate versions are recorded as the source's previous and resulting order
            // versions, which the pin check later requires to differ by exactly one.
            sources.Add(new CurrentProtectedFloorSource(command, entry.CommandType, entry.PreviousAggregateVersion, entry.ResultingAggregateVersion, entry.LocalSequence, entry.OperationId));
        }

        foreach (var entry in discountEntries
                     .Where(entry => TryGetCurrentProtectedFloorProfile(entry.Payload.CommandType, out _))
                     .OrderBy(entry => entry.LocalSequence)
                     .ThenBy(entry => entry.Payload.OperationId, StringComparer.Ordinal))
        {
            // Discount entries take their command from the prior artifact and their versions and
            // operation id from the payload, not from the entry itself.
            var prior = await _discounts.ReadExactReceiptPrintPriorArtifactInTransactionAsync(connection, transaction, entry, cancellationToken).ConfigureAwait(false);
            sources.Add(new CurrentProtectedFloorSource(prior.Command, entry.Payload.CommandType, entry.Payload.PreviousOrderVersion, entry.Payload.ResultingOrderVersion, entry.LocalSequence, entry.Payload.OperationId));
        }

        VerifiedCurrentProtectedFloorBase? selected = null;
        // Keyed by the exact pin generation, so several sources that pin the same signed
        // generation load, verify and map it only once and share the mapped order and the
        // v2-derived bases.
        var snapshotsByExactGeneration = new global::System.Collections.Generic.Dictionary<CurrentProtectedFloorGenerationKey, (global::DraviLin.PosKernel.PosOpenOrderSnapshot Order, HybridEdgeCurrentOrderCustomerFinancialStateV1? CustomerFinancialBase, HybridEdgeCurrentOrderItemReturnsV1? ItemReturnsBase)>();
        // The pooled list is sorted again by local sequence, then by operation id ordinally, so
        // candidates reach the selection step in journal order whichever list they came from.
        foreach (var source in sources.OrderBy(source => source.LocalSequence).ThenBy(source => source.OperationId, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sources were already filtered to known profiles, so this returns false only for an
            // unknown type; every other mismatch throws inside the call.
            if (!TryGetVerifiedCurrentProtectedFloorPin(
                    source,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    out var profile,
                    out var floorPin))
            {
                continue;
            }

            // floorPin is non-null here because the pin check returned true.
            var generationKey = CurrentProtectedFloorGenerationKey.From(floorPin!);
            if (!snapshotsByExactGeneration.TryGetValue(
                    generationKey,
                    out var cachedSnapshot))
            {
                // The generation is disposed at the end of this block, after its payload has been
                // mapped and parsed.
                using var generation = await _cacheStore.ReadExactVerifiedGenerationAsync(
                        connection,
                        transaction,
                        source.Command,
                        floorPin!,
                        _bundleVerifier,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A generation whose envelope signature is not verified is never cached or used as
                // a base.
                if (!generation.IsEnvelopeSignatureVerified)
                {
                    throw InvalidCurrentLocalOverlay();
                }
                DraviLin.PosKernel.PosOpenOrderSnapshot mappedSnapshot;
                try
                {
                    // pos-floor-v1 profiles use the plain mapper; every other profile, which in
                    // the profile table means pos-floor-v2, uses the item-cancel variant and keeps
                    // only its Order.
                    mappedSnapshot = string.Equals(
                        profile!.FloorBundleType,
                        "pos-floor-v1",
                        StringComparison.Ordinal)
                        ? PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                            generation.CanonicalPayloadUtf8,
                            generation.Pin.PayloadSha256,
                            source.Command.BusinessId,
                            source.Command.UserScopeSha256,
                            source.Command.RoleVersion,
                            orderStableSyncId)
                        : PosFloorOpenOrderSnapshotMapper
                            .MapCanonicalPayloadWithTrustedDigestForItemCancel(
                                generation.CanonicalPayloadUtf8,
                                generation.Pin.PayloadSha256,
                                source.Command.BusinessId,
                                source.Command.UserScopeSha256,
                                source.Command.RoleVersion,
                                orderStableSyncId)
                            .Order;
                }
                catch (PosFloorOpenOrderSnapshotMappingException exception)
                {
                    // Mapping failures are rethrown as InvalidDataException, with the mapping
                    // exception kept as the inner exception.
                    throw new System.IO.InvalidDataException(
                        "The exact protected current floor snapshot is invalid.",
                        exception);
                }
                // Only v2 floors are parsed a second time, to derive the customer-financial and
                // item-return bases from the mapped snapshot; for v1 floors both bases stay null.
                var v2 = string.Equals(
                    profile!.FloorBundleType,
                    "pos-floor-v2",
                    StringComparison.Ordinal)
                    ? PosFloorPayloadV2Validator.ParseAndValidate(
                        generation.CanonicalPayloadUtf8,
                        source.Command.BusinessId,
                        source.Command.UserScopeSha256,
                        source.Command.RoleVersion)
                    : null;
                var customerFinancialBase = v2 is null ? null : TryCreateVerifiedCurrentOrderCustomerFinancialBase(mappedSnapshot, v2);
                var itemReturnsBase = v2 is null ? null : TryCreateVerifiedCurrentOrderItemReturns(mappedSnapshot, v2);
                cachedSnapshot = (
                    mappedSnapshot,
                    customerFinancialBase,
                    itemReturnsBase);
                // Add cannot hit a duplicate key here because TryGetValue has just found the key
                // absent.
                snapshotsByExactGeneration.Add(generationKey, cachedSnapshot);
            }

            var snapshot = cachedSnapshot.Order;
            // The snapshot must belong to this order and have a version from 1 up to the source's
            // previous version. For example, a previous version of 7 accepts a snapshot at 5 or 7
            // but not at 0 or 8.
            var sourceSnapshotValid = string.Equals(
                snapshot.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
                && snapshot.Version > 0
                && snapshot.Version <= source.PreviousOrderVersion;
            // A snapshot older than the previous version is accepted only when the profile allows
            // an earlier signed floor or HasEarlierProtectedFinancialFloorPrefix accepts the gap.
            // For example, previous version 7 with a snapshot at 5 needs one of those two to pass,
            // while a snapshot at 7 passes directly.
            if (!sourceSnapshotValid
                || (
                    !profile!.AllowsEarlierSignedFloor
                    && snapshot.Version != source.PreviousOrderVersion
                    && !HasEarlierProtectedFinancialFloorPrefix(
                        source,
                        snapshot.Version,
                        aggregateEntries,
                        discountEntries)))
            {
                throw InvalidCurrentLocalOverlay();
            }

            // Fields the floor does not carry are fixed: no revenue center, no local overlay, no
            // notes, and not locally created. Courier collection means a Delivery order with an
            // amount still due, and refund history is reported as unsupported payment history. The
            // snapshot's normalized hash is stored with the candidate.
            var candidate = new VerifiedCurrentProtectedFloorBase(
                new HybridEdgeCurrentOrderStateV1(
                    snapshot,
                    RevenueCenterStableSyncId: null,
                    HasCustomerOrOpenAccountLedgerHistory: false,
                    IsCourierCollection: string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal)
                        && snapshot.AmountDue > decimal.Zero,
                    HasUnsupportedPaymentHistory: snapshot.HasRefundHistory,
                    IsLocallyCreated: false,
                    HasActiveLocalOverlay: false,
                    CanonicalNotes: null,
                    HasCanonicalNotes: false,
                    cachedSnapshot.CustomerFinancialBase,
                    cachedSnapshot.ItemReturnsBase),
                source.LocalSequence,
                source.OperationId,
                PosPaymentCreateKernel.ComputeNormalizedOrderSha256(snapshot));
            // SelectCurrentProtectedFloorCandidate folds each new candidate into the running
            // choice, in journal order.
            selected = SelectCurrentProtectedFloorCandidate(selected, candidate);
            // Clears the out variable before the next iteration's pin lookup.
            profile = null;
        }

        if (selected is null)
        {
            return null;
        }

        // The scope is rebuilt from the selected source's command, found by operation id; Single
        // throws if that id does not occur exactly once among the sources.
        var selectedSource = sources.Single(source => source.OperationId == selected.OperationId);
        return (selected.State, CreateCurrentFloorScope(selectedSource.Command, businessId, nodeId, orderStableSyncId));
    }

    /// <summary>
    /// Maps a command type to a floor profile made of a bundle type string and a flag. Of the
    /// eighteen listed types, three use pos-floor-v1 and the rest use pos-floor-v2, and only the
    /// item cancel, item quantity and item note updates pass true. Unlisted types yield null and
    /// false.
    /// </summary>
    private static bool TryGetCurrentProtectedFloorProfile(
        string commandType,
        out CurrentProtectedFloorProfile? profile)
    {
        profile = commandType switch
        {
            "order.item-cancelled" => new("pos-floor-v2", true),
            "order.item-quantity-updated" => new("pos-floor-v2", true),
            "order.item-note-updated" => new("pos-floor-v2", true),
            "order.status-changed" => new("pos-floor-v2", false),
            "order.item-options-replaced" => new("pos-floor-v2", false),
            "order.discount-reversed" => new("pos-floor-v2", false),
            "order.menu-amended" => new("pos-floor-v2", false),
            "order.note-updated" => new("pos-floor-v2", false),
            "order.item-complimentary" => new("pos-floor-v2", false),
            "order.campaign-reversed" => new("pos-floor-v1", false),
            "payment.change-confirmed" => new("pos-floor-v2", false),
            "order.campaign-applied" => new("pos-floor-v1", false),
            "order.guest-count-set" => new("pos-floor-v2", false),
            "order.completed" => new("pos-floor-v2", false),
            "order.operations-finalized" => new("pos-floor-v2", false),
            "order.item-added" => new("pos-floor-v1", false),
            "order.item-status-changed" => new("pos-floor-v2", false),
            "order.discount-applied" => new("pos-floor-v2", false),
            _ => null
        };
        return profile is not null;
    }
    /// <summary>
    /// Returns false only for a command type with no profile; otherwise it either returns the one
    /// matching floor pin or throws.
    /// </summary>
    private static bool TryGetVerifiedCurrentProtectedFloorPin(
        CurrentProtectedFloorSource source,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        out CurrentProtectedFloorProfile? profile,
        out HybridEdgeCommandDispatchBundlePinV2? floorPin)
    {
        ArgumentNullException.ThrowIfNull(source);
        var command = source.Command;

        // A sibling journal/reservation is never promoted to a state base without its
        // exact signed generation, exact order/business/node identity, and resulting
        // aggregate version. Any type/identity/generation mismatch is ambiguous.
        if (!TryGetCurrentProtectedFloorProfile(source.CommandType, out profile))
        {
            floorPin = null;
            return false;
        }

        floorPin = null;
        // The journal entry's type and the stored command's own type must agree before the
        // registry lookup relies on the command's values.
        if (!string.Equals(command.CommandType, source.CommandType, StringComparison.Ordinal))
        {
            throw InvalidCurrentLocalOverlay();
        }

        HybridEdgePosCommandDescriptorV2 descriptor;
        HybridEdgeCommandDispatchBundlePinV2[] floorPins;
        try
        {
            // The descriptor is resolved from the type, contract version and engine version; an
            // unregistered combination surfaces as InvalidDataException.
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                command.CommandType,
                command.CommandContractVersion,
                command.EngineVersion);
        }
        catch (global::System.ArgumentException exception)
        {
            throw new System.IO.InvalidDataException(
                "The protected current-floor command is not registered.",
                exception);
        }
        // The command must carry the very registry descriptor instance, target this business, node
        // and order with no branch, and expect exactly the previous version. Excluding
        // long.MaxValue keeps previous + 1 from overflowing: previous 4 with resulting 5 passes,
        // and resulting 6 throws. The descriptor must require an expected version and allow
        // offline admission, and the pin set must match the payload-resolved bundle types.
        if (!ReferenceEquals(command.Descriptor, descriptor)
            || command.BusinessId != businessId
            || !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal)
            || command.BranchId is not null
            || !string.Equals(command.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(command.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != source.PreviousOrderVersion
            || source.PreviousOrderVersion <= 0
            || source.PreviousOrderVersion == long.MaxValue
            || source.ResultingOrderVersion != source.PreviousOrderVersion + 1
            || !string.Equals(command.OperationId, source.OperationId, StringComparison.Ordinal)
            || !descriptor.RequiresExpectedAggregateVersion
            || !descriptor.OfflineAdmissionEnabled
            || !HasExactPayloadResolvedBundlePinSet(command, descriptor))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // The contract registers exact descriptor sets, but this defensive cap also
        // keeps a malformed/duplicated typed command from hiding a second floor pin.
        var expectedFloorBundleType = profile!.FloorBundleType;
        // Take(2) is enough to tell zero, one and several matching pins apart without scanning
        // further.
        floorPins = command.BundlePins
            .Where(pin => string.Equals(
                pin.BundleType,
                expectedFloorBundleType,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Having no pin of the floor bundle type, or a second one, rejects the overlay.
        if (floorPins.Length is not 1)
        {
            throw InvalidCurrentLocalOverlay();
        }

        floorPin = floorPins[0];
        return true;
    }

    /// <summary>
    /// Compares the command's bundle pins with the bundle types that the descriptor resolves from
    /// the canonical payload. The types must match in count and in order under ordinal comparison,
    /// and a default pin array fails.
    /// </summary>
    private static bool HasExactPayloadResolvedBundlePinSet(
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Starts as an empty array so the finally block has something to clear even when reading
        // the payload throws.
        var payload = global::System.Array.Empty<byte>();
        try
        {
            payload = command.GetCanonicalPayloadJsonUtf8();
            var required = DraviLin.Edge.Contracts.Transport
                .HybridEdgeTypedPosCommandV2.ResolveRequiredBundleTypes(
                    descriptor,
                    payload,
                    command.BundlePins);
            return !command.BundlePins.IsDefault
                && command.BundlePins.Length == required.Length
                && command.BundlePins.Select(pin => pin.BundleType).SequenceEqual(
                    required,
                    StringComparer.Ordinal);
        }
        finally
        {
            // The payload buffer is zeroed before the method returns or throws.
            global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Compares only the states wrapped in two floor candidates; other candidate fields such as
    /// local sequence play no part.
    /// </summary>
    private static bool HasEquivalentCurrentProtectedFloorState(
        VerifiedCurrentProtectedFloorBase candidate,
        VerifiedCurrentProtectedFloorBase selected)
    {
        return HasEquivalentCurrentOrderState(candidate.State, selected.State);
    }

    /// <summary>
    /// Two states are equivalent when they name the same order and their normalized order SHA-256
    /// values compare equal through FixedSha.
    /// </summary>
    private static bool HasEquivalentCurrentOrderState(
        HybridEdgeCurrentOrderStateV1 candidate,
        HybridEdgeCurrentOrderStateV1 selected)
    {
        return string.Equals(
                candidate.Order.OrderStableSyncId,
                selected.Order.OrderStableSyncId,
                StringComparison.Ordinal)
            && FixedSha(
                PosPaymentCreateKernel.ComputeNormalizedOrderSha256(candidate.Order),
                PosPaymentCreateKernel.ComputeNormalizedOrderSha256(selected.Order));
    }

    /// <summary>
    /// A missing customer-financial base is allowed, but a present one must name the state's order
    /// and carry its exact version, or the overlay is rejected.
    /// </summary>
    private static void RequireCurrentOrderCustomerFinancialBaseCoherence(
        HybridEdgeCurrentOrderStateV1 state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var customerFinancialBase = state.CustomerFinancialBase;
        if (customerFinancialBase is null)
        {
            return;
        }
        if (!string.Equals(
                customerFinancialBase.OrderStableSyncId,
                state.Order.OrderStableSyncId,
                StringComparison.Ordinal)
            || customerFinancialBase.AggregateVersion != state.Order.Version)
        {
            throw InvalidCurrentLocalOverlay();
        }
    }

    /// <summary>
    /// If either side is null, the other is returned unchanged. When both are present they must
    /// agree on order, version, customer and the settlement-candidate flag, and also on the
    /// settlement payment source id set when both sides know it.
    /// </summary>
    private static HybridEdgeCurrentOrderCustomerFinancialStateV1? MergeCurrentOrderCustomerFinancialBases(
        HybridEdgeCurrentOrderCustomerFinancialStateV1? selected,
        HybridEdgeCurrentOrderCustomerFinancialStateV1? candidate)
    {
        if (selected is null)
        {
            return candidate;
        }
        if (candidate is null)
        {
            return selected;
        }

        if (!string.Equals(
                selected.OrderStableSyncId,
                candidate.OrderStableSyncId,
                StringComparison.Ordinal)
            || selected.AggregateVersion != candidate.AggregateVersion
            || !string.Equals(
                selected.CustomerStableSyncId,
                candidate.CustomerStableSyncId,
                StringComparison.Ordinal)
            || selected.HasLocalChargeSettlementCandidate != candidate.HasLocalChargeSettlementCandidate)
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Charge information counts as known only when both the active-charge flag and the
        // settlement id set are present.
        var selectedChargeIdsKnown =
            selected.HasActiveCustomerAccountCharge is not null
            && selected.CustomerAccountSettlementPaymentSourceOperationIds is not null;
        var candidateChargeIdsKnown =
            candidate.HasActiveCustomerAccountCharge is not null
            && candidate.CustomerAccountSettlementPaymentSourceOperationIds is not null;
        if (selectedChargeIdsKnown
            && candidateChargeIdsKnown
            && !selected.CustomerAccountSettlementPaymentSourceOperationIds.SetEquals(
                candidate.CustomerAccountSettlementPaymentSourceOperationIds))
        {
            throw InvalidCurrentLocalOverlay();
        }
        // When both sides know the charge state but disagree on whether a charge is active, the
        // side reporting no active charge wins. Otherwise selected wins, unless only candidate
        // knows the charge state.
        var selectedHasMoreResolvedChargeState =
            selectedChargeIdsKnown
            && candidateChargeIdsKnown
            && selected.HasActiveCustomerAccountCharge!.Value
                != candidate.HasActiveCustomerAccountCharge!.Value;
        var merged = selectedHasMoreResolvedChargeState
            ? selected.HasActiveCustomerAccountCharge == false ? selected : candidate
            : selectedChargeIdsKnown || !candidateChargeIdsKnown
                ? selected
                : candidate;
        // A single display name is kept, two equal names are kept, and two different names
        // collapse to null. For example, "A" with null gives "A", while "A" with "B" gives null.
        var mergedCustomerDisplayName = selected.CustomerDisplayName
            ?? candidate.CustomerDisplayName;
        if (selected.CustomerDisplayName is not null
            && candidate.CustomerDisplayName is not null)
        {
            mergedCustomerDisplayName =
                string.Equals(
                    selected.CustomerDisplayName,
                    candidate.CustomerDisplayName,
                    StringComparison.Ordinal)
                    ? selected.CustomerDisplayName
                    : null;
        }
        // The winning record is copied with the merged name; all its other fields come from the
        // winner alone.
        return merged with { CustomerDisplayName = mergedCustomerDisplayName };
    }

    /// <summary>
    /// Each side is dropped unless IsExactFor accepts it for the given order. If both survive they
    /// must be equivalent, and selected is preferred.
    /// </summary>
    private static HybridEdgeCurrentOrderItemReturnsV1? MergeCurrentOrderItemReturns(
        HybridEdgeCurrentOrderItemReturnsV1? selected,
        HybridEdgeCurrentOrderItemReturnsV1? candidate,
        global::DraviLin.PosKernel.PosOpenOrderSnapshot order)
    {
        var selectedExactForCurrentOrder = selected is not null && selected.IsExactFor(order)
            ? selected
            : null;
        var candidateExactForCurrentOrder = candidate is not null && candidate.IsExactFor(order)
            ? candidate
            : null;
        if (selectedExactForCurrentOrder is not null
            && candidateExactForCurrentOrder is not null
            && !HasEquivalentCurrentOrderItemReturns(
                selectedExactForCurrentOrder,
                candidateExactForCurrentOrder))
        {
            throw InvalidCurrentLocalOverlay();
        }
        return selectedExactForCurrentOrder ?? candidateExactForCurrentOrder;
    }

    /// <summary>
    /// Equivalent means the same order and version, non-default item arrays of equal length, unique
    /// non-null item ids on the right, and every left item matching a right item by id in both item
    /// version and returned quantity.
    /// </summary>
    private static bool HasEquivalentCurrentOrderItemReturns(
        HybridEdgeCurrentOrderItemReturnsV1 left,
        HybridEdgeCurrentOrderItemReturnsV1 right)
    {
        if (!string.Equals(
                left.OrderStableSyncId,
                right.OrderStableSyncId,
                StringComparison.Ordinal)
            || left.AggregateVersion != right.AggregateVersion
            || left.Items.IsDefault
            || right.Items.IsDefault
            || left.Items.Length != right.Items.Length)
        {
            return false;
        }

        // Indexing the right side by item id lets duplicate ids on that side fail through TryAdd.
        var rightByItemId = new global::System.Collections.Generic.Dictionary<
            string,
            HybridEdgeCurrentOrderItemReturnV1>(StringComparer.Ordinal);
        foreach (var rightItem in right.Items)
        {
            if (rightItem is null
                || !rightByItemId.TryAdd(rightItem.OrderItemStableSyncId, rightItem))
            {
                return false;
            }
        }
        foreach (var leftItem in left.Items)
        {
            if (leftItem is null
                || !rightByItemId.TryGetValue(
                    leftItem.OrderItemStableSyncId,
                    out var rightItem)
                || leftItem.ItemVersion != rightItem.ItemVersion
                || leftItem.ReturnedQuantity != rightItem.ReturnedQuantity)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Chooses the operational predecessor that is valid for the state's current order, ignoring
    /// any predecessor that is not exact for that order. An ambiguity marker at the current
    /// version, or two exact but unequal predecessors, clears the predecessor and records the
    /// current version as ambiguous.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 BindCurrentOperationalPredecessor(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeCurrentOrderOperationalPredecessorV1? currentPaymentPredecessor)
    {
        ArgumentNullException.ThrowIfNull(state);
        var embedded = state.OperationalPredecessor is not null
            && state.OperationalPredecessor.IsExactFor(state.Order)
                ? state.OperationalPredecessor
                : null;
        var currentPayment = currentPaymentPredecessor is not null
            && currentPaymentPredecessor.IsExactFor(state.Order)
                ? currentPaymentPredecessor
                : null;
        var ambiguous = state.OperationalPredecessorAmbiguityVersion == state.Order.Version
            || (embedded is not null
                && currentPayment is not null
                && !global::System.Collections.Generic.EqualityComparer<HybridEdgeCurrentOrderOperationalPredecessorV1>
                    .Default.Equals(embedded, currentPayment));
        if (ambiguous)
        {
            // The marker holds the order version, so it counts only while the order stays at that
            // version; a marker from another version is not treated as ambiguity.
            return state with
            {
                OperationalPredecessor = null,
                OperationalPredecessorAmbiguityVersion = state.Order.Version
            };
        }

        // With no ambiguity, the current-payment predecessor wins over the embedded one, and any
        // stale ambiguity marker is cleared.
        var selected = currentPayment ?? embedded;
        // The original record is returned unchanged when it already holds the chosen predecessor
        // and has no marker.
        return global::System.Collections.Generic.EqualityComparer<HybridEdgeCurrentOrderOperationalPredecessorV1?>
                    .Default.Equals(state.OperationalPredecessor, selected)
                && state.OperationalPredecessorAmbiguityVersion is null
            ? state
            : state with
            {
                OperationalPredecessor = selected,
                OperationalPredecessorAmbiguityVersion = null
            };
    }

    /// <summary>
    /// Applies the rules of BindCurrentOperationalPredecessor across two states, checking each
    /// against its own order. An ambiguity marker at either state's version, or two unequal exact
    /// predecessors, gives (null, true); otherwise selected's exact predecessor is preferred.
    /// </summary>
    private static (
        HybridEdgeCurrentOrderOperationalPredecessorV1? Predecessor,
        bool Ambiguous) MergeCurrentOperationalPredecessors(
        HybridEdgeCurrentOrderStateV1 selected,
        HybridEdgeCurrentOrderStateV1 candidate)
    {
        var selectedEmbedded = selected.OperationalPredecessor is not null
            && selected.OperationalPredecessor.IsExactFor(selected.Order)
                ? selected.OperationalPredecessor
                : null;
        var candidateEmbedded = candidate.OperationalPredecessor is not null
            && candidate.OperationalPredecessor.IsExactFor(candidate.Order)
                ? candidate.OperationalPredecessor
                : null;
        if (selected.OperationalPredecessorAmbiguityVersion == selected.Order.Version
            || candidate.OperationalPredecessorAmbiguityVersion == candidate.Order.Version
            || (selectedEmbedded is not null
                && candidateEmbedded is not null
                && !global::System.Collections.Generic.EqualityComparer<HybridEdgeCurrentOrderOperationalPredecessorV1>
                    .Default.Equals(selectedEmbedded, candidateEmbedded)))
        {
            return (null, true);
        }
        return (selectedEmbedded ?? candidateEmbedded, false);
    }
}
