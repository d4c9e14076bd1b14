/*
 * Indexes local payment rows, held as JSON objects, by source operation id or stable identity, by
 * integer canonical id and by order sync id, so a payment can be matched to an overlay entry. A
 * key claimed by two different rows is kept but set to null as ambiguous, and Find throws through
 * InvalidOverlay when it lands on such a key or when both keys resolve to different rows. Record
 * types for stock lifecycle keys and deltas sit alongside.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
  private sealed class LocalPaymentAliasIndex
  {
    private readonly Dictionary<string, JsonObject> _operations = new(StringComparer.Ordinal);
    private readonly Dictionary<int, JsonObject> _canonical = [];
    private readonly Dictionary<string, List<JsonObject>> _orders = new(
      StringComparer.Ordinal);
    private readonly HashSet<JsonObject> _rows = new(
      ReferenceEqualityComparer.Instance);
    internal LocalPaymentAliasIndex(JsonArray list)
    {
      foreach (JsonObject row in list.OfType<JsonObject>())
      {
        Track(row);
      }
    }
    internal void Track(JsonObject row)
    {
      var operation = StringValue(row, "sourceOperationId");
      var stable = StringValue(row, "paymentSourceStableIdentity");
      var canonicalId = Int32Value(row, "id");
      var orderSyncId = StringValue(row, "orderSyncId");
      if (operation is not null)
      {
        Add(_operations, operation, row);
      }

      if (stable is not null)
      {
        // The operation id and the stable identity share one dictionary, so one row's stable
        // identity equal to another row's operation id makes that key ambiguous.
        Add(_operations, stable, row);
      }

      Add(_canonical, canonicalId, row);
      // The reference-equality set keeps a row that is tracked again from being appended to its
      // order list a second time.
      if (_rows.Add(row) && orderSyncId is not null)
      {
        if (!_orders.TryGetValue(orderSyncId, out var rows))
        {
          _orders.Add(orderSyncId, rows = []);
        }

        rows.Add(row);
      }
    }
    /// <summary>
    /// The first row seen for a key is stored, re-adding the same row changes nothing, and a
    /// different row sets the entry to null; once null it stays null, since no row equals null by
    /// reference.
    /// </summary>
    private static void Add<TKey>(Dictionary<TKey, JsonObject> index,
      TKey key, JsonObject row)
    {
      if (!index.TryGetValue(key, out var existing))
      {
        index.Add(key, row);
        return;
      }

      if (!ReferenceEquals(existing, row))
      {
        index[key] = null!;
      }
    }
    /// <summary>
    /// Returns null when neither key is found. If the operation id maps to row A and the canonical
    /// id maps to row B, it throws; a canonical match alone is returned as it is.
    /// </summary>
    internal JsonObject Find(string operationId, int? canonicalId)
    {
      JsonObject selected = null!;
      if (_operations.TryGetValue(operationId, out var byOperation))
      {
        selected = byOperation ?? throw InvalidOverlay();
      }

      if (canonicalId is { } id &&
        _canonical.TryGetValue(id, out var byCanonical))
      {
        if (byCanonical is null ||
          selected is not null && !ReferenceEquals(selected, byCanonical))
        {
          throw InvalidOverlay();
        }

        selected = byCanonical;
      }

      return selected;
    }
    /// <summary>
    /// The stored list itself is returned, so rows tracked later show up in it; an unknown order
    /// gets a new empty list.
    /// </summary>
    internal IReadOnlyList<JsonObject> ForOrder(string orderId)
    {
      return _orders.TryGetValue(orderId, out var rows)
        ? rows : new List<JsonObject>();
    }
  }
  private readonly record struct LifecycleInventoryItemKey(
    PosInventoryItemKind ItemKind,
    string ItemStableSyncId);
  private sealed record LifecycleStockDelta(
    PosInventoryItemKind ItemKind,
    string ItemStableSyncId,
    string BaseUnitStableSyncId,
    decimal OnHandDelta);
  /// <summary>
  /// Identifies one overlay entry by its operation, aggregate, local sequence and payload hash.
  /// </summary>
  private readonly record struct LifecycleEvidenceKey(string OperationId,
    string AggregateId, long LocalSequence, string PayloadSha256)
  {
    internal static LifecycleEvidenceKey From(
      HybridEdgeAggregateOverlayEntryV2 entry) => new(entry.OperationId,
        entry.AggregateId, entry.LocalSequence, entry.PayloadSha256);
  }
  private readonly record struct LifecycleSourceKey(string OrderStableSyncId,
    string OrderItemStableSyncId);
  internal readonly record struct StockLifecycleSourceHead(string OrderStableSyncId,
    string OrderItemStableSyncId, string SourceOperationStableSyncId,
    string Action, long LifecycleVersion, string ResultSha256,
    string? ParentOperationStableSyncId, string CanonicalEffectSha256,
    bool HasNoInventoryComponents);
}
