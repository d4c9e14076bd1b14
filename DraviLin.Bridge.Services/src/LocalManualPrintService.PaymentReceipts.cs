/*
 * Builds the automatic payment receipt and the printing bookkeeping around it.
 * AttachPaymentReceiptAsync reads the identity settings and routing bundles, picks one receipt
 * route through AutomaticRoute, prepares a print plan, records an audit entry per planned job, and
 * wraps the payment in a side effect that carries the plan once per copy. When settings or routing
 * are absent, PaymentReceiptNoticeAsync and CreateReceiptNoticeAsync attach a receipt notice
 * instead. ReceiptPaymentsAsync turns the payment and refund ledgers into receipt payment lines.
 * The SQLite helpers write marker and manual-kitchen-paper rows into local_node_metadata inside
 * the caller's transaction, and SettleCoveredKitchenJobsAsync consumes the _settlements watch kept
 * per manual operation.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
    /// <summary>
    /// The day-report check runs first and wins over Kind. KITCHEN is split by title, and any title
    /// value not listed gives plain "kitchen". RECEIPT gives "adisyon", and every other kind is
    /// returned as it stands; for example Kind "KITCHEN" with title Reprint gives
    /// "kitchen-reprint".
    /// </summary>
    internal static string ManualPrintKindLabel(LocalManualPrintRequest request, KitchenPaperTitle? kitchenTitle)
    {
        return IsDayReportRequest(request) ? "day-report"
            : request.Kind == "KITCHEN" ? kitchenTitle switch
            {
                KitchenPaperTitle.Copy => "kitchen-copy",
                KitchenPaperTitle.Reprint => "kitchen-reprint",
                KitchenPaperTitle.None => "kitchen-first",
                _ => "kitchen"
            }
            : request.Kind == "RECEIPT" ? "adisyon"
            : request.Kind!;
    }

    /// <summary>
    /// None and any value not listed map to "none"; only Copy and Reprint map to the title
    /// constants.
    /// </summary>
    internal static string TitleLabel(KitchenPaperTitle title)
    {
        return title switch
        {
            KitchenPaperTitle.Copy => KitchenCopyTitle,
            KitchenPaperTitle.Reprint => KitchenReprintTitle,
            _ => "none"
        };
    }

    /// <summary>
    /// Routes are sorted by numeric printerId, ascending, and routes without a readable long id
    /// sort last. The first route flagged isDefault wins, otherwise the first by id; an empty array
    /// gives null. For example, ids 7 (default) and 3 give 7, while 7 and 3 with no default give 3.
    /// The sort is stable, so routes with equal ids keep their input order.
    /// </summary>
    private JsonObject AutomaticRoute(JsonObject[] routes, string kind, int businessId, string operationId)
    {
        var byPriority = routes.OrderBy(route => route["printerId"] is JsonValue value && value.TryGetValue(out long id) ? id : long.MaxValue).ToArray();
        var preferred = byPriority.Where(route => route["isDefault"]?.GetValue<bool>() == true).ToArray();
        var route = preferred.FirstOrDefault() ?? byPriority.FirstOrDefault();
        // The warning fires only for RECEIPT kinds with at least two routes and a default count
        // other than exactly one. When there are two or more defaults, the chosen route is the
        // default with the lowest id.
        if (route is not null && kind == "RECEIPT" && byPriority.Length > 1 && preferred.Length != 1)
        {
            // With several receipt printers and no single default, the first one by printer id is used;
            // the warning makes that choice diagnosable when the paper does not show up where expected.
            logger.LogWarning("An automatic receipt printed on a fallback receipt printer. Kind={Kind}, Reason={Reason}, Subject={Subject}, PrinterId={PrinterId}, ReceiptPrinters={ReceiptPrinters}, OperationId={OperationId}", kind,
                preferred.Length == 0 ? "no-default-receipt-printer" : "several-default-receipt-printers", businessId.ToString(CultureInfo.InvariantCulture), PrinterId(route), byPriority.Length, operationId);
        }

        return route;

        // Repeats the sort key so the log shows the same id the ordering used.
        static long PrinterId(JsonObject route) => route["printerId"] is JsonValue value && value.TryGetValue(out long id) ? id : long.MaxValue;
    }

    // Payment lines for the receipt: one per payment type and tender category in
    // payment order, then the refunded total. Cash tendered and change are given
    // only when every cash payment carries its tendered amount and nothing was refunded.
    private async Task<ReceiptPaymentDetails> ReceiptPaymentsAsync(LocalCurrentOrderReadResult current, CancellationToken ct, bool standard = false)
    {
        var payments = new JsonArray();
        var order = current.Current;
        // Any unknown or uninitialized ledger, any missing or negative capture, or any negative
        // refund falls back to the order's own final, paid and due figures, with no cash or
        // change.
        if (current.PaymentLedgerState != LocalCurrentOrderFactState.Known
            || current.RefundLedgerState != LocalCurrentOrderFactState.Known
            || current.PaymentLedger.IsDefault
            || current.RefundLedger.IsDefault
            || current.PaymentLedger.Any(p => p.Captured is null || p.Captured < 0m)
            || current.RefundLedger.Any(r => r.Amount < 0m))
        {
            // Unknown or inconsistent ledgers: no payment lines.
            return new(payments, order.FinalAmount, order.AmountPaid, order.AmountDue, null, null);
        }

        var gross = current.PaymentLedger.Sum(p => p.Captured!.Value);
        var refunded = current.RefundLedger.Sum(r => r.Amount);
        var netPaid = gross - refunded;
        // The order's AmountPaid must match either the gross or the net ledger total. For example,
        // captures of 100 and 50 with a 30 refund give gross 150 and net 120, so AmountPaid 150 or
        // 120 passes and 140 falls back.
        if (netPaid < 0m || (order.AmountPaid != gross && order.AmountPaid != netPaid))
        {
            return new(payments, order.FinalAmount, order.AmountPaid, order.AmountDue, null, null);
        }
        // A refund caps the printed total at net paid plus the amount still due. For example,
        // FinalAmount 150, net 120 and due 0 print 120; without refunds FinalAmount is kept.
        var final = refunded > 0m ? Math.Min(order.FinalAmount, netPaid + order.AmountDue) : order.FinalAmount;

        // Aggregate per method and keep payment order.
        foreach (var group in current.PaymentLedger.OrderBy(p => p.OccurredAtUtc)
                     .GroupBy(p => (p.PaymentTypeStableSyncId, p.TenderCategory)))
        {
            var amount = group.Sum(p => p.Captured!.Value);
            // Groups whose captures sum to zero produce no line.
            if (amount == 0m)
            {
                continue;
            }

            string? method = null;
            if (group.Key.PaymentTypeStableSyncId is { } pt)
            {
                // The payment type's policy name is used when one exists. A missing policy or a
                // blank name falls through to the tender-category label below.
                method = (await orders.ReadPaymentPolicyAsync(
                    current.Key.BusinessId, current.Key.NodeId, pt, null, ct)).Current?.PaymentTypePolicy.PaymentTypeName;
            }

            if (string.IsNullOrWhiteSpace(method))
            {
                // The standard flag changes the BankTransfer label and enables the Provider and
                // Other labels. Any other category leaves method null, and the line is still added
                // without a method name.
                method = group.Key.TenderCategory switch
                {
                    "Cash" => "Nakit",
                    "CreditCard" => "Kredi kartı",
                    "DebitCard" => "Banka kartı",
                    "Card" => "Kart",
                    "GiftCard" => "Hediye kartı",
                    "Voucher" => "Kupon",
                    "DigitalWallet" => "Dijital cüzdan",
                    "Digital" => "Dijital ödeme",
                    "BankTransfer" => standard ? "Havale/EFT" : "Havale",
                    "Check" => "Çek",
                    "CustomerAccount" or "CustomerCredit" or "Credit" => "Müşteri hesabı",
                    "Provider" when standard => "Kart",
                    "Other" when standard => "Diğer",
                    _ => null
                };
            }

            payments.Add(new JsonObject { ["amount"] = amount, ["method"] = method });
        }

        if (refunded > 0m)
        {
            // All refunds collapse into a single negative line with no method.
            payments.Add(new JsonObject { ["amount"] = -refunded });
        }

        // Counts Cash payments and also any payment whose Tendered exceeds its capture.
        var cash = current.PaymentLedger.Where(p => p.TenderCategory == "Cash" || p.Tendered > p.Captured!.Value).ToArray();
        // Cash and change are given only when such payments exist, the refund ledger is empty, and
        // each of them has a TenderedAmount with Tendered at least the capture. For example, 80
        // captured with 100 tendered gives cash 100 and change 20.
        var determined = cash.Length > 0 && current.RefundLedger.IsEmpty && cash.All(p => p.TenderedAmount is not null && p.Tendered >= p.Captured!.Value);
        return new(payments, final, netPaid, order.AmountDue,
            determined ? cash.Sum(p => p.Tendered) : null, determined ? cash.Sum(p => p.Tendered - p.Captured!.Value) : null);
    }

    // Appends the automatic payment receipt to the payment's side effect: one
    // receipt plan per configured copy, or a receipt notice when this Bridge
    // holds no print settings or no routing.
    internal async Task<IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1> AttachPaymentReceiptAsync(
        LocalNodeDeviceLeaseValidationResult lease, string operationId, LocalCurrentOrderReadResult resultingOrder,
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 payment, CancellationToken ct, string? paymentCommandType = null)
    {
        // Without a resulting order the payment is returned unchanged, with neither a receipt nor
        // a notice.
        var order = resultingOrder.Current;
        if (order is null)
        {
            return payment;
        }

        // The service is initialized before any bundle is read.
        await InitializeAsync(ct);
        (int BusinessId, string NodeId) scope = Scope(lease);
        var printer = Resource(await BundleAsync(lease, "pos-identity-settings-read-v1", ct), "responses")?["responses"] as JsonArray;
        // Settings are the first response body in the bundle that contains an autoPrintReceipts
        // key. A missing bundle, a missing responses array or no such body leaves settings null.
        var settings = printer?.OfType<JsonObject>().Select(r => r["body"] as JsonObject).FirstOrDefault(b => b?.ContainsKey("autoPrintReceipts") == true);
        if (settings is null)
        {
            return await PaymentReceiptNoticeAsync(scope, operationId, resultingOrder, payment, ct, paymentCommandType);
        }

        // A missing flag counts as off. Both printerModuleEnabled and autoPrintReceipts must be
        // true, otherwise no receipt and no notice are attached.
        if (settings["printerModuleEnabled"]?.GetValue<bool>() != true || settings["autoPrintReceipts"]?.GetValue<bool>() != true)
        {
            logger.LogDebug("Local payment receipt disabled. OperationId={OperationId}", operationId);
            return payment;
        }

        // The routing bundle is fetched only once automatic receipts are known to be on.
        var routing = await RoutingAsync(lease, ct);
        // Missing routing takes the same notice path as missing settings.
        if (routing is null)
        {
            return await PaymentReceiptNoticeAsync(scope, operationId, resultingOrder, payment, ct, paymentCommandType);
        }

        // Only RECEIPT-type routes are candidates. The chosen route's targetPrinterName decides
        // whether anything prints.
        var routes = Routes(routing).Where(r => Text(r, "type") == "RECEIPT").ToArray();
        var targetPrinterName = Text(AutomaticRoute(routes, "RECEIPT", scope.BusinessId, operationId), "targetPrinterName");
        if (string.IsNullOrEmpty(targetPrinterName))
        {
            // Logged once per Bridge process; every later occurrence is Debug so
            // a line per payment does not drown the log.
            if (Interlocked.Exchange(ref _noReceiptPrinterLogged, 1) == 0)
            {
                logger.LogInformation("Automatic payment receipts are off on this Bridge until a receipt printer is added; the bill prints with Adisyon. OperationId={OperationId}", operationId);
            }
            else
            {
                logger.LogDebug("Local automatic receipt has no receipt printer. OperationId={OperationId}", operationId);
            }

            return payment;
        }

        var request = new LocalManualPrintRequest(operationId, order.OrderStableSyncId, "RECEIPT", targetPrinterName, false, null, null);
        // The order number prefers the daily number, then the local order number, then the display
        // order number. The same choice is repeated in the audit entry below.
        LogManualPrintRequest(
            "payment-receipt",
            lease,
            request,
            "payment",
            resultingOrder.Daily?.Number ?? (resultingOrder.LocalOrderNumber ?? resultingOrder.DisplayIdentity?.OrderNumber),
            "new");
        // Each plan item's Item1 becomes part of the audit key below.
        var plan = await PrepareAsync(lease, request, resultingOrder, routing, ct, true, true, null, null);
        foreach (var due in plan)
        {
            // Keyed by operation and job. An existing entry under the same key is overwritten.
            _spoolAudit[(operationId, due.Item1)] = new(
                "payment-receipt",
                resultingOrder.Daily?.Number ?? (resultingOrder.LocalOrderNumber ?? resultingOrder.DisplayIdentity?.OrderNumber),
                order.OrderStableSyncId,
                null,
                lease.DeviceId,
                lease.UserId);
        }

        // Each configured copy repeats the whole plan.
        var copies = Math.Clamp(settings["receiptCopies"]?.GetValue<int>() ?? 1, 1, 5);
        // The fingerprint is the uppercase hex SHA-256 of the request serialized with the Json
        // options, so identical requests give identical fingerprints.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, Json)));
        // Copies are clamped to the range 1 to 5: a missing or zero setting gives 1, and 9 gives
        // 5. The plan is concatenated that many times, so a plan [a,b] with 2 copies becomes
        // [a,b,a,b].
        return new PaymentReceiptSideEffect(payment, scope.BusinessId, scope.NodeId, request, fingerprint, [.. Enumerable.Range(0, copies).SelectMany(_ => plan)], logger);
    }

    // No print settings or routing on this Bridge: the payment carries a receipt
    // notice instead of a printed receipt.
    private async Task<IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1> PaymentReceiptNoticeAsync(
        (int BusinessId, string NodeId) scope, string operationId, LocalCurrentOrderReadResult resultingOrder,
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 payment, CancellationToken ct, string? paymentCommandType = null)
    {
        logger.LogWarning("Local payment receipt not printed: this Bridge holds no print settings yet. OperationId={OperationId}", operationId);
        // Takes the last ledger entry produced by this operation. An uninitialized ledger, or no
        // matching entry, gives null.
        var ledgerFact = resultingOrder.PaymentLedger.IsDefault ? null : resultingOrder.PaymentLedger.LastOrDefault(p => p.SourceOperationId == operationId);
        // An explicit cash or manual command type is kept. Otherwise a Cash tender maps to
        // cash-created, and anything else, including a missing ledger entry, maps to
        // manual-created. The amount comes from the ledger entry or stays null.
        var notice = await CreateReceiptNoticeAsync(scope.BusinessId, scope.NodeId, operationId,
            paymentCommandType is "payment.cash-created" or "payment.manual-created" ? paymentCommandType! : ledgerFact?.TenderCategory == "Cash" ? "payment.cash-created" : "payment.manual-created", resultingOrder, ledgerFact?.Amount, ct);
        return new PaymentReceiptNoticeSideEffect(payment, notice);
    }

    private async Task<ReceiptNotice> CreateReceiptNoticeAsync(int businessId, string nodeId, string operationId,
        string commandType, LocalCurrentOrderReadResult order, decimal? amount, CancellationToken ct)
    {
        string? tableName = null;
        var tableId = order.Current?.TableStableSyncId;
        // The table name is looked up only for a non-empty table id, and only on a best-effort
        // basis. Lookup failures other than cancellation are logged at Debug and leave the name
        // null, while cancellation propagates.
        if (tableId is { Length: > 0 })
        {
            try
            {
                (await bundles.ReadNodeTableNamesAsync(businessId, nodeId, new HashSet<string>(StringComparer.Ordinal) { tableId }, ct))
                    .TryGetValue(tableId, out tableName);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                logger.LogDebug(error, "Receipt notice table name unavailable. OperationId={OperationId}", operationId);
            }
        }

        // The display order number is preferred over the local one. Both the order number and the
        // table name pass through NoticeText.
        return new ReceiptNotice(operationId, commandType, order.Key.OrderStableSyncId,
            NoticeText(order.DisplayIdentity?.OrderNumber ?? order.LocalOrderNumber), NoticeText(tableName),
            amount, order.Daily);
    }

    /// <summary>
    /// Keeps only non-blank values of 1 to MaximumReceiptNoticeTextLength characters. Longer values
    /// become null rather than being truncated.
    /// </summary>
    private static string? NoticeText(string? value) => value is { Length: > 0 and <= MaximumReceiptNoticeTextLength } && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Formatted invariantly as prefix, business, node and operation joined by colons. For example,
    /// business 12, node "n1" and operation "op" give the prefix followed by "12:n1:op".
    /// </summary>
    private static string AutoReceiptMarkerKey(int business, string node, string operation) => string.Create(CultureInfo.InvariantCulture, $"{AutoReceiptMarkerPrefix}{business}:{node}:{operation}");
    private static async Task MarkAutoReceiptAsync(SqliteConnection connection, SqliteTransaction transaction,
        int business, string node, string operation, CancellationToken ct)
    {
        var now = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(DateTimeOffset.UtcNow);
        await using var mark = connection.CreateCommand();
        mark.Transaction = transaction;
        // DO NOTHING keeps the first mark's timestamp, so marking the same operation again is a
        // no-op. The insert runs in the caller's transaction and commits or rolls back with it.
        mark.CommandText = "INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $now, $now)\nON CONFLICT(key) DO NOTHING;";
        mark.Parameters.AddWithValue("$key", AutoReceiptMarkerKey(business, node, operation));
        mark.Parameters.AddWithValue("$now", now);
        await mark.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Acts only when a watch exists for this operation. It closes the watched kitchen jobs once
    /// every manual print job of the operation is submitted.
    /// </summary>
    private async Task SettleCoveredKitchenJobsAsync(int business, string node, string operation)
    {
        if (!_settlements.TryGetValue(operation, out var settlement))
        {
            return;
        }

        // Without the print-job store there is nothing to settle; drop the watch
        // instead of retrying forever.
        if (printJobs is null) { _settlements.TryRemove(operation, out _); return; }
        try
        {
            // Runs with CancellationToken.None throughout, so the read and the settling are not
            // cut short by a caller's cancellation.
            await using var connection = await database.OpenConnectionAsync(CancellationToken.None);
            await using var read = connection.CreateCommand();
            read.CommandText = "SELECT state FROM local_manual_print_jobs WHERE business_id=$b AND node_id=$n AND operation_id=$o";
            read.Parameters.AddWithValue("$b", business);
            read.Parameters.AddWithValue("$n", node);
            read.Parameters.AddWithValue("$o", operation);
            var states = new List<string>();
            await using (var rows = await read.ExecuteReaderAsync())
            {
                while (await rows.ReadAsync())
                {
                    states.Add(rows.GetString(0));
                }
            }

            // Not every job submitted: the watch stays only while some job is
            // still pending, otherwise it has nothing left to learn.
            if (states.Count == 0 || states.Any(state => state != "submitted"))
            {
                // For example, states [submitted, queued] keep the watch, [submitted, any other
                // state] drop it without settling, and [submitted, submitted] go on to settle.
                if (states.Count == 0 || !states.Any(state => state is "queued" or "not_submitted" or "render_pending"))
                {
                    _settlements.TryRemove(operation, out _);
                }

                return;
            }

            // The watch is cleared before settling, so a failure below is logged and not retried.
            _settlements.TryRemove(operation, out _);
            foreach (var jobId in settlement.JobIds)
            {
                // A null result means the job was not settled, and it is skipped without a log
                // line.
                if (await printJobs.TrySettleNeverSubmittedByManualCopyAsync(jobId, business, node, DateTimeOffset.UtcNow, CancellationToken.None) is not null)
                {
                    logger.LogInformation("A kitchen ticket that never reached the printer was closed: a manual kitchen ticket showing it reached the spooler. LocalJobId={LocalJobId}, OrderSyncId={OrderSyncId}, ManualOperationId={OperationId}",
                        jobId, settlement.OrderSyncId, operation);
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger.LogWarning(error, "The kitchen tickets a manual kitchen ticket showed could not be closed. ManualOperationId={OperationId}", operation);
        }
    }

    /// <summary>
    /// Stores the JSON under the operation's key, replacing any earlier value and timestamp. In the
    /// same transaction it deletes entries under the same prefix whose timestamp is more than seven
    /// days old; the freshly written row carries the current time, so it is never removed in this
    /// call.
    /// </summary>
    private static async Task RecordManualKitchenPapersAsync(SqliteConnection connection, SqliteTransaction transaction,
        int business, string node, string operationId, string json, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        await using (var upsert = connection.CreateCommand())
        {
            upsert.Transaction = transaction;
            upsert.CommandText = "INSERT INTO local_node_metadata (key, value, updated_at_utc)\nVALUES ($key, $value, $now)\nON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;";
            upsert.Parameters.AddWithValue("$key", ManualKitchenPapersKey(business, node, operationId));
            upsert.Parameters.AddWithValue("$value", json);
            upsert.Parameters.AddWithValue("$now", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now));
            await upsert.ExecuteNonQueryAsync(ct);
        }

        await using var prune = connection.CreateCommand();
        prune.Transaction = transaction;
        // The key range matches keys that start with the prefix and whose next character sorts
        // below "~". The cutoff is formatted with the same FormatTimestamp as the stored values.
        prune.CommandText = "DELETE FROM local_node_metadata\nWHERE key >= $prefix AND key < $prefixEnd AND updated_at_utc < $before;";
        prune.Parameters.AddWithValue("$prefix", ManualKitchenPapersKeyPrefix);
        prune.Parameters.AddWithValue("$prefixEnd", ManualKitchenPapersKeyPrefix + "~");
        prune.Parameters.AddWithValue("$before", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now - TimeSpan.FromDays(7)));
        await prune.ExecuteNonQueryAsync(ct);
    }

    // Logs who asked for which paper, for which order, through which route and with what outcome.
    private void LogManualPrintRequest(string kind, LocalNodeDeviceLeaseValidationResult lease, LocalManualPrintRequest request, string route, string? orderNumber, string outcome)
        => logger.LogInformation("Manual print requested. Kind={Kind}, OrderNumber={OrderNumber}, OrderSyncId={OrderSyncId}, UserId={UserId}, DeviceId={DeviceId}, Route={Route}, OperationId={OperationId}, Outcome={Outcome}",
            kind, orderNumber ?? "-", request.OrderSyncId, lease.UserId ?? "-", lease.DeviceId ?? "-", route ?? "-", request.OperationId, outcome);
}
