/*
 * Builds the read snapshots that table move, order merge, item move and item fire commands need,
 * taken from the signed floor payload and local state. Each operation has a request-based overload
 * that opens a connection and a deferred transaction, then delegates to a connection-based
 * overload so that every read shares one transaction. The connection-based overloads validate the
 * payload through Parse, resolve each order through ReadOrderAsync and look up tables through
 * RequireTable. ReadOrderAsync combines the payload's order row, the local current-order store and
 * the kitchen-state resolver. The availability reader then supplies the live state of each table.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Only the request-based overloads touch database; the connection-based overloads rely entirely on
/// the caller's connection and transaction.
/// </summary>
internal sealed class HybridEdgeCurrentTableTransferState(
  LocalNodeDatabaseService database,
  ILocalCurrentOrderStore orders,
  HybridEdgeCurrentKitchenOrderStateResolver resolver,
  HybridEdgeCurrentTableAvailability tables)
{
  /// <summary>
  /// RequireNode runs while the arguments are built, so a request without a node id throws after
  /// the connection is opened but before any order or table is read.
  /// </summary>
  internal async Task<PosOrderTableMoveSnapshot> ReadMoveAsync(
    HybridEdgeBundleAcquisitionRequest request,
    byte[] bytes,
    string hash,
    PosOrderTableMoveCommand command,
    CancellationToken cancellationToken)
  {
    await using var connection = await database.OpenConnectionAsync(cancellationToken)
      .ConfigureAwait(false);
    await using var readSet = connection.BeginTransaction(deferred: true);
    return await ReadMoveAsync(
      connection,
      readSet,
      (int)request.BusinessId,
      RequireNode(request),
      request.UserScopeSha256,
      request.RoleVersion,
      bytes,
      hash,
      command,
      cancellationToken).ConfigureAwait(false);
  }
  internal async Task<PosOrderTableMoveSnapshot> ReadMoveAsync(
    SqliteConnection connection,
    SqliteTransaction transaction,
    int businessId,
    string nodeId,
    string scope,
    int roleVersion,
    byte[] bytes,
    string hash,
    PosOrderTableMoveCommand command,
    CancellationToken cancellationToken)
  {
    // Parse rejects payloads lacking either the board or the order-details section, which lets
    // ReadOrderAsync and RequireTable dereference those sections with the null-forgiving operator.
    var payload = Parse(
      businessId,
      scope,
      roleVersion,
      bytes);
    // An order absent from the signed payload is still accepted when the local store holds a
    // current, non-migrating entry for it.
    var order = await ReadOrderAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      scope,
      roleVersion,
      payload,
      bytes,
      hash,
      command.OrderStableSyncId,
      cancellationToken).ConfigureAwait(false);
    // Source and target are checked independently, so passing the same id for both yields the same
    // table read twice.
    var source = RequireTable(
      payload,
      command.SourceTableStableSyncId);
    var target = RequireTable(
      payload,
      command.TargetTableStableSyncId);
    return new PosOrderTableMoveSnapshot(
      hash,
      order.Order,
      await tables.ReadCurrentSnapshotAsync(
        connection,
        transaction,
        businessId,
        nodeId,
        source,
        cancellationToken).ConfigureAwait(false),
      await tables.ReadCurrentSnapshotAsync(
        connection,
        transaction,
        businessId,
        nodeId,
        target,
        cancellationToken).ConfigureAwait(false));
  }
  internal async Task<PosOrderMergeSnapshot> ReadMergeAsync(
    HybridEdgeBundleAcquisitionRequest request,
    byte[] bytes,
    string hash,
    PosOrderMergeCommand command,
    CancellationToken cancellationToken)
  {
    await using var connection = await database.OpenConnectionAsync(cancellationToken)
      .ConfigureAwait(false);
    await using var readSet = connection.BeginTransaction(deferred: true);
    return await ReadMergeAsync(
      connection,
      readSet,
      (int)request.BusinessId,
      RequireNode(request),
      request.UserScopeSha256,
      request.RoleVersion,
      bytes,
      hash,
      command,
      cancellationToken).ConfigureAwait(false);
  }
  internal async Task<PosOrderMergeSnapshot> ReadMergeAsync(
    SqliteConnection connection,
    SqliteTransaction transaction,
    int businessId,
    string nodeId,
    string scope,
    int roleVersion,
    byte[] bytes,
    string hash,
    PosOrderMergeCommand command,
    CancellationToken cancellationToken)
  {
    var payload = Parse(
      businessId,
      scope,
      roleVersion,
      bytes);
    // Both orders and both tables are read within the same transaction, so the merge sees one
    // consistent view of the database.
    var source = await ReadOrderAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      scope,
      roleVersion,
      payload,
      bytes,
      hash,
      command.SourceOrderStableSyncId,
      cancellationToken).ConfigureAwait(false);
    var target = await ReadOrderAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      scope,
      roleVersion,
      payload,
      bytes,
      hash,
      command.TargetOrderStableSyncId,
      cancellationToken).ConfigureAwait(false);
    return new PosOrderMergeSnapshot(
      hash,
      source,
      target,
      await tables.ReadCurrentSnapshotAsync(
        connection,
        transaction,
        businessId,
        nodeId,
        RequireTable(
          payload,
          command.SourceTableStableSyncId),
        cancellationToken).ConfigureAwait(false),
      await tables.ReadCurrentSnapshotAsync(
        connection,
        transaction,
        businessId,
        nodeId,
        RequireTable(
          payload,
          command.TargetTableStableSyncId),
        cancellationToken).ConfigureAwait(false));
  }
  internal async Task<PosOrderItemMoveSnapshot> ReadItemMoveAsync(
    HybridEdgeBundleAcquisitionRequest request,
    byte[] bytes,
    string hash,
    PosOrderItemMoveCommand command,
    CancellationToken cancellationToken)
  {
    await using var connection = await database.OpenConnectionAsync(cancellationToken)
      .ConfigureAwait(false);
    await using var readSet = connection.BeginTransaction(deferred: true);
    return await ReadItemMoveAsync(
      connection,
      readSet,
      (int)request.BusinessId,
      RequireNode(request),
      request.UserScopeSha256,
      request.RoleVersion,
      bytes,
      hash,
      command,
      cancellationToken).ConfigureAwait(false);
  }
  internal async Task<PosOrderItemMoveSnapshot> ReadItemMoveAsync(
    SqliteConnection connection,
    SqliteTransaction transaction,
    int businessId,
    string nodeId,
    string scope,
    int roleVersion,
    byte[] bytes,
    string hash,
    PosOrderItemMoveCommand command,
    CancellationToken cancellationToken)
  {
    var payload = Parse(
      businessId,
      scope,
      roleVersion,
      bytes);
    var source = await ReadOrderAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      scope,
      roleVersion,
      payload,
      bytes,
      hash,
      command.SourceOrderStableSyncId,
      cancellationToken).ConfigureAwait(false);
    var target = await ReadOrderAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      scope,
      roleVersion,
      payload,
      bytes,
      hash,
      command.TargetOrderStableSyncId,
      cancellationToken).ConfigureAwait(false);
    // ItemMoveState adds per-order discount flags that the move and merge snapshots do not carry.
    return new PosOrderItemMoveSnapshot(
      hash,
      ItemMoveState(payload, source.Order),
      ItemMoveState(payload, target.Order),
      await tables.ReadCurrentSnapshotAsync(connection, transaction, businessId, nodeId,
        RequireTable(payload, command.SourceTableStableSyncId), cancellationToken).ConfigureAwait(false),
      await tables.ReadCurrentSnapshotAsync(connection, transaction, businessId, nodeId,
        RequireTable(payload, command.TargetTableStableSyncId), cancellationToken).ConfigureAwait(false));
  }
  /// <summary>
  /// Unlike the other request-based overloads, this one commits its deferred read transaction
  /// before returning the order.
  /// </summary>
  internal async Task<PosOpenOrderSnapshot> ReadItemFireOrderAsync(
    HybridEdgeBundleAcquisitionRequest request,
    byte[] bytes,
    string hash,
    string orderStableSyncId,
    CancellationToken cancellationToken)
  {
    await using var connection = await database.OpenConnectionAsync(cancellationToken)
      .ConfigureAwait(false);
    await using var readSet = connection.BeginTransaction(deferred: true);
    var order = await ReadItemFireOrderAsync(
      connection,
      readSet,
      (int)request.BusinessId,
      RequireNode(request),
      request.UserScopeSha256,
      request.RoleVersion,
      bytes,
      hash,
      orderStableSyncId,
      cancellationToken).ConfigureAwait(false);
    await readSet.CommitAsync(cancellationToken).ConfigureAwait(false);
    return order;
  }
  internal async Task<PosOpenOrderSnapshot> ReadItemFireOrderAsync(
    SqliteConnection connection,
    SqliteTransaction transaction,
    int businessId,
    string nodeId,
    string scope,
    int roleVersion,
    byte[] bytes,
    string hash,
    string orderStableSyncId,
    CancellationToken cancellationToken)
  {
    var payload = Parse(
      businessId,
      scope,
      roleVersion,
      bytes);
    // Only the order is kept; the notes that ReadOrderAsync resolves are dropped.
    return (await ReadOrderAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      scope,
      roleVersion,
      payload,
      bytes,
      hash,
      orderStableSyncId,
      cancellationToken).ConfigureAwait(false)).Order;
  }
  /// <summary>
  /// Returns null instead of throwing on any validation, parse or lookup failure. Because Parse
  /// also requires the order-details section, a payload with a usable board but unavailable order
  /// details still yields null. Duplicate table ids yield null through the caught
  /// InvalidOperationException.
  /// </summary>
  internal static string? ReadTableName(
    int businessId,
    string scope,
    int roleVersion,
    byte[] bytes,
    string tableId)
  {
    try
    {
      return Parse(businessId, scope, roleVersion, bytes).Board.Data!.Tables
        .SingleOrDefault(table => table.SyncId == tableId)?.Name;
    }
    catch (Exception exception) when (exception
      is InvalidDataException or InvalidOperationException or
      ArgumentException or JsonException)
    {
      return null;
    }
  }
  /// <summary>
  /// When the signed row exists and has the same version as the resolved order, its active campaign
  /// and manual discount amounts decide the flags. Otherwise the order's total discount is assigned
  /// to campaign or to manual/legacy according to HasCampaignHistory. Example: no row,
  /// DiscountAmount 5 and no campaign history give hasCampaign false and a manual count of 1.
  /// </summary>
  private static PosOrderItemMoveOrderState ItemMoveState(
    PosFloorPayloadV3 payload,
    PosOpenOrderSnapshot order)
  {
    var row = payload.OrderDetails.Data!.OpenOrders.SingleOrDefault(
      candidate => candidate.SyncId == order.OrderStableSyncId);
    var sameVersion = row is not null && row.Version == order.Version;
    var hasCampaign = sameVersion
      ? row!.ActiveCampaignDiscountAmount > 0
      : order.DiscountAmount > 0 && order.HasCampaignHistory;
    var hasManualOrLegacy = sameVersion
      ? row!.ActiveManualDiscountAmount > 0
      : order.DiscountAmount > 0 && !order.HasCampaignHistory;
    return new PosOrderItemMoveOrderState(
      order,
      hasCampaign,
      hasManualOrLegacy ? 1 : 0);
  }
  /// <summary>
  /// Resolves one order's current state from three sources: the signed payload row, the local
  /// current-order store and the kitchen-state resolver.
  /// </summary>
  private async Task<PosOrderMergeOrderState> ReadOrderAsync(
    SqliteConnection connection,
    SqliteTransaction transaction,
    int businessId,
    string nodeId,
    string scope,
    int roleVersion,
    PosFloorPayloadV3 payload,
    byte[] bytes,
    string hash,
    string orderId,
    CancellationToken cancellationToken)
  {
    // The full snapshot is mapped from the canonical bytes using the supplied hash only when the
    // payload lists the order; otherwise order stays null.
    var row = payload.OrderDetails.Data!.OpenOrders.SingleOrDefault(
      value => value.SyncId == orderId);
    var order = row is null
      ? null
      : PosFloorOpenOrderSnapshotMapper.MapCanonicalFloorV3PayloadWithTrustedDigest(
        bytes, hash, businessId, scope, roleVersion, orderId);
    var statusResult = await orders.ReadAsync(
      connection,
      transaction,
      new LocalCurrentOrderKey(businessId, nodeId, orderId),
      cancellationToken: cancellationToken).ConfigureAwait(false);
    // The store revision wins when it is available and not pending migration. In that case the
    // version is the larger of the store revision and the signed version, with a missing signed
    // order counting as 0. Example: revision 7 against signed version 5 gives 7. In every other
    // case the signed version is used, and a missing signed order throws.
    var statusVersion = statusResult.IsAvailable
      && statusResult.Current is { MigrationPending: false }
        ? Math.Max(
          statusResult.Current.Revision,
          order?.Version ?? 0L)
        : (order ?? throw new InvalidDataException(
          "The current table order is unavailable.")).Version;
    // The resolver may receive a null order when only the local store knows about it, together
    // with the chosen version.
    var state = await resolver.ResolveOpenOrderCurrentStateWithMetadataAsync(
      connection,
      transaction,
      businessId,
      nodeId,
      orderId,
      statusVersion,
      order,
      cancellationToken).ConfigureAwait(false);
    // The normalized order is stamped with this payload's hash. Resolver-provided canonical notes
    // take precedence over the signed row's notes, which are null when the row is absent.
    return new PosOrderMergeOrderState(
      PosOrderItemNoteRuntimeAdapter.NormalizeCurrentOrder(state.Order) with
        { SnapshotHash = hash },
      state.HasCanonicalNotes ? state.CanonicalNotes : row?.Notes,
      null);
  }

  private static PosFloorPayloadV3 Parse(
    int businessId,
    string scope,
    int roleVersion,
    byte[] bytes)
  {
    var payload = PosFloorPayloadV3Validator.ParseAndValidate(
      bytes,
      businessId,
      scope,
      roleVersion);
    // Both sections must be available with data; a partially available payload fails here, before
    // any order or table is read.
    if (payload.Board.State != PosBundleSectionStateV1.Available
      || payload.Board.Data is null
      || payload.OrderDetails.State != PosBundleSectionStateV1.Available
      || payload.OrderDetails.Data is null)
      throw new InvalidDataException(
        "The scoped table definitions are unavailable.");
    return payload;
  }
  /// <summary>
  /// SingleOrDefault throws InvalidOperationException when two tables share the sync id; an absent
  /// id throws InvalidDataException.
  /// </summary>
  private static PosFloorTableV3 RequireTable(
    PosFloorPayloadV3 payload,
    string tableId) =>
    payload.Board.Data!.Tables.SingleOrDefault(table => table.SyncId == tableId) ??
    throw new InvalidDataException("The table is outside the verified floor.");
  private static string RequireNode(
    HybridEdgeBundleAcquisitionRequest request) =>
    request.NodeId ?? throw new InvalidDataException(
      "The current table writer is unavailable.");
}
