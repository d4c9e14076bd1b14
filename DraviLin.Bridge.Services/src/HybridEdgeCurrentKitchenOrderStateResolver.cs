/*
 * Rebuilds one open order's exact state at a target version and rebinds retried kitchen and
 * delivery commands whose expected version has fallen behind the local order. Public overloads
 * open a SQLite connection and a deferred transaction and call the overloads that take a
 * connection. Those check that the transaction belongs to the connection and then call
 * ResolveCurrentStateCoreAsync. The core chooses a base and replays the aggregate and discount
 * overlay entries above it. The base is the local checkpoint, the signed floor, or a verified
 * customer floor read through the overlay store. The core then requires the result to sit at
 * exactly the target version. Item-mutation callers also get one stock-reversal proof per item,
 * taken from local reservation links, merge or move sources, or the signed floor. Rejections throw
 * InvalidDataException, and payload byte buffers are zeroed after they are parsed.
 */
using System.Collections.Immutable;
using System.Data;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds only read-only dependencies and keeps no state between calls. Every method either works
/// inside a transaction the caller supplies or opens its own through _database.
/// </summary>
internal sealed class HybridEdgeCurrentKitchenOrderStateResolver
{
    /// <summary>
    /// Optional store. When it is null, the two binding methods return the command unchanged with
    /// no read, the core skips local checkpoints, and fully returned paid history is never set.
    /// </summary>
    private readonly ILocalCurrentOrderStore? _localCurrentOrders;
    /// <summary>
    /// Opens connections for the self-contained overloads. The order-note path also builds its own
    /// LocalCurrentOrderStore from it, whether or not _localCurrentOrders is set.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Supplies aggregate overlay prefixes, item-move primary entries, order-note sources and
    /// protected create commands, all read inside the caller's transaction.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountStore;
    /// <summary>
    /// Reads the linked inventory operations bound to reservation-source entries, from which local
    /// stock-reversal proofs are built.
    /// </summary>
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore;
    /// <summary>
    /// Used together with _bundleVerifier only when no signed base is available, to read a verified
    /// customer floor base.
    /// </summary>
    private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
    private readonly HybridEdgeBundleVerifier _bundleVerifier;

    /// <summary>
    /// Reads the local current order and decides whether the versions between the command's
    /// expected version and the local revision were advanced only by local payments. It then
    /// rebinds the command. The read is returned so the caller can pass it to
    /// ResolveCurrentStateAsync as currentOrderRead and avoid a second read.
    /// </summary>
    internal async Task<(HybridEdgeTypedPosCommandV2 Command, LocalCurrentOrderReadResult? CurrentOrderRead)> BindCurrentKitchenCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        // A transaction opened on another connection is rejected before anything is read.
        if (transaction.Connection != connection) throw Invalid();
        if (_localCurrentOrders is null) return (command, null);
        var currentOrderRead = await _localCurrentOrders.ReadAsync(
            connection,
            transaction,
            new LocalCurrentOrderKey(command.BusinessId, command.NodeId, command.AggregateId),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var currentRevision = currentOrderRead.Current;
        // The journal query runs only when the local revision is ahead of the expected version.
        // Example: expected 5 and revision 7 query the advances from 5 to 7, while revision 5
        // skips the query and leaves paymentOnly false.
        var paymentOnly = currentRevision is not null &&
            command.ExpectedAggregateVersion is { } expected &&
            currentRevision.Revision > expected &&
            await HybridEdgeCommandJournalV2Store.HasOnlyLocalPaymentAdvancesAsync(
                connection,
                transaction,
                currentOrderRead.Key,
                expected,
                currentRevision.Revision,
                cancellationToken).ConfigureAwait(false);
        // When the read yields no operational projection, there is nothing to bind against, so the
        // command goes back unchanged together with the read.
        if (!LocalCurrentOrderStore.TryCreateOperationalProjection(currentOrderRead, out var localCurrent) ||
            localCurrent is null)
        {
            return (command, currentOrderRead);
        }

        // The payment-only flag lets item versions that a payment raised still count as matching.
        // Without it, only exact item versions qualify.
        var bound = BindCurrentKitchenCommand(command, localCurrent, paymentOnly);
        // Binding may decline, for example for another command type or for a mismatched item
        // version. The stale check then catches it. Example: expected 5 and local 7 with binding
        // declined leave the expected version at 5, and 7 > 5 rejects the command as
        // stale-order-version.
        if (bound.ExpectedAggregateVersion is { } target && localCurrent.Version > target)
            throw new HybridEdgeCurrentCommandRejectedException(false, "stale-order-version");
        return (bound, currentOrderRead);
    }

