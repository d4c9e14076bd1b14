/*
 * Applies one page of replicated payment history for a business and node to local SQLite tables.
 * The stored cursor moves forward only if it still equals the cursor the caller read. The page and
 * each order's payment rows are checked in memory first. Then one transaction checks the cursor
 * and upserts each order document unless the stored revision is newer. It rebuilds the per-row
 * index when the displayed payments differ, saves the new cursor and may append a reconciliation
 * event, which is published only after commit.
 */
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    public async Task ApplyPaymentHistoryPageAsync(
        HybridEdgePaymentHistoryPageV1 page, string expectedCursor, CancellationToken ct)
    {
        // A page that claims more data must carry orders and must move the cursor. Without this
        // rule the caller could request the same page forever.
        if (page.ContractVersion != 1
            || page.BusinessId <= 0
            || string.IsNullOrWhiteSpace(page.NodeId)
            || string.IsNullOrWhiteSpace(page.NextCursor)
            || page.NextCursor.Length > MaximumHistoryCursorLength
            || page.Orders == null
            || page.Orders.Count > 50
            || (page.HasMore && (page.Orders.Count == 0 || page.NextCursor == expectedCursor))) {
            throw new InvalidDataException("Invalid payment replication page.");
        }
        // An empty final page that leaves the cursor where it was changes nothing, so no
        // connection is opened.
        if (page.Orders.Count == 0 && page.NextCursor == expectedCursor) return;

        var prepared = new List<(string Key, HybridEdgePaymentHistoryOrderV1 Order, JsonArray Payments)>();
        foreach (var entry in page.Orders) {
            if (entry.CanonicalOrderId <= 0 || entry.OrderRevision < 0
                || entry.Payments.ValueKind != JsonValueKind.Array
                || (entry.OrderStableSyncId != null && !IsPredecessorGuid(entry.OrderStableSyncId))) {
                throw new InvalidDataException("Invalid payment history order scope.");
            }
            // Orders without a stable sync id are keyed by canonical id. For example, order 42
            // becomes "cloud:42".
            var key = entry.OrderStableSyncId ?? "cloud:" + entry.CanonicalOrderId.ToString(CultureInfo.InvariantCulture);
            // The payments are re-parsed into a mutable JsonArray so they can be compared,
            // serialized and indexed later.
            var payments = JsonNode.Parse(entry.Payments.GetRawText())!.AsArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in payments.OfType<JsonObject>()) {
                // Every row must belong to this page's business and to this order's id, revision
                // and sync id. An order with no sync id needs rows whose orderSyncId is missing or
                // null. Row keys must be unique within the order.
                if (row["businessId"]?.GetValue<int>() != page.BusinessId
                    || row["orderId"]?.GetValue<int>() != entry.CanonicalOrderId
                    || row["orderVersion"]?.GetValue<long>() != entry.OrderRevision
                    || row["orderSyncId"]?.GetValue<string>() != entry.OrderStableSyncId
                    || !seen.Add(PaymentPageRowKey(row))) {
                    throw new InvalidDataException("Payment history row scope mismatch.");
                }
                // The result is discarded here. Evaluating it before the transaction lets any
                // failure it raises reject the whole page before anything is written.
                PaymentPageRowTicks(row);
            }
            // Non-object elements are skipped by the loop above, so they are rejected here. Two
            // orders in one page that map to the same key are also rejected.
            if (payments.Any(row => row is not JsonObject)
                || prepared.Any(o => o.Key == key)) {
                throw new InvalidDataException("Duplicate or invalid payment history rows.");
            }
            prepared.Add((key, entry, payments));
        }

        await using var connection = (SqliteConnection)await _database.OpenConnectionAsync(ct)
            .ConfigureAwait(false);
        await EnsurePaymentPageSchemaAsync(connection, ct).ConfigureAwait(false);
        // The cursor check and all writes share this transaction, so a page is applied completely
        // or not at all.
        await using var transaction = connection.BeginTransaction(false);
        LocalNodeDurableEventWriteResult? durableWrite = null;
        bool stateComplete = false;
        bool orderChanged = false;
        await using (var state = PaymentPageCommand(connection, transaction, page.BusinessId, page.NodeId,
            "SELECT cursor,complete FROM local_payment_history_cursor WHERE business_id=$b AND node_id=$n;")) {
            await using var stateReader = await state.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var hasState = await stateReader.ReadAsync(ct).ConfigureAwait(false);
            // A missing state row and a null cursor both read as null, so the first page must be
            // requested with a null expected cursor.
            var storedCursor = hasState && !stateReader.IsDBNull(0)
                ? stateReader.GetString(0)
                : null;
            // This is the completion flag as it was before this page, which decides below whether
            // an event is raised.
            stateComplete = hasState && stateReader.GetInt64(1) == 1;
            // If another writer advanced the cursor since the caller read it, this page is stale
            // and is refused.
            if (storedCursor != expectedCursor)
                throw new InvalidDataException("Payment history cursor changed concurrently.");
        }

        foreach (var item in prepared) {
            // An order with no stored document compares as having no payments.
            JsonArray oldPayments = new();
            await using (var read = PaymentPageCommand(connection, transaction, page.BusinessId, page.NodeId,
                "SELECT document FROM local_payment_history_orders WHERE business_id=$b AND node_id=$n AND order_key=$key;")) {
                read.Parameters.AddWithValue("$key", item.Key);
                if (await read.ExecuteScalarAsync(ct).ConfigureAwait(false) is string oldJson)
                    oldPayments = JsonNode.Parse(oldJson)!.AsArray();
            }
            // An equal revision overwrites the stored document. An older one leaves the row
            // untouched and reports zero changes, which skips the index rebuild.
            await using var upsert = PaymentPageCommand(connection, transaction, page.BusinessId, page.NodeId,
                "INSERT INTO local_payment_history_orders(business_id,node_id,order_key,canonical_id,revision,document)\nVALUES($b,$n,$key,$id,$revision,$document)\nON CONFLICT(business_id,node_id,order_key) DO UPDATE SET\n    canonical_id=excluded.canonical_id,revision=excluded.revision,document=excluded.document\nWHERE excluded.revision >= local_payment_history_orders.revision;");
            upsert.Parameters.AddWithValue("$key", item.Key);
            upsert.Parameters.AddWithValue("$id", item.Order.CanonicalOrderId);
            upsert.Parameters.AddWithValue("$revision", item.Order.OrderRevision);
            upsert.Parameters.AddWithValue("$document", item.Payments.ToJsonString());
            // The row index is rebuilt only when the document was written and its display
            // projection actually differs from the old one.
            if (await upsert.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0
                && !JsonNode.DeepEquals(PaymentPageDisplay(oldPayments), PaymentPageDisplay(item.Payments))) {
                orderChanged = true;
                await using var rows = PaymentPageCommand(connection, transaction, page.BusinessId, page.NodeId,
                    "DELETE FROM local_payment_history_rows WHERE business_id=$b AND node_id=$n AND order_key=$key;");
                rows.Parameters.AddWithValue("$key", item.Key);
                await rows.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // The same command is reused, so the $b, $n and $key values set above stay bound
                // for each insert.
                rows.CommandText =
                    "INSERT INTO local_payment_history_rows(business_id,node_id,order_key,row_key,occurred_ticks)\nVALUES($b,$n,$key,$row,$ticks);";
                rows.Parameters.Add("$row", SqliteType.Text);
                rows.Parameters.Add("$ticks", SqliteType.Integer);
                foreach (var row in item.Payments.OfType<JsonObject>()) {
                    rows.Parameters["$row"].Value = PaymentPageRowKey(row);
                    rows.Parameters["$ticks"].Value = PaymentPageRowTicks(row);
                    await rows.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }
        }
        // MAX keeps a completed history marked complete even if a later page reports more data.
        await using (var save = PaymentPageCommand(connection, transaction, page.BusinessId, page.NodeId,
            "INSERT INTO local_payment_history_cursor(business_id,node_id,cursor,complete) VALUES($b,$n,$cursor,$complete)\nON CONFLICT(business_id,node_id) DO UPDATE SET cursor=excluded.cursor,\n    complete=MAX(local_payment_history_cursor.complete,excluded.complete);")) {
            save.Parameters.AddWithValue("$cursor", page.NextCursor);
            save.Parameters.AddWithValue("$complete", page.HasMore ? 0 : 1);
            await save.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // An event is raised only when the cursor moved. It also needs either a visible change to
        // an already complete history, or this page finishing the first full sync.
        if (_events != null && expectedCursor != page.NextCursor
            && ((stateComplete && orderChanged) || (!stateComplete && !page.HasMore))) {
            // The revision is a hash of business, node and new cursor, so a retried page produces
            // the same logical id.
            var revision = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes($"{page.BusinessId}|{page.NodeId}|{page.NextCursor}"))).ToLowerInvariant();
            var logical = "cloud:payment-history:" + revision;
            durableWrite = await LocalNodeDurableEventStore.AppendReconciliationAsync(connection, transaction, logical,
                new LocalNodeRealtimeEvent("order", "payment-history", "history", logical, page.BusinessId,
                    null, page.NodeId, null, null, "payment.history.updated", null, 0,
                    DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, 0), revision, ct).ConfigureAwait(false);
        }
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        // Publishing waits until after commit, so listeners never see an event whose data was
        // rolled back.
        if (durableWrite?.ShouldPublish == true) _events?.Publish(durableWrite.Event);
    }
}
