using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using DraviLin.PosKernel;
using DraviLin.Shared.Enums;
using DraviLin.Shared.Helpers;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    internal event Action<IReadOnlyList<LocalCurrentOrderHistoryFactV1>>? HistoryApplied;
    internal Action<LocalCurrentOrderKey>? LocalWorkDeferralStarted { get; set; }

    public async Task<LocalDaySales> ReadDaySalesAsync(
        int businessId,
        string nodeId,
        DateOnly businessDate,
        CancellationToken ct)
    {
        // Validates businessId and nodeId up front with an empty order id, so bad arguments fail
        // before any database work.
        CreateKey(businessId, nodeId, Guid.Empty.ToString("D"));
        await using var connection = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        // `local_payment_history_orders` arrive via the same
        // cloud-history replication that reconciles these rows; a database created before
        // that table must be shaped the same way the reporting path shapes it, so a node
        // that never dispatched a payment-page read cannot read "table missing" as an
        // empty cloud history.
        await EnsurePaymentPageSchemaAsync(connection, ct).ConfigureAwait(false);
        // A deferred transaction keeps every read below on one consistent snapshot of the store.
        await using var tx = connection.BeginTransaction(deferred: true);
        var reportDay = await BridgeReportDay.ReadStoredAsync(connection, tx, ct).ConfigureAwait(false);
        var (startUtc, endUtc) = DaySummaryBounds(businessDate, reportDay);
        var syncedThrough = await ReadCloudSyncedThroughAsync(
            connection,
            tx,
            SyncedThroughKey(OrderHistorySyncedThroughKeyPrefix, businessId, nodeId),
            ct).ConfigureAwait(false);
        var candidates = new List<DaySalesCandidate>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = """
SELECT o.order_stable_sync_id, o.is_invalidated, o.status, o.revision,
    o.logical_canonical_revision, o.source_kind, o.updated_at_utc, d.value, c.value,
    (SELECT MIN(i.created_at_utc) FROM hybrid_edge_local_current_order_items AS i
     WHERE i.business_id = o.business_id AND i.node_id = o.node_id
       AND i.order_stable_sync_id = o.order_stable_sync_id),
    p.revision, EXISTS (SELECT 1 FROM local_payment_history_rows AS r
    WHERE r.business_id = o.business_id AND r.node_id = o.node_id
      AND r.order_key = o.order_stable_sync_id
      AND r.occurred_ticks >= $startTicks AND r.occurred_ticks < $endTicks)
FROM hybrid_edge_local_current_orders AS o
LEFT JOIN local_node_metadata AS d ON d.key = $displayPrefix || o.order_stable_sync_id
LEFT JOIN local_node_metadata AS c ON c.key = $completionPrefix || o.order_stable_sync_id
LEFT JOIN local_payment_history_orders AS p
    ON p.business_id = o.business_id AND p.node_id = o.node_id
   AND p.order_key = o.order_stable_sync_id
WHERE o.business_id = $businessId AND o.node_id = $nodeId
  AND (julianday(o.updated_at_utc) >= julianday($changedFrom) OR EXISTS (SELECT 1 FROM local_payment_history_rows AS r
    WHERE r.business_id = o.business_id AND r.node_id = o.node_id
      AND r.order_key = o.order_stable_sync_id
      AND r.occurred_ticks >= $startTicks AND r.occurred_ticks < $endTicks));
""";
            AddDaySalesParameters(command, businessId, nodeId, startUtc, endUtc);
            AddParameter(
                command,
                "$displayPrefix",
                $"hybrid_edge_order_display_v1:{businessId.ToString(CultureInfo.InvariantCulture)}:{Uri.EscapeDataString(nodeId)}:");
            AddParameter(
                command,
                "$completionPrefix",
                LocalCompletionKeyPrefixFor(businessId, nodeId));
            // The change filter reaches back one day before the window so that rows updated just
            // before the day starts are still read. Orders with a payment row inside the window
            // are included regardless of when they were updated.
            AddParameter(
                command,
                "$changedFrom",
                FormatUtc(startUtc.AddDays(-1)));
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var key = CreateKey(businessId, nodeId, reader.GetString(0));
                candidates.Add(new DaySalesCandidate(
                    key.OrderStableSyncId,
                    reader.GetInt64(1) != 0,
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetInt64(3),
                    reader.IsDBNull(4) ? null : reader.GetInt64(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    ParseTimestamp(reader.GetString(6), "updated_at_utc"),
                    ParseDaySalesJson<LocalCurrentOrderDisplayIdentity>(reader, 7) is { } display && display.IsValidFor(key) ? display : null,
                    ParseDaySalesJson<LocalCompletion>(reader, 8),
                    ReadNullableTimestamp(reader, 9),
                    reader.IsDBNull(10) ? null : reader.GetInt64(10),
                    reader.GetInt64(11) != 0));
            }
        }

        var unverified = 0;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = """
SELECT COUNT(DISTINCT r.order_key) FROM local_payment_history_rows AS r
WHERE r.business_id = $businessId AND r.node_id = $nodeId
  AND r.occurred_ticks >= $startTicks AND r.occurred_ticks < $endTicks
  AND NOT EXISTS (SELECT 1 FROM hybrid_edge_local_current_orders AS o
      WHERE o.business_id = r.business_id AND o.node_id = r.node_id
        AND o.order_stable_sync_id = r.order_key);
""";
            AddDaySalesParameters(command, businessId, nodeId, startUtc, endUtc);
            // Payment rows in the window whose order has no local row cannot be checked, so each
            // distinct order key counts once as unverified.
            unverified += Convert.ToInt32(
                await command.ExecuteScalarAsync(ct).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
        }

        var placed = new List<(DaySalesCandidate Candidate, DateTimeOffset? ReportedAtUtc, DateTimeOffset Age)>();
        foreach (var candidate in candidates)
        {
            var reportRange = DaySalesReportRange(candidate);
            var touched =
                reportRange.HasValue &&
                reportRange.Value.Start < endUtc &&
                reportRange.Value.End >= startUtc;
            // A per-order durable fence is newer than the current/replay
            // revisions. Count it unresolved instead of letting a lagging replay
            // vouch again for rows that the cloud authority has superseded.
            if (candidate.IsInvalidated ||
                candidate.CloudRevision is { } fenced &&
                fenced > candidate.Revision)
            {
                // The order only counts against this day if it overlaps the window or was paid
                // inside it.
                if (touched || candidate.PaidInDay)
                {
                    unverified++;
                }
                continue;
            }

            if (candidate.Status is null ||
                DaySalesNeverStatuses.Contains(candidate.Status))
            {
                continue;
            }

            var settlementCountable = DaySalesSettledStatuses.Contains(candidate.Status) ||
                DaySalesWorkflowStatuses.Contains(candidate.Status);
            // No first-item time means the order has no report range; a settled or workflow status
            // still has to be reported, so it is flagged as unverified.
            if (reportRange is not { } range)
            {
                if (settlementCountable)
                {
                    unverified++;
                }
                continue;
            }

            // An order whose range misses this day entirely is simply skipped.
            if (!touched)
            {
                continue;
            }

            // The order falls partly outside the day (it started before the window or ended at or
            // past its end), so it is not placed; a settlement-countable status makes it
            // unverified instead.
            if (range.Start < startUtc || range.End >= endUtc)
            {
                if (settlementCountable)
                {
                    unverified++;
                }
                continue;
            }

            placed.Add((candidate,
                range.Start == range.End ? range.Start : null,
                range.Start));
        }
        // Past the bound no per-order reads run: the result carries zero totals, an empty order
        // list and IsTruncated, but keeps the unverified count gathered so far, which is therefore
        // partial.
        if (placed.Count > MaximumClosedOrderKeys)
        {
            // The caller's exact-key bound. Bail before the per-order detail reads —
            // the transferred-here marker read, the verified customer-value read and
            // the N+1 key/refund/payment workload they drive — so a store at the old
            // unbounded candidate count cannot hold the database lease for the length
            // of that loop while the set being assembled is thrown away anyway; the
            // truncated result below is unchanged.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return new LocalDaySales(
                businessId,
                nodeId,
                FormatBusinessDate(businessDate),
                syncedThrough,
                0m,
                0,
                0m,
                unverified,
                Array.Empty<LocalDaySalesOrder>())
            {
                IsTruncated = true,
            };
        }

        var candidateOrderIds = placed
            .Select(static entry => entry.Candidate.OrderStableSyncId)
            .ToArray();
        // The transfer-marker lookup is skipped when nothing was placed.
        var transferredHere = candidateOrderIds.Length == 0
            ? (IReadOnlyCollection<string>)Array.Empty<string>()
            : await HybridEdgeCustomerAccountTransferMarkerV1.ReadTransferredOrderIdsAsync(
                connection,
                tx,
                businessId,
                nodeId,
                candidateOrderIds,
                ct).ConfigureAwait(false);
        // The trailing colon stops one business id from prefix-matching another, for example 1
        // against 12.
        var reversalPrefix = $"reversal:{businessId.ToString(CultureInfo.InvariantCulture)}:";
        var rows = new List<LocalDaySalesOrder>(placed.Count);
        // Latest typed fact per candidate. The three queries that assemble the set above
        // return presentation only (amounts, item statuses, payment-type names); these
        // are the totals/quantity the SQL could otherwise only carry inside cached JSON.
        decimal discountTotal = 0m;
        decimal complimentaryQuantity = 0m;
        decimal complimentaryListValue = 0m;
        int complimentaryLines = 0;
        // Sequential per-order facts read: every await below dispatches on the same open
        // connection and the same transaction, which two concurrent commands on one
        // connection cannot do (InvalidOperationException "Transaction context is
        // different"). Run with Task.WhenAll, these reads made bridge hosts fail
        // default.report.range.
        foreach (var age in placed.OrderBy(static entry => entry.Age).ThenBy(
            static entry => entry.Candidate.OrderStableSyncId,
            StringComparer.Ordinal))
        {
            var candidate = age.Candidate;
            var reportedAtUtc = age.ReportedAtUtc;
            var key = CreateKey(businessId, nodeId, candidate.OrderStableSyncId);
            var countedByStatus = DaySalesSettledStatuses.Contains(candidate.Status) ||
                DaySalesWorkflowStatuses.Contains(candidate.Status);
            LocalCurrentOrderReadResult facts;
            try
            {
                facts = await ReadPaymentHistoryFactsAsync(connection, tx, key, ct)
                    .ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                // Corrupt stored facts are treated like unavailable ones rather than failing the
                // whole report.
                if (countedByStatus)
                {
                    unverified++;
                }
                continue;
            }

            // Any doubt about the facts (unavailable, migration pending, a revision other than the
            // one the candidate was read at, or an unknown or default refund ledger) drops the
            // order; only orders whose status would have counted it add to unverified.
            if (!facts.IsAvailable ||
                facts.MigrationPending ||
                facts.Current?.Revision != candidate.Revision ||
                facts.RefundLedgerState != LocalCurrentOrderFactState.Known ||
                facts.RefundLedger.IsDefault)
            {
                if (countedByStatus)
                {
                    unverified++;
                }
                continue;
            }

            var current = facts.Current!;
            var moneySettled = IsMoneySettledDaySale(
                current,
                candidate.Status,
                transferredHere.Contains(candidate.OrderStableSyncId));
            if (!moneySettled)
            {
                if (countedByStatus)
                {
                    unverified++;
                }
                continue;
            }

            // Only completed refunds that are not reversals reduce the amount. A reversal is
            // recognised by its kind, or by a "reversal:{businessId}:" prefix on its sync id or
            // historical identity. The status match is ordinal, so only the exact "Completed"
            // counts.
            var refundedAmount = facts.RefundLedger
                .Where(refund =>
                    refund.RefundKind != LocalCurrentOrderRefundKind.Reversal &&
                    string.Equals(refund.Status, "Completed", StringComparison.Ordinal) &&
                    !refund.RefundStableSyncId.StartsWith(reversalPrefix, StringComparison.Ordinal) &&
                    refund.HistoricalIdentity?.StartsWith(reversalPrefix, StringComparison.Ordinal) != true)
                .Sum(static refund => refund.Amount);
            IReadOnlyList<string>? paymentTypes;
            try
            {
                // Payment-type NAMES are cloud-returned PaymentType.ToString() values
                // already stored in cached payment-page rows (freshness SQL only) -- 0
                // LINES of cached JSON.
                var fromPages = (await ReadPaymentPageOrderCoreAsync(
                        connection, tx, businessId, nodeId, candidate.OrderStableSyncId, ct)
                    .ConfigureAwait(false)).Rows
                    .Select(static row => row["paymentMethod"] is JsonValue value &&
                                          value.TryGetValue<string>(out var designated)
                        ? designated.Trim() : string.Empty)
                    .Where(static name => name.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // An empty page result is kept as "no payment types" only when the payment ledger
                // is also empty; if the ledger has entries but the pages named none, null marks
                // the types as unknown.
                paymentTypes = fromPages.Length != 0 || facts.PaymentLedger.IsDefaultOrEmpty
                    ? fromPages
                    : null;
            }
            catch (InvalidDataException)
            {
                paymentTypes = null;
            }
            var orderNumber = await HybridEdgeLocalOrderNumberService.ReadNumberAsync(
                connection,
                tx,
                key,
                ct).ConfigureAwait(false) ?? candidate.Display?.OrderNumber;
            var daily = await HybridEdgeLocalDailyOrderNumberV1.ReadOrderDisplayAsync(
                    connection,
                    tx,
                    key.BusinessId,
                    key.NodeId,
                    key.OrderStableSyncId,
                    ct).ConfigureAwait(false)
                ?? candidate.Display?.Daily;
            rows.Add(new LocalDaySalesOrder(
                candidate.OrderStableSyncId,
                orderNumber,
                current.TableStableSyncId,
                current.OrderType,
                paymentTypes,
                reportedAtUtc,
                current.FinalAmount - refundedAmount,
                daily?.Number,
                daily?.BusinessDate));
            discountTotal += current.DiscountAmount;
            foreach (var item in current.Items)
            {
                // A free line counts only when it is marked complimentary, has a positive quantity
                // and is not cancelled; the status match here ignores case.
                if (item.Complimentary is not { } complimentary ||
                    item.Quantity <= 0m ||
                    string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                complimentaryLines++;
                complimentaryQuantity += item.Quantity;
                complimentaryListValue += complimentary.TotalPrice;
            }
        }
        await tx.CommitAsync(ct).ConfigureAwait(false);
        var totalAmount = rows.Sum(static row => row.Amount);
        return new LocalDaySales(
            businessId,
            nodeId,
            FormatBusinessDate(businessDate),
            syncedThrough,
            totalAmount,
            rows.Count,
            rows.Count > 0 ? totalAmount / rows.Count : 0m,
            unverified,
            rows)
        {
            // The ledger that resolved the window above (store lease, same
            // transaction) — the formatter's business-day line reads this
            // resolved truth, never a config key that is only a write target.
            BusinessDayCutoffMinutes = reportDay?.CutoffMinutes ?? 0,
            BusinessDayCutoffKnown = reportDay is not null,
            BusinessDayStartUtc = startUtc,
            BusinessDayEndUtc = endUtc,
            // The three day totals the POS report header shows —
            // bare money facts of the orders placed above, nothing derived past
            // the store boundary.
            DiscountTotal = discountTotal,
            ComplimentaryLineCount = complimentaryLines,
            ComplimentaryQuantity = complimentaryQuantity,
            ComplimentaryListValue = complimentaryListValue,
        };
    }

    /// <summary>
    /// The business day's payments on this node: the rows the payment history page shows for the
    /// day (the cloud history the node holds and its own local work), aggregated per payment type,
    /// with the local cash lane's shifts of the day. An order whose rows cannot be read is left out
    /// and counted as unverified.
    /// </summary>
    public async Task<LocalDayPaymentSummary?> ReadDayPaymentSummaryAsync(
        int businessId,
        string nodeId,
        DateOnly businessDate,
        CancellationToken ct)
    {
        CreateKey(businessId, nodeId, Guid.Empty.ToString("D"));
        await using var connection = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await EnsurePaymentPageSchemaAsync(connection, ct).ConfigureAwait(false);
        await using var tx = connection.BeginTransaction(deferred: true);
        var reportDay = await BridgeReportDay.ReadStoredAsync(connection, tx, ct).ConfigureAwait(false);
        var (startUtc, endUtc) = DaySummaryBounds(businessDate, reportDay);
        var syncedThrough = await ReadCloudSyncedThroughAsync(
            connection,
            tx,
            SyncedThroughKey(DaySummarySyncedThroughKeyPrefix, businessId, nodeId),
            ct).ConfigureAwait(false);
        var historyComplete = await ReadPaymentHistoryCompleteAsync(connection, tx, businessId, nodeId, ct)
            .ConfigureAwait(false);
        var orderKeys = await ReadPaymentPageOrderTicksAsync(connection, tx, businessId, nodeId, startUtc, endUtc, ct)
            .ConfigureAwait(false);
        var rows = new List<PaymentAggregationRow>();
        int unverified = 0, refundCount = 0, unconfirmedCount = 0, orderId = 0, localPaymentId = 0;
        decimal refundTotal = 0m, unconfirmedAmount = 0m;
        foreach (var orderKey in orderKeys.Keys.Order(StringComparer.Ordinal))
        {
            orderId++;
            var orderRows = new List<PaymentAggregationRow>();
            try
            {
                // Every row of the order is read, so its rows on other days still settle its total and
                // its reversals; only those in the day add to the figures.
                foreach (var row in (await ReadPaymentPageOrderCoreAsync(
                        connection, tx, businessId, nodeId, orderKey, ct).ConfigureAwait(false)).Rows)
                {
                    orderRows.Add(DayPaymentRow(row, orderId, --localPaymentId, startUtc, endUtc));
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or FormatException)
            {
                unverified++;
                continue;
            }

            var finalAmount = orderRows.Where(static row => row.Amount > 0m && !row.IsReversed).Sum(static row => row.Amount);
            foreach (var row in orderRows)
            {
                row.FinalAmount = row.TotalAmount = finalAmount;
                if (!row.IsInReportRange)
                {
                    continue;
                }
                if (row.Amount < 0m)
                {
                    refundCount++;
                    refundTotal -= row.Amount;
                }
                // A payment with no cloud payment id yet is local work the cloud has not confirmed.
                else if (row.PaymentId < 0 && !row.IsReversed)
                {
                    unconfirmedCount++;
                    unconfirmedAmount += row.Amount;
                }
            }
            rows.AddRange(orderRows);
        }

        var cash = await LocalCashStore.ReadDayCashSectionAsync(
            connection, tx, businessId, nodeId, startUtc, endUtc, _timeProvider.GetUtcNow(), ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        var paymentTypes = PaymentAggregationHelper.AggregateNetPaymentActivity(rows);
        var cashTotal = paymentTypes.Sum(static type => type.CashTotal);
        var cardTotal = paymentTypes.Sum(static type => type.CardTotal);
        var netTotal = paymentTypes.Sum(static type => type.TotalAmount);
        // The cloud's own facts of this day, when the report day it last sent carries them.
        var cloudDay = reportDay?.Days.FirstOrDefault(day => day.BusinessDate == FormatBusinessDate(businessDate));
        return new LocalDayPaymentSummary(
            businessId,
            nodeId,
            FormatBusinessDate(businessDate),
            historyComplete,
            syncedThrough,
            paymentTypes,
            cashTotal,
            cardTotal,
            netTotal - cashTotal - cardTotal,
            netTotal,
            refundCount,
            refundTotal,
            historyComplete && unverified == 0,
            unconfirmedCount,
            unconfirmedAmount,
            unverified)
        {
            BusinessDayCutoffMinutes = reportDay?.CutoffMinutes ?? 0,
            BusinessDayCutoffKnown = reportDay is not null,
            BusinessDayStartUtc = startUtc,
            BusinessDayEndUtc = endUtc,
            Commissions = [],
            GiftCardPrepayment = cloudDay?.GiftCardPrepayment,
            CustomerAccountPaymentTotal = cloudDay?.CustomerAccountPaymentTotal,
            CustomerAccountPaymentOrderCount = cloudDay?.CustomerAccountPaymentOrderCount,
            Cash = cash,
        };
    }

    /// <summary>
    /// One payment history row as the aggregation reads it. A row without a tender category is
    /// classified by its payment method's name, as a cloud row may carry only "Cash" or
    /// "CreditCard"; a payment counts what it captured, not cash tendered with its change. A row
    /// without a cloud payment id takes the given negative id.
    /// </summary>
    private static PaymentAggregationRow DayPaymentRow(
        JsonObject row,
        int orderId,
        int localPaymentId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc)
    {
        var ticks = PaymentPageRowTicks(row);
        var amount = row["amount"]!.GetValue<decimal>();
        var method = row["paymentMethod"]?.GetValue<string>()?.Trim();
        return new PaymentAggregationRow
        {
            OrderId = orderId,
            PaymentId = row["id"]?.GetValue<int>() is > 0 and var id ? id : localPaymentId,
            IsInReportRange = ticks >= startUtc.UtcTicks && ticks < endUtc.UtcTicks,
            PaymentDate = new DateTime(ticks, DateTimeKind.Utc),
            PaymentTypeName = method,
            PaymentTypeCategory = row["paymentTypeCategory"]?.GetValue<int>() is { } category
                ? (PaymentTenderCategory)category
                : Enum.GetValues<PaymentTenderCategory>().Cast<PaymentTenderCategory?>().FirstOrDefault(
                    known => string.Equals(known.ToString(), method, StringComparison.OrdinalIgnoreCase)),
            AffectsCashDrawer = row["affectsCashDrawer"]?.GetValue<bool>() == true,
            Amount = amount > 0m && row["capturedAmount"]?.GetValue<decimal>() is { } captured ? captured : amount,
            IsReversed = row["isReversed"]?.GetValue<bool>() == true,
            OriginalPaymentId = row["originalPaymentId"]?.GetValue<int>(),
        };
    }

    /// <summary>
    /// The first three branches count an order that was prepaid, a zero-priced (at most 0.01) order
    /// with a settled or workflow status, or a transfer onto this node. The last branch counts a
    /// billable order whose amount due is at most 0.01, whatever its status.
    /// </summary>
    private static bool IsMoneySettledDaySale(
        LocalCurrentOrderSnapshot order,
        string? status,
        bool transferredHere) =>
        order.IsPrePaid ||
        order.FinalAmount <= 0.01m &&
            (DaySalesSettledStatuses.Contains(status) ||
             DaySalesWorkflowStatuses.Contains(status)) ||
        transferredHere ||
        // Money genuinely settled → counted (AmountDue falls through to
        // zero in every settled shape — money-less complimentary, zero-price, overpaid aggregate). The one
        // shape this EXCLUDES is no reconciled settlement at all: a billable order (FinalAmount>0) with a
        // real balance and its payment ledger still replaying — reading that as closed would return a
        // definitive zero a caller may present as a completed order. Status no longer has to be learned to
        // work; an unreconciled settlement is refused rather than displayed.
        order.FinalAmount > 0.01m && order.AmountDue <= 0.01m;

    /// <summary>
    /// Returns the window the order is dated by, or null when no first-item time is known. Start
    /// equal to End means a single reported instant. Otherwise the order spans from its first item
    /// to its last update plus DaySalesClockMargin.
    /// </summary>
    private static (DateTimeOffset Start, DateTimeOffset End)? DaySalesReportRange(DaySalesCandidate candidate)
    {
        static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left > right ? left : right;

        var firstItemAtUtc = candidate.Display?.CreatedAtUtc ?? candidate.FirstItemAtUtc;
        if (firstItemAtUtc is not { } firstItem)
        {
            return null;
        }
        // For example, a first item at 10:00 and an update at 09:58 give an End of the later of
        // 10:00 and 09:58 plus the margin, so End is never before Start.
        var fallback = (Start: firstItem, End: Max(firstItem, candidate.UpdatedAtUtc + DaySalesClockMargin));
        if (candidate.IsInvalidated || candidate.Status is null)
        {
            // The typed fact got destroyed, or reconcile superseded the row's value
            // with a reason the row itself does not name: age by the cached item rows alone,
            // not by the cached JSON's own completedAtUtc/closedAtUtc/closed, which is exactly
            // the data that tripped this path in the first place.
            return fallback;
        }
        var current = candidate.Display;
        if (!string.Equals(
                candidate.SourceKind,
                "local-operation",
                StringComparison.Ordinal))
        {
            // The FALLBACK (authority) row's day, read from its own current-ledger
            // columns. A completion
            // row may also carry a NEWER cloud logical revision after the row moved back
            // to the first-value day; deriving a day from that identity's completedAt is
            // an overclaim, shifted by one state transition. The rule
            // mirrors the local-operation branch below: a stamp only bounds the row when its
            // logical revision has already been replaced by the CURRENT ledger value
            // (installed before completion). A durable completion that has not been
            // replaced yet — revision gap, unreadable transition — must not shrink the
            // fallback and drop the row while local HQ still keys it to the first-value
            // day; the fallback holds.
            return current is { CompletedAtKnown: true } &&
                   candidate.LogicalRevision is { } logicalRevision &&
                   current.LogicalRevision >= logicalRevision
                ? (current.CompletedAtUtc ?? firstItem, current.CompletedAtUtc ?? firstItem)
                : fallback;
        }
        // A local-operation order that is not completed is dated by its first item alone.
        if (!DaySalesCompletedStatuses.Contains(candidate.Status))
        {
            return (firstItem, firstItem);
        }
        // The order's own completion record wins when no display identity exists, or when the
        // record's revision is newer than the display's logical revision.
        if (candidate.Completion is { } own &&
            (current is null || own.Revision > current.LogicalRevision))
        {
            return (own.CompletedAtUtc, own.CompletedAtUtc);
        }
        return current is { CompletedAtKnown: true } && current.CompletedAtUtc is { } completedAt
            ? (completedAt, completedAt)
            : fallback;
    }

    /// Reads a candidate's cached JSON column defensively: a null column, or
    /// corrupt JSON, yields null rather than the raw exception.
    private static T? ParseDaySalesJson<T>(SqliteDataReader reader, int ordinal)
        where T : class
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(
                reader.GetString(ordinal),
                HistoryCursorJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void AddDaySalesParameters(
        SqliteCommand command,
        int businessId,
        string nodeId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc)
    {
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$startTicks", startUtc.UtcTicks);
        AddParameter(command, "$endTicks", endUtc.UtcTicks);
    }

    private static string FormatBusinessDate(DateOnly businessDate) =>
        businessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static bool IsForegroundHistoryApply => ForegroundHistoryApplyScope.Value;

    internal bool HasAnyLocalWorkDeferral => Volatile.Read(ref _localWorkDeferralCount) > 0;

    internal bool HasLocalWorkDeferralClock(LocalCurrentOrderKey key) =>
        HasAnyLocalWorkDeferral && _localWorkDeferrals.ContainsKey(key);

    /// <summary>
    /// True while the deferral clock for this key is younger than the bound plus the grace period.
    /// A key that is not present gives false.
    /// </summary>
    internal bool IsLocalWorkDeferralRefreshDue(LocalCurrentOrderKey key, TimeSpan grace) =>
        HasAnyLocalWorkDeferral &&
        _localWorkDeferrals.TryGetValue(key, out var startTimestamp) &&
        _timeProvider.GetElapsedTime(startTimestamp) < LocalWorkDeferralBound + grace;

    internal bool TryGetLocalWorkDeferralRemaining(LocalCurrentOrderKey key, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        if (!_localWorkDeferrals.TryGetValue(key, out var startTimestamp))
        {
            return false;
        }
        // Remaining time is clamped at zero. True only means a clock exists, even when that clock
        // has already expired.
        var left = LocalWorkDeferralBound - _timeProvider.GetElapsedTime(startTimestamp);
        remaining = left > TimeSpan.Zero ? left : TimeSpan.Zero;
        return true;
    }

    /// <summary>Case-insensitive local-current keys holding a live dirty clock for one id. A
    /// projection-only apply carries no sequence, so it can attribute itself to a mutation whose
    /// local row is still case-divergent from that projection; the row's stored key remains the
    /// only safe identity to clear afterwards.</summary>
    internal IReadOnlyList<LocalCurrentOrderKey> FindLocalWorkDeferralKeys(string orderStableSyncId)
    {
        // With no live deferrals, or an empty id, there is nothing to scan.
        if (!HasAnyLocalWorkDeferral || string.IsNullOrEmpty(orderStableSyncId))
        {
            return Array.Empty<LocalCurrentOrderKey>();
        }

        List<LocalCurrentOrderKey>? matches = null;
        foreach (var key in _localWorkDeferrals.Keys)
        {
            if (string.Equals(key.OrderStableSyncId, orderStableSyncId, StringComparison.OrdinalIgnoreCase))
            {
                (matches ??= new List<LocalCurrentOrderKey>()).Add(key);
            }
        }

        // Always returns a list, never null, even when nothing matches.
        return matches ?? new List<LocalCurrentOrderKey>();
    }

    /// <summary>
    /// Disposing the lease restores the previous flag value, so nested scopes unwind correctly.
    /// </summary>
    internal IDisposable EnterForegroundHistoryApply()
    {
        var previous = ForegroundHistoryApplyScope.Value;
        ForegroundHistoryApplyScope.Value = true;
        return new ForegroundHistoryApplyLease(previous);
    }
}