    /// <summary>
    /// Rebinds only a kitchen.item-workflow command for this order whose expected version is
    /// strictly below current.Version. Any other case returns the same instance, so callers can
    /// compare versions afterwards to detect a refusal.
    /// </summary>
    internal static HybridEdgeTypedPosCommandV2 BindCurrentKitchenCommand(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot current,
        bool paymentOnlyAdvance = false)
    {
        // current.Version equal to long.MaxValue is excluded, as it is everywhere else in this
        // class where a version must sit strictly inside the positive range.
        if (command.CommandType != "kitchen.item-workflow" ||
            current.OrderStableSyncId != command.AggregateId ||
            command.ExpectedAggregateVersion is not { } target ||
            current.Version <= target || current.Version == long.MaxValue)
        {
            return command;
        }

        // Payment and return facts may advance the same signed order while a
        // kitchen print workflow is retried. Preserve operation identity but
        // rebind only optimistic versions.
        var commandPayload = command.GetCanonicalPayloadJsonUtf8();
        // Starts as an empty array so the finally block can zero it even when binding is declined
        // or parsing throws. Zeroing an empty array does nothing.
        var payload = Array.Empty<byte>();
        try
        {
            // If parsing throws, the exception propagates after the finally block has zeroed the
            // command payload.
            var typed = HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(commandPayload);
            // The payload must name the same order and the same expected order version as the
            // envelope. Each selected item must match exactly one current row by id whose version
            // equals the expected item version, or is greater when the advance was payment-only. A
            // count of zero or of two or more declines the rebinding.
            if (typed.OrderSyncId != current.OrderStableSyncId ||
                typed.ExpectedOrderVersion != target ||
                current.Items.IsDefault ||
                typed.Items.Any(selected => current.Items.Count(item =>
                    item.OrderItemStableSyncId == selected.OrderItemSyncId &&
                    (item.Version == selected.ExpectedItemVersion ||
                     (paymentOnlyAdvance && item.Version > selected.ExpectedItemVersion))) != 1))
            {
                return command;
            }

            // Rewrites the expected order version and each selected item's expected version to the
            // current values, leaving every other payload field as it is. The item lookup is by id
            // alone, after the check above has required one version-matching row per selected id.
            payload = HybridEdgePosKitchenItemWorkflowCommandParserV2.CreateCanonicalPayload(typed with
            {
                ExpectedOrderVersion = current.Version,
                Items = typed.Items.Select(selected => selected with
                {
                    ExpectedItemVersion = current.Items.Single(item =>
                        item.OrderItemStableSyncId == selected.OrderItemSyncId).Version,
                }).ToImmutableArray(),
            });
            // Keeps the operation id, idempotency key, identity, fencing epoch, creation time and
            // bundle pins. Only the expected aggregate version and the canonical payload change.
            // Example: expected 5 becomes current.Version 7.
            return HybridEdgeTypedPosCommandV2.Create(
                command.Descriptor,
                command.OperationId,
                command.IdempotencyKey,
                command.BusinessId,
                command.BranchId,
                command.NodeId,
                command.DeviceId,
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion,
                command.PermissionLeaseId,
                command.FencingEpoch,
                command.CreatedAtUtc,
                command.AggregateId,
                current.Version,
                payload,
                command.BundlePins);
        }
        finally
        {
            // Both the original and the rebuilt payload buffers are wiped whichever path returns
            // or throws.
            CryptographicOperations.ZeroMemory(commandPayload);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Unlike the kitchen path, a delivery command is rebound only when the journal shows that
    /// every advance past its expected version came from a local payment. Otherwise the command is
    /// kept and rejected below as stale.
    /// </summary>
    internal async Task<(HybridEdgeTypedPosCommandV2 Command, LocalCurrentOrderReadResult? CurrentOrderRead)> BindCurrentDeliveryCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        if (transaction.Connection != connection) throw Invalid();
        if (_localCurrentOrders is null) return (command, null);
        var currentOrderRead = await _localCurrentOrders.ReadAsync(
            connection,
            transaction,
            new LocalCurrentOrderKey(command.BusinessId, command.NodeId, command.AggregateId),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Returns unbound when there is no usable projection, no expected version, or the local
        // order is not ahead. In these cases the journal is never queried.
        if (!LocalCurrentOrderStore.TryCreateOperationalProjection(currentOrderRead, out var localCurrent) ||
            localCurrent is null ||
            command.ExpectedAggregateVersion is not { } target ||
            localCurrent.Version <= target)
            return (command, currentOrderRead);

        // Checks the advances from the command's expected version up to the local projection's
        // version.
        var paymentOnly = await HybridEdgeCommandJournalV2Store.HasOnlyLocalPaymentAdvancesAsync(
            connection,
            transaction,
            currentOrderRead.Key,
            target,
            localCurrent.Version,
            cancellationToken).ConfigureAwait(false);
        // When the advance was not payment-only, bound stays the original command, which the next
        // check always rejects because the local version is ahead.
        var bound = paymentOnly ? BindCurrentDeliveryCommand(command, localCurrent) : command;
        // Example: expected 4, local 6 and a kitchen-ticket advance leave the expected version at
        // 4, and 6 > 4 throws stale-order-version.
        if (bound.ExpectedAggregateVersion is { } currentTarget && localCurrent.Version > currentTarget)
            throw new HybridEdgeCurrentCommandRejectedException(false, "stale-order-version");
        return (bound, currentOrderRead);
    }

    /// <summary>
    /// Rebinds a delivery.lifecycle command to the current order version. The version must stay
    /// below int.MaxValue, a tighter ceiling than the long.MaxValue bound used for kitchen
    /// commands.
    /// </summary>
    internal static HybridEdgeTypedPosCommandV2 BindCurrentDeliveryCommand(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot current)
    {
        if (command.CommandType != "delivery.lifecycle" ||
            current.OrderStableSyncId != command.AggregateId ||
            command.ExpectedAggregateVersion is not { } target ||
            current.Version <= target || current.Version >= int.MaxValue)
        {
            return command;
        }
        var commandPayload = command.GetCanonicalPayloadJsonUtf8();
        var payload = Array.Empty<byte>();
        try
        {
            var typed = HybridEdgePosDeliveryLifecyclePayloadV1.Parse(commandPayload);
            // Only MarkItemsDelivered and UndoDeliveredItems are rebound. An item qualifies when
            // its current version is equal to or higher than the expected one, and each selected
            // id must match exactly one such row.
            if (typed.Action is not ("MarkItemsDelivered" or "UndoDeliveredItems") ||
                typed.OrderSyncId != current.OrderStableSyncId ||
                typed.ExpectedOrderVersion != target ||
                current.Items.IsDefault ||
                typed.Items.Any(selected => current.Items.Count(item =>
                    item.OrderItemStableSyncId == selected.OrderItemSyncId &&
                    item.Version >= selected.ExpectedItemVersion) != 1))
            {
                return command;
            }
            // Rewrites the expected versions exactly as the kitchen path does, taking item
            // versions from the current rows by id.
            payload = HybridEdgePosDeliveryLifecycleCommandParserV2.CreateCanonicalPayload(typed with
            {
                ExpectedOrderVersion = current.Version,
                Items = typed.Items.Select(selected => selected with
                {
                    ExpectedItemVersion = current.Items.Single(item =>
                        item.OrderItemStableSyncId == selected.OrderItemSyncId).Version,
                }).ToImmutableArray(),
            });
            // Only the expected aggregate version and the payload differ from the original
            // command.
            return HybridEdgeTypedPosCommandV2.Create(
                command.Descriptor, command.OperationId, command.IdempotencyKey, command.BusinessId,
                command.BranchId, command.NodeId, command.DeviceId, command.UserId,
                command.UserScopeSha256, command.RoleVersion, command.PermissionLeaseId,
                command.FencingEpoch, command.CreatedAtUtc, command.AggregateId, current.Version,
                payload, command.BundlePins);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(commandPayload);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Every dependency except the local current-order store is required and throws
    /// ArgumentNullException when null.
    /// </summary>
    public HybridEdgeCurrentKitchenOrderStateResolver(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosOrderDiscountOverlayStoreV2 discountStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        ILocalCurrentOrderStore? localCurrentOrders = null)
    {
        _localCurrentOrders = localCurrentOrders;
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _discountStore = discountStore ?? throw new ArgumentNullException(nameof(discountStore));
        _lifecycleStore = lifecycleStore ?? throw new ArgumentNullException(nameof(lifecycleStore));
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _bundleVerifier = bundleVerifier ?? throw new ArgumentNullException(nameof(bundleVerifier));
    }

    /// <summary>
    /// Returns only the order snapshot, discarding the flags and tombstones that the full state
    /// carries.
    /// </summary>
    internal async Task<PosOpenOrderSnapshot> ResolveAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        return (await ResolveCurrentStateAsync(command, exactGenerations, cancellationToken).ConfigureAwait(false))
            .Order;
    }

    /// <summary>
    /// Returns only the order from the metadata-returning overload, which runs in its own
    /// transaction.
    /// </summary>
    internal async Task<PosOpenOrderSnapshot> ResolveOpenOrderCurrentStateAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        CancellationToken cancellationToken)
    {
        return (await ResolveOpenOrderCurrentStateWithMetadataAsync(
                businessId,
                nodeId,
                orderStableSyncId,
                targetVersion,
                verifiedFloor,
                cancellationToken).ConfigureAwait(false)).Order;
    }

    /// <summary>
    /// Opens its own connection and deferred transaction. If resolution throws, the transaction is
    /// disposed without a commit.
    /// </summary>
    internal async Task<HybridEdgeCurrentOrderStateV1> ResolveOpenOrderCurrentStateWithMetadataAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(true);
        var current = await ResolveOpenOrderCurrentStateWithMetadataAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            verifiedFloor,
            cancellationToken).ConfigureAwait(false);
        // The commit runs only after resolution, including the exact-version check, has succeeded.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return current;
    }

