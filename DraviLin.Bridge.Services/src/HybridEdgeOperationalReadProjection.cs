/*
 * Produces kitchen and delivery screen responses from a cached read bundle after replaying locally
 * committed order-aggregate entries on top of it. The constructor indexes qualifying items from
 * the two workflow responses, recording each item's version, evidence hash, screen and owning
 * order. Apply checks each entry's identity, hashes and version chain, then updates item
 * visibility, status and versions and the order version. BuildResponses re-renders only the two
 * workflow bodies from that state and passes every other response through as a copy. Calls go
 * constructor, Apply, BuildResponses; state changes entry by entry, so entries applied before a
 * throw remain applied.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Deterministically overlays committed local kitchen/delivery aggregate rows onto an immutable read bundle.
/// Every referenced order/item, evidence hash, stream version, ordered receipt, and canonical event is verified before output.
/// </summary>
internal sealed class HybridEdgeOperationalReadProjection
{
    /// <summary>
    /// Only entries whose aggregate type is exactly this string pass validation.
    /// </summary>
    private const string OrderAggregateType = "order";
    /// <summary>
    /// Request keys are matched ordinally and in full, so a key with different query parameters is
    /// not overlaid and is copied unchanged.
    /// </summary>
    private const string KitchenKey = "GET /api/v1/kitchen/pending-items?includeTakeaway=true";
    private const string DeliveryKey = "GET /api/v1/delivery/ready-items?includeOnboardingTestOrders=false";
    /// <summary>
    /// Upper bound on entries accepted by one Apply call; a larger list throws before any work.
    /// </summary>
    private const int MaximumEntries = 4096;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading when item bodies are
    /// re-serialized.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private readonly PosScreenReadResponseIndexV1 _source;
    private readonly int _businessId;
    private readonly string _nodeId;
    /// <summary>
    /// Both maps are keyed by canonical sync ids; each ItemState also points back to its
    /// OrderState, so an update through either path is seen by both.
    /// </summary>
    private readonly Dictionary<string, OrderState> _orders = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ItemState> _items = new(StringComparer.Ordinal);

    /// <summary>
    /// Elements without readable evidence are skipped. A duplicate item id across both screens, or
    /// two items of one order reporting different order versions, throws.
    /// </summary>
    internal HybridEdgeOperationalReadProjection(PosScreenReadResponseIndexV1 source, int businessId, string nodeId)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _businessId = businessId;
        _nodeId = nodeId;
        foreach (var response in source.Responses)
        {
            if (string.Equals(response.RequestKey, KitchenKey, StringComparison.Ordinal))
                RegisterItems(response.Body, WorkflowScreen.Kitchen);
            else if (string.Equals(response.RequestKey, DeliveryKey, StringComparison.Ordinal))
                RegisterItems(response.Body, WorkflowScreen.Delivery);
        }
    }

    internal void Apply(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        // A null list or one over MaximumEntries throws immediately.
        if (entries is null || entries.Count > MaximumEntries) throw InvalidOverlay();
        // Distinct keeps first-occurrence order, so this checks that aggregates first appear in
        // ascending ordinal order. For example [B, A] fails, while [A, B, A] passes and both A
        // entries are processed together.
        var orderedAggregates = entries.Select(entry => entry.AggregateId).Distinct(StringComparer.Ordinal).ToArray();
        if (!orderedAggregates.SequenceEqual(orderedAggregates.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw InvalidOverlay();
        // These sets span all aggregates, so an operation id, receipt id or local sequence reused
        // in another order is also rejected.
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var receiptIds = new HashSet<string>(StringComparer.Ordinal);
        var sequences = new HashSet<long>();
        foreach (var aggregateId in orderedAggregates)
        {
            // Only orders registered from the bundle can be overlaid.
            if (!_orders.TryGetValue(aggregateId, out var order)) throw InvalidOverlay();
            // Reset per aggregate, so local sequences must be positive and strictly rising only
            // within one aggregate, in list order.
            long previousSequence = 0;
            foreach (var entry in entries.Where(entry => string.Equals(entry.AggregateId, aggregateId, StringComparison.Ordinal)))
            {
                ValidateEntry(entry, order, previousSequence, operationIds, receiptIds, sequences);
                ApplyEntry(entry, order);
                previousSequence = entry.LocalSequence;
            }
        }
    }

    /// <summary>
    /// Output has one response per source response, in source order, with status and headers
    /// unchanged. It reflects whatever Apply has done so far.
    /// </summary>
    internal ImmutableArray<HybridEdgeOperationalReadResponse> BuildResponses()
    {
        var builder = ImmutableArray.CreateBuilder<HybridEdgeOperationalReadResponse>(_source.Responses.Count);
        foreach (var response in _source.Responses)
        {
            var body = response.RequestKey switch
            {
                KitchenKey => BuildWorkflowBody(response.Body, WorkflowScreen.Kitchen),
                DeliveryKey => BuildWorkflowBody(response.Body, WorkflowScreen.Delivery),
                _ => response.Body.Clone()
            };
            builder.Add(new HybridEdgeOperationalReadResponse(response.RequestKey, response.Status, response.Headers, body));
        }
        // MoveToImmutable needs the count to equal the capacity, which holds because exactly one
        // response is added per source response.
        return builder.MoveToImmutable();
    }

    private void RegisterItems(JsonElement body, WorkflowScreen screen)
    {
        // A workflow response whose body is not an array throws rather than being skipped.
        if (body.ValueKind != JsonValueKind.Array) throw InvalidOverlay();
        foreach (var item in body.EnumerateArray())
        {
            if (!TryReadEvidence(item, screen, out var evidence)) continue;
            // An item id may appear only once across both screens.
            if (_items.ContainsKey(evidence.ItemId)) throw InvalidOverlay();
            if (!_orders.TryGetValue(evidence.OrderId, out var order))
            {
                // The first item seen for an order fixes that order's starting version.
                order = new OrderState(evidence.OrderId, evidence.OrderVersion);
                _orders.Add(evidence.OrderId, order);
            }
            else if (order.CurrentVersion != evidence.OrderVersion)
            {
                throw InvalidOverlay();
            }
            var state = new ItemState(
                evidence.ItemId,
                evidence.ItemVersion,
                evidence.EvidenceSha256,
                screen,
                currentStatus: screen == WorkflowScreen.Kitchen ? "Pending" : "ReadyForDelivery",
                item.Clone(),
                order);
            _items.Add(evidence.ItemId, state);
            // Items keep their body order within the order, which ApplyDelivery relies on when it
            // scans delivery items.
            order.Items.Add(state);
        }
    }

    private void ValidateEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        OrderState order,
        long previousSequence,
        HashSet<string> operationIds,
        HashSet<string> receiptIds,
        HashSet<long> sequences)
    {
        // The entry must chain from the order's tracked version by exactly one. For example, with
        // the order at 7, only previous 7 and resulting 8 pass. Excluding long.MaxValue keeps the
        // +1 from overflowing.
        var valid =
            entry.BusinessId == _businessId &&
            string.Equals(entry.NodeId, _nodeId, StringComparison.Ordinal) &&
            string.Equals(entry.AggregateType, OrderAggregateType, StringComparison.Ordinal) &&
            string.Equals(entry.AggregateId, order.OrderId, StringComparison.Ordinal) &&
            IsCanonicalGuid(entry.AggregateId) && IsCanonicalGuid(entry.OperationId) &&
            IsBounded(entry.ReceiptId, 128) && IsBounded(entry.CommandType, 128) && IsBounded(entry.PayloadKind, 128) &&
            IsSha256(entry.CommandSha256) && IsSha256(entry.ResultSha256) && IsSha256(entry.PayloadSha256) &&
            entry.LocalSequence > previousSequence &&
            entry.PreviousAggregateVersion == order.CurrentVersion &&
            entry.PreviousAggregateVersion > 0 && entry.PreviousAggregateVersion != long.MaxValue &&
            entry.ResultingAggregateVersion == entry.PreviousAggregateVersion + 1 &&
            entry.TransportState is "pending" or "dispatching" or "ack_uncertain" or "acked";
        // Because of short-circuiting, the sets are touched only for valid entries. A duplicate
        // receipt or sequence throws even if the operation id was just added.
        if (!valid || !operationIds.Add(entry.OperationId) || !receiptIds.Add(entry.ReceiptId) || !sequences.Add(entry.LocalSequence))
            throw InvalidOverlay();
    }

    /// <summary>
    /// The payload must be non-empty, byte-identical to its canonical form and hash to
    /// PayloadSha256. It is then dispatched on the PayloadKind and CommandType pair.
    /// </summary>
    private void ApplyEntry(HybridEdgeAggregateOverlayEntryV2 entry, OrderState order)
    {
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        // Starts empty so the finally block can zero it even when canonicalization throws.
        byte[] reserialized = Array.Empty<byte>();
        try
        {
            reserialized = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            if (payload.Length == 0 ||
                !CryptographicOperations.FixedTimeEquals(payload, reserialized) ||
                !FixedSha(CanonicalJsonV1.ComputeSha256Hex(payload), entry.PayloadSha256))
                throw InvalidOverlay();

            if (string.Equals(entry.PayloadKind, "pos-kitchen-item-workflow-v1", StringComparison.Ordinal) &&
                string.Equals(entry.CommandType, "kitchen.item-workflow", StringComparison.Ordinal))
            {
                ApplyKitchen(entry, order, HybridEdgePosKitchenItemWorkflowOverlayV2.Parse(payload));
                return;
            }
            if (string.Equals(entry.PayloadKind, "pos-delivery-lifecycle-v1", StringComparison.Ordinal) &&
                string.Equals(entry.CommandType, "delivery.lifecycle", StringComparison.Ordinal))
            {
                ApplyDelivery(entry, order, HybridEdgePosDeliveryLifecycleOverlayV2.Parse(payload));
                return;
            }
            // Any other kind and command pair is rejected.
            throw InvalidOverlay();
        }
        finally
        {
            // Both buffers are cleared on success and on every throw.
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(reserialized);
        }
    }

    private void ApplyKitchen(HybridEdgeAggregateOverlayEntryV2 entry, OrderState order, HybridEdgePosKitchenItemWorkflowOverlayV2 overlay)
    {
        if (!MatchesEntry(entry, overlay.OperationId, overlay.CommandSha256, overlay.KernelResultSha256, overlay.PreviousVersion, overlay.ResultingVersion) ||
            !string.Equals(overlay.OrderStableSyncId, order.OrderId, StringComparison.Ordinal))
            throw InvalidOverlay();
        foreach (var line in overlay.Items)
        {
            if (!_items.TryGetValue(line.OrderItemStableSyncId, out var item) ||
                item.Screen != WorkflowScreen.Kitchen || !ReferenceEquals(item.Order, order) ||
                line.PreviousItemVersion != item.CurrentVersion ||
                line.ResultingItemVersion != item.CurrentVersion + 1 ||
                line.ResultingPreparationWorkflowBypassed)
                throw InvalidOverlay();
            switch (line.ResultingPreparationStatus)
            {
                case "Pending":
                    // Pending only re-shows an item that is hidden and no longer Pending.
                    if (item.Visible || item.CurrentStatus == "Pending") throw InvalidOverlay();
                    item.Visible = true;
                    break;
                case "ReadyForDelivery" or "Delivered":
                    // Leaving the kitchen screen requires a visible item that is still Pending.
                    if (!item.Visible || item.CurrentStatus != "Pending") throw InvalidOverlay();
                    item.Visible = false;
                    break;
                default:
                    throw InvalidOverlay();
            }
            item.CurrentVersion = line.ResultingItemVersion;
            item.CurrentStatus = line.ResultingPreparationStatus;
        }
        // This equals the entry's resulting version, which MatchesEntry has already compared.
        order.CurrentVersion = overlay.ResultingVersion;
    }

    /// <summary>
    /// Every delivery item of the order must carry an evidence hash equal to the resulting order's
    /// snapshot hash, and at least one must exist. Each transition is also checked against the
    /// matching item in the resulting order: same version, same status, not bypassed.
    /// </summary>
    private void ApplyDelivery(HybridEdgeAggregateOverlayEntryV2 entry, OrderState order, HybridEdgePosDeliveryLifecycleOverlayV2 overlay)
    {
        var resultingOrder = overlay.ResultingOrder;
        var orderedDeliveryItems = order.Items.Where(item => item.Screen == WorkflowScreen.Delivery).ToArray();
        if (!MatchesEntry(entry, overlay.OperationId, overlay.CommandSha256, overlay.KernelResultSha256, overlay.PreviousVersion, overlay.ResultingVersion) ||
            resultingOrder.BusinessId != _businessId || !string.Equals(resultingOrder.OrderStableSyncId, order.OrderId, StringComparison.Ordinal) ||
            resultingOrder.Version != overlay.ResultingVersion || orderedDeliveryItems.Length == 0 ||
            orderedDeliveryItems.Any(item => !FixedSha(item.EvidenceSha256, resultingOrder.SnapshotHash)))
            throw InvalidOverlay();
        // ToDictionary throws ArgumentException, not InvalidDataException, if the resulting order
        // repeats an item id.
        var resulting = resultingOrder.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        foreach (var transition in overlay.ItemTransitions)
        {
            if (!_items.TryGetValue(transition.OrderItemStableSyncId, out var item) ||
                item.Screen != WorkflowScreen.Delivery || !ReferenceEquals(item.Order, order) ||
                transition.PreviousItemVersion != item.CurrentVersion ||
                transition.ResultingItemVersion != item.CurrentVersion + 1 ||
                !string.Equals(transition.PreviousPreparationStatus, item.CurrentStatus, StringComparison.Ordinal) ||
                transition.PreviousPreparationWorkflowBypassed || transition.ResultingPreparationWorkflowBypassed ||
                !resulting.TryGetValue(item.ItemId, out var resultingItem) ||
                resultingItem.Version != transition.ResultingItemVersion ||
                !string.Equals(resultingItem.PreparationStatus, transition.ResultingPreparationStatus, StringComparison.Ordinal) ||
                resultingItem.IsPreparationWorkflowBypassed)
                throw InvalidOverlay();
            // Only the two opposite transitions are accepted, and each one toggles visibility.
            switch ((transition.PreviousPreparationStatus, transition.ResultingPreparationStatus))
            {
                case ("ReadyForDelivery", "Delivered"):
                    if (!item.Visible) throw InvalidOverlay();
                    item.Visible = false;
                    break;
                case ("Delivered", "ReadyForDelivery"):
                    if (item.Visible) throw InvalidOverlay();
                    item.Visible = true;
                    break;
                default:
                    throw InvalidOverlay();
            }
            item.CurrentVersion = transition.ResultingItemVersion;
            item.CurrentStatus = transition.ResultingPreparationStatus;
        }
        order.CurrentVersion = overlay.ResultingVersion;
    }

    /// <summary>
    /// Tracked items of this screen are replaced by their current rendering, or dropped when
    /// hidden. All other elements are copied, and order is kept. For example, [A visible, B hidden,
    /// C untracked] becomes [A rendered, C].
    /// </summary>
    private JsonElement BuildWorkflowBody(JsonElement source, WorkflowScreen screen)
    {
        if (source.ValueKind != JsonValueKind.Array) throw InvalidOverlay();
        var results = new List<JsonElement>(source.GetArrayLength());
        foreach (var element in source.EnumerateArray())
        {
            // Screen is checked so a kitchen item id found in the delivery body is not rewritten
            // by kitchen state.
            if (TryReadCanonicalGuid(element, "syncId", out var syncId) && _items.TryGetValue(syncId, out var item) && item.Screen == screen)
            {
                if (item.Visible) results.Add(item.Render());
                continue;
            }
            results.Add(element.Clone());
        }
        return JsonSerializer.SerializeToElement(results, WebJson);
    }

    /// <summary>
    /// Returns false instead of throwing, so malformed elements are skipped during registration.
    /// The hash property name depends on the screen, and kitchen items also need the capability
    /// flag to be the JSON literal true.
    /// </summary>
    private static bool TryReadEvidence(JsonElement item, WorkflowScreen screen, out ItemEvidence evidence)
    {
        evidence = default;
        var hashProperty = screen == WorkflowScreen.Kitchen ? "expectedKitchenSnapshotSha256" : "expectedDeliverySnapshotSha256";
        if (item.ValueKind != JsonValueKind.Object ||
            !TryReadCanonicalGuid(item, "syncId", out var itemId) ||
            !TryReadCanonicalGuid(item, "orderSyncId", out var orderId) ||
            !TryReadPositiveInt64(item, "version", out var itemVersion) ||
            !TryReadPositiveInt64(item, "orderVersion", out var orderVersion) ||
            !item.TryGetProperty(hashProperty, out var hash) || hash.ValueKind != JsonValueKind.String || !IsSha256(hash.GetString()) ||
            screen == WorkflowScreen.Kitchen && (!item.TryGetProperty("offlineKitchenItemWorkflowCapabilityEnabled", out var offline) || offline.ValueKind != JsonValueKind.True))
            return false;
        evidence = new ItemEvidence(itemId, itemVersion, orderId, orderVersion, hash.GetString()!);
        return true;
    }

    /// <summary>
    /// Ties a parsed payload to its entry by operation id, both aggregate versions and the command
    /// and result hashes.
    /// </summary>
    private static bool MatchesEntry(HybridEdgeAggregateOverlayEntryV2 entry, string operationId, string commandSha256, string resultSha256, long previousVersion, long resultingVersion)
        => string.Equals(entry.OperationId, operationId, StringComparison.Ordinal) &&
           entry.PreviousAggregateVersion == previousVersion && entry.ResultingAggregateVersion == resultingVersion &&
           FixedSha(entry.CommandSha256, commandSha256) && FixedSha(entry.ResultSha256, resultSha256);

    /// <summary>
    /// Accepts only a JSON string that is a canonical, non-empty GUID; on failure the output is an
    /// empty string.
    /// </summary>
    private static bool TryReadCanonicalGuid(JsonElement owner, string name, out string value)
    {
        value = string.Empty;
        if (!owner.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { } candidate || !IsCanonicalGuid(candidate))
            return false;
        value = candidate;
        return true;
    }

    /// <summary>
    /// Rejects missing, non-numeric, fractional, out-of-range, zero and negative values, and
    /// long.MaxValue, so a later +1 cannot overflow.
    /// </summary>
    private static bool TryReadPositiveInt64(JsonElement owner, string name, out long value)
    {
        value = 0;
        return owner.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt64(out value) && value is > 0 and < long.MaxValue;
    }

    /// <summary>
    /// The round-trip check rejects uppercase or braced forms, because ToString("D") yields
    /// lowercase hyphenated text. The empty GUID is also rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string value)
        => Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);

    /// <summary>
    /// Rejects blank text, text over the limit, leading or trailing whitespace, text not in Unicode
    /// Form C, and any control character.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && string.Equals(value, value.Trim(), StringComparison.Ordinal) && value.IsNormalized(NormalizationForm.FormC) && value.All(character => !char.IsControl(character));

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digits fail.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Both sides are shape-checked before decoding, so FromHexString cannot throw here. The
    /// 32-byte buffers are compared in constant time and then zeroed.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!IsSha256(left) || !IsSha256(right)) return false;
        var a = Convert.FromHexString(left); var b = Convert.FromHexString(right);
        try { return CryptographicOperations.FixedTimeEquals(a, b); }
        finally
        {
            CryptographicOperations.ZeroMemory(a);
            CryptographicOperations.ZeroMemory(b);
        }
    }

    /// <summary>
    /// Every failure uses this one message, so the cause is not exposed to the caller.
    /// </summary>
    private static InvalidDataException InvalidOverlay() => new("The local operational read overlay is invalid.");

    /// <summary>
    /// Mutable version tracker for one order, shared by all of its registered items.
    /// </summary>
    private sealed class OrderState
    {
        public OrderState(string orderId, long currentVersion)
        {
            OrderId = orderId;
            CurrentVersion = currentVersion;
        }

        internal string OrderId { get; }
        internal long CurrentVersion { get; set; }
        internal List<ItemState> Items { get; } = new();
    }

    /// <summary>
    /// Keeps a private copy of the bundle element and starts visible. Only the version, status and
    /// visibility change during Apply.
    /// </summary>
    private sealed class ItemState
    {
        private readonly JsonElement _original;
        public ItemState(string itemId, long currentVersion, string evidenceSha256, WorkflowScreen screen, string currentStatus, JsonElement original, OrderState order)
        {
            _original = original.Clone();
            ItemId = itemId;
            CurrentVersion = currentVersion;
            EvidenceSha256 = evidenceSha256;
            Screen = screen;
            CurrentStatus = currentStatus;
            Visible = true;
            Order = order;
        }

        internal string ItemId { get; }
        internal long CurrentVersion { get; set; }
        internal string EvidenceSha256 { get; }
        internal WorkflowScreen Screen { get; }
        internal string CurrentStatus { get; set; }
        internal bool Visible { get; set; }
        internal OrderState Order { get; }

        /// <summary>
        /// Only version and orderVersion are overwritten with tracked values; every other field,
        /// including any status text, comes from the bundle element unchanged.
        /// </summary>
        internal JsonElement Render()
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(_original.GetRawText()) as System.Text.Json.Nodes.JsonObject
                ?? throw InvalidOverlay();
            node["version"] = CurrentVersion;
            node["orderVersion"] = Order.CurrentVersion;
            return JsonSerializer.SerializeToElement(node, WebJson);
        }
    }

    private enum WorkflowScreen { Kitchen, Delivery }

    /// <summary>
    /// Values read from one bundle element that qualifies for overlay.
    /// </summary>
    private readonly record struct ItemEvidence(string ItemId, long ItemVersion, string OrderId, long OrderVersion, string EvidenceSha256);
}
