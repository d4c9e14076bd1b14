/*
 * Replays locally recorded inventory changes onto cached inventory response bodies held as JSON,
 * and checks order-item lifecycle evidence against the overlay log. RegisterInventoryVersions
 * seeds the signed base versions from the ingredient, product-stock and order-lifecycle bodies.
 * ApplyInventory then finds the ingredient, product or variant row for each stock-mutation entry
 * and picks one of four outcomes: add the delta, raise only the version, skip, or rewrite the row
 * exactly. ApplyInventoryOrderLifecycle checks the current lifecycle row head, advances the
 * tracked version, applies each component's stock delta and then replaces or appends the lifecycle
 * row. These methods share the `_state` version map, so the order in which entries are applied
 * decides which base each later entry sees.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Inventory;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Pairs every "order-item-inventory" overlay entry with exactly one candidate in
    /// `_inventoryLifecycleEvidence` and succeeds only on a one-to-one match. On success,
    /// `evidence` holds the candidates in their own order, each carrying its matching overlay entry
    /// and terminal ack.
    /// </summary>
    private bool TryReadExactActiveLifecycleEvidence(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        out ImmutableArray<LifecycleEvidenceCandidate> evidence
    )
    {
        // Assigned first so that every early `return false` leaves the out value as an empty
        // array.
        evidence = ImmutableArray<LifecycleEvidenceCandidate>.Empty;
        var lifecycleEntries = entries
            .Where(entry => string.Equals(
                entry.AggregateType,
                "order-item-inventory",
                StringComparison.Ordinal
            ))
            .ToArray();
        // This is a quick rejection on count. For example, three lifecycle entries against two
        // candidates fail here before any key is built.
        if (lifecycleEntries.Length != _inventoryLifecycleEvidence.Length)
            return false;
        // Indexes the entries by key. `TryAdd` fails on a repeated key, so two entries with the
        // same key reject the whole set.
        var evidenceByKey = new Dictionary<LifecycleEvidenceKey,
            HybridEdgeAggregateOverlayEntryV2>();
        foreach (var lifecycleEntry in lifecycleEntries)
        {
            // A single lifecycle entry with any other payload kind rejects every entry.
            if (!string.Equals(
                    lifecycleEntry.PayloadKind,
                    "pos-inventory-order-lifecycle-v2",
                    StringComparison.Ordinal
                )
                || !evidenceByKey.TryAdd(
                    LifecycleEvidenceKey.From(lifecycleEntry),
                    lifecycleEntry
                ))
                return false;
        }
        // Tracks the keys already claimed, so two candidates cannot both bind to the same entry.
        var consumedKeys = new HashSet<LifecycleEvidenceKey>();
        var builder = ImmutableArray.CreateBuilder<LifecycleEvidenceCandidate>(
            _inventoryLifecycleEvidence.Length
        );
        foreach (var candidate in _inventoryLifecycleEvidence)
        {
            // Null parts make the method return false instead of throwing.
            if (candidate is null || candidate.Entry is null || candidate.Overlay is null)
                return false;
            var key = LifecycleEvidenceKey.From(candidate.Entry);
            // A candidate passes only if its key is unused, the entry exists, every field matches,
            // the business matches, and the overlay agrees with the entry's versions and command.
            if (!consumedKeys.Add(key)
                || !evidenceByKey.TryGetValue(key, out var entry)
                || !SameLifecycleEntry(entry, candidate.Entry)
                || candidate.Overlay.BusinessId != _businessId
                || !MatchesInventoryLifecycleEntry(entry, candidate.Overlay))
                return false;
            builder.Add(new(entry, candidate.Overlay, candidate.TerminalAck));
        }
        // This confirms that every indexed entry was claimed by some candidate.
        if (consumedKeys.Count != lifecycleEntries.Length)
            return false;
        // `MoveToImmutable` requires the builder count to equal its capacity. The loop adds
        // exactly one item per candidate, so the two are equal here.
        evidence = builder.MoveToImmutable();
        return true;
    }
    /// <summary>
    /// Parses every row into a head. A non-object row, a row that cannot be parsed, or a repeated
    /// (order, item) pair fails the whole read and returns an empty array. Successful output is
    /// sorted ordinally by order id and then by item id, so the result does not depend on row
    /// order.
    /// </summary>
    private static bool TryReadExactStockLifecycleHeads(
        JsonArray rows,
        out ImmutableArray<StockLifecycleSourceHead> heads
    )
    {
        var byLifecycle = new Dictionary<LifecycleSourceKey, StockLifecycleSourceHead>();
        foreach (var row in rows)
        {
            if (row is not JsonObject value
                || !TryReadStockLifecycleHead(value, out var head)
                || !byLifecycle.TryAdd(
                    new(head.OrderStableSyncId, head.OrderItemStableSyncId),
                    head))
            {
                heads = ImmutableArray<StockLifecycleSourceHead>.Empty;
                return false;
            }
        }
        heads = byLifecycle.Values
            .OrderBy(value => value.OrderStableSyncId, StringComparer.Ordinal)
            .ThenBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        return true;
    }
    /// <summary>
    /// The three GUID fields, a positive `lifecycleVersion`, an `action` and a SHA-256
    /// `resultSha256` are required. `parentOperationStableSyncId` and `canonicalEffectSha256` are
    /// read as they are and may be null. `HasNoInventoryComponents` is true only when "components"
    /// is an array with zero elements; a missing or non-array value gives false.
    /// </summary>
    internal static bool TryReadStockLifecycleHead(
        JsonObject value,
        out StockLifecycleSourceHead head)
    {
        // This satisfies definite assignment. Callers must ignore `head` when the method returns
        // false.
        head = default!;
        // An `InvalidDataException` raised while reading the fields becomes a false result instead
        // of escaping to the caller.
        try
        {
            if (!TryGuid(value, "orderStableSyncId", out var orderStableSyncId)
                || !TryGuid(value, "orderItemStableSyncId", out var orderItemStableSyncId)
                || !TryGuid(value, "sourceOperationStableSyncId", out var operationId)
                || !TryPositiveInt64(value, "lifecycleVersion", out var version)
                || StringValue(value, "action") is not { } action
                || !IsBounded(action, 64)
                || StringValue(value, "resultSha256") is not { } resultSha
                || !IsSha256(resultSha)) return false;

            head = new(orderStableSyncId,
                orderItemStableSyncId,
                operationId,
                action,
                version,
                resultSha,
                StringValue(value, "parentOperationStableSyncId"),
                StringValue(value, "canonicalEffectSha256"),
                value["components"] is JsonArray { Count: 0 });
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
    /// <summary>
    /// Compares the two entries field by field. Strings use ordinal comparison and the hash fields
    /// go through `FixedSha`, so any difference in identity, sequence, versions, hashes or
    /// transport state makes the entries unequal.
    /// </summary>
    private static bool SameLifecycleEntry(
        HybridEdgeAggregateOverlayEntryV2 left,
        HybridEdgeAggregateOverlayEntryV2 right
    )
    {
        return string.Equals(left.OperationId, right.OperationId, StringComparison.Ordinal)
            && string.Equals(left.ReceiptId, right.ReceiptId, StringComparison.Ordinal)
            && left.LocalSequence == right.LocalSequence
            && left.BusinessId == right.BusinessId
            && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
            && string.Equals(left.AggregateType, right.AggregateType, StringComparison.Ordinal)
            && string.Equals(left.AggregateId, right.AggregateId, StringComparison.Ordinal)
            && string.Equals(left.CommandType, right.CommandType, StringComparison.Ordinal)
            && left.PreviousAggregateVersion == right.PreviousAggregateVersion
            && left.ResultingAggregateVersion == right.ResultingAggregateVersion
            && FixedSha(left.CommandSha256, right.CommandSha256)
            && FixedSha(left.ResultSha256, right.ResultSha256)
            && string.Equals(left.PayloadKind, right.PayloadKind, StringComparison.Ordinal)
            && FixedSha(left.PayloadSha256, right.PayloadSha256)
            && string.Equals(left.TransportState, right.TransportState, StringComparison.Ordinal);
    }
    /// <summary>
    /// True only when the entry is "acked" and its terminal ack names the same operation with an
    /// Applied or Replayed disposition. An ack for another operation, or any other disposition,
    /// gives false.
    /// </summary>
    private static bool HasProtectedAppliedAck(LifecycleEvidenceCandidate candidate)
    {
        return string.Equals(candidate.Entry.TransportState, "acked", StringComparison.Ordinal)
            && candidate.TerminalAck is { } ack
            && string.Equals(
                ack.OperationId,
                candidate.Entry.OperationId,
                StringComparison.Ordinal)
            && ack.Disposition is DraviLin.Edge.Contracts.Transport
                    .HybridEdgeCommandDispatchResponseDispositionV2.Applied
                or DraviLin.Edge.Contracts.Transport
                    .HybridEdgeCommandDispatchResponseDispositionV2.Replayed;
    }
    /// <summary>
    /// Requires the entry to still be unacknowledged ("pending", "dispatching" or "ack_uncertain").
    /// The head must also name this entry's operation as its parent and match the overlay's
    /// resulting lifecycle version and kernel result hash.
    /// </summary>
    private static bool HasExactPendingStockHead(
        LifecycleEvidenceCandidate candidate,
        StockLifecycleSourceHead head)
    {
        return candidate.Entry.TransportState is "pending" or "dispatching" or "ack_uncertain" &&
               candidate.Entry.OperationId == head.ParentOperationStableSyncId &&
               candidate.Overlay.ResultingLifecycleVersion == head.LifecycleVersion &&
               FixedSha(candidate.Overlay.KernelResultSha256, head.ResultSha256);
    }
    /// <summary>
    /// Order id, item id, source operation and action must match exactly before any version check
    /// is made.
    /// </summary>
    private static bool MatchesStockLifecycleHead(
        LifecycleEvidenceCandidate candidate,
        StockLifecycleSourceHead head)
    {
        var o = candidate.Overlay;
        if (!string.Equals(o.OrderStableSyncId, head.OrderStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(o.OrderItemStableSyncId, head.OrderItemStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(o.OperationStableSyncId, head.SourceOperationStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(o.Action, head.Action, StringComparison.Ordinal)) return false;
        // Direct match: for example, an overlay whose resulting version is 4 matches a head at
        // version 4 when the result hashes are equal.
        if (o.ResultingLifecycleVersion == head.LifecycleVersion &&
            FixedSha(o.KernelResultSha256, head.ResultSha256)) return true;
        // Fallback: the head must have this entry's operation as its parent and a valid canonical
        // effect hash. That hash must equal the one computed from this entry and overlay, or else
        // the head and every overlay component list (catalog, reservation and deltas) must be
        // empty.
        return candidate.Entry.OperationId == head.ParentOperationStableSyncId &&
               IsSha256(head.CanonicalEffectSha256) &&
               (FixedSha(
                    head.CanonicalEffectSha256,
                    HybridEdgePosInventoryLocalAvailabilityMaterializerV2
                        .ComputeCanonicalEffectSha256(candidate.Entry, o)) ||
                (head.HasNoInventoryComponents && o.Catalog.Components.IsEmpty &&
                 o.Reservation.Components.IsEmpty && o.ComponentDeltas.IsEmpty));
    }
    /// <summary>
    /// True only when coverage was recorded for this entry's key, the current row parses, the row's
    /// head compares equal to the recorded source head, and the row's order and item ids match the
    /// overlay.
    /// </summary>
    private bool HasStockCoveredLifecyclePrefix(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay,
        JsonObject current)
    {
        if (!_stockCoveredLifecycleEntries.TryGetValue(
                LifecycleEvidenceKey.From(entry),
                out var coverage) ||
            !TryReadStockLifecycleHead(current, out var currentHead) ||
            coverage.SourceHead != currentHead) return false;
        return string.Equals(
                   currentHead.OrderStableSyncId,
                   overlay.OrderStableSyncId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   currentHead.OrderItemStableSyncId,
                   overlay.OrderItemStableSyncId,
                   StringComparison.Ordinal);
    }
    /// <summary>
    /// Seeds signed versions for ingredients (`syncId` under "data"), products (`productSyncId`)
    /// and their variants (`variantSyncId`) as "inventory-item". Lifecycle rows are seeded as
    /// "order-item-inventory" from `lifecycleVersion`.
    /// </summary>
    private void RegisterInventoryVersions()
    {
        // A missing body, a missing array, or non-object items are skipped without error.
        var ingredients = TryObjectBody(IngredientsKey);
        if (ingredients?["data"] is JsonArray rows)
            foreach (var item in rows.OfType<JsonObject>())
                RegisterInventoryVersion(item, "syncId");
        var stocks = TryArrayBody(ProductStockKey);
        if (stocks is not null)
            foreach (var product in stocks.OfType<JsonObject>())
            {
                RegisterInventoryVersion(product, "productSyncId");
                if (product["variants"] is not JsonArray variants) continue;
                foreach (var variant in variants.OfType<JsonObject>())
                    RegisterInventoryVersion(variant, "variantSyncId");
            }
        var lifecycles = TryArrayBody(InventoryOrderLifecycleKey);
        // Lifecycle rows without a GUID item id or a positive version are skipped rather than
        // rejected.
        if (lifecycles is not null)
            foreach (var row in lifecycles.OfType<JsonObject>())
                if (TryGuid(row, "orderItemStableSyncId", out var stableId) &&
                    TryPositiveInt64(row, "lifecycleVersion", out var version))
                    RegisterVersion(
                        "order-item-inventory",
                        stableId,
                        version);
    }
    /// <summary>
    /// Registers a row only when it has both a GUID id under `idName` and a positive "version". Any
    /// other row is skipped.
    /// </summary>
    private void RegisterInventoryVersion(JsonObject item, string idName)
    {
        if (TryGuid(item, idName, out var stableId) &&
            TryPositiveInt64(item, "version", out var version))
            RegisterVersion("inventory-item", stableId, version);
    }
    /// <summary>
    /// Applies one stock-mutation entry to its row. The identity checks throw `InvalidOverlay`, and
    /// an unexpected base throws `BaseMismatch`.
    /// </summary>
    private void ApplyInventory(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryStockMutationOverlayV2 overlay)
    {
        if (entry.CommandType != "inventory.stock-mutation"
            || entry.AggregateType != "inventory-item"
            || entry.AggregateId != overlay.ItemStableSyncId
            || !MatchesEntry(entry,
                overlay.OperationId,
                overlay.ItemStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256))
            throw InvalidOverlay();
        var target = FindInventoryTarget(overlay);
        var currentVersion = RequirePositiveInt64(target, "version");
        var currentStock = DecimalValue(target, "stockQuantity");
        // For an acked entry with a cloud checkpoint, the check depends on coverage. If the signed
        // source version is covered by the checkpoint, the base already contains the mutation and
        // only the version is raised. Otherwise the delta is added on top of the current stock.
        if (entry.TransportState == "acked"
            && _inventoryStockCloudVersions.TryGetValue(
                entry.OperationId,
                out var checkpointVersion))
        {
            if (_signedSourceVersions.TryGetValue(
                    new("inventory-item", entry.AggregateId),
                    out var signedSourceVersion)
                && HybridEdgeInventoryStockCloudCoverageV1.Covers(
                    signedSourceVersion,
                    checkpointVersion))
                RaiseInventoryVersion(
                    entry,
                    target,
                    currentVersion,
                    overlay.ResultingVersion);
            else
                ApplyInventoryDelta(
                    entry,
                    overlay,
                    target,
                    currentVersion,
                    currentStock);
            return;
        }
        // For an unacked entry under isolation with a delta overlay, a base that has moved is
        // accepted by re-adding the delta. For example, StockBefore 10, AppliedDelta -2 and
        // current stock 7 give 5, instead of a "state-moved" failure.
        if (entry.TransportState != "acked"
            && _isolation != default
            && HybridEdgeInventoryStockCloudCoverageV1.IsDelta(overlay)
            && (currentVersion != overlay.PreviousVersion
                || currentStock != overlay.StockBefore))
        {
            ApplyInventoryDelta(
                entry,
                overlay,
                target,
                currentVersion,
                currentStock);
            return;
        }
        // An acked entry whose base is already past its resulting version has been superseded, so
        // nothing is written.
        if (entry.TransportState == "acked"
            && currentVersion > overlay.ResultingVersion)
            return;
        // With previous version 3 and resulting version 4, an acked entry facing version 4 counts
        // as complete, and the stock must equal StockAfter. In every other case the base must be
        // exactly version 3 with StockBefore.
        var complete = currentVersion == overlay.ResultingVersion
            && entry.TransportState == "acked";
        if (complete
            ? currentStock != overlay.StockAfter
            : currentVersion != overlay.PreviousVersion
                || currentStock != overlay.StockBefore)
            throw BaseMismatch(
                complete ? "acknowledged-state-differs" : "state-moved"
            );
        // When `AdvanceVersion` returns false, the row is left untouched.
        if (!AdvanceVersion(
                "inventory-item",
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState))
            return;
        target["version"] = overlay.ResultingVersion;
        target["stockQuantity"] = overlay.StockAfter;
        // The virtual quantity is mirrored only when the row already has it. It is never added.
        if (target.ContainsKey("virtualStockQuantity"))
            target["virtualStockQuantity"] = overlay.StockAfter;
        target["updatedAt"] = overlay.OccurredAtUtc.ToString("O");
        target["localOperational"] = BuildLocalOperationalBinding(entry);
        AppendInventoryMovementHistory(entry, overlay, target);
    }
    /// <summary>
    /// Adds `AppliedDelta` to the current stock instead of writing StockAfter. The version never
    /// goes down: current version 7 with resulting version 5 keeps 7. The tracked version is set in
    /// `_state` directly, without `AdvanceVersion`. A decimal overflow in the addition is not
    /// caught here.
    /// </summary>
    private void ApplyInventoryDelta(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryStockMutationOverlayV2 overlay,
        JsonObject target,
        long currentVersion,
        decimal currentStock)
    {
        var version = Math.Max(
            currentVersion,
            overlay.ResultingVersion);
        var stock = currentStock + overlay.AppliedDelta;
        _state = _state with
        {
            Versions = Versions.SetItem(
                new AggregateKey("inventory-item", entry.AggregateId),
                version)
        };
        target["version"] = version;
        target["stockQuantity"] = stock;
        if (target.ContainsKey("virtualStockQuantity"))
            target["virtualStockQuantity"] = stock;
        target["updatedAt"] = overlay.OccurredAtUtc.ToString("O");
        target["localOperational"] = BuildLocalOperationalBinding(entry);
        AppendInventoryMovementHistory(entry, overlay, target);
    }
    /// <summary>
    /// Only moves the version up and leaves stock unchanged. Version 5 with a local resulting
    /// version of 7 becomes 7, while version 8 stays as it is.
    /// </summary>
    private void RaiseInventoryVersion(
        HybridEdgeAggregateOverlayEntryV2 entry,
        JsonObject target,
        long version,
        long localResulting)
    {
        if (version >= localResulting)
            return;
        _state = _state with
        {
            Versions = Versions.SetItem(
                new AggregateKey("inventory-item", entry.AggregateId),
                localResulting)
        };
        target["version"] = localResulting;
    }
    /// <summary>
    /// Ingredients come from the ingredients body; products and variants come from the
    /// product-stock array. An unknown kind, or a variant without a parent id or "variants" array,
    /// throws `InvalidOverlay`. A missing row throws "base-missing".
    /// </summary>
    private JsonObject FindInventoryTarget(
        HybridEdgePosInventoryStockMutationOverlayV2 overlay)
    {
        if (overlay.ItemKind == "Ingredient")
        {
            var root = RequireObjectBody(IngredientsKey);
            // A missing or false "success" flag, or a missing "data" array, is treated as an
            // invalid overlay rather than a missing base.
            if (root["success"]?.GetValue<bool>() is not true
                || root["data"] is not JsonArray ingredients)
                throw InvalidOverlay();
            return FindByGuid(ingredients, "syncId", overlay.ItemStableSyncId)
                ?? throw BaseMismatch("base-missing");
        }
        var products = RequireArrayBody(ProductStockKey);
        if (overlay.ItemKind == "Product")
        {
            return FindByGuid(products, "productSyncId", overlay.ItemStableSyncId)
                ?? throw BaseMismatch("base-missing");
        }
        if (overlay.ItemKind != "ProductVariant"
            || overlay.ParentProductStableSyncId is null)
            throw InvalidOverlay();
        var parent = FindByGuid(
            products,
            "productSyncId",
            overlay.ParentProductStableSyncId
        ) ?? throw BaseMismatch("base-missing");
        var variants = parent["variants"] as JsonArray ?? throw InvalidOverlay();
        return FindByGuid(variants, "variantSyncId", overlay.ItemStableSyncId)
            ?? throw BaseMismatch("base-missing");
    }
    private void ApplyInventoryOrderLifecycle(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        if (entry.AggregateType != "order-item-inventory"
            || entry.AggregateId != overlay.OrderItemStableSyncId
            || !MatchesInventoryLifecycleEntry(entry, overlay))
            throw InvalidOverlay();
        var rows = RequireArrayBody(InventoryOrderLifecycleKey);
        // Maps each item id to its row and that row's position in `rows`. The position is used
        // below to replace the row in place.
        var rowsByItem = IndexStockLifecycleRows(rows);
        JsonObject? current = rowsByItem.TryGetValue(
            overlay.OrderItemStableSyncId,
            out var currentRow)
                ? currentRow.Row
                : null;
        // There is no row, yet the overlay expects an earlier version. This is accepted only when
        // a read scope exists, this entry comes after the scope's sequence, and the item is not
        // among the scope ids. The previous version is then registered as the base.
        if (current is null && overlay.PreviousLifecycleVersion != 0)
        {
            if (_stockLifecycleReadScope is null
                || entry.LocalSequence <= _stockLifecycleReadScope.LocalSequence
                || _stockLifecycleReadScopeIds!.Contains(
                    overlay.OrderItemStableSyncId))
                throw BaseMismatch(
                    "base-missing",
                    $"Stock lifecycle base missing: sequence={entry.LocalSequence}, previous={overlay.PreviousLifecycleVersion}.");
            RegisterVersion(
                entry.AggregateType,
                entry.AggregateId,
                overlay.PreviousLifecycleVersion);
        }
        if (current is not null)
        {
            var currentVersion = RequirePositiveInt64(
                current,
                "lifecycleVersion");
            var complete = currentVersion == overlay.ResultingLifecycleVersion
                && entry.TransportState == "acked";
            var stockCovered = HasStockCoveredLifecyclePrefix(
                entry,
                overlay,
                current);
            // The stock source already covers this entry, so the version and the row are both left
            // as they are.
            if (stockCovered)
                return;
            // When the current head passes `FollowsCoveredStockSource` for the overlay's previous
            // version, the version and source mismatches checked below are tolerated.
            var coveredByFreshSource =
                TryReadStockLifecycleHead(current, out var sourceHead)
                && FollowsCoveredStockSource(
                    sourceHead,
                    overlay.PreviousLifecycleVersion);
            // `&&` binds tighter than `||`. For example, current 5, previous 4, resulting 5 and
            // "pending" is not complete, and 5 differs from 4, so it throws "revision-moved"
            // unless the source covers it.
            if (complete && !coveredByFreshSource
                && (StringValue(current, "sourceOperationStableSyncId")
                        != overlay.OperationStableSyncId
                    || StringValue(current, "resultSha256")
                        != overlay.KernelResultSha256)
                || !complete && currentVersion != overlay.PreviousLifecycleVersion
                && !coveredByFreshSource)
                throw BaseMismatch(
                    complete ? "acknowledged-state-differs" : "revision-moved",
                    $"Stock lifecycle head mismatch: sequence={entry.LocalSequence}, current={currentVersion}, previous={overlay.PreviousLifecycleVersion}, resulting={overlay.ResultingLifecycleVersion}, transport={entry.TransportState}, covered={stockCovered}.");
            // The tracked version is reset to the overlay's previous version, which the check at
            // the top made equal to `entry.PreviousAggregateVersion`, before the advance.
            if (coveredByFreshSource
                && currentVersion != overlay.PreviousLifecycleVersion)
                _state = _state with
                {
                    Versions = Versions.SetItem(
                        new AggregateKey(entry.AggregateType, entry.AggregateId),
                        overlay.PreviousLifecycleVersion)
                };
        }
        // Passes whether the previous version is zero as an extra flag. A false result stops
        // processing before any stock or row is changed.
        if (!AdvanceVersion(
                entry.AggregateType,
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState,
                entry.PreviousAggregateVersion == 0,
                null))
            return;
        // Component stock moves first. If one of them throws, the lifecycle row is not replaced.
        ApplyInventoryOrderLifecycleStockDeltas(entry, overlay);
        var replacement = BuildInventoryOrderLifecycle(entry, overlay);
        if (current is null)
        {
            // The new row's index is recorded so later entries in the same pass can find it.
            var index = rows.Count;
            rows.Add(replacement);
            rowsByItem.Add(
                overlay.OrderItemStableSyncId,
                (replacement, index));
        }
        else
        {
            var (_, index) = currentRow;
            // The stored index must still point at the same row object. Otherwise the replacement
            // would overwrite another row.
            if (!ReferenceEquals(rows[index], current))
                throw InvalidOverlay(
                    new InvalidDataException(
                        $"Stock lifecycle row disappeared: sequence={entry.LocalSequence}."));
            rows[index] = replacement;
            rowsByItem[overlay.OrderItemStableSyncId] =
                (replacement, index);
        }
    }
    /// <summary>
    /// Both versions must match. A direct lifecycle command is checked with `MatchesEntry`. A
    /// listed order-side command must carry an operation id derived from the entry's operation, the
    /// item and the action; any other command type fails.
    /// </summary>
    private static bool MatchesInventoryLifecycleEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay
    )
    {
        if (entry.PreviousAggregateVersion != overlay.PreviousLifecycleVersion
            || entry.ResultingAggregateVersion != overlay.ResultingLifecycleVersion)
            return false;
        if (entry.CommandType == "inventory.order-stock-lifecycle")
        {
            return MatchesEntry(
                entry,
                overlay.OperationStableSyncId,
                overlay.OrderItemStableSyncId,
                overlay.PreviousLifecycleVersion,
                overlay.ResultingLifecycleVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256
            );
        }
        if (entry.CommandType is not "order.created" and not "kitchen.item-workflow"
            and not "delivery.lifecycle" and not "order.menu-amended"
            and not "order.item-cancelled" and not "order.refunded"
            and not "order.item-added" and not "order.item-quantity-updated"
            and not "order.item-options-replaced")
            return false;
        try
        {
            return string.Equals(
                DraviLin.Edge.Contracts.Transport
                    .HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
                        entry.OperationId,
                        overlay.OrderItemStableSyncId,
                        overlay.Action),
                overlay.OperationStableSyncId,
                StringComparison.Ordinal
            );
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
    private void ApplyInventoryOrderLifecycleStockDeltas(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        // Drops zero on-hand deltas and merges the rest per (kind, item) through
        // `BuildLifecycleStockDelta`. Items are then sorted by kind and ordinal id and copied to
        // an array before any row is changed.
        foreach (var delta in overlay.ComponentDeltas
                     .Where(value => value.OnHandDelta != 0)
                     .GroupBy(value => new LifecycleInventoryItemKey(
                         value.InventoryItemKind,
                         value.InventoryItemStableSyncId))
                     .Select(BuildLifecycleStockDelta)
                     .OrderBy(value => value.ItemKind)
                     .ThenBy(value => value.ItemStableSyncId, StringComparer.Ordinal)
                     .ToArray())
        {
            var target = FindInventoryLifecycleStockTarget(delta);
            var before = DecimalValue(target, "stockQuantity");
            decimal after;
            // A decimal overflow is reported as an invalid overlay.
            try { after = before + delta.OnHandDelta; }
            catch (OverflowException error)
            { throw InvalidOverlay(error); }
            // A result rejected by `IsLifecycleQuantity` means the base no longer supports the
            // change, so it throws "state-moved".
            if (!IsLifecycleQuantity(after))
                throw BaseMismatch("state-moved");
            target["stockQuantity"] = after;
            AdvanceInventoryItemVersion(target, delta.ItemStableSyncId);
            if (target.ContainsKey("virtualStockQuantity"))
                target["virtualStockQuantity"] = after;
            target["updatedAt"] = overlay.OccurredAtUtc.ToString("O");
            // The binding also records the lifecycle version and action that caused this stock
            // change.
            var binding = BuildLocalOperationalBinding(entry);
            binding["inventoryLifecycleVersion"] = overlay.ResultingLifecycleVersion;
            binding["inventoryLifecycleAction"] = overlay.Action;
            target["localOperational"] = binding;
            // The history reference is "operation:item". A negative delta is logged as consumption
            // or usage; a positive delta (zeros were filtered out) is logged as a return.
            AppendStockHistory(
                entry,
                delta.ItemKind.ToString(),
                target,
                overlay.OperationStableSyncId + ":" + delta.ItemStableSyncId,
                before,
                after,
                overlay.OccurredAtUtc,
                delta.OnHandDelta < 0 ? "OrderLifecycleConsume" : "Return",
                "Canonical order-item inventory lifecycle.",
                delta.OnHandDelta < 0 ? "Usage" : "Return"
            );
        }
    }
}