    /// <summary>
    /// Wraps a caller-verified floor as the signed base, with every flag argument false and every
    /// optional field null. A null floor leaves the base null, so the core looks up a base itself.
    /// </summary>
    internal async Task<HybridEdgeCurrentOrderStateV1> ResolveOpenOrderCurrentStateWithMetadataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        CancellationToken cancellationToken)
    {
        if (transaction.Connection != connection) throw Invalid();
        var signedBase = verifiedFloor is null
            ? null
            : new HybridEdgeCurrentOrderStateV1(verifiedFloor, null, false, false,
                false, false, false, null, false, null, null, false);
        var current = (await ResolveCurrentStateCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            signedBase,
            cancellationToken).ConfigureAwait(false)).Current;
        // Checks the final returned order against the requested id and version after tombstones
        // have been separated out.
        RequireExactCurrentState(orderStableSyncId, targetVersion, current.Order);
        return current;
    }

    /// <summary>
    /// Unlike the open-order overload, any failure rolls back explicitly. The rollback uses
    /// CancellationToken.None so it still runs when the caller's token caused the failure.
    /// </summary>
    internal async Task<HybridEdgeCurrentOrderStateV1> ResolveCurrentStateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(true);
        try
        {
            var result = await ResolveCurrentStateAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Self-contained form of the item-cancel floor overload, with the same commit-or-rollback
    /// handling as the command path.
    /// </summary>
    internal async Task<HybridEdgeCurrentOrderStateV1> ResolveCurrentStateFromVerifiedFloorAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOrderItemCancelSnapshot verifiedFloor,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(true);
        try
        {
            var result = await ResolveCurrentStateFromVerifiedFloorAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                targetVersion,
                verifiedFloor,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns only the order from the command-based resolution inside the caller's transaction.
    /// </summary>
    internal async Task<PosOpenOrderSnapshot> ResolveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        return (await ResolveCurrentStateAsync(connection, transaction, command, exactGenerations, cancellationToken)
                .ConfigureAwait(false)).Order;
    }

    /// <summary>
    /// Main command path. The expected version of the command is the target, and the signed base
    /// comes from the floor bundle generation that the command pins. Passing currentOrderRead
    /// reuses the read made by BindCurrentKitchenCommandAsync instead of reading the local order
    /// again.
    /// </summary>
    internal async Task<HybridEdgeCurrentOrderStateV1> ResolveCurrentStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken,
        LocalCurrentOrderReadResult? currentOrderRead = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        // Both a foreign transaction and a connection that is not open are rejected.
        if (transaction.Connection != connection || connection.State != ConnectionState.Open)
            throw Invalid();

        // Throws when the command has no expected version, or when that version is not positive or
        // equals long.MaxValue.
        var target = RequireExpectedVersion(command);
        var current = (await ResolveCurrentStateCoreAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            command.AggregateId,
            target,
            CreateSignedBase(command, exactGenerations),
            cancellationToken,
            currentOrderRead).ConfigureAwait(false)).Current;
        // Checks that the resolved order is the command's aggregate at exactly its expected
        // version.
        RequireKitchenCommandState(command, current.Order);
        return current;
    }

    /// <summary>
    /// Resolves from an item-cancel floor. CreateVerifiedFloorBase first checks the floor's hash,
    /// version and order id. A null floor leaves the base null so the core falls back to its own
    /// lookup.
    /// </summary>
    internal async Task<HybridEdgeCurrentOrderStateV1> ResolveCurrentStateFromVerifiedFloorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOrderItemCancelSnapshot verifiedFloor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        if (transaction.Connection != connection || connection.State != ConnectionState.Open)
            throw Invalid();
        // The floor must pass the hash and id checks before it can serve as the base.
        var signedBase = verifiedFloor is null
            ? null
            : CreateVerifiedFloorBase(businessId, orderStableSyncId, verifiedFloor);
        var current = (await ResolveCurrentStateCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            signedBase,
            cancellationToken).ConfigureAwait(false)).Current;
        RequireExactCurrentState(orderStableSyncId, targetVersion, current.Order);
        return current;
    }

    /// <summary>
    /// Self-contained item-mutation read. cloudOwnsUnprovenLineStock is not forwarded, so it takes
    /// its default of false here.
    /// </summary>
    internal async Task<PosOrderItemCancelSnapshot> ResolveItemMutationCurrentStateAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOrderItemCancelSnapshot? verifiedFloor,
        CancellationToken cancellationToken,
        Func<string, PosOrderItemCancelSnapshot?>? readSignedFloorOrder = null)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(true);
        try
        {
            var current = await ResolveItemMutationCurrentStateAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                targetVersion,
                verifiedFloor,
                cancellationToken,
                readSignedFloorOrder: readSignedFloorOrder).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return current;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Produces the current order together with one stock-reversal proof per item, built in
    /// CreateItemMutationCurrentStateAsync from the composition the core returns.
    /// </summary>
    internal async Task<PosOrderItemCancelSnapshot> ResolveItemMutationCurrentStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        PosOrderItemCancelSnapshot? verifiedFloor,
        CancellationToken cancellationToken,
        bool cloudOwnsUnprovenLineStock = false,
        Func<string, PosOrderItemCancelSnapshot?>? readSignedFloorOrder = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        if (transaction.Connection != connection || connection.State != ConnectionState.Open)
            throw Invalid();
        var signedBase = verifiedFloor is null
            ? null
            : CreateVerifiedFloorBase(businessId, orderStableSyncId, verifiedFloor);
        var composition = await ResolveCurrentStateCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            signedBase,
            cancellationToken).ConfigureAwait(false);
        // Cloud ownership of unproven line stock counts only when no verified floor was supplied.
        // With a floor, every item still needs a matching signed proof.
        return await CreateItemMutationCurrentStateAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            composition,
            verifiedFloor,
            cancellationToken,
            cloudOwnsUnprovenLineStock && verifiedFloor is null,
            readSignedFloorOrder).ConfigureAwait(false);
    }

    /// <summary>
    /// Core composition. It picks a base, reads the overlay entries above it, composes the state,
    /// and requires the exact target version. It then separates cancellation tombstones and
    /// attaches delivery facts.
    /// </summary>
    private async Task<CurrentOrderComposition> ResolveCurrentStateCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        HybridEdgeCurrentOrderStateV1? signedBase,
        CancellationToken cancellationToken,
        LocalCurrentOrderReadResult? currentOrderRead = null)
    {
        // Rejects a non-positive business id, a target that is not positive or equals
        // long.MaxValue, and blank node or order ids before any read.
        if (businessId <= 0 || targetVersion <= 0 || targetVersion == long.MaxValue ||
            string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(orderStableSyncId))
        {
            throw Invalid();
        }

        var hasLocalCheckpoint = false;
        var localCurrentDiffersFromSigned = false;
        // Tombstones recorded by the local checkpoint. They are merged in later for rows that no
        // longer appear in the composed order.
        ImmutableArray<PosOpenOrderItemSnapshot> cancellationTombstones = [];
        LocalCurrentOrderCloudDeliveryFactsV1? checkpointCloudDeliveryFacts = null;
        // Captured before a local checkpoint can replace the base, so that campaign history proven
        // by the original signed base is not lost.
        var signedBaseHasCampaignHistory = signedBase?.Order.HasCampaignHistory ?? false;
        if (_localCurrentOrders is not null)
        {
            // A read supplied by the caller is reused, but its key is still checked against this
            // order below.
            var localRead = currentOrderRead ?? await _localCurrentOrders.ReadAsync(
                connection,
                transaction,
                new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Guards against a caller passing the read of another order.
            if (localRead.Key != new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId))
                throw Invalid();
            if (LocalCurrentOrderStore.TryCreateOperationalProjection(localRead, out var localCurrent) &&
                localCurrent is not null)
            {
                // A local checkpoint newer than the target cannot be rewound. Example: target 8
                // and checkpoint 9 throw a revision conflict carrying (8, 9), while a checkpoint
                // at 8 or lower continues.
                if (localCurrent.Version > targetVersion)
                    throw new HybridEdgeLocalOrderRevisionConflictException(targetVersion, localCurrent.Version);

                // Restore signed item revisions only where the signed floor
                // row matches the local row exactly.
                localCurrent = RestoreLegacyCampaignItemRevisions(localCurrent, signedBase?.Order);
                // A missing signed base always counts as a difference. Otherwise the canonical
                // forms are compared, which ignore the snapshot hash and the order of items and
                // options.
                localCurrentDiffersFromSigned = signedBase is null ||
                    !HasSameCurrentOrderContent(localCurrent, signedBase.Order);
                // A differing checkpoint becomes a fresh base whose fourth argument is true only
                // for Delivery orders with an amount due. Identical content keeps the signed
                // base's metadata and swaps in the local order object.
                signedBase = localCurrentDiffersFromSigned
                    ? new HybridEdgeCurrentOrderStateV1(
                        localCurrent,
                        null,
                        true,
                        localCurrent.OrderType == "Delivery" && localCurrent.AmountDue > 0m,
                        true,
                        false,
                        true)
                    : signedBase! with { Order = localCurrent };
                // Once a checkpoint sets the base, the overlay prefix is read without a signed
                // anchor, and entries at or below the checkpoint are dropped further down.
                hasLocalCheckpoint = true;
                cancellationTombstones = LocalCurrentOrderStore.ReadCancellationTombstones(localRead);
                checkpointCloudDeliveryFacts = localRead.DeliveryFacts;
            }
        }

        // Reads the overlay entries up to the target. The signed base version is passed as the
        // anchor only when no local checkpoint exists, and a null result becomes an empty list.
        var aggregateEntries = await _overlayStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            hasLocalCheckpoint ? null : signedBase?.Order.Version,
            cancellationToken).ConfigureAwait(false) ?? [];
        // Neither a checkpoint nor a supplied floor exists, so a verified customer floor base is
        // looked up using the entries just read.
        if (signedBase is null)
        {
            signedBase = await HybridEdgeOperationalReadOverlayStoreReader
                .ReadVerifiedCurrentOrderCustomerFloorBaseAsync(
                    _overlayStore,
                    _cacheStore,
                    _bundleVerifier,
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    aggregateEntries,
                    cancellationToken)
                .ConfigureAwait(false);
            // A looked-up base is rejected when it claims local creation, when its version is not
            // positive or equals long.MaxValue, or when it is newer than the target.
            if (signedBase is not null && (
                signedBase.IsLocallyCreated ||
                signedBase.Order.Version is <= 0 or long.MaxValue ||
                signedBase.Order.Version > targetVersion))
            {
                throw Invalid();
            }
            if (signedBase is not null)
            {
                // Reads the prefix again, anchored at the found floor's version, so that replay
                // starts from that base.
                aggregateEntries = await _overlayStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    targetVersion,
                    signedBase.Order.Version,
                    cancellationToken).ConfigureAwait(false) ?? [];
            }
        }
        // Discount entries up to the target. A null result becomes an empty list.
        var discountRead = await _discountStore.ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            cancellationToken).ConfigureAwait(false) ?? [];
        if (signedBase is not null)
        {
            // Canonicalized discount entries at or below the base version are already part of the
            // base and are dropped. Entries in any other state are kept. Example: with base 6, a
            // canonicalized entry at 5 is dropped and one at 7 is kept.
            discountRead = discountRead
                .Where(entry => entry.State != HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized ||
                    entry.Payload.ResultingOrderVersion > signedBase.Order.Version)
                .ToArray();
            // Applies only when a local checkpoint replaced the base with an order that has no
            // campaign history. Either the earlier signed base or a campaign entry at or below the
            // base version restores the flag.
            if (hasLocalCheckpoint && !signedBase.Order.HasCampaignHistory &&
                (signedBaseHasCampaignHistory ||
                 aggregateEntries.Any(entry => entry.ResultingAggregateVersion <= signedBase.Order.Version &&
                    entry.CommandType is "order.campaign-applied" or "order.campaign-reversed")))
            {
                // Keep campaign history when the original signed base or a
                // durable campaign entry at or below the base version proves it.
                signedBase = signedBase with
                {
                    Order = PosOrderItemNoteRuntimeAdapter.NormalizeCurrentOrder(
                        signedBase.Order with { HasCampaignHistory = true }),
                };
            }
        }
        // Counts entries before the checkpoint filter, so entries that the checkpoint already
        // covers still mark the overlay as active.
        var hasActiveLocalOverlay = localCurrentDiffersFromSigned || aggregateEntries.Count > 0 || discountRead.Count > 0;

        // Without a checkpoint, the prefix read was already anchored at the signed base. With one,
        // only entries past the checkpoint are replayed. Example: checkpoint 7 and entries at 6, 7
        // and 8 replay only 8.
        var currentEntries = !hasLocalCheckpoint
            ? aggregateEntries
            : aggregateEntries
                .Where(entry => entry.ResultingAggregateVersion > signedBase!.Order.Version)
                .ToArray();
        // Discount entries follow the same rule: after a checkpoint, only those producing a
        // version above it are replayed.
        var discountEntries = !hasLocalCheckpoint
            ? discountRead
            : discountRead
                .Where(entry => entry.Payload.ResultingOrderVersion > signedBase!.Order.Version)
                .ToArray();

        // The composer replays the chosen entries onto the base up to the target.
        // HasActiveLocalOverlay is then overridden with the value computed above.
        var current = HybridEdgeCurrentOrderComposerV1.Compose(
            signedBase!,
            currentEntries,
            discountEntries,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            allowCanonicalizedDiscountEntries: true) with
        {
            HasActiveLocalOverlay = hasActiveLocalOverlay,
        };
        // Checks the composed order before tombstones are removed. Any version or id mismatch
        // fails the whole resolution.
        RequireExactCurrentState(orderStableSyncId, targetVersion, current.Order);
        // The newest delivery.lifecycle entry at or below the composed version sets the delivery
        // state. It is searched among all entries, including those the checkpoint covers. Example:
        // entries at 4 and 6 with order version 7 pick the one at 6.
        var deliveryEntry = aggregateEntries.Where(entry => entry.CommandType == "delivery.lifecycle" &&
                entry.ResultingAggregateVersion <= current.Order.Version)
            .MaxBy(entry => entry.ResultingAggregateVersion);
        if (deliveryEntry is not null)
            current = current with { DeliveryState = HybridEdgeCurrentOrderComposerV1.ReadDeliveryState(deliveryEntry) };

        // Rows that the composed order itself marks as cancellation tombstones.
        var tombstones = current.Order.Items
            .Where(item => PosOrderItemActivity.IsCancellationTombstone(
                item.Quantity,
                item.QuantityPaid,
                item.TotalPrice,
                item.Status))
            .ToList();
        // Checkpoint tombstones are added only for item ids absent from the composed order, so no
        // row is reported twice.
        tombstones.AddRange(cancellationTombstones.Where(tombstone => current.Order.Items.All(item =>
            item.OrderItemStableSyncId != tombstone.OrderItemStableSyncId)));
        // Tombstones leave Order and are carried separately. Checkpoint cloud delivery facts are
        // kept only when their revision is at or below the composed version.
        current = current with
        {
            Order = PosOrderItemActivity.WithoutCancellationTombstones(current.Order),
            CancellationTombstones = [.. tombstones],
            CloudDeliveryFacts = checkpointCloudDeliveryFacts is not null &&
                checkpointCloudDeliveryFacts.Revision <= current.Order.Version
                    ? checkpointCloudDeliveryFacts
                    : null,
        };
        // Returns all aggregate entries, not only the replayed ones, and the discount entries
        // after the canonicalized filter, so that proof building can see the full history.
        return new CurrentOrderComposition(current, aggregateEntries, discountRead);
    }

    /// <summary>
    /// Returns current unchanged when there is no floor, when the floor is newer than current, or
    /// when it belongs to another order.
    /// </summary>
    private static PosOpenOrderSnapshot RestoreLegacyCampaignItemRevisions(
        PosOpenOrderSnapshot current,
        PosOpenOrderSnapshot? verifiedFloor)
    {
        if (verifiedFloor is null || verifiedFloor.Version > current.Version ||
            verifiedFloor.OrderStableSyncId != current.OrderStableSyncId)
        {
            return current;
        }
        // Duplicate signed item ids make ToDictionary throw ArgumentException.
        var signedItems = verifiedFloor.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        return current with
        {
            Items = [.. current.Items.Select(item =>
            {
                // Only current rows at version 1 whose signed counterpart has a higher version are
                // candidates. Example: a local row at version 1 and a signed row at version 3 is
                // tried with version 3.
                if (item.Version != 1 || !signedItems.TryGetValue(item.OrderItemStableSyncId, out var signed) ||
                    signed.Version <= 1)
                {
                    return item;
                }
                // DeepEquals compares JSON properties without ordering. Restore
                // the floor revision only when every other current fact matches.
                var adapted = item with { Version = signed.Version };
                return JsonElement.DeepEquals(
                    JsonSerializer.SerializeToElement(Canonical(adapted)),
                    JsonSerializer.SerializeToElement(Canonical(signed))) ? adapted : item;
            })],
        };
    }

    /// <summary>
    /// Compares two orders by their canonical JSON, so a difference in hash or in item or option
    /// order alone does not make them differ.
    /// </summary>
    private static bool HasSameCurrentOrderContent(PosOpenOrderSnapshot first, PosOpenOrderSnapshot second)
    {
        return JsonElement.DeepEquals(
            JsonSerializer.SerializeToElement(Canonical(first)),
            JsonSerializer.SerializeToElement(Canonical(second)));
    }

    /// <summary>
    /// Default and empty option lists both become Empty, so the two compare equal after
    /// serialization. Non-empty options are put into canonical order.
    /// </summary>
    internal static PosOpenOrderItemSnapshot Canonical(PosOpenOrderItemSnapshot item) =>
        item with
        {
            SelectedOptions = item.SelectedOptions.IsDefaultOrEmpty
                ? ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty
                : HybridEdgeOptionSetV1.Canonical(item.SelectedOptions),
        };

    /// <summary>
    /// Blanks the snapshot hash and sorts the items by ordinal id, so that equality depends only on
    /// content.
    /// </summary>
    internal static PosOpenOrderSnapshot Canonical(PosOpenOrderSnapshot order) =>
        order with
        {
            SnapshotHash = string.Empty,
            Items = [.. order.Items
                .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
                .Select(item => Canonical(item))],
        };

    /// <summary>
    /// For each item, takes the first proof source that applies: a local linked reservation, then a
    /// merge or move source, then a non-stock menu header, then cloud ownership without a floor,
    /// then the signed floor. An item with no proof source throws.
    /// </summary>
    private async Task<PosOrderItemCancelSnapshot> CreateItemMutationCurrentStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CurrentOrderComposition composition,
        PosOrderItemCancelSnapshot? verifiedFloor,
        CancellationToken cancellationToken,
        bool cloudOwnsUnprovenLineStock = false,
        Func<string, PosOrderItemCancelSnapshot?>? readSignedFloorOrder = null)
    {
        ArgumentNullException.ThrowIfNull(composition);
        var currentOrder = composition.Current.Order;
        // Both maps are empty when there is no floor. Duplicate ids in the floor throw.
        var signedItems = CreateSignedItemMap(verifiedFloor);
        var signedProofs = CreateSignedProofMap(verifiedFloor);
        var localProofs = await ReadLocalItemProofsAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            currentOrder,
            composition.AggregateEntries,
            cancellationToken).ConfigureAwait(false);
        // Also adds the local proofs it finds in source orders to localProofs, so the first lookup
        // in the loop below sees them.
        var sourceFloorProofs = await AddMergeSourceItemProofsAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            currentOrder,
            composition.AggregateEntries,
            localProofs,
            signedItems,
            readSignedFloorOrder,
            cancellationToken).ConfigureAwait(false);
        // The capacity equals the item count. MoveToImmutable requires exactly one proof per item,
        // which the loop provides, since each item either adds one proof or throws.
        var proofs = ImmutableArray.CreateBuilder<PosStockReversalProofSnapshot>(currentOrder.Items.Length);
        // Items are visited in ordinal id order, so the proofs come out sorted by item id.
        foreach (var item in currentOrder.Items.OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            if (localProofs.TryGetValue(item.OrderItemStableSyncId, out var localProof))
            {
                proofs.Add(localProof.Proof);
                continue;
            }
            if (sourceFloorProofs.TryGetValue(item.OrderItemStableSyncId, out var sourceProof))
            {
                proofs.Add(sourceProof);
                continue;
            }
            if (IsExactNonStockMenuHeader(item))
            {
                proofs.Add(new PosStockReversalProofSnapshot(
                    item.OrderItemStableSyncId,
                    "none",
                    []));
                continue;
            }
            // signedItems is empty whenever this flag is set, because the caller sets it only
            // without a verified floor. Such items get a 'none' proof.
            if (cloudOwnsUnprovenLineStock && signedItems.Count == 0)
            {
                proofs.Add(new PosStockReversalProofSnapshot(
                    item.OrderItemStableSyncId,
                    "none",
                    []));
                continue;
            }
            // The signed row and its signed proof must both exist, and the row must have the same
            // product, variant and option ids as the current item.
            if (!signedItems.TryGetValue(item.OrderItemStableSyncId, out var signedItem) ||
                !signedProofs.TryGetValue(item.OrderItemStableSyncId, out var signedProof) ||
                !HasSameInventorySelection(signedItem, item))
            {
                throw Invalid();
            }
            proofs.Add(signedProof);
        }

        // Set only for an open order that has payment history but shows nothing paid, an amount
        // due equal to the final amount, and no change.
        var hasFullyReturnedPaidHistory = false;
        if (_localCurrentOrders is not null &&
            currentOrder.HasPaymentHistory &&
            currentOrder.AmountPaid == 0m &&
            currentOrder.AmountDue == currentOrder.FinalAmount &&
            currentOrder.ChangeAmount == 0m &&
            PaymentRefundOpenOrderTransitionV1.IsOpenStatus(currentOrder.Status))
        {
            // A separate read of the local order, not the one used during composition.
            var localPayments = await _localCurrentOrders.ReadAsync(
                connection,
                transaction,
                new LocalCurrentOrderKey(businessId, nodeId, currentOrder.OrderStableSyncId),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Accepted only when the local revision matches the composed version, so a checkpoint
            // from another version cannot set the flag.
            hasFullyReturnedPaidHistory = localPayments.Current?.Revision == currentOrder.Version &&
                LocalCurrentOrderStore.HasFullyReturnedOpenOrderPayments(localPayments);
        }

        // The snapshot hash is left empty. Discount history comes from the floor, from any
        // discount entry, or from a non-zero discount amount, while commission history comes only
        // from the floor.
        return PosOrderItemNoteRuntimeAdapter.NormalizeCurrentState(new PosOrderItemCancelSnapshot(
            string.Empty,
            currentOrder,
            verifiedFloor?.HasDiscountHistory == true || composition.DiscountEntries.Count > 0 ||
                currentOrder.DiscountAmount != 0m,
            verifiedFloor?.HasCommissionHistory == true,
            proofs.MoveToImmutable(),
            hasFullyReturnedPaidHistory));
    }

    /// <summary>
    /// Builds proofs from ReconcileReservation operations linked to reservation-source entries.
    /// Each current item gets the proof from its latest link.
    /// </summary>
    private async Task<Dictionary<string, LocalItemProof>> ReadLocalItemProofsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        PosOpenOrderSnapshot currentOrder,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken)
    {
        // Duplicate item ids make the count check fail, because ToDictionary would throw before
        // that on duplicate keys.
        if (currentOrder.Items.IsDefault) throw Invalid();
        var currentItems = currentOrder.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        if (currentItems.Count != currentOrder.Items.Length) throw Invalid();
        // Sorting by local sequence and then by operation id fixes the order in which reservation
        // sources are considered.
        var sourceEntries = entries
            .Where(IsReservationSourceEntry)
            .OrderBy(value => value.LocalSequence)
            .ThenBy(value => value.OperationId, StringComparer.Ordinal)
            .ToArray();
        // Duplicate operation ids among the sources make ToDictionary throw ArgumentException.
        var parentByOperation = sourceEntries.ToDictionary(
            value => value.OperationId,
            StringComparer.Ordinal);
        var boundReservations = await _lifecycleStore.ReadBoundLinkedOperationsAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            sourceEntries,
            cancellationToken).ConfigureAwait(false);
        var boundByItem = new Dictionary<string, HybridEdgePosInventoryOrderLifecycleBoundLinkedOperationV2>(
            StringComparer.Ordinal);
        foreach (var linked in boundReservations)
        {
            // Other actions, and links for items no longer in the order, are skipped rather than
            // rejected.
            if (!string.Equals(linked.Overlay.Action, "ReconcileReservation", StringComparison.Ordinal) ||
                !currentItems.ContainsKey(linked.Overlay.OrderItemStableSyncId)) continue;
            // A link must name a known parent operation and carry the same local sequence as that
            // parent.
            if (!parentByOperation.TryGetValue(linked.ParentOperationStableSyncId, out var parent) ||
                linked.LocalSequence != parent.LocalSequence)
                throw Invalid();
            // The linked operation id must equal the id derived from the parent operation id, the
            // item id and the action. Any other id throws.
            var expectedLinkedOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
                parent.OperationId,
                linked.Overlay.OrderItemStableSyncId,
                linked.Overlay.Action);
            if (!string.Equals(linked.Overlay.OperationStableSyncId, expectedLinkedOperationId, StringComparison.Ordinal))
                throw Invalid();
            // A second link for the same item must have a strictly higher local sequence, and it
            // replaces the first. An equal or lower sequence throws, so the order of the returned
            // links matters.
            if (boundByItem.TryGetValue(linked.Overlay.OrderItemStableSyncId, out var existing) &&
                existing.LocalSequence >= linked.LocalSequence)
                throw Invalid();
            boundByItem[linked.Overlay.OrderItemStableSyncId] = linked;
        }

        var proofs = new Dictionary<string, LocalItemProof>(StringComparer.Ordinal);
        // Proofs are built in item id order from the surviving link per item.
        foreach (var linked in boundByItem.OrderBy(value => value.Key, StringComparer.Ordinal).Select(value => value.Value))
        {
            var parent = parentByOperation[linked.ParentOperationStableSyncId];
            var proof = CreateProofFromLinkedReservation(
                parent,
                currentItems[linked.Overlay.OrderItemStableSyncId],
                linked.Overlay);
            proofs.Add(
                linked.Overlay.OrderItemStableSyncId,
                new LocalItemProof(linked.LocalSequence, proof));
        }
        return proofs;
    }

    /// <summary>
    /// Looks for items that have neither a local proof nor a signed row among orders that moved
    /// items into, or merged into, this order. Local source proofs are added to the caller's proofs
    /// dictionary. Proofs from a source's signed floor are returned separately.
    /// </summary>
    private async Task<Dictionary<string, PosStockReversalProofSnapshot>> AddMergeSourceItemProofsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        PosOpenOrderSnapshot currentOrder,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        Dictionary<string, LocalItemProof> proofs,
        IReadOnlyDictionary<string, PosOpenOrderItemSnapshot> signedItems,
        Func<string, PosOrderItemCancelSnapshot?>? readSignedFloorOrder,
        CancellationToken cancellationToken)
    {
        var sourceFloorProofs = new Dictionary<string, PosStockReversalProofSnapshot>(StringComparer.Ordinal);

        // With no unproven items, no source order is read at all.
        var unproven = currentOrder.Items.Where(item =>
            !proofs.ContainsKey(item.OrderItemStableSyncId) && !signedItems.ContainsKey(item.OrderItemStableSyncId))
            .ToImmutableArray();
        if (unproven.IsEmpty)
        {
            return sourceFloorProofs;
        }

        // Each source order is recorded with the local sequence of the entry that names it, so
        // moves and merges can be processed together in sequence.
        var lineSources = new List<(long LocalSequence, string MergedOrderId, long MergedOrderVersion)>();

        // An item move into this order names its source order through the
        // move's primary overlay entry.
        foreach (var entry in entries.Where(entry =>
            entry.CommandType == "order.items-moved" &&
            entry.PayloadKind == "pos-open-order-snapshot-v1" &&
            string.Equals(entry.AggregateId, currentOrder.OrderStableSyncId, StringComparison.Ordinal))
            .OrderBy(entry => entry.LocalSequence))
        {
            HybridEdgeAggregateOverlayEntryV2 primary;
            try
            {
                // The primary entry of the move names the source order. A move whose primary entry
                // cannot be resolved is skipped.
                primary = await _overlayStore.ResolveItemMovePrimaryEntryInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                continue;
            }
            // A move whose primary entry is this same order brings no outside source.
            if (string.Equals(primary.AggregateId, currentOrder.OrderStableSyncId, StringComparison.Ordinal)) continue;
            var mergedOrderVersion = primary.ResultingAggregateVersion;
            // Skips source versions that are not positive or that equal long.MaxValue.
            if (mergedOrderVersion <= 0 || mergedOrderVersion == long.MaxValue) continue;
            lineSources.Add((entry.LocalSequence, primary.AggregateId, primary.ResultingAggregateVersion));
        }

        foreach (var entry in entries.Where(entry =>
            entry.CommandType == "order.table-merge-requested" &&
            entry.PayloadKind == "pos-order-table-merge-order-v2" &&
            string.Equals(entry.AggregateId, currentOrder.OrderStableSyncId, StringComparison.Ordinal))
            .OrderBy(entry => entry.LocalSequence))
        {
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            HybridEdgePosOrderTableMergeOverlayPayloadV2 parsed;
            try
            {
                // The payload must hash to the stored digest before it is parsed. A mismatch skips
                // the entry.
                if (!string.Equals(CanonicalJsonV1.ComputeSha256Hex(payload), entry.PayloadSha256, StringComparison.Ordinal))
                    continue;
                parsed = HybridEdgePosOrderTableMergeOverlayPayloadV2.Parse(payload);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or JsonException or ArgumentException)
            {
                continue;
            }
            finally
            {
                // The payload buffer is wiped whether the entry was parsed, skipped or rejected.
                CryptographicOperations.ZeroMemory(payload);
            }
            // The merge must target this order, come from a different source order, and report a
            // valid resulting source version.
            if (!string.Equals(parsed.TargetOrderStableSyncId, currentOrder.OrderStableSyncId, StringComparison.Ordinal) ||
                string.Equals(parsed.SourceOrderStableSyncId, currentOrder.OrderStableSyncId, StringComparison.Ordinal) ||
                parsed.ResultingSourceOrderVersion <= 0 ||
                parsed.ResultingSourceOrderVersion == long.MaxValue)
                continue;
            lineSources.Add((
                entry.LocalSequence,
                parsed.SourceOrderStableSyncId,
                parsed.ResultingSourceOrderVersion));
        }

        // Sources are handled in local-sequence order. TryAdd keeps the first proof, so an earlier
        // move or merge claims an item before a later one.
        foreach (var merge in lineSources.OrderBy(source => source.LocalSequence))
        {
            var sourceProofs = new Dictionary<string, LocalItemProof>(StringComparer.Ordinal);
            try
            {
                // Reads the source order's overlay prefix up to the version the move or merge
                // recorded, with no signed anchor.
                var sourceOverlays = await _overlayStore
                    .ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        merge.MergedOrderId,
                        merge.MergedOrderVersion,
                        verifiedSignedOrderVersion: null,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false) ?? [];
                // Only items still unproven at this point are offered to the source.
                sourceProofs = await ReadLocalItemProofsAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    currentOrder with
                    {
                        Items = [.. unproven.Where(item => !proofs.ContainsKey(item.OrderItemStableSyncId))],
                    },
                    sourceOverlays,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                // A source without a readable local prefix can still be proven
                // by its signed floor below.
            }
            foreach (var sourceProof in sourceProofs)
            {
                // An existing proof is never replaced.
                proofs.TryAdd(sourceProof.Key, sourceProof.Value);
            }

            // Without the callback, or with no signed floor for the source, only local source
            // proofs are possible.
            var signedMergedFloor = readSignedFloorOrder?.Invoke(merge.MergedOrderId);
            if (signedMergedFloor is null)
            {
                continue;
            }
            try
            {
                var signedMergedItems = CreateSignedItemMap(signedMergedFloor);
                var signedMergedProofs = CreateSignedProofMap(signedMergedFloor);
                // A signed source proof is used only for an item that is still unproven, that
                // appears in the source floor with a proof, and that has the same inventory
                // selection.
                foreach (var item in unproven)
                {
                    if (proofs.ContainsKey(item.OrderItemStableSyncId) ||
                        !signedMergedItems.TryGetValue(item.OrderItemStableSyncId, out var signedItem) ||
                        !signedMergedProofs.TryGetValue(item.OrderItemStableSyncId, out var proof) ||
                        !HasSameInventorySelection(signedItem, item))
                    {
                        continue;
                    }
                    sourceFloorProofs.TryAdd(item.OrderItemStableSyncId, proof);
                }
            }
            catch (InvalidDataException)
            {
                // A malformed source floor is skipped, and its items remain unproven for the
                // signed-floor check of the caller.
                continue;
            }
        }
        return sourceFloorProofs;
    }

    /// <summary>
    /// Turns one bound ReconcileReservation overlay into a stock-reversal proof. The overlay must
    /// match the parent's business and order, have no branch, name this item, and hold a
    /// non-negative desired quantity.
    /// </summary>
    private static PosStockReversalProofSnapshot CreateProofFromLinkedReservation(
        HybridEdgeAggregateOverlayEntryV2 parent,
        PosOpenOrderItemSnapshot item,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        if (!string.Equals(overlay.Action, "ReconcileReservation", StringComparison.Ordinal) ||
            overlay.BusinessId != parent.BusinessId ||
            overlay.BranchId is not null ||
            !string.Equals(overlay.OrderStableSyncId, parent.AggregateId, StringComparison.Ordinal) ||
            !string.Equals(overlay.OrderItemStableSyncId, item.OrderItemStableSyncId, StringComparison.Ordinal) ||
            overlay.Reservation.DesiredOrderItemQuantity < 0m)
        {
            throw Invalid();
        }
        // The product, variant and option ids of the item must match the catalog revision the
        // reservation was made against.
        RequireCurrentItemCatalogBinding(item, overlay.Catalog);
        // Only stock components that the catalog marks as tracked can be
        // credited back on cancellation.
        var trackedComponents = overlay.Catalog.Components
            .Where(component => component.StockTrackingEnabled)
            .ToDictionary(component => component.ComponentKeySha256, StringComparer.Ordinal);
        // Tracked component keys must be unique, and the reservation must list exactly as many
        // components as the catalog tracks.
        if (trackedComponents.Count != overlay.Catalog.Components.Count(component => component.StockTrackingEnabled) ||
            overlay.Reservation.Components.IsDefault || overlay.Reservation.Components.Length != trackedComponents.Count)
            throw Invalid();
        var components = ImmutableArray.CreateBuilder<PosStockReversalComponentSnapshot>(overlay.Reservation.Components.Length);
        var directCount = 0;
        var ingredientCount = 0;
        foreach (var reservation in overlay.Reservation.Components)
        {
            // Each reserved component must map to a tracked catalog component whose binding fields
            // are all equal.
            if (!trackedComponents.TryGetValue(reservation.ComponentKeySha256, out var catalogComponent) ||
                !HasExactReservationCatalogBinding(reservation, catalogComponent))
                throw Invalid();
            // Product and variant sources give direct components, and recipe and option
            // ingredients give ingredient components. Any other source throws.
            switch (reservation.Source)
            {
                case PosInventoryCatalogComponentSourceV2.Product:
                case PosInventoryCatalogComponentSourceV2.ProductVariant:
                    components.Add(CreateDirectProofComponent(reservation, overlay.Catalog));
                    directCount++;
                    break;
                case PosInventoryCatalogComponentSourceV2.RecipeIngredient:
                case PosInventoryCatalogComponentSourceV2.ProductOptionIngredient:
                    components.Add(CreateIngredientProofComponent(reservation));
                    ingredientCount++;
                    break;
                default:
                    throw Invalid();
            }
        }
        // At most one direct component is allowed. Examples: zero direct and two ingredients give
        // 'recipe', one direct and one ingredient give 'composite', and two direct components
        // throw.
        var sourceKind = (directCount, ingredientCount) switch
        {
            (0, 0) => "none",
            (0, > 0) => "recipe",
            (1, 0) => "direct",
            (1, > 0) => "composite",
            _ => throw Invalid(),
        };
        var merged = MergeIngredientProofComponents(components.MoveToImmutable());
        return new PosStockReversalProofSnapshot(item.OrderItemStableSyncId, sourceKind, merged);
    }

    /// <summary>
    /// Keeps non-ingredient components in their order and then appends one row per ingredient id,
    /// sorted ordinally, with the quantities summed. Example: 0.25 and 0.5 for the same ingredient
    /// merge into one row of 0.75.
    /// </summary>
    private static ImmutableArray<PosStockReversalComponentSnapshot> MergeIngredientProofComponents(
        ImmutableArray<PosStockReversalComponentSnapshot> components)
    {
        var merged = ImmutableArray.CreateBuilder<PosStockReversalComponentSnapshot>(components.Length);
        merged.AddRange(components.Where(component => component.TargetKind != "ingredient"));
        foreach (var group in components
            .Where(component => component.TargetKind == "ingredient")
            .GroupBy(component => component.TargetStableSyncId, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            var first = group.First();
            // All rows for one ingredient must use the same stock unit. Otherwise the quantities
            // could not be added.
            if (group.Any(component =>
                    !string.Equals(component.StockUnitStableSyncId, first.StockUnitStableSyncId, StringComparison.Ordinal)))
                throw Invalid();
            decimal quantity;
            try
            {
                // Decimal overflow while summing is turned into the same invalid-authority error.
                quantity = group.Aggregate(0m, (total, component) => total + component.QuantityPerSoldUnit);
            }
            catch (OverflowException)
            {
                throw Invalid();
            }
            merged.Add(first with { QuantityPerSoldUnit = quantity });
        }
        return merged.ToImmutable();
    }

    /// <summary>
    /// A direct component must reserve exactly one unit per order unit and must name the catalog's
    /// product, or its variant when the catalog has one. The proof then carries no unit and a
    /// quantity of 1.
    /// </summary>
    private static PosStockReversalComponentSnapshot CreateDirectProofComponent(
        PosInventoryReservationComponentSnapshotV2 reservation,
        PosInventoryCatalogRevisionSnapshotV2 catalog)
    {
        if (reservation.BaseQuantityPerOrderUnit != 1m) throw Invalid();
        return reservation.InventoryItemKind switch
        {
            PosInventoryItemKind.Product when string.Equals(
                    reservation.InventoryItemStableSyncId,
                    catalog.Product.StableSyncId,
                    StringComparison.Ordinal) =>
                new PosStockReversalComponentSnapshot(
                    "product",
                    reservation.InventoryItemStableSyncId,
                    null,
                    1m),
            PosInventoryItemKind.ProductVariant when catalog.Variant is not null &&
                string.Equals(reservation.InventoryItemStableSyncId, catalog.Variant.StableSyncId, StringComparison.Ordinal) =>
                new PosStockReversalComponentSnapshot(
                    "variant",
                    reservation.InventoryItemStableSyncId,
                    null,
                    1m),
            _ => throw Invalid(),
        };
    }

    /// <summary>
    /// Only ingredient items are accepted. The reserved base unit and the quantity per order unit
    /// are copied into the proof.
    /// </summary>
    private static PosStockReversalComponentSnapshot CreateIngredientProofComponent(
        PosInventoryReservationComponentSnapshotV2 reservation)
    {
        if (reservation.InventoryItemKind != PosInventoryItemKind.Ingredient) throw Invalid();
        return new PosStockReversalComponentSnapshot(
            "ingredient",
            reservation.InventoryItemStableSyncId,
            reservation.BaseUnitStableSyncId,
            reservation.BaseQuantityPerOrderUnit);
    }

    /// <summary>
    /// Every binding field of the reservation must equal the catalog's, using ordinal comparison
    /// for strings and exact equality for revisions and quantities.
    /// </summary>
    private static bool HasExactReservationCatalogBinding(
        PosInventoryReservationComponentSnapshotV2 reservation,
        PosInventoryCatalogComponentRevisionV2 catalog) =>
        string.Equals(reservation.ComponentKeySha256, catalog.ComponentKeySha256, StringComparison.Ordinal) &&
        string.Equals(reservation.ComponentStableSyncId, catalog.ComponentStableSyncId, StringComparison.Ordinal) &&
        reservation.Source == catalog.Source &&
        string.Equals(
            reservation.ApplicableProductStableSyncId,
            catalog.ApplicableProductStableSyncId,
            StringComparison.Ordinal) &&
        reservation.InventoryItemKind == catalog.InventoryItemKind &&
        string.Equals(reservation.InventoryItemStableSyncId, catalog.InventoryItemStableSyncId, StringComparison.Ordinal) &&
        string.Equals(reservation.BaseUnitStableSyncId, catalog.BaseUnitStableSyncId, StringComparison.Ordinal) &&
        reservation.BaseQuantityPerOrderUnit == catalog.BaseQuantityPerOrderUnit &&
        reservation.SourceRevision == catalog.SourceRevision &&
        string.Equals(
            reservation.SourceCanonicalDigestSha256,
            catalog.SourceCanonicalDigestSha256,
            StringComparison.Ordinal) &&
        reservation.UnitConversionRevision == catalog.UnitConversionRevision &&
        string.Equals(
            reservation.UnitConversionCanonicalDigestSha256,
            catalog.UnitConversionCanonicalDigestSha256,
            StringComparison.Ordinal);

    /// <summary>
    /// A null product id, a product or variant mismatch, or default options throws. Two null
    /// variant ids count as equal.
    /// </summary>
    private static void RequireCurrentItemCatalogBinding(
        PosOpenOrderItemSnapshot item,
        PosInventoryCatalogRevisionSnapshotV2 catalog)
    {
        if (item.ProductStableSyncId is null ||
            !string.Equals(item.ProductStableSyncId, catalog.Product.StableSyncId, StringComparison.Ordinal) ||
            !string.Equals(item.VariantStableSyncId, catalog.Variant?.StableSyncId, StringComparison.Ordinal) ||
            item.SelectedOptions.IsDefault)
            throw Invalid();
        var optionIds = item.SelectedOptions
            .Select(option => option.OptionStableSyncId)
            .Order(StringComparer.Ordinal)
            .ToArray();
        // Duplicate option ids throw. The catalog's option ids must already be in the same ordinal
        // order as the sorted ids of the item.
        if (optionIds.Distinct(StringComparer.Ordinal).Count() != optionIds.Length ||
            !catalog.SelectedOptions.Select(option => option.StableSyncId).SequenceEqual(
                optionIds,
                StringComparer.Ordinal))
            throw Invalid();
    }

    /// <summary>
    /// Rows matching this pattern get a 'none' proof even when there is no signed floor. The menu
    /// instance must lie between 1 and 1,000,000.
    /// </summary>
    private static bool IsExactNonStockMenuHeader(PosOpenOrderItemSnapshot item) =>
        // A menu header carries no inventory. Only rows with exactly these
        // identity facts skip the signed proof lookup; any other row falls
        // through to it and fails closed.
        item.ProductStableSyncId is null &&
        item.VariantStableSyncId is null &&
        item.MenuStableSyncId is not null &&
        item.MenuInstance is > 0 and <= 1_000_000 &&
        item.MenuItemSyncId is null &&
        item.MenuItemInstanceIndex is null &&
        item.MenuItemSelectionType is null &&
        item.MenuChoiceGroupName is null &&
        item.Quantity == 1m &&
        item.OptionsExtraPerUnit == 0m &&
        item.ExtraChargePerUnit == 0m &&
        !item.SelectedOptions.IsDefault &&
        item.SelectedOptions.IsEmpty;

    /// <summary>
    /// Only snapshot entries that create, add or reshape items count as reservation sources for
    /// local proofs.
    /// </summary>
    private static bool IsReservationSourceEntry(HybridEdgeAggregateOverlayEntryV2 entry) =>
        entry.PayloadKind == "pos-open-order-snapshot-v1" &&
        entry.CommandType is "order.created" or "order.item-added" or "order.item-quantity-updated" or
            "order.item-options-replaced" or "order.menu-amended";

    /// <summary>
    /// Carries the composed state together with all aggregate entries and the filtered discount
    /// entries for proof building.
    /// </summary>
    private sealed record CurrentOrderComposition(
        HybridEdgeCurrentOrderStateV1 Current,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> AggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> DiscountEntries);

    /// <summary>
    /// Keeps the local sequence of the winning link next to its proof.
    /// </summary>
    private sealed record LocalItemProof(long LocalSequence, PosStockReversalProofSnapshot Proof);

    /// <summary>
    /// An empty map stands for having no floor. A floor with no order, default items, a null item
    /// or a duplicate id throws.
    /// </summary>
    private static Dictionary<string, PosOpenOrderItemSnapshot> CreateSignedItemMap(PosOrderItemCancelSnapshot? verifiedFloor)
    {
        var result = new Dictionary<string, PosOpenOrderItemSnapshot>(StringComparer.Ordinal);
        if (verifiedFloor is null) return result;
        if (verifiedFloor.Order is null || verifiedFloor.Order.Items.IsDefault) throw Invalid();
        foreach (var item in verifiedFloor.Order.Items)
        {
            if (item is null || !result.TryAdd(item.OrderItemStableSyncId, item)) throw Invalid();
        }
        return result;
    }

    /// <summary>
    /// An empty map stands for having no floor. Default proofs, a null proof or a duplicate item id
    /// throws.
    /// </summary>
    private static Dictionary<string, PosStockReversalProofSnapshot> CreateSignedProofMap(PosOrderItemCancelSnapshot? verifiedFloor)
    {
        var result = new Dictionary<string, PosStockReversalProofSnapshot>(StringComparer.Ordinal);
        if (verifiedFloor is null) return result;
        if (verifiedFloor.StockReversalProofs.IsDefault) throw Invalid();
        foreach (var proof in verifiedFloor.StockReversalProofs)
        {
            if (proof is null || !result.TryAdd(proof.OrderItemStableSyncId, proof)) throw Invalid();
        }
        return result;
    }

    /// <summary>
    /// Compares product, variant and the sorted option ids only. Option order, quantity and price
    /// do not matter, and default option lists never match.
    /// </summary>
    private static bool HasSameInventorySelection(PosOpenOrderItemSnapshot signed, PosOpenOrderItemSnapshot current) =>
        string.Equals(signed.ProductStableSyncId, current.ProductStableSyncId, StringComparison.Ordinal) &&
        string.Equals(signed.VariantStableSyncId, current.VariantStableSyncId, StringComparison.Ordinal) &&
        !signed.SelectedOptions.IsDefault && !current.SelectedOptions.IsDefault &&
        signed.SelectedOptions.Select(option => option.OptionStableSyncId).Order(StringComparer.Ordinal)
            .SequenceEqual(current.SelectedOptions.Select(option => option.OptionStableSyncId).Order(StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// Builds the signed base from the floor generation the command pins. The null! returns make
    /// the core fall back to its own base lookup when the order is missing from the floor.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 CreateSignedBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        if (command.BundlePins.Any(pin => pin.BundleType == "pos-floor-v1"))
        {
            // Commands pinned to the previous floor bundle read their signed
            // base from that exact generation.
            var v1 = exactGenerations.Require("pos-floor-v1");
            // The pinned generation must have a verified envelope signature before its payload is
            // used.
            if (!v1.IsEnvelopeSignatureVerified)
                throw Invalid();
            var floor = PosFloorPayloadV1Validator.ParseAndValidate(
                v1.CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            // An order-details section that is unavailable or empty makes every command on this
            // path fail.
            if (floor.OrderDetails.State != PosBundleSectionStateV1.Available || floor.OrderDetails.Data is null)
                throw Invalid();
            // Taking two is enough to tell a unique order from a duplicate.
            var v1Orders = floor.OrderDetails.Data.OpenOrders
                .Where(order => order.SyncId == command.AggregateId)
                .Take(2)
                .ToArray();
            if (v1Orders.Length > 1) throw Invalid();
            if (v1Orders.Length == 0) return null!;
            return new HybridEdgeCurrentOrderStateV1(
                PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    v1.CanonicalPayloadUtf8,
                    v1.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    command.AggregateId),
                null, false, false, false, false, false);
        }

        // Without a pin for the earlier floor bundle, the pos-floor-v2 generation is required.
        var generation = exactGenerations.Require("pos-floor-v2");
        var typedFloor = PosFloorPayloadV2Validator.ParseAndValidate(
            generation.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        if (typedFloor.OrderDetails.State != PosBundleSectionStateV1.Available || typedFloor.OrderDetails.Data is null)
            throw Invalid();
        var orders = typedFloor.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(order.SyncId, command.AggregateId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (orders.Length > 1) throw Invalid();
        if (orders.Length == 0) return null!;
        // Maps with the trusted pinned digest through the item-cancel mapper and keeps only its
        // order.
        var signed = PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
            generation.CanonicalPayloadUtf8,
            generation.Pin.PayloadSha256,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion,
            command.AggregateId).Order;
        return new HybridEdgeCurrentOrderStateV1(signed, null, false, false, false, false);
    }

    /// <summary>
    /// The floor is accepted only with a positive business id, a 64-character lowercase hex
    /// snapshot hash equal to its order's hash, a positive version and the requested order id.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 CreateVerifiedFloorBase(
        int businessId,
        string orderStableSyncId,
        PosOrderItemCancelSnapshot verifiedFloor)
    {
        ArgumentNullException.ThrowIfNull(verifiedFloor);
        var order = verifiedFloor.Order;
        if (businessId <= 0 || order is null || !IsLowercaseSha256(verifiedFloor.SnapshotHash) ||
            !string.Equals(verifiedFloor.SnapshotHash, order.SnapshotHash, StringComparison.Ordinal) ||
            order.Version <= 0 || !string.Equals(order.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal))
        {
            throw Invalid();
        }
        return new HybridEdgeCurrentOrderStateV1(order, null, false, false, false, false);
    }

    private static void RequireKitchenCommandState(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot? order)
    {
        // The target comes from the command again, so a command with no valid expected version
        // fails here as well.
        RequireExactCurrentState(command.AggregateId, RequireExpectedVersion(command), order);
    }

    private static void RequireExactCurrentState(
        string orderStableSyncId,
        long targetVersion,
        PosOpenOrderSnapshot? order)
    {
        // A missing order, an out-of-range target, or a different version or id throws.
        if (order is null || targetVersion <= 0 || targetVersion == long.MaxValue ||
            order.Version != targetVersion || !string.Equals(orderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            throw Invalid();
    }

    private static long RequireExpectedVersion(HybridEdgeTypedPosCommandV2 command)
    {
        if (command.ExpectedAggregateVersion is not { } target || target <= 0 || target >= long.MaxValue)
            throw Invalid();
        return target;
    }

    /// <summary>
    /// Accepts only lowercase hex, so the same hash in uppercase fails the floor check.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every rejection in this class uses this single message, so the exception type and message do
    /// not say which check failed.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The protected current kitchen-order authority is invalid.");

    /// <summary>
    /// Self-contained order-note read. An exception leaves the transaction disposed without a
    /// commit.
    /// </summary>
    internal async Task<PosOrderNoteSnapshot> ResolveOrderNoteCurrentStateAsync(
        int businessId,
        string nodeId,
        string orderId,
        long targetVersion,
        PosOrderNoteSnapshot? verifiedFloor,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(true);
        var result = await ResolveOrderNoteCurrentStateAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderId,
            targetVersion,
            verifiedFloor,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    internal async Task<PosOrderNoteSnapshot> ResolveOrderNoteCurrentStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderId,
        long targetVersion,
        PosOrderNoteSnapshot? verifiedFloor,
        CancellationToken cancellationToken)
    {
        // A floor for another order, or a non-positive target, is rejected before reading.
        if (transaction.Connection != connection || targetVersion <= 0 ||
            verifiedFloor is not null && verifiedFloor.OrderStableSyncId != orderId)
            throw Invalid();
        // Reads through a store built from _database even when _localCurrentOrders is null. The
        // boolean result is ignored, and only the out value is used.
        LocalCurrentOrderStore.TryCreateOperationalProjection(
            await new LocalCurrentOrderStore(_database).ReadAsync(
                connection,
                transaction,
                new LocalCurrentOrderKey(businessId, nodeId, orderId),
                cancellationToken: cancellationToken).ConfigureAwait(false),
            out var localCheckpoint);
        // A checkpoint must sit at exactly the target. Without one, the floor must sit at exactly
        // the target.
        if (localCheckpoint is not null && localCheckpoint.Version != targetVersion) throw Invalid();
        if (localCheckpoint is null && (verifiedFloor is null || verifiedFloor.Version != targetVersion))
            throw Invalid();
        var overlays = await _overlayStore.ReadCurrentOrderNoteSourcesInTransactionAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderId,
            targetVersion,
            cancellationToken).ConfigureAwait(false);
        // All three values depend on the same condition: the floor's notes and version count only
        // when it is not newer than the target.
        var hasSignedNotes = verifiedFloor is not null && verifiedFloor.Version <= targetVersion;
        var signedNotes = verifiedFloor is not null && verifiedFloor.Version <= targetVersion
            ? verifiedFloor.Notes
            : null;
        var signedNoteVersion = verifiedFloor is not null && verifiedFloor.Version <= targetVersion
            ? verifiedFloor.Version
            : 0;
        // Picks the latest note update at or above the signed note version, ordered by version and
        // then by local sequence. Example: floor at 5 and updates at 5 and 7 give 7. Without a
        // floor the bound is 0, so any update qualifies.
        var latestNoteMutation = overlays
            .Where(entry => entry.CommandType == "order.note-updated" &&
                entry.ResultingAggregateVersion >= signedNoteVersion)
            .OrderBy(entry => entry.ResultingAggregateVersion)
            .ThenBy(entry => entry.LocalSequence)
            .LastOrDefault();
        if (latestNoteMutation is not null)
            signedNotes = HybridEdgeLocalOperationalOrderReadService.ParseExactOrderNoteEntry(latestNoteMutation)
                .Notes;
        else if (!hasSignedNotes)
        {
            // With no floor and no note update, the notes come from the protected order.created
            // command. A missing creation entry throws, and SingleOrDefault throws when there is
            // more than one.
            var creation = overlays.SingleOrDefault(entry => entry.CommandType == "order.created") ??
                throw Invalid();
            var payload = (await _overlayStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                creation,
                cancellationToken).ConfigureAwait(false)).GetCanonicalPayloadJsonUtf8();
            try
            {
                signedNotes = HybridEdgePosOrderCreatePayloadV2.Parse(payload).Order.Notes;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        // The status comes from the checkpoint, or otherwise from the floor, which the checks
        // above require when no checkpoint exists.
        var status = localCheckpoint?.Status ?? verifiedFloor!.Status;
        return PosOrderNoteRuntimeAdapter.CreateCurrentSnapshot(
            orderId,
            targetVersion,
            status,
            signedNotes,
            verifiedFloor);
    }
}
