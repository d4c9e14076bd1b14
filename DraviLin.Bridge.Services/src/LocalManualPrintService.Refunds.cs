/*
 * Builds the print work for a local order refund and reads an order's current receipt figures
 * after refunds. EnqueueAsync reads identity settings to decide whether a kitchen slip, a receipt
 * or both are wanted. When no routing is held it returns a notice side effect instead; otherwise
 * it prepares snapshots per route kind and wraps them in a refund print side effect.
 * ReadCurrentReceiptAsync joins the operational read view with pending refund overlays and the
 * payment ledger to work out the refunded total and the net paid amount.
 */
using System.Net.Http;
using System.Collections.Immutable;
using System.Buffers;
using System.Security;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.Bridge.EscPos;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
    /// <summary>
    /// Returns null when settings turn printing off, when neither print kind is wanted, or when no
    /// route yields a printer.
    /// </summary>
    private async Task<IHybridEdgeCommandJournalV2TransactionalSideEffect?> EnqueueAsync(
        LocalNodeDeviceLeaseValidationResult lease, HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation, CancellationToken ct)
    {
        await InitializeAsync(ct);
        var (businessId, nodeId) = Scope(lease);
        var settingsBundle = await BundleAsync(lease, "pos-identity-settings-read-v1", ct);
        // Settings are the body of the first response that holds "autoPrintReceipts". If the
        // bundle has no such response, settings stay null and the method carries on to the
        // no-settings path.
        var settings = Resource(settingsBundle, "responses")?["responses"] is JsonArray responses
            ? responses.OfType<JsonObject>()
                .Select(response => response["body"] as JsonObject)
                .FirstOrDefault(body => body?.ContainsKey("autoPrintReceipts") == true)
            : null;
        // Only settings that are present but lack a true "printerModuleEnabled" stop here; null
        // settings fall through.
        if (settings is not null && settings["printerModuleEnabled"]?.GetValue<bool>() != true)
            return null;
        // This flag comes from "autoPrintReceipts" and gates the RECEIPT kind below.
        var nativeKitchenRequested = settings?["autoPrintReceipts"]?.GetValue<bool>() == true;
        var kitchenCancelPrintRequested = settings?["kitchenModuleEnabled"]?.GetValue<bool>() == true &&
            settings!["printVoidedItems"]?.GetValue<bool>() == true;
        if (settings is not null && !nativeKitchenRequested && !kitchenCancelPrintRequested)
            return null;
        // Routing is read only when settings exist, so null settings always lead to the notice
        // side effect.
        var routesResource = settings is null ? null : await RoutingAsync(lease, ct);
        var read = await orders.ReadAsync(businessId, nodeId, command.AggregateId, cancellationToken: ct);
        var kernel = evaluation.Runtime.KernelResult;
        if (routesResource is null)
        {
            logger.LogWarning(
                "Local refund receipt not printed: this Bridge holds no print settings yet. OperationId={OperationId}", command.OperationId);
            return new RefundReceiptNoticeSideEffect(await CreateReceiptNoticeAsync(
                businessId, nodeId, command.OperationId, "order.refunded", read, kernel.RefundAmount, ct));
        }
        // Printing needs the order's current state, so a missing one is an error and not a skip.
        if (read.Current is null)
            throw new InvalidOperationException("refund_print_order_unavailable");
        var tenderRows = new JsonArray();
        // Allocations sharing a payment type merge into one negative row. For example, 3.00 and
        // 2.00 on one type give a single row with amount -5.00.
        foreach (var group in kernel.TenderAllocations.GroupBy(tender => tender.PaymentTypeStableSyncId))
        {
            var paymentPolicy = await orders.ReadPaymentPolicyAsync(
                businessId, nodeId, group.Key, cancellationToken: ct);
            tenderRows.Add(new JsonObject
            {
                ["amount"] = -group.Sum(tender => tender.AllocationAmount),
                ["method"] = paymentPolicy.Current?.PaymentTypePolicy.PaymentTypeName,
            });
        }
        // ToDictionary throws if two item returns share an item id.
        var details = new RefundPrintDetails(
            kernel.RefundAmount, evaluation.Runtime.Command.Reason,
            kernel.ItemReturns.ToDictionary(item => item.OrderItemStableSyncId, item => item.Quantity),
            tenderRows);
        var snapshots = new List<(string MediaType, byte[] Bytes)>();
        foreach (var kind in new[] { "KITCHEN", "RECEIPT" })
        {
            // A kitchen slip also needs at least one returned item quantity.
            if (kind == "KITCHEN" && (!kitchenCancelPrintRequested || details.Quantities.Count == 0) ||
                kind == "RECEIPT" && !nativeKitchenRequested)
            {
                continue;
            }
            var automaticRoutes = Routes(routesResource).Where(route =>
                string.Equals(Text(route, "kind"), kind, StringComparison.Ordinal)).ToArray();
            // Only routes whose "kind" matches exactly are passed in, and a route without
            // "targetPrinterName" skips that kind.
            var automaticRoute = AutomaticRoute(automaticRoutes, kind, businessId, command.OperationId);
            var targetPrinterName = Text(automaticRoute, "targetPrinterName");
            if (string.IsNullOrEmpty(targetPrinterName))
                continue;
            var request = new LocalManualPrintRequest(
                command.OperationId, command.AggregateId, kind,
                kind == "RECEIPT" ? targetPrinterName : null, false, null, null);
            var prepared = await PrepareAsync(
                lease, request, read, routesResource, ct, true, true, details, null);
            // The receipt copy count is clamped: 7 gives 5, 0 gives 1, and a missing value gives
            // 1.
            var copyCount = kind == "RECEIPT"
                ? Math.Clamp(settings?["receiptCopies"]?.GetValue<int>() ?? 1, 1, 5)
                : 1;
            // The same prepared snapshots are appended once per copy.
            for (var index = 0; index < copyCount; index++)
                snapshots.AddRange(prepared);
        }
        return snapshots.Count == 0 ? null : new RefundPrintSideEffect(command, snapshots, logger);
    }

    private async Task<ReceiptCurrentRead?> ReadCurrentReceiptAsync(
        LocalNodeDeviceLeaseValidationResult lease, LocalCurrentOrderReadResult current, CancellationToken ct)
    {
        // Without an operational reader there is no current receipt read.
        if (operationalOrders is not { } reader) return null;
        var result = await reader.ReadCurrentByStableIdAsync(
            lease, includeDurableCommit: true, current.Key.OrderStableSyncId, ct);
        var view = result.View?.Orders.FirstOrDefault();
        // A view older than the local revision is treated as unavailable.
        if (view is null || view.AggregateVersion < current.Current.Revision) return null;
        var snapshot = view.Snapshot;
        // Only refunds with status "Completed" count, and a missing metadata block counts as 0.
        var refunded = view.CanonicalTerminalMetadata?.Refunds
            .Where(row => row.Status == "Completed").Sum(row => row.Amount) ?? 0m;
        if (overlayReader is not null && snapshot.HasRefundHistory)
        {
            // Guid.Parse throws if the user id is not a GUID, and RoleVersion must be set.
            var principal = new HybridEdgeOperationalReadPrincipalCacheScopeV1(
                EdgeUserScopeV1.ComputeSha256(Guid.Parse(lease.UserId)),
                lease.RoleVersion!.Value,
                lease.DeviceId);
            var overlays = await overlayReader.ReadCurrentLocalOrderOverlaySetForStableIdAsync(
                current.Key.BusinessId, current.Key.NodeId, current.Key.OrderStableSyncId, principal, ct);
            foreach (var overlay in overlays.Overlays.AggregateEntries.Where(entry =>
                entry.OperationKind == DraviLin.Edge.Contracts.Bundles.HybridEdgePosOrderRefundOperationV2.OperationKind &&
                entry.Status == HybridEdgeAggregateOverlayEntryV2.PendingStatus))
            {
                var payload = overlay.GetCanonicalPayloadJsonUtf8();
                // The payload buffer is zeroed whether or not parsing succeeds.
                try
                {
                    var parsed = HybridEdgePosOrderRefundOverlayV2.Parse(payload);
                    // Overlays newer than the view are ignored. The larger of the two ledger
                    // figures is kept rather than summed.
                    if (parsed.ResultingVersion <= view.AggregateVersion)
                        refunded = Math.Max(refunded, parsed.ResultingLedgerReturned);
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
        }
        // A refunded status with no refunded amount found means the receipt cannot be built.
        if (snapshot.Status is "Refunded" or "PartiallyRefunded" && refunded <= 0m)
            throw new InvalidOperationException("manual_print_refund_details_unavailable");
        var netPaid = snapshot.AmountPaid;
        // Ledger capture replaces AmountPaid only when every capture is non-negative and the total
        // matches either the gross or the refund-netted amount. For example, captured 50, refunded
        // 10 and AmountPaid 40 give netPaid 50, which prints as 40 net.
        if (current.PaymentLedgerState == LocalCurrentOrderFactState.Known &&
            !current.PaymentLedger.IsDefaultOrEmpty &&
            current.PaymentLedger.All(payment => payment.Captured >= 0m))
        {
            var tenderCapture = current.PaymentLedger.Sum(payment => payment.Captured!.Value);
            if (tenderCapture == snapshot.AmountPaid || tenderCapture - refunded == snapshot.AmountPaid)
                netPaid = tenderCapture;
        }
        // The view's snapshot figures overwrite the local read, and the order number falls back
        // from the view to the metadata to the local value.
        var adjusted = current with
        {
            Current = current.Current with
            {
                Revision = snapshot.Version,
                Status = snapshot.Status,
                TotalAmount = snapshot.TotalAmount,
                DiscountAmount = snapshot.DiscountAmount,
                TaxAmount = snapshot.TaxAmount,
                FinalAmount = snapshot.FinalAmount,
                AmountPaid = netPaid,
                AmountDue = snapshot.AmountDue,
                TableStableSyncId = snapshot.TableStableSyncId
            },
            LocalOrderNumber = view.OrderNumber ?? view.CanonicalTerminalMetadata?.OrderNumber ?? current.LocalOrderNumber
        };
        logger.LogInformation("Local receipt current read. OrderSyncId={OrderSyncId}, Version={Version}, Refunded={Refunded}, NetPaid={NetPaid}",
            snapshot.OrderStableSyncId, snapshot.Version, refunded, Math.Max(0m, netPaid - refunded));
        // Net paid is floored at zero so that a refund larger than the payment never prints a
        // negative amount.
        return new ReceiptCurrentRead(adjusted, refunded, Math.Max(0m, netPaid - refunded));
    }
}
