/*
 * Replays locally acknowledged purchase-document postings and order refunds onto the cached
 * offline read responses, so those responses match what the device has already done.
 * ApplyPurchaseDocumentInventory checks a posting overlay against its journal entry and skips it
 * if the hosted receipts already contain it. Otherwise it updates the purchase catalog through
 * ApplyPurchaseDocumentState, then inventory stock, stock history and cost heads, and finally
 * recomputes variant-based product totals. RefreshPurchaseCatalogStocks copies inventory stock and
 * cost back into the purchase catalog sources and rebuilds its cost rows. ApplyOrderRefund checks
 * a refund entry, advances the order version and projects the refund onto the floor board or the
 * payment state, depending on _bundleType.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.PosKernel;
using DraviLin.Shared.Purchasing;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Copies the provenance fields, including the three SHA-256 hashes and the transport state,
    /// into a fresh object that is stored under "localOperational" on each row this file changes,
    /// so the row can be traced back to the local operation.
    /// </summary>
    private static JsonObject BuildLocalOperationalBinding(
        HybridEdgeLocalOperationalOrderProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(provenance);
        return new JsonObject
        {
            ["authority"] = provenance.Authority,
            ["operationId"] = provenance.OperationId,
            ["receiptId"] = provenance.ReceiptId,
            ["localSequence"] = provenance.LocalSequence,
            ["payloadKind"] = provenance.PayloadKind,
            ["payloadSha256"] = provenance.PayloadSha256,
            ["commandSha256"] = provenance.CommandSha256,
            ["resultSha256"] = provenance.ResultSha256,
            ["transportState"] = provenance.TransportState,
        };
    }

    private void ApplyPurchaseDocumentInventory(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePurchaseDocumentPostingOverlayV1 overlay)
    {
        // The journal entry and the overlay must agree on every identity field. The aggregate id
        // is the document id in "D" format, the operation id is the posting id, and the version
        // must step by exactly one: PreviousRevision 4 requires versions 4 and 5. The result hash
        // is recomputed from the overlay's canonical result, and any disagreement counts as a
        // malformed overlay rather than a base mismatch.
        if (entry.BusinessId != overlay.BusinessId
            || entry.AggregateId != overlay.DocumentId.ToString("D")
            || entry.AggregateType != "purchase-document"
            || entry.CommandType != "purchase-document.post"
            || entry.OperationId != overlay.Calculation.PostingId.ToString("D")
            || entry.PreviousAggregateVersion != overlay.PreviousRevision
            || entry.ResultingAggregateVersion != overlay.PreviousRevision + 1L
            || entry.CommandSha256 != overlay.CommandSha256
            || entry.ResultSha256 != overlay.GetCanonicalResult().Sha256)
        {
            throw InvalidOverlay();
        }

        // Take(2) is enough to tell the cases apart: two receipts with this operation id are a
        // duplicate and invalid, and one means the hosted baseline already contains this posting.
        var receiptProjection = RequireObjectBody("GET /api/v1/inventory/purchase-receipts");
        var effectMatches = ((receiptProjection["receipts"] as JsonArray) ?? throw InvalidOverlay())
            .OfType<JsonObject>()
            .Where(receipt => receipt["operationId"]?.GetValue<string>() == entry.OperationId)
            .Take(2)
            .ToArray();
        if (effectMatches.Length > 1)
        {
            throw InvalidOverlay();
        }

        if (effectMatches.Length == 1)
        {
            // A receipt that is already hosted must carry the same effects hash as the local
            // calculation. When the hashes match, the method returns without reapplying, so stock
            // is not counted twice.
            if (effectMatches[0]["effectsSha256"]?.GetValue<string>()
                != overlay.Calculation.EffectsSha256)
            {
                throw BaseMismatch("acknowledged-state-differs");
            }
            return;
        }

        // Because document state is applied first, a revision or balance mismatch there throws
        // before any inventory row has been modified.
        ApplyPurchaseDocumentState(overlay);
        // A missing costsVisible flag is invalid; when the flag is false, cost fields and cost
        // heads are left unchanged for every source.
        var costsVisible = (receiptProjection["costsVisible"] ?? throw InvalidOverlay())
            .GetValue<bool>();
        var heads = receiptProjection["costHeads"] as JsonArray
            ?? throw InvalidOverlay();
        // Collects the ids of changed variants, so that parent product totals can be recomputed
        // after all sources are applied.
        HashSet<string> changedVariants = new(StringComparer.Ordinal);
        foreach (var source in overlay.Calculation.Sources)
        {
            // NonStock and any unknown kind have no inventory row, so they are rejected.
            var kind = source.StockKind switch
            {
                PurchaseStockKind.Ingredient => PosInventoryItemKind.Ingredient,
                PurchaseStockKind.Product => PosInventoryItemKind.Product,
                PurchaseStockKind.ProductVariant => PosInventoryItemKind.ProductVariant,
                _ => throw InvalidOverlay(),
            };
            var sourceId = source.StockSourceId.ToString("D");
            var target = FindInventoryLifecycleStockTarget(new LifecycleStockDelta(
                kind,
                sourceId,
                source.BaseUnitId.ToString("D"),
                source.QuantityDelta));
            // The new quantity is the current stock plus the source delta, for example 10 + (-3) =
            // 7. If IsLifecycleQuantity rejects the result, the hosted baseline has drifted from
            // the local facts and a base mismatch is raised.
            var resulting = DecimalValue(target, "stockQuantity") + source.QuantityDelta;
            if (!IsLifecycleQuantity(resulting))
            {
                throw BaseMismatch("state-moved");
            }
            target["stockQuantity"] = resulting;
            AdvanceInventoryItemVersion(target, sourceId);
            // virtualStockQuantity is overwritten only on rows that already have it, so rows
            // without the field do not gain one.
            if (target.ContainsKey("virtualStockQuantity"))
            {
                target["virtualStockQuantity"] = resulting;
            }

            target["updatedAt"] = overlay.PostedAt.ToString("O");
            target["localOperational"] = BuildLocalOperationalBinding(entry);
            // The history key joins the operation id and the source id, so each source of one
            // posting gets its own entry. The prior quantity is recovered as resulting minus
            // delta. Corrections are recorded with the correction and "Adjustment" labels,
            // ordinary postings with the purchase labels.
            AppendStockHistory(
                entry,
                kind.ToString(),
                target,
                entry.OperationId + ":" + sourceId,
                resulting - source.QuantityDelta,
                resulting,
                overlay.PostedAt,
                overlay.Document.IsCorrection
                    ? "PurchaseDocumentCorrection"
                    : "PurchaseDocument",
                "Alış belgesi " + overlay.Document.DocumentNumber,
                overlay.Document.IsCorrection ? "Adjustment" : "Purchase");
            if (source.StockKind == PurchaseStockKind.ProductVariant)
            {
                changedVariants.Add(sourceId);
            }

            if (!costsVisible)
            {
                continue;
            }
            // Cost heads are matched on the stock kind name and the source id; two heads for the
            // same pair are invalid.
            var headMatches = heads.OfType<JsonObject>()
                .Where(head => head["stockKind"]?.GetValue<string>() == source.StockKind.ToString()
                    && head["stockSourceId"]?.GetValue<string>() == sourceId)
                .Take(2).ToArray();
            if (headMatches.Length > 1)
            {
                throw InvalidOverlay();
            }
            var head = headMatches.SingleOrDefault();
            // The latest receipt wins. The cost is overwritten when no head exists or when the
            // head's receivedAt is not later than this overlay's ReceivedAt, so an equal timestamp
            // also overwrites, while a head that is already newer keeps its cost.
            if (head is null || head["receivedAt"]!.GetValue<DateTimeOffset>() <= overlay.ReceivedAt)
            {
                // Ingredients keep their cost in costPerUnit, products and variants in costPrice.
                // Rounding is to two places away from zero, so 12.345 becomes 12.35.
                target[source.StockKind == PurchaseStockKind.Ingredient
                    ? "costPerUnit"
                    : "costPrice"] = decimal.Round(
                        source.UnitCost,
                        2,
                        MidpointRounding.AwayFromZero);
                // A new head is appended to the shared array, so later sources and later overlays
                // see this receipt time.
                if (head is null)
                {
                    head = new JsonObject
                    {
                        ["stockKind"] = source.StockKind.ToString(),
                        ["stockSourceId"] = sourceId,
                    };
                    heads.Add(head);
                }
                head["receivedAt"] = overlay.ReceivedAt.ToString("O");
            }
        }

        // Recomputes parent product stock for products that own at least one variant changed
        // above.
        foreach (var product in RequireArrayBody(ProductStockKey).OfType<JsonObject>())
        {
            var variants = (product["variants"] as JsonArray
                ?? throw InvalidOverlay()).OfType<JsonObject>().ToArray();
            if (!variants.Any(variant => changedVariants.Contains(
                variant["variantSyncId"]?.GetValue<string>() ?? "")))
            {
                continue;
            }
            var active = variants.Where(variant => BoolValue(variant, "isActive")).ToArray();
            // Every active variant must state usesProductStock explicitly, and a null value is
            // invalid. If any active variant draws on shared product stock, the product total is
            // left as it is and not summed.
            if (active.Any(variant => !NullableBoolValue(variant, "usesProductStock")
                .HasValue))
            {
                throw InvalidOverlay();
            }
            if (active.Any(variant => NullableBoolValue(variant, "usesProductStock")
                .GetValueOrDefault()))
            {
                continue;
            }
            // Otherwise the product quantity is the sum of its active variants only, for example 4
            // + 6 = 10, with inactive variants excluded.
            var resulting = active.Sum(variant => DecimalValue(variant, "stockQuantity"));
            if (!IsLifecycleQuantity(resulting))
            {
                throw BaseMismatch("state-moved");
            }
            // The item version advances only when the total actually changes, but quantity,
            // virtual quantity and binding are written either way.
            if (DecimalValue(product, "stockQuantity") != resulting)
            {
                AdvanceInventoryItemVersion(
                    product,
                    RequireGuid(product, "productSyncId"));
            }
            product["stockQuantity"] = resulting;
            product["virtualStockQuantity"] = resulting;
            product["localOperational"] = BuildLocalOperationalBinding(entry);
        }
    }

    /// <summary>
    /// Does nothing when the purchase catalog response is not cached; otherwise rebuilds the
    /// document's state at PreviousRevision + 1 and writes it back into the catalog.
    /// </summary>
    private void ApplyPurchaseDocumentState(
        HybridEdgePurchaseDocumentPostingOverlayV1 overlay)
    {
        if (!Responses.ContainsKey(PurchaseCatalogKey))
        {
            return;
        }
        var projection = RequireObjectBody(PurchaseCatalogKey);
        var catalog = projection.Deserialize<PurchaseDocumentCatalog>(WebJson)
            ?? throw InvalidOverlay();
        // A document missing from the catalog counts as revision 0, so its first posting must
        // carry PreviousRevision 0.
        var existing = catalog.Documents.SingleOrDefault(
            document => document.Id == overlay.DocumentId);
        if ((existing?.Revision ?? 0L) != overlay.PreviousRevision)
        {
            throw BaseMismatch("revision-moved");
        }
        // Recalculates the document from its own input; the lines, keyed by id, supply the
        // corrected base quantity and cost of each line.
        var calculation = PurchaseDocumentCalculator.Calculate(overlay.Document.Calculation);
        if (!calculation.IsValid)
        {
            throw InvalidOverlay();
        }

        var corrected = calculation.Lines.ToDictionary(line => line.Id);
        // Existing balances are reused. A new document gets balances seeded only from stock lines,
        // with zero posted quantity and cost, so an effect on a non-stock line fails the lookup
        // below as state-moved.
        var balances = existing?.Balances.ToDictionary(balance => balance.LineId)
            ?? overlay.Document.Calculation.Lines
                .Where(line => line.StockKind != PurchaseStockKind.NonStock)
                .ToDictionary(
                    line => line.Id,
                    line => new PurchaseDocumentReceiptBalance(
                        line.Id,
                        corrected[line.Id].BaseQuantity,
                        decimal.Zero,
                        corrected[line.Id].BaseCurrencyCost,
                        decimal.Zero));
        foreach (var effect in overlay.Calculation.Lines)
        {
            if (!balances.TryGetValue(effect.LineId, out var balance))
            {
                throw BaseMismatch("state-moved");
            }
            var posted = balance.PostedBaseQuantity + effect.QuantityDelta;
            var cost = balance.PostedCost + effect.CostDelta;
            // For a correction, each line's limits are first replaced by the corrected values, so
            // the posted totals are checked against the corrected document.
            if (overlay.Document.IsCorrection)
            {
                balance = balance with
                {
                    BaseQuantity = corrected[effect.LineId].BaseQuantity,
                    BaseCurrencyCost = corrected[effect.LineId].BaseCurrencyCost,
                };
            }
            // Posted totals may never exceed the line's limits: with base 10, already posted 8 and
            // a delta of 3, the posted total is 11 > 10, which is a mismatch.
            if (posted > balance.BaseQuantity || cost > balance.BaseCurrencyCost)
            {
                throw BaseMismatch("state-moved");
            }
            balances[effect.LineId] = balance with { PostedBaseQuantity = posted, PostedCost = cost };
        }

        // The document key is derived from the identity fields and the document year. The supplier
        // name comes from the existing state, else from the catalog supplier, else from the
        // trimmed overlay name, else empty. The stored document expects the new revision and is no
        // longer marked as a correction.
        var state = new PurchaseDocumentState(
            overlay.DocumentId,
            overlay.PreviousRevision + 1L,
            overlay.Calculation.Status,
            PurchaseDocumentIdentity.GetDocumentKey(
                catalog.BusinessId,
                overlay.Document.SupplierId,
                overlay.Document.DocumentType,
                overlay.Document.DocumentNumber,
                overlay.Document.DocumentDate.Year,
                overlay.Document.ElectronicDocumentId,
                overlay.Document.SupplierName),
            existing?.SupplierName
                ?? catalog.Suppliers.SingleOrDefault(supplier =>
                    supplier.Id == overlay.Document.SupplierId)?.Name
                ?? overlay.Document.SupplierName?.Trim() ?? string.Empty,
            overlay.Document with
            {
                ExpectedRevision = overlay.PreviousRevision + 1L,
                IsCorrection = false,
            },
            balances.Values.ToArray(),
            overlay.ReceivedAt);
        // Replaces any earlier entry for this id and sorts by id, so the list order does not
        // depend on whether the document existed before.
        projection["documents"] = JsonSerializer.SerializeToNode(
            catalog.Documents.Where(document => document.Id != state.Id).Append(state)
                .OrderBy(document => document.Id).ToArray(),
            WebJson);

        // Cost history grows only when the catalog has a cost context, by one row per source. A
        // correction is labelled a quantity correction if any line changes quantity and a cost
        // correction otherwise; other postings are labelled "Receive".
        if (catalog.CostContext is { } context)
        {
            var history = context.History.Concat(overlay.Calculation.Sources.Select(
                source => new PurchaseCostHistory(
                    overlay.DocumentId,
                    overlay.Document.DocumentNumber,
                    overlay.Document.SupplierId,
                    overlay.Document.IsCorrection
                        ? overlay.Calculation.Lines.Any(line => line.QuantityDelta != decimal.Zero)
                            ? "QuantityCorrection"
                            : "CostCorrection"
                        : "Receive",
                    source.StockKind,
                    source.StockSourceId,
                    source.BaseUnitId,
                    source.UnitCost,
                    source.QuantityDelta,
                    overlay.ReceivedAt,
                    overlay.PostedAt,
                    overlay.Document.Calculation.IncludeTaxInCost))).ToArray();
            projection["costContext"] = JsonSerializer.SerializeToNode(
                context with { History = history },
                WebJson);
        }
    }

    private void RefreshPurchaseCatalogStocks()
    {
        // Runs only for the stock bundle and only when the purchase catalog response is cached.
        if (_bundleType != StockBundle || !Responses.ContainsKey(PurchaseCatalogKey))
        {
            return;
        }
        var projection = RequireObjectBody(PurchaseCatalogKey);
        foreach (var source in ((projection["sources"] as JsonArray)
            ?? throw InvalidOverlay()).OfType<JsonObject>())
        {
            var kind = Enum.Parse<PurchaseStockKind>(source["kind"]!.GetValue<string>());
            // Skips sources without a single stock row of their own: inactive, untracked, unitless
            // or recipe-based sources, variants whose usesProductStock is not explicitly false,
            // and products with variants that do not share stock.
            if (source["isActive"]?.GetValue<bool>() != true
                || source["stockTrackingEnabled"]?.GetValue<bool>() != true
                || source["unitId"] is null
                || source["hasRecipe"]?.GetValue<bool>() == true
                || (kind == PurchaseStockKind.ProductVariant
                    && source["usesProductStock"]?.GetValue<bool>() != false)
                || (kind == PurchaseStockKind.Product
                    && source["hasVariants"]?.GetValue<bool>() == true
                    && source["hasSharedVariantStock"]?.GetValue<bool>() != true))
            {
                continue;
            }
            JsonObject target;
            try
            {
                // A zero delta makes this call a lookup of the inventory row only.
                target = FindInventoryLifecycleStockTarget(new LifecycleStockDelta(
                    Enum.Parse<PosInventoryItemKind>(kind.ToString()),
                    source["id"]!.GetValue<string>(),
                    source["unitId"]!.GetValue<string>(),
                    decimal.Zero));
            }
            // Isolate only a projection whose own acknowledged local facts have
            // moved beyond the hosted baseline; reject all other invalid state.
            catch (InvalidDataException exception)
                when (_isolateFaults
                    && HybridEdgeOfflineReadBaseMismatchV1.TryGetReason(
                        exception,
                        out var reason))
            {
                // With isolation on, a base mismatch is recorded with the source id and its
                // reason, and only that source is skipped; the loop goes on with the rest.
                _isolated.Add(new HybridEdgeOfflineReadIsolationV1(
                    "purchase-stock",
                    source["id"]?.GetValue<string>() ?? string.Empty,
                    reason));
                continue;
            }
            // DeepClone is needed because a JsonNode can belong to only one parent, and attaching
            // the inventory node directly would throw.
            source["stockQuantity"] = target["stockQuantity"]?.DeepClone();
            source["unitCost"] = target[kind == PurchaseStockKind.Ingredient
                ? "costPerUnit"
                : "costPrice"]?.DeepClone();
        }

        // The updated projection is turned back into the catalog model, and its CostRows are
        // written out, so the cost rows follow the refreshed sources.
        var state = JsonSerializer.Deserialize<PurchaseDocumentCatalog>(projection, WebJson)
            ?? throw InvalidOverlay();
        projection["costRows"] = JsonSerializer.SerializeToNode(
            state.CostRows,
            WebJson);
    }

    private void ApplyOrderRefund(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosOrderRefundOverlayV2 overlay)
    {
        // Besides the command and aggregate type, MatchesEntry checks the operation id, order id,
        // versions and both hashes against the overlay.
        if (entry.CommandType != "order.refunded"
            || entry.AggregateType != "order"
            || !MatchesEntry(
                entry,
                overlay.OperationId,
                overlay.OrderStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256))
        {
            throw InvalidOverlay();
        }

        // When either check returns true, the refund is not projected at all.
        if (OmitVerifiedOutOfScopeFloorFinancialEntry(entry)
            || IsAcknowledgedRefundOutsideFloorSourceCandidate(entry))
        {
            return;
        }

        // The payment base is restored before the version check, so this step runs even when
        // AdvanceVersion returns false and nothing else is projected.
        RestoreLocalCurrentRefundPaymentBase(overlay);
        if (!AdvanceVersion(
                "order",
                overlay.OrderStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                entry.TransportState,
                restoreSupersededCurrent: false))
        {
            return;
        }

        // Only the floor bundle and the payment-state bundle project refunds; other bundles just
        // take the version step.
        if (_bundleType == FloorBundle)
        {
            ProjectRefundedFloorOrder(entry, overlay);
            return;
        }
        if (_bundleType == PaymentStateBundle)
        {
            ProjectRefundedPayments(entry, overlay);
        }
    }

    private void ProjectRefundedFloorOrder(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosOrderRefundOverlayV2 overlay)
    {
        // An order that is not on the board leaves the board and the workflow unchanged.
        var order = FindBoardOrder(overlay.OrderStableSyncId);
        if (order is null)
        {
            return;
        }
        order["status"] = overlay.ResultingOrderStatus;
        order["version"] = overlay.ResultingVersion;
        order["amountDue"] = overlay.ResultingAmountDue;
        order["changeAmount"] = overlay.ResultingChangeAmount;
        order["refundDueAmount"] = overlay.ResultingRefundDueAmount;
        order["refundReason"] = overlay.Reason;
        order["localRefundAmount"] = overlay.RefundAmount;
        order["localOperational"] = BuildLocalOperationalBinding(entry);
        // A "Refunded" status tombstones the order as refunded, and a "Cancelled" status does so
        // as cancelled only for the "cancellation-excess" selection. Any other status keeps the
        // order on the board and refreshes its table.
        var tombstoneReason = overlay.ResultingOrderStatus switch
        {
            "Cancelled" when overlay.SelectionKind == "cancellation-excess" => "cancelled",
            "Refunded" => "refunded",
            _ => null,
        };
        if (tombstoneReason is not null)
        {
            // The table is released while the order object is still at hand, before the order
            // leaves the board and its tombstone is recorded.
            ReleaseTableForOrder(order);
            RemoveBoardOrder(overlay.OrderStableSyncId);
            AddTombstone("order", overlay.OrderStableSyncId, tombstoneReason, entry);
        }
        else
        {
            RefreshTableForOrder(order);
        }
        // The workflow row gets the new version, status and binding in both branches.
        UpdateWorkflowOrder(overlay.OrderStableSyncId, workflow =>
        {
            workflow["orderVersion"] = overlay.ResultingVersion;
            workflow["status"] = overlay.ResultingOrderStatus;
            workflow["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }
}
