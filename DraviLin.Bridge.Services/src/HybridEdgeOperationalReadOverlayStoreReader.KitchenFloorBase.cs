/*
 * Reads an order's verified floor baseline for the local overlay: it picks a matching overlay
 * entry, loads that entry's stored protected command, reads the cached floor bundle the command
 * pins, checks the signature, and compares the signed order and item versions with the versions
 * the command expected. Structural mismatches throw InvalidCurrentLocalOverlay or
 * InvalidDataException. A floor baseline that is missing, not yet usable or superseded returns
 * null instead. Static helpers pick the entries, validate pins and check that local version chains
 * run without gaps. The async readers rely on _store, _cacheStore and _bundleVerifier, and the
 * connection and transaction they pass.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Checks that a payment command matches its overlay entry and its registry descriptor. It then
    /// returns the command's single pos-floor-v3 pin and its single pos-payment-open-orders-v1 pin.
    /// </summary>
    private static void RequireVerifiedCurrentPaymentFloorPins(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId, string nodeId, string orderStableSyncId,
        out HybridEdgeCommandDispatchBundlePinV2? floorPin,
        out HybridEdgeCommandDispatchBundlePinV2? paymentOpenOrdersPin)
    {
        ArgumentNullException.ThrowIfNull(command); ArgumentNullException.ThrowIfNull(entry);
        floorPin = null; paymentOpenOrdersPin = null;
        // Only manual and cash payment creations are accepted here; any other entry type is
        // rejected before the registry lookup.
        if (entry.CommandType != "payment.manual-created" && entry.CommandType != "payment.cash-created") throw InvalidCurrentLocalOverlay();
        HybridEdgePosCommandDescriptorV2 descriptor;
        // The registry is keyed by type, contract version and engine version. Its
        // ArgumentException is rethrown as InvalidDataException, so an unknown payment command is
        // reported as bad stored data.
        try { descriptor = HybridEdgePosCommandRegistryV2.Require(command.CommandType, command.CommandContractVersion, command.EngineVersion); }
        catch (ArgumentException exception) { throw new InvalidDataException("The protected payment command is not registered.", exception); }
        // The previous version must lie between 1 and long.MaxValue - 1, so adding one cannot
        // overflow. The entry must step exactly one version (previous 4, resulting 5). The
        // command's expected version must equal that previous version.
        if (command.Descriptor != descriptor
            || !string.Equals(command.CommandType, entry.CommandType, StringComparison.Ordinal)
            || command.BusinessId != businessId
            || !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal)
            || command.BranchId is not null
            || !string.Equals(command.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(command.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != entry.PreviousAggregateVersion
            || entry.PreviousAggregateVersion is <= 0L or long.MaxValue
            || entry.ResultingAggregateVersion != entry.PreviousAggregateVersion + 1L
            || !string.Equals(command.OperationId, entry.OperationId, StringComparison.Ordinal)
            || entry.PayloadKind != "pos-order-payment-state-v1" || !descriptor.RequiresExpectedAggregateVersion
            || !descriptor.OfflineAdmissionEnabled || !HasExactPayloadResolvedBundlePinSet(command, descriptor))
            throw InvalidCurrentLocalOverlay();
        // Take(2) is enough to tell zero, one and several matching pins apart without scanning
        // past the second match.
        var floors = command.BundlePins.Where(pin => string.Equals(pin.BundleType, "pos-floor-v3", StringComparison.Ordinal)).Take(2).ToArray();
        var open = command.BundlePins.Where(pin => string.Equals(pin.BundleType, "pos-payment-open-orders-v1", StringComparison.Ordinal)).Take(2).ToArray();
        if (floors.Length != 1 || open.Length != 1) throw InvalidCurrentLocalOverlay();
        floorPin = floors[0]; paymentOpenOrdersPin = open[0];
    }

    /// <summary>
    /// Returns null when no cache store or verifier is configured, when no entry is chosen, when
    /// the entry is already covered by the canonical head, or when the floor holds no usable
    /// baseline. Any inconsistency in the data throws.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?> ReadVerifiedCurrentKitchenFloorBaseAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        bool allowEarlierSignedCloudBaseline,
        long? verifiedCanonicalHeadVersion, CancellationToken cancellationToken)
    {
        if (_cacheStore is null || _bundleVerifier is null)
            return null;
        // With the earlier baseline allowed, the latest kitchen workflow entry is used and the
        // floor may be older than its base. Otherwise only a single entry for which
        // HasLocalPredecessorGap holds qualifies.
        var entry = allowEarlierSignedCloudBaseline ? FindLatestCurrentKitchenFloor(aggregateEntries, businessId, nodeId, orderStableSyncId) : FindSingleKitchenFloorGap(aggregateEntries, discountEntries, businessId, nodeId, orderStableSyncId);
        if (entry is null) return null;
        // An acked entry at or below the verified head needs no floor base. For example, head 7
        // and resulting version 6 returns null.
        if (entry.TransportState == "acked" && verifiedCanonicalHeadVersion is not null && verifiedCanonicalHeadVersion.Value >= entry.ResultingAggregateVersion) return null;
        var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        // The pin returned here is the pos-floor-v2 pin at index 1 of the command's three pins.
        var pin = RequireExactKitchenFloorSource(command, entry, businessId, nodeId, orderStableSyncId);
        // The cache generation is read for exactly that pin and disposed when the method exits.
        using var cache = await _cacheStore.ReadExactVerifiedGenerationAsync(connection, transaction, command,
            pin, _bundleVerifier, cancellationToken).ConfigureAwait(false);
        if (!cache.IsEnvelopeSignatureVerified) throw InvalidCurrentLocalOverlay();
        // Starts empty so the finally block can zero it even if reading the canonical payload
        // throws.
        var payloadBytes = Array.Empty<byte>();
        try
        {
            payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            // The kitchen payload must name this order and expect the entry's previous version.
            // Otherwise the command does not belong to this entry.
            var payload = HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(payloadBytes);
            if (!string.Equals(payload.OrderSyncId, orderStableSyncId, StringComparison.Ordinal)
                || payload.ExpectedOrderVersion != entry.PreviousAggregateVersion)
                throw InvalidCurrentLocalOverlay();
            // The floor is validated for the command's business, user scope hash and role version,
            // not for the caller's arguments.
            var floor = PosFloorPayloadV2Validator.ParseAndValidate(cache.CanonicalPayloadUtf8,
                command.BusinessId, command.UserScopeSha256, command.RoleVersion);
            if (floor.OrderDetails.State != PosBundleSectionStateV1.Available || floor.OrderDetails.Data is null)
                throw InvalidCurrentLocalOverlay();
            var floorOrders = floor.OrderDetails.Data.OpenOrders.Where(order => string.Equals(order.SyncId, orderStableSyncId, StringComparison.Ordinal)).Take(2).ToArray();
            // Two floor rows for one order, or a row with a non-positive version, are treated as
            // corruption and throw rather than return null.
            if (floorOrders.Length > 1 || (floorOrders.Length == 1 && floorOrders[0].Version <= 0))
                throw InvalidCurrentLocalOverlay();
            // A missing order, or a floor newer than the entry's base, returns null. Without an
            // earlier baseline the versions must match exactly: with previous version 5, a floor
            // at 4 continues only when earlier baselines are allowed.
            if (floorOrders.Length == 0 || floorOrders[0].Version > entry.PreviousAggregateVersion
                || (!allowEarlierSignedCloudBaseline && floorOrders[0].Version != entry.PreviousAggregateVersion))
                return null;
            PosOpenOrderSnapshot snapshot;
            try
            {
                // The mapping uses the verified cache pin's payload SHA-256 as the digest for the
                // canonical payload.
                snapshot = DraviLin.PosKernel.EdgeAdapter.PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(cache.CanonicalPayloadUtf8, cache.Pin.PayloadSha256,
                        command.BusinessId, command.UserScopeSha256, command.RoleVersion, orderStableSyncId)
                    .Order;
            }
            catch (DraviLin.PosKernel.EdgeAdapter.PosFloorOpenOrderSnapshotMappingException exception)
            {
                // Mapping failures are rethrown as InvalidDataException so callers handle a single
                // exception type for bad floor data.
                throw new InvalidDataException("The exact current kitchen floor snapshot is invalid.", exception);
            }
            var itemsById = snapshot.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
            // Because && binds tighter than ||, item versions are compared only when the snapshot
            // is the exact base. With an earlier baseline, snapshot 4 and base 5, that check is
            // skipped, since later item changes are expected.
            if (!string.Equals(snapshot.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
                || snapshot.Version <= 0 || snapshot.Version > entry.PreviousAggregateVersion
                || (!allowEarlierSignedCloudBaseline && snapshot.Version != entry.PreviousAggregateVersion)
                || itemsById.Count != snapshot.Items.Length
                || (!allowEarlierSignedCloudBaseline || snapshot.Version == entry.PreviousAggregateVersion)
                && payload.Items.Any(line => !itemsById.TryGetValue(line.OrderItemSyncId, out var item)
                                             || item.Version != line.ExpectedItemVersion))
                throw InvalidCurrentLocalOverlay();
            // Only the snapshot, the customer financial base and the item returns come from the
            // floor. Every other flag is false, and every other value is null or default.
            return new HybridEdgeCurrentOrderStateV1(snapshot, null, false, false, false, false, false, null, false,
                TryCreateVerifiedCurrentOrderCustomerFinancialBase(snapshot, floorOrders[0], floor.CustomerContacts),
                HybridEdgeCurrentOrderItemReturnsV1.TryCreateVerifiedFloor(snapshot, floorOrders[0]), false, false, null, null, null, null, null,
                default(ImmutableArray<PosOpenOrderItemSnapshot>), null, null);
        }
        finally { CryptographicOperations.ZeroMemory(payloadBytes); }
    }

    /// <summary>
    /// Returns the single kitchen workflow entry for this order that steps one version and has a
    /// local predecessor gap. It returns null when there are none or several.
    /// </summary>
    private static HybridEdgeAggregateOverlayEntryV2? FindSingleKitchenFloorGap(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries, int businessId, string nodeId,
        string orderStableSyncId)
    {
        var matches = aggregateEntries
            .Where(entry => entry.BusinessId == businessId && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                            && entry.AggregateType == "order" && string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                            && entry.CommandType == "kitchen.item-workflow"
                            && entry.PreviousAggregateVersion is > 0 and < long.MaxValue
                            && entry.ResultingAggregateVersion == entry.PreviousAggregateVersion + 1L
                            && HasLocalPredecessorGap(entry, aggregateEntries, discountEntries)).Take(2).ToArray();
        // The list pattern matches only an array holding exactly one non-null element.
        return matches is [{ } entry] ? entry : null;
    }

    /// <summary>
    /// Returns the kitchen workflow entry with the highest resulting version, but only when that
    /// version is unique among the candidates. Versions 7 and 6 give the 7 entry; versions 6, 6 and
    /// 5 give null.
    /// </summary>
    private static HybridEdgeAggregateOverlayEntryV2? FindLatestCurrentKitchenFloor(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries, int businessId, string nodeId,
        string orderStableSyncId)
    {
        var candidates = aggregateEntries.Where(entry => entry.BusinessId == businessId
            && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
            && entry.AggregateType == "order" && string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            && entry.CommandType == "kitchen.item-workflow"
            && entry.PreviousAggregateVersion is > 0 and < long.MaxValue
            && entry.ResultingAggregateVersion == entry.PreviousAggregateVersion + 1L)
            .OrderByDescending(entry => entry.ResultingAggregateVersion).ThenByDescending(entry => entry.LocalSequence)
            .ThenByDescending(entry => entry.OperationId, StringComparer.Ordinal).ToArray();
        if (candidates.Length == 0) return null;
        var latestVersion = candidates[0].ResultingAggregateVersion;
        return candidates.Count(entry => entry.ResultingAggregateVersion == latestVersion) == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Requires a kitchen workflow command for this order with exactly three pins, in the order
    /// bootstrap, floor v2, inventory catalog, and returns the floor pin.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 RequireExactKitchenFloorSource(
        HybridEdgeTypedPosCommandV2 command, HybridEdgeAggregateOverlayEntryV2 entry, int businessId,
        string nodeId, string orderStableSyncId)
    {
        if (command.BusinessId != businessId || !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal)
            || command.BranchId is not null || command.AggregateType != "order" || !string.Equals(command.AggregateId, orderStableSyncId,
                StringComparison.Ordinal) || command.CommandType != "kitchen.item-workflow"
            || command.ExpectedAggregateVersion != entry.PreviousAggregateVersion
            || command.BundlePins.IsDefault || command.BundlePins.Length != 3
            || command.BundlePins[0].BundleType != "pos-bootstrap-v1" || command.BundlePins[1].BundleType != "pos-floor-v2"
            || command.BundlePins[2].BundleType != "pos-inventory-order-lifecycle-catalog-v2")
            throw InvalidCurrentLocalOverlay();
        return command.BundlePins[1];
    }

    /// <summary>
    /// True only when the earliest entry, ordered by local sequence then operation ID, is an
    /// order.created snapshot stepping from version 0 to 1. An empty list gives false.
    /// </summary>
    private static bool HasLocalOrderCreateHead(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        var entry = entries.OrderBy(value => value.LocalSequence).ThenBy(value => value.OperationId, StringComparer.Ordinal).FirstOrDefault();
        return entry is { AggregateType: "order", CommandType: "order.created",
                          PayloadKind: "pos-open-order-snapshot-v1", PreviousAggregateVersion: 0,
                          ResultingAggregateVersion: 1 };
    }

    /// <summary>
    /// Merges aggregate steps, discount steps and own payment transitions in local order. It checks
    /// that each step starts where the previous one ended and moves forward. For example, 0→1, 1→2,
    /// 2→4 passes, while 0→1, 2→3 fails.
    /// </summary>
    private static bool HasLocallyContinuousOrderChain(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        ImmutableArray<HybridEdgeOwnLocalCurrentPaymentTransitionV1> ownPayments = default)
    {
        long previous = 0;
        // The highest resulting version among aggregate and discount entries, or 0 when both are
        // empty.
        var lastStep = aggregateEntries.Select(entry => entry.ResultingAggregateVersion)
            .Concat(discountEntries.Select(entry => entry.Payload.ResultingOrderVersion)).DefaultIfEmpty(0).Max();
        // Payment transitions of kind Stop, and those ending beyond lastStep, are left out. A
        // default array contributes nothing.
        var payments = ownPayments.IsDefault ? Array.Empty<(long LocalSequence, string OperationId,
                long PreviousVersion, long ResultingVersion)>()
            : ownPayments.Where(row => row.Kind != HybridEdgeOwnLocalCurrentPaymentKindV1.Stop && row.ResultingVersion <= lastStep)
                .Select(row => (row.LocalSequence, row.OperationId, row.PreviousVersion, row.ResultingVersion)).ToArray();
        foreach (var value in aggregateEntries.Select(entry => (entry.LocalSequence, entry.OperationId,
                        PreviousVersion: entry.PreviousAggregateVersion, ResultingVersion: entry.ResultingAggregateVersion))
                     .Concat(discountEntries.Select(entry => (entry.LocalSequence, entry.Payload.OperationId,
                         PreviousVersion: entry.Payload.PreviousOrderVersion, ResultingVersion: entry.Payload.ResultingOrderVersion)))
                     .Concat(payments)
                     .OrderBy(value => value.LocalSequence)
                     .ThenBy(value => value.OperationId, StringComparer.Ordinal))
        {
            if (value.PreviousVersion != previous || value.ResultingVersion <= value.PreviousVersion)
                return false;
            previous = value.ResultingVersion;
        }

        // An empty merged sequence leaves previous at 0, so it does not count as a chain.
        return previous > 0;
    }

    /// <summary>
    /// Requires every step ending at or below floorVersion to be acknowledged. No step may straddle
    /// the floor. With floor 5, an entry going 4→5 must be acked, 5→6 is fine, and 4→6 throws.
    /// </summary>
    private async Task RequireVerifiedAcknowledgedFloorPrefixAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        long floorVersion, CancellationToken cancellationToken)
    {
        // Zero, negative and long.MaxValue floors are rejected before any entry is examined.
        if (floorVersion <= 0 || floorVersion == long.MaxValue)
            throw InvalidCurrentLocalOverlay();
        foreach (var entry in aggregateEntries)
        {
            if (entry.ResultingAggregateVersion <= floorVersion)
            {
                if (entry.TransportState != "acked")
                    throw InvalidCurrentLocalOverlay();
                // Without a recorded terminal ack, the primary entry is resolved: through the
                // table-merge resolver for merge requests, through the item-move resolver
                // otherwise. Its stored command is then read again. The returned command is not
                // used here.
                if (entry.TerminalAck is null)
                {
                    var primary = entry.CommandType == "order.table-merge-requested"
                        ? (await ResolveCurrentTableMergePrimaryEntryAsync(connection, transaction, entry.BusinessId,
                                entry.NodeId, entry.AggregateId, entry, cancellationToken).ConfigureAwait(false)).SourceEntry
                        : await _store.ResolveItemMovePrimaryEntryInTransactionAsync(connection, transaction,
                            entry, cancellationToken).ConfigureAwait(false);
                    // When the entry is its own primary, the read may also accept a rebased
                    // command covered by the head up to floorVersion. A different primary must
                    // have its own terminal ack.
                    if (string.Equals(primary.OperationId, entry.OperationId, StringComparison.Ordinal)
                        && string.Equals(primary.AggregateId, entry.AggregateId, StringComparison.Ordinal))
                        await _store.ReadExactCurrentTerminalAckedOrHeadCoveredRebasedCommandInTransactionAsync(
                            connection, transaction, primary, floorVersion, cancellationToken).ConfigureAwait(false);
                    else
                        await _store.ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(connection,
                            transaction, primary, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (entry.PreviousAggregateVersion < floorVersion)
                throw InvalidCurrentLocalOverlay();
        }

        // Discount entries follow the same floor rule, but only their transport state is checked.
        foreach (var entry in discountEntries)
        {
            if (entry.Payload.ResultingOrderVersion <= floorVersion)
            {
                if (entry.TransportState != "acked")
                    throw InvalidCurrentLocalOverlay();
            }
            else if (entry.Payload.PreviousOrderVersion < floorVersion)
                throw InvalidCurrentLocalOverlay();
        }
    }

    /// <summary>
    /// Reads the latest terminal delivery floor entry's acknowledged command and builds the
    /// verified delivery base from it. It returns null when no cache store, verifier or entry is
    /// available, or when the response had no canonical effect.
    /// </summary>
    private async Task<VerifiedTerminalDeliveryFloorBase?> ReadVerifiedTerminalDeliveryFloorBaseAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        CancellationToken cancellationToken)
    {
        if (_cacheStore is null || _bundleVerifier is null)
            return null;
        var entry = FindLatestTerminalDeliveryFloor(aggregateEntries, businessId,
            nodeId, orderStableSyncId);
        if (entry is null) return null;
        var acknowledged = await _store
            .ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
                connection, transaction, entry, cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeCommandResultStatusV1.HasCanonicalEffect(acknowledged.Response)) return null;
        var command = acknowledged.Command;
        // The final flag is true when the local entries do not begin with an order.created head.
        var orderBase = await ReadVerifiedDeliveryFloorStateAsync(connection, transaction, command,
            entry, businessId, nodeId, orderStableSyncId, true, !HasLocalOrderCreateHead(aggregateEntries), cancellationToken)
            .ConfigureAwait(false);
        return new VerifiedTerminalDeliveryFloorBase(orderBase,
            RequireExactTerminalDeliveryCanonicalOrderId(
                acknowledged.Response, command, entry, businessId, nodeId, orderStableSyncId), CreateCurrentFloorScope(command,
                businessId, nodeId, orderStableSyncId));
    }
}
