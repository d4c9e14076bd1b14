/*
 * Reads one order's current terminal local chain and assembles an exact terminal overlay for it.
 * The store, the discount reader and the helper reads all share one connection and one deferred
 * transaction, so every read sees the same database state. A cloud head or a terminal delivery
 * floor supplies the signed base state, and the local entries and discounts are trimmed to that
 * base's version. After the commit, a cached discount ledger may add a creator source, and any of
 * a listed set of failures there is tolerated.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    public async ValueTask<HybridEdgeExactTerminalOrderOverlayReadV1?> TryReadExactTerminalAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        // Returns null before opening a connection when either dependency is absent.
        if (_database == null || _discounts == null) return null;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (var tx = connection.BeginTransaction(true))
        {
            var committed = false;
            try
            {
                var entries = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                    connection, tx, businessId, nodeId, orderStableSyncId, cancellationToken).ConfigureAwait(false);
                // A missing chain still commits, which ends the read transaction, and then returns
                // null.
                if (entries is null)
                {
                    await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return null;
                }
                var ids = await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                    connection, tx, businessId, nodeId, entries, cancellationToken).ConfigureAwait(false);
                // Later steps replace or check this order's mapping with SetItem and TryGetValue.
                var entryIds = ids.ToImmutableDictionary(StringComparer.Ordinal);
                var discounts = await _discounts.ReadExactCurrentTerminalProjectionEntriesInTransactionAsync(
                    connection, tx, businessId, nodeId, orderStableSyncId, cancellationToken).ConfigureAwait(false);
                var hasOrderCreate = HasLocalOrderCreateHead(entries);
                // The cloud head is read only when discounts exist and the chain has no local
                // order-create head; otherwise it stays null.
                var cloud = hasOrderCreate || discounts is null ? null
                    : await ReadVerifiedExactCloudCanonicalOrderHeadAsync(connection, tx, businessId, nodeId,
                        orderStableSyncId, entries, null, cancellationToken).ConfigureAwait(false);
                if (cloud != null)
                {
                    var source = cloud;
                    entryIds = entryIds.SetItem(orderStableSyncId, source.Head.CanonicalOrderId);
                }
                // The floor scope is read only in the opposite case: discounts exist and a local
                // order-create head is present.
                CurrentFloorScope? scope = discounts is null ? null
                    : hasOrderCreate ? await ReadCurrentFloorScopeAsync(connection, tx, businessId, nodeId,
                        orderStableSyncId, entries, cancellationToken).ConfigureAwait(false) : null;
                CurrentFloorScope? materializedScope = scope;
                VerifiedCanonicalOrderHeadBase? cloudHead = cloud?.Head;
                // With no cloud head but a floor scope and a known canonical id, the current
                // verified head is read for that id instead.
                if (cloudHead == null && materializedScope != null
                    && entryIds.TryGetValue(orderStableSyncId, out var scopedOrderId))
                {
                    var source = await ReadCurrentVerifiedCanonicalOrderHeadAsync(connection, tx, businessId, nodeId,
                        orderStableSyncId, scopedOrderId, materializedScope, cancellationToken).ConfigureAwait(false);
                    cloudHead = source;
                }
                var tombstone = discounts is null ? null
                    : await ReadVerifiedTerminalDeliveryFloorBaseAsync(connection, tx, businessId, nodeId,
                        orderStableSyncId, entries, cancellationToken).ConfigureAwait(false);
                if (tombstone != null)
                {
                    var source = tombstone;
                    // Scope precedence is the local floor scope, then the tombstone's scope, then
                    // the cloud scope.
                    materializedScope ??= source.Scope;
                }
                materializedScope ??= cloud?.Scope;
                if (tombstone != null)
                {
                    var source = tombstone;
                    // A tombstone must agree with any canonical id already mapped; a conflict
                    // aborts the read and rolls back.
                    if (entryIds.TryGetValue(orderStableSyncId, out var existing)
                        && existing != source.CanonicalOrderId)
                        throw InvalidTerminalOverlay();
                    entryIds = entryIds.SetItem(orderStableSyncId, source.CanonicalOrderId);
                }
                if (cloudHead != null)
                {
                    var source = cloudHead;
                    // Any head, whether from the cloud or the current verified read, must match
                    // the final mapping.
                    if (!entryIds.TryGetValue(orderStableSyncId, out var cloudOrderId)
                        || cloudOrderId != source.CanonicalOrderId)
                        throw InvalidTerminalOverlay();
                }
                HybridEdgeCurrentOrderStateV1? signedBase = cloudHead?.State;
                if (tombstone != null)
                {
                    var source = tombstone;
                    // The newer state wins, and a tie keeps the head. For example, head version 5
                    // and tombstone version 7 give a base of version 7.
                    if (signedBase is null || source.State.Order.Version > signedBase.Order.Version)
                        signedBase = source.State;
                }
                var effectiveEntries = entries;
                var effectiveDiscounts = discounts ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
                if (signedBase != null && discounts != null)
                {
                    // The acknowledged prefix is verified before trimming. With a base of version
                    // 7, items whose resulting version is 7 stay and items at 8 are dropped.
                    await RequireVerifiedAcknowledgedFloorPrefixAsync(connection, tx, entries, discounts,
                        signedBase.Order.Version, cancellationToken).ConfigureAwait(false);
                    effectiveEntries = entries.Where(entry => entry.ResultingAggregateVersion <= signedBase.Order.Version)
                        .ToArray();
                    effectiveDiscounts = discounts.Where(entry => entry.Payload.ResultingOrderVersion
                            <= signedBase.Order.Version)
                        .ToArray();
                }
                // Provenance uses the head's own version, which can be lower than the base when
                // the tombstone is newer.
                var retained = cloudHead is null ? null
                    : CreateRetainedAcknowledgedPrefixProvenance(entries, discounts ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(),
                        cloudHead.State.Order.Version);
                // The ledger read below runs after the commit. The flag stops the outer catch from
                // rolling back a committed transaction.
                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                HybridEdgeLocalDiscountHistorySourceV1? creator = null;
                // Only the listed exception types are swallowed here, which leaves creator null;
                // cancellation and other errors propagate.
                try
                {
                    if (materializedScope != null && discounts != null)
                    {
                        var payload = await ReadCachedDiscountLedgerAsync(businessId, nodeId,
                            materializedScope, cancellationToken).ConfigureAwait(false);
                        // Take(2) is enough to tell one match from duplicates, and only exactly
                        // one match is accepted.
                        var exact = payload?.Orders.Where(order => order.OrderStableSyncId == orderStableSyncId).Take(2).ToArray();
                        // The ledger version must fall between the base version (0 if there is
                        // none) and the highest known version. For example, base 5, entries up to
                        // 8 and discounts up to 9 accept versions 5 through 9. More than 4096
                        // discounts rejects the ledger.
                        if (exact?.Length == 1 && exact[0].Version >= (signedBase?.Order.Version ?? 0)
                            && exact[0].Version <= new[] { signedBase?.Order.Version ?? 0 }
                                .Concat(entries.Select(entry => entry.ResultingAggregateVersion))
                                .Concat(discounts.Select(entry => entry.Payload.ResultingOrderVersion)).Max()
                            && discounts.Count <= 4096)
                            creator = new HybridEdgeLocalDiscountHistorySourceV1(exact[0], discounts.ToImmutableArray());
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is ArgumentException or InvalidDataException or System.Text.Json.JsonException
                    or IOException or System.Security.Cryptography.CryptographicException or SqliteException
                    or InvalidOperationException or OverflowException) { creator = null; }
                // Null discounts yield null even when a chain was found.
                return discounts is null ? null : new HybridEdgeExactTerminalOrderOverlayReadV1(new HybridEdgeOfflineReadOverlaySetV1(
                    effectiveEntries, effectiveDiscounts, entryIds, null, null, null, null, null, null, null), signedBase, retained, creator,
                    cloudHead?.CanonicalTerminalMetadata);
            }
            catch (Exception) when (!committed)
            {
                // CancellationToken.None lets the rollback run even after the caller's token has
                // fired.
                await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
    }
}
