/*
 * Keeps inventory count sessions for one business and node in a local SQLite table, each stored as
 * a JSON document whose negated row id is the id callers see. ExecuteAsync is the single entry
 * point: under a gate it opens a connection, ensures the schema once, opens a transaction, loads
 * the session, dispatches on the action string, writes the document plus a journal event, and
 * commits before publishing that event. A session moves from Draft through save and prepare to
 * Completed, or to Cancelled. Prepare records the stock movements the client will apply, and
 * finish succeeds only once each has a matching receipt in the overlay store.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class LocalInventoryCountStore(
    LocalNodeDatabaseService database,
    HybridEdgeAggregateOverlayStoreV2 overlays,
    LocalNodeEventBroadcastService events)
{
    /// <summary>
    /// Serializes every call on this instance, so the schema check, the revision comparison and the
    /// write that follows it cannot interleave with another request.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after EnsureAsync returns, so a failed schema setup is retried on the next call; it
    /// is read and written only while the gate is held.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Actions are "read", "start", "save", "prepare", "finish" and "cancel"; id is the negative
    /// document id, or null for a list read or a start. Returns the list array for a list read,
    /// otherwise the session document; rule violations surface as ArgumentException.
    /// </summary>
    internal async Task<JsonNode?> ExecuteAsync(int businessId, string nodeId, string action,
        long? id, JsonObject body, CancellationToken ct)
    {
        await _gate.WaitAsync(ct); try
        {
            await using var connection = await database.OpenConnectionAsync(ct);
            if (!_initialized)
            {
                await LocalInventoryCountSchema.EnsureAsync(connection, ct); _initialized = true;
            }
            // Reads use a deferred transaction; every other action takes the SQLite write lock up
            // front, so nothing else can write between the revision check and the update.
            await using var tx = connection.BeginTransaction(action == "read");
            JsonObject? session = null;
            var changed = false;
            // With an id the row is looked up by its row id; a start with no id looks for an
            // existing Draft, so a start while a Draft exists returns that Draft instead of
            // creating a second one.
            if (id is not null || action == "start")
            {
                await using var read = Command(connection, tx, businessId, nodeId,
                    "SELECT document FROM local_inventory_count_sessions WHERE business_id=$b AND node_id=$n AND "
                    + (id is null ? "status='Draft'" : "id=$id") + " LIMIT 1");
                // Document ids are the negated row id, so an id of -7 selects row 7.
                if (id is not null) read.Parameters.AddWithValue("$id", -id.Value);
                session = await read.ExecuteScalarAsync(ct) is string raw ? JsonNode.Parse(raw)!.AsObject() : null;
            }
            // The list view drops the prepared batch and accepted ids and replaces lines with an
            // empty array, keeping only localLineCount, so listing many sessions does not ship
            // every line.
            if (action == "read" && id is null)
            {
                var items = new JsonArray();
                await using var read = Command(connection, tx, businessId, nodeId,
                    """
                    SELECT json_set(json_remove(document,'$.localCompletionLines','$.localAcceptedOperationIds'),
                        '$.localLineCount',json_array_length(document,'$.lines'),'$.lines',json('[]'))
                    FROM local_inventory_count_sessions WHERE business_id=$b AND node_id=$n ORDER BY id DESC
                    """);
                await using var rows = await read.ExecuteReaderAsync(ct);
                while (await rows.ReadAsync(ct)) items.Add(JsonNode.Parse(rows.GetString(0)));
                return items;
            }
            if (action == "start" && session is null)
            {
                session = CreateSession(body);
                await using var write = Command(connection, tx, businessId, nodeId,
                    "INSERT INTO local_inventory_count_sessions(business_id,node_id,sync_id,status,revision,document) " +
                    "VALUES($b,$n,$s,'Draft',1,$d) RETURNING id");
                write.Parameters.AddWithValue("$s", Text(session, "syncId"));
                write.Parameters.AddWithValue("$d", session.ToJsonString());
                // The row id comes back from RETURNING and is stored negated; the 0 placed by
                // CreateSession is only a placeholder until here.
                session["id"] = -Convert.ToInt64(await write.ExecuteScalarAsync(ct));
                changed = true;
            }
            // Reached with a null session only when an id matched no row for this business and
            // node.
            if (session is null) throw new ArgumentException("Sayım kaydı bulunamadı.");
            if (action is not "read" and not "start")
            {
                var status = Text(session, "status");
                var hasPreparedBatch = session["localCompletionLines"] is JsonArray;
                // A repeated prepare on a session that already holds a batch, in Draft or
                // Completed, is answered without changes and without a revision check, so a client
                // can resend prepare after a lost reply.
                var preparing = action == "prepare" && hasPreparedBatch && status is "Draft" or "Completed";
                // Finishing a Completed session or cancelling a Cancelled one is likewise a no-op
                // that returns the stored document.
                var terminal = action == "finish" && status == "Completed" || action == "cancel" && status == "Cancelled";
                if (!preparing && !terminal)
                {
                    if (status != "Draft") throw new ArgumentException("Bu sayım kapanmış; tekrar değiştirilemez.");
                    // A missing body or revision yields null, which never equals the stored value,
                    // so every mutating call must quote the current localRevision.
                    var revision = body?["revision"]?.GetValue<int>();
                    var current = session["localRevision"]!.GetValue<int>();
                    if (revision != current)
                        throw new ArgumentException("Sayım başka bir cihazda değişti. Güncel sayımı açınız; " +
                            "girişleriniz ekranda korundu.");
                    // Once a batch is prepared the counts are frozen; only finish or cancel may
                    // follow.
                    if (hasPreparedBatch && action == "save")
                        throw new ArgumentException("Stoklara işlenmeye başlanan sayımı aynı işlemden tamamlayınız.");
                    switch (action)
                    {
                        case "save":
                            SaveLines(session, body);
                            break;
                        case "cancel":
                            // A cancel can follow an interrupted prepare write. Stable operation ids let us
                            // close that acceptance window instead of guessing from the prepared batch.
                            if (hasPreparedBatch)
                            {
                                // The accepted ids are kept on the cancelled document, so it still
                                // records which prepared movements already reached stock.
                                var cancelledAccepted = await AcceptedAsync(connection, tx, businessId, nodeId, session, ct);
                                session["localAcceptedOperationIds"] =
                                    new JsonArray(cancelledAccepted.Select(value => JsonValue.Create(value)).ToArray());
                            }
                            session["status"] = "Cancelled"; session["cancelledAt"] = Now();
                            break;
                        case "prepare":
                            Prepare(session, body, businessId, nodeId);
                            // Operations are inserted in the same transaction as the document
                            // update, so a rollback discards both.
                            await RegisterOperationsAsync(connection, tx, session, ct);
                            break;
                        case "finish":
                            if (!hasPreparedBatch) throw new ArgumentException("Sayım tamamlama kaydı bulunamadı.");
                            var accepted = await AcceptedAsync(connection, tx, businessId, nodeId, session, ct);
                            // Receipts that are missing are skipped by AcceptedAsync, so a lower
                            // count means some prepared movement has not been applied yet; for
                            // example 3 prepared lines with 2 receipts leaves the session in
                            // Draft.
                            if (accepted.Count != session["localCompletionLines"]!.AsArray().Count)
                                throw new ArgumentException("Sayımın kalan stok hareketlerini aynı işlemden tamamlayınız.");
                            session["localAcceptedOperationIds"] =
                                new JsonArray(accepted.Select(value => JsonValue.Create(value)).ToArray());
                            session["status"] = "Completed"; session["completedAt"] = Now();
                            break;
                        default:
                            throw new ArgumentException("Sayım işlemi geçersiz.");
                    }
                    // Each successful mutation bumps the revision by one, which invalidates any
                    // other client still holding the old value.
                    session["localRevision"] = session["localRevision"]!.GetValue<int>() + 1;
                    session["updatedAt"] = Now(); changed = true;
                }
            }
            LocalNodeDurableEventWriteResult? notification = null;
            if (changed)
            {
                await using var write = Command(connection, tx, businessId, nodeId,
                    "UPDATE local_inventory_count_sessions SET status=$s,revision=$r,document=$d " +
                    "WHERE business_id=$b AND node_id=$n AND id=$id");
                write.Parameters.AddWithValue("$s", Text(session, "status"));
                write.Parameters.AddWithValue("$r", session["localRevision"]!.GetValue<int>());
                write.Parameters.AddWithValue("$d", session.ToJsonString());
                write.Parameters.AddWithValue("$id", -session["id"]!.GetValue<long>());
                await write.ExecuteNonQueryAsync(ct);
                // The journal event is written inside the same transaction as the document, so the
                // two commit or roll back together.
                notification = await AppendEventAsync(connection, tx, businessId, nodeId, session, ct);
            }
            // A Draft with a prepared batch gets its accepted ids recomputed for the reply only;
            // this runs after the UPDATE, so the refreshed list is not written back by this call.
            if (Text(session, "status") == "Draft" && session["localCompletionLines"] is JsonArray)
            {
                session["localAcceptedOperationIds"] = new JsonArray(
                    (await AcceptedAsync(connection, tx, businessId, nodeId, session, ct))
                    .Select(value => JsonValue.Create(value)).ToArray());
            }
            await tx.CommitAsync(ct);
            // Publishing waits until after commit, so listeners never hear of a change that was
            // rolled back.
            if (notification?.ShouldPublish == true) events.Publish(notification.Event);
            return session;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the operation ids of prepared lines whose receipt exists in the overlay store. A
    /// line with no receipt is left out; a receipt whose item kind, applied delta or resulting
    /// stock differs from the prepared line throws instead of counting as accepted.
    /// </summary>
    private async Task<HashSet<string>> AcceptedAsync(SqliteConnection connection, SqliteTransaction tx,
        int business, string node, JsonObject session, CancellationToken ct)
    {
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var obligation in session["localCompletionLines"]!.AsArray().OfType<JsonObject>())
        {
            var delivery = obligation["delivery"]!.AsObject();
            var row = await overlays.ReadInventoryCountReceiptAsync(connection, tx, business, node,
                Text(delivery, "itemStableSyncId"), Text(delivery, "sourceOperationId"), ct);
            if (row is null) continue;
            var canonical = row.GetCanonicalPayloadJsonUtf8();
            try
            {
                var snapshot = HybridEdgePosInventoryStockMutationOverlayV2.Parse(canonical);
                if (snapshot.ItemKind != Text(delivery, "itemKind")
                    || snapshot.AppliedDelta != delivery["quantityDelta"]!.GetValue<decimal>()
                    || snapshot.StockAfter != obligation["countedQuantity"]!.GetValue<decimal>())
                    throw new ArgumentException("Sayım hareketi kayıtlı stok miktarıyla uyuşmuyor.");
                accepted.Add(row.OperationId);
            }
            finally
            {
                // Runs even when the comparison throws, so the payload bytes are cleared on every
                // path.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
            }
        }
        return accepted;
    }

    /// <summary>
    /// Validates the requested session and builds the Draft document: 1 to 20000 lines and a note
    /// of at most 2000 characters.
    /// </summary>
    private static JsonObject CreateSession(JsonObject? body)
    {
        if (body?["session"] is not JsonObject source || source["lines"] is not JsonArray lines
            || lines.Count is < 1 or > 20000 || (source["note"]?.GetValue<string>()?.Length ?? 0) > 2000)
            throw new ArgumentException("Sayım kalemleri geçersiz.");
        var seen = new HashSet<string>();
        var now = Now();
        var clones = new JsonArray();
        foreach (var (line, index) in lines.Select((line, index) => (line, index)))
        {
            if (line is not JsonObject item || Text(item, "itemType") is not ("Product" or "Ingredient" or "ProductVariant")
                || !Guid.TryParseExact(Text(item, "itemSyncId"), "D", out var stableId) || stableId == Guid.Empty
                || !seen.Add(Text(item, "itemType") + ":" + stableId)
                || item["itemId"]?.GetValue<int>() is not > 0
                || item["baselineQuantity"]?.GetValue<decimal>() is not (>= -1000000000000m and <= 1000000000000m)
                || Text(item, "itemName").Length is < 1 or > 500)
                throw new ArgumentException("Sayım stok kimliği veya başlangıç miktarı geçersiz.");
            // Line ids are negative and follow input order: the first line gets -1, the third -3.
            // Counts and variance start empty until a save fills them.
            var clone = (JsonObject)item.DeepClone(); clone["id"] = -(index + 1);
            clone["countedQuantity"] = null; clone["variance"] = null; clone["updatedAt"] = now; clones.Add(clone);
        }
        return new()
        {
            ["id"] = 0L, ["syncId"] = "local-inventory-count:" + Guid.NewGuid().ToString("D"),
            ["status"] = "Draft", ["note"] = source["note"]?.DeepClone(), ["startedAt"] = now, ["updatedAt"] = now,
            ["lines"] = clones, ["localRevision"] = 1
        };
    }

    /// <summary>
    /// Applies counted quantities to existing lines by their negative id. Each update must name a
    /// stored line once, with a count from 0 to 1000000; variance is counted minus baseline, so
    /// baseline 12 and count 9 give -3. An empty array passes and still bumps the revision.
    /// </summary>
    private static void SaveLines(JsonObject session, JsonObject body)
    {
        if (body["lines"] is not JsonArray updates)
            throw new ArgumentException("Sayım girişleri geçersiz.");
        var stored = session["lines"]!.AsArray().OfType<JsonObject>().ToDictionary(l => l["id"]!.GetValue<long>());
        var updated = new HashSet<long>();
        foreach (var request in updates.OfType<JsonObject>())
        {
            var id = request["lineId"]!.GetValue<long>(); var counted = request["countedQuantity"]!.GetValue<decimal>();
            if (!updated.Add(id) || !stored.TryGetValue(id, out var line) || counted is < 0 or > 1000000m)
                throw new ArgumentException("Sayım miktarı veya satırı geçersiz.");
            line["countedQuantity"] = counted;
            line["variance"] = counted - line["baselineQuantity"]!.GetValue<decimal>();
            line["updatedAt"] = Now();
        }
        // Non-object entries are skipped by OfType and so leave updated short of updates.Count,
        // which rejects them here.
        if (updated.Count != updates.Count) throw new ArgumentException("Sayım girişleri geçersiz.");
    }

    /// <summary>
    /// Accepts the client's movement batch only if it matches the counted lines exactly: every line
    /// must be counted, and each line whose count differs from baseline needs one PhysicalCount
    /// delivery with the same item, delta equal to counted minus baseline (baseline 5, count 8
    /// means delta 3) and a distinct non-empty operation Guid.
    /// </summary>
    private static void Prepare(JsonObject session, JsonObject body, int businessId, string nodeId)
    {
        var lines = session["lines"]!.AsArray().OfType<JsonObject>().ToArray();
        if (lines.Any(l => l["countedQuantity"] is null) || body["lines"] is not JsonArray accepted) throw new ArgumentException("Tüm kalemleri saydıktan sonra tamamlayınız.");
        // Lines counted equal to their baseline need no movement, so a count with no differences
        // expects an empty batch.
        var expected = lines.Where(l => l["countedQuantity"]!.GetValue<decimal>() != l["baselineQuantity"]!.GetValue<decimal>())
            .ToDictionary(l => l["id"]!.GetValue<long>());
        var operations = new HashSet<string>();
        foreach (var candidate in accepted.OfType<JsonObject>())
        {
            var lineId = candidate["line"]?["id"]?.GetValue<long>();
            // Remove makes each line claimable once; a missing line id becomes 0, which never
            // matches because line ids are negative.
            if (!expected.Remove(lineId ?? 0, out var line) || candidate["delivery"] is not JsonObject delivery
                || Text(delivery, "action") != "PhysicalCount"
                || Text(delivery, "itemKind") != Text(line, "itemType")
                || Text(delivery, "itemStableSyncId") != Text(line, "itemSyncId")
                || delivery["quantityDelta"]?.GetValue<decimal>() != line["countedQuantity"]!.GetValue<decimal>()
                    - line["baselineQuantity"]!.GetValue<decimal>()
                || candidate["countedQuantity"]?.GetValue<decimal>() != line["countedQuantity"]!.GetValue<decimal>()
                || delivery["commandStatusScope"] is { } scope
                    && (scope["businessId"]?.GetValue<int>() != businessId
                        || scope["nodeId"]?.GetValue<string>() != nodeId)
                || !Guid.TryParseExact(Text(delivery, "sourceOperationId"), "D", out var operationId)
                || operationId == Guid.Empty
                || !operations.Add(operationId.ToString("D")))
                throw new ArgumentException("Sayım hareketi ile kayıtlı sayım satırı uyuşmuyor.");
        }
        // Leftover expected lines mean a movement is missing; a count mismatch catches entries
        // that were not objects.
        if (expected.Count != 0 || operations.Count != accepted.Count)
            throw new ArgumentException("Sayım hareketleri eksik.");
        session["localCompletionLines"] = accepted.DeepClone();
    }

    /// <summary>
    /// Builds an "inventory-count.saved" event whose id joins syncId and revision, carrying the
    /// current highest journal sequence for this business and node (0 when empty) and a lowercase
    /// hex SHA-256 of the session JSON as fingerprint.
    /// </summary>
    private static async Task<LocalNodeDurableEventWriteResult> AppendEventAsync(
        SqliteConnection connection, SqliteTransaction tx, int business, string node,
        JsonObject session, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        await using var sequenceQuery = Command(connection, tx, business, node,
            "SELECT COALESCE(MAX(local_sequence),0) FROM hybrid_edge_command_v2_journal " +
            "WHERE business_id=$b AND node_id=$n");
        var sequence = Convert.ToInt64(await sequenceQuery.ExecuteScalarAsync(ct));
        var message = new LocalNodeRealtimeEvent(
            "order", "inventory-count", Text(session, "syncId"),
            Text(session, "syncId") + ":" + session["localRevision"], business, null, node, null,
            null, "inventory-count.saved", null, sequence, now, now, 0L);
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(session.ToJsonString()))).ToLowerInvariant();
        return await LocalNodeDurableEventStore.AppendLocalOperationAsync(
            connection, tx, message, true, fingerprint, ct);
    }

    /// <summary>
    /// Inserts one operation row per prepared line, keyed by its source operation id and linked to
    /// the positive session row id. Single finds the line; Prepare already matched each batch entry
    /// to one distinct line.
    /// </summary>
    private static async Task RegisterOperationsAsync(
        SqliteConnection connection, SqliteTransaction tx, JsonObject session, CancellationToken ct)
    {
        foreach (var candidate in session["localCompletionLines"]!.AsArray().OfType<JsonObject>())
        {
            var line = session["lines"]!.AsArray().OfType<JsonObject>().Single(l =>
                l["id"]!.GetValue<long>() == candidate["line"]!["id"]!.GetValue<long>());
            await using var insert = connection.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = """
                INSERT INTO local_inventory_count_operations(operation_id,session_id,item_kind,item_sync_id,baseline_quantity,counted_quantity)
                VALUES($op,$session,$kind,$item,$before,$after);
                """;
            insert.Parameters.AddWithValue("$op", candidate["delivery"]!["sourceOperationId"]!.GetValue<string>());
            insert.Parameters.AddWithValue("$session", -session["id"]!.GetValue<long>());
            insert.Parameters.AddWithValue("$kind", Text(line, "itemType"));
            insert.Parameters.AddWithValue("$item", Text(line, "itemSyncId"));
            // Quantities are stored as invariant-culture text, so a decimal separator never
            // depends on the machine's locale.
            insert.Parameters.AddWithValue("$before", line["baselineQuantity"]!.GetValue<decimal>().ToString(CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$after", line["countedQuantity"]!.GetValue<decimal>().ToString(CultureInfo.InvariantCulture));
            await insert.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Creates a command in the given transaction and binds $b and $n, which every statement built
    /// through it filters on.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx,
        int business, string node, string sql)
    {
        var command = connection.CreateCommand(); command.Transaction = tx; command.CommandText = sql;
        command.Parameters.AddWithValue("$b", business); command.Parameters.AddWithValue("$n", node);
        return command;
    }

    /// <summary>
    /// A missing or null key reads as an empty string, which then fails the format and membership
    /// checks that use it.
    /// </summary>
    private static string Text(JsonObject value, string key) => value[key]?.GetValue<string>() ?? "";
    /// <summary>
    /// Round-trip "O" format in UTC, so stored timestamps keep full precision and an offset.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("O");
}
