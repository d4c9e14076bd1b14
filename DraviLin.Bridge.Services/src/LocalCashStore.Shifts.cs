/*
 * Keeps this node's Local POS cash shifts in the Bridge's SQLite database. It opens and closes
 * shifts, records manual cash movements and reads shift views, and it also holds the open-shift
 * state Cloud last reported so that a database with no open shift can adopt it. Each write
 * validates its input first, then waits on _gate and opens an immediate transaction. It checks
 * whether the operation UUID was already applied and, if so, returns the stored view; otherwise it
 * writes the row, enqueues an outbox payload and appends an event, builds the view and commits
 * before publishing. Reads open their own connection without taking the gate.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>The restaurant's Local POS cash register, owned by the Bridge's SQLite database.
/// This is deliberately not the shared till in ValsaVex/data.db: every write here carries a branch,
/// node and register identity, becomes durable command/event/outbox data in the same transaction, and
/// is sent to Cloud by the existing Edge sync worker.</summary>
internal sealed partial class LocalCashStore
{
    /// <summary>
    /// Reads a shift's folded-movement count from local_node_metadata inside the caller's
    /// transaction. It gives 0 when there is no row, the value is not text or it does not parse;
    /// NumberStyles.None rejects signs and whitespace, so "-3" or " 3" also give 0.
    /// </summary>
    private static async Task<long> ReadFoldedMovementsAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, string shiftSyncId, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key";
        command.Parameters.AddWithValue("$key", FoldedMovementsKey(businessId, nodeId, shiftSyncId));
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is string text
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var folded)
                ? folded
                : 0;
    }

    /// <summary>
    /// Builds the key as prefix, invariant business id, ':', escaped node id, ':', shift id.
    /// Escaping keeps a ':' inside the node id from adding a separator: business 7, node "a:b",
    /// shift S gives prefix + "7:a%3Ab:S".
    /// </summary>
    private static string FoldedMovementsKey(int businessId, string nodeId, string shiftSyncId)
        => FoldedMovementsKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":"
           + Uri.EscapeDataString(nodeId) + ':' + shiftSyncId;

    /// <summary>Receives the open-till state Cloud returned to the branch-scoped Edge heartbeat, including
    /// the one-time stable ID that a fresh restaurant installation must adopt as this node's anchor.</summary>
    internal async Task RememberCloudOpenShiftAsync(
        int businessId, string nodeId, HybridEdgeLocalCurrentCashShiftStateV1? openShift, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // $key is bound before the branch because both the upsert and the delete use it.
        command.Parameters.AddWithValue("$key", CloudOpenShiftKey(businessId, nodeId));
        // Only an open state whose shift id is a UUID is kept. A null state, a closed state or a
        // non-UUID id deletes whatever was stored, so AdoptStoredCloudOpenShiftAsync cannot later
        // adopt a shift Cloud no longer reports open.
        if (openShift is { IsOpen: true } state && IsUuid(state.CashShiftSyncId))
        {
            // The upsert keeps at most one row per business and node key, replacing both the value
            // and its timestamp on each heartbeat.
            command.CommandText =
                "INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)\n" +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;";
            // Only the five fields that AdoptStoredCloudOpenShiftAsync passes on are serialized,
            // as StoredCloudOpenShift JSON.
            command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(new StoredCloudOpenShift(
                state.CashShiftSyncId, state.OpenedAtUtc, state.OpenedByUserId,
                state.OpeningAmount, state.ExpectedClosingAmount)));
            command.Parameters.AddWithValue("$now", Format(Now()));
        }
        else
        {
            command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key";
        }

        // This is a single statement outside _gate and without an explicit transaction, so each
        // heartbeat simply overwrites or clears the stored state.
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Adopts a Cloud-open register only into a brand-new SQLite database. Existing Local POS shifts
    /// always win; the stored Cloud state is keyed by node and cannot leak into another restaurant.</summary>
    internal async Task<bool> AdoptStoredCloudOpenShiftAsync(
        int businessId, string nodeId, string registerSyncId, CancellationToken ct)
    {
        // stored is declared outside the using block so that this connection is disposed before
        // AdoptCloudOpenShiftAsync runs.
        StoredCloudOpenShift? stored;
        await using (var connection = await OpenAsync(ct).ConfigureAwait(false))
        {
            // Any local open shift wins: the method returns false before the stored Cloud state is
            // even read.
            if (await ReadOpenRowAsync(connection, null, businessId, nodeId, ct).ConfigureAwait(false) is not null)
            {
                return false;
            }

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key";
            command.Parameters.AddWithValue("$key", CloudOpenShiftKey(businessId, nodeId));
            string? json;
            // A malformed stored value counts as nothing stored, so a bad heartbeat row makes
            // adoption a no-op instead of throwing to the caller.
            try
            {
                json = await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
                // A missing row gives a null json and therefore a null stored state.
                stored = json is null ? null : JsonSerializer.Deserialize<StoredCloudOpenShift>(json);
            }
            catch (JsonException)
            {
                stored = null;
            }
        }

        // The result is true only when a stored state existed and AdoptCloudOpenShiftAsync itself
        // returned true.
        return stored is not null && await AdoptCloudOpenShiftAsync(
            businessId, nodeId, registerSyncId, stored.CashShiftSyncId, stored.OpenedAtUtc,
            stored.OpenedByUserId, stored.OpeningAmount, stored.ExpectedClosingAmount, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The key has no shift part, so a node holds exactly one remembered Cloud state, and
    /// RememberCloudOpenShiftAsync replaces it each time.
    /// </summary>
    private static string CloudOpenShiftKey(int businessId, string nodeId)
        => CloudOpenShiftKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ':' + Uri.EscapeDataString(nodeId);

    // ---------- Reads ----------

    internal async Task<LocalCashShiftView?> ReadOpenShiftAsync(int businessId, string nodeId, CancellationToken ct)
    {
        // Returns null when the node has no open shift. Otherwise it builds the view on this same
        // connection with no transaction.
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        var row = await ReadOpenRowAsync(connection, null, businessId, nodeId, ct).ConfigureAwait(false);
        return row is null ? null : await ViewAsync(connection, null, businessId, nodeId, row, ct).ConfigureAwait(false);
    }

    internal async Task<IReadOnlyList<LocalCashShiftView>> ReadRecentShiftsAsync(int businessId, string nodeId, int limit, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // All rows are collected and the reader is disposed first, before ViewAsync runs further
        // queries on the same connection.
        var rows = new List<LocalCashShiftRow>();
        // Command supplies the $b and $n that the SQL filters on; newest shifts come first.
        await using (var command = Command(connection, null, businessId, nodeId,
            "SELECT shift_sync_id,register_sync_id,register_epoch,opened_at_utc,opened_by_user_id,opening_amount,closed_at_utc,closed_by_user_id,actual_closing_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc FROM local_cash_shifts WHERE business_id=$b AND node_id=$n ORDER BY opened_at_utc DESC LIMIT $limit"))
        {
            // limit is clamped to 1..200, so 0 or a negative value reads one shift and 1000 reads
            // 200.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 200));
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false)) rows.Add(ReadShift(reader));
        }

        var views = new List<LocalCashShiftView>(rows.Count);
        // Views are built one at a time in row order, so the newest-first order is kept.
        foreach (var row in rows) views.Add(await ViewAsync(connection, null, businessId, nodeId, row, ct).ConfigureAwait(false));
        return views;
    }

    /// <summary>
    /// The ids of every closed shift of this node, both the local id and the cloud id it was
    /// matched to.
    /// </summary>
    internal async Task<IReadOnlySet<string>> ReadClosedShiftIdsAsync(int businessId, string nodeId, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = Command(connection, null, businessId, nodeId,
            "SELECT shift_sync_id, cloud_shift_sync_id FROM local_cash_shifts WHERE business_id=$b AND node_id=$n AND closed_at_utc IS NOT NULL");
        // Ordinal comparison matches ids exactly. Both identities of a shift are added so a caller
        // can test either one, and a duplicate id collapses into a single entry.
        var closed = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            closed.Add(reader.GetString(0));
            // The cloud id is NULL for a shift that was never matched, and then only the local id
            // is added.
            if (!reader.IsDBNull(1)) closed.Add(reader.GetString(1));
        }
        return closed;
    }

    internal async Task<int> CountPendingAsync(int businessId, string nodeId, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // Counts only this node's outbox rows still in the 'pending' state; Convert turns SQLite's
        // integer result into an int.
        await using var command = Command(connection, null, businessId, nodeId,
            "SELECT count(*) FROM local_cash_outbox WHERE business_id=$b AND node_id=$n AND state='pending'");
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    // ---------- Writes ----------

    internal async Task<LocalCashShiftView> OpenShiftAsync(
        int businessId, string nodeId, string registerSyncId, string userId, decimal openingAmount, string operationId, CancellationToken ct)
    {
        // All validation happens before the gate, so a bad request is refused without waiting
        // behind other writes.
        RequireIdentity(businessId, nodeId);
        // The operation UUID becomes the new shift's id, so retrying the same operation finds the
        // same row.
        var shiftId = RequireUuid(operationId, "İşlem kimliği geçersiz.");
        RequireUuid(userId, "Kullanıcı kimliği geçersiz.");
        RequireUuid(registerSyncId, "Kasa kimliği geçersiz.");
        // A zero opening float is allowed here, unlike movement amounts.
        RequireAmount(openingAmount, allowZero: true);
        // WaitAsync sits before try, so a wait cancelled before entry never releases a slot it did
        // not take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            // deferred: false starts an immediate transaction, taking SQLite's write lock before
            // the replay and open-shift checks run.
            await using var transaction = connection.BeginTransaction(false);
            // Replay: if a shift with this id already exists, its current view is returned and
            // nothing is written, even if that shift has since been closed.
            var existing = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, shiftId, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                var replayView = await ViewAsync(connection, transaction, businessId, nodeId, existing, ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return replayView;
            }

            // Only one open shift is allowed per business and node; a second open with a new
            // operation id is refused.
            if (await ReadOpenRowAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false) is not null)
                throw new LocalCashRefusedException("Kasada zaten açık bir vardiya var.");

            var now = Now();
            // EnsureBalanceAsync yields the register epoch that is stored on the row and sent in
            // the payload.
            var epoch = await EnsureBalanceAsync(connection, transaction, businessId, nodeId, shiftId, registerSyncId, openingAmount, now, ct).ConfigureAwait(false);
            // The row is marked with source 'bridge' and uses the same timestamp for opened_at_utc
            // and updated_at_utc.
            await using (var insert = Command(connection, transaction, businessId, nodeId, """
INSERT INTO local_cash_shifts(business_id,node_id,shift_sync_id,register_sync_id,register_epoch,
    opened_at_utc,opened_by_user_id,opening_amount,source,updated_at_utc)
VALUES($b,$n,$shift,$register,$epoch,$now,$user,$amount,'bridge',$now)
"""))
            {
                insert.Parameters.AddWithValue("$shift", shiftId);
                insert.Parameters.AddWithValue("$register", registerSyncId);
                insert.Parameters.AddWithValue("$epoch", epoch);
                insert.Parameters.AddWithValue("$now", Format(now));
                insert.Parameters.AddWithValue("$user", userId);
                insert.Parameters.AddWithValue("$amount", Format(openingAmount));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // An Open payload carries version 0, no closing amount and no approver, and uses the
            // shift id as its operation id.
            var payload = HybridEdgePosCashShiftLifecyclePayloadV1.CreateCanonicalPayload(
                "Open", shiftId, 0L, registerSyncId, epoch, openingAmount, null, CurrencyCode, null, shiftId);
            // The outbox entry is written in the same transaction as the row, so the sync worker
            // sees it only if the shift commits.
            await EnqueueAsync(connection, transaction, businessId, nodeId, shiftId, "cash-shift.lifecycle", userId, now, payload, ct).ConfigureAwait(false);
            var notification = await AppendEventAsync(
                connection, transaction, businessId, nodeId, "cash-shift", shiftId, shiftId, "cash-shift.opened", now, ct).ConfigureAwait(false);
            // The row is read back so the returned view reflects exactly what was stored.
            var row = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, shiftId, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("The local cash shift was not stored.");
            var view = await ViewAsync(connection, transaction, businessId, nodeId, row, ct).ConfigureAwait(false);
            // Commit happens before Publish, so listeners never hear about a shift whose
            // transaction rolled back.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            Publish(notification);
            return view;
        }
        finally
        {
            // Released in finally, so an exception or cancellation inside the transaction cannot
            // leave later writes blocked.
            _gate.Release();
        }
    }

    internal async Task<LocalCashShiftView> CloseShiftAsync(
        int businessId, string nodeId, string? shiftSyncId, string userId, decimal actualClosingAmount, string operationId, CancellationToken ct,
        string? secondApproverUserId = null)
    {
        RequireIdentity(businessId, nodeId);
        // The operation UUID is the retry key for this close. It is separate from the shift id,
        // which comes from the open row.
        var operation = RequireUuid(operationId, "İşlem kimliği geçersiz.");
        RequireUuid(userId, "Kullanıcı kimliği geçersiz.");
        // A zero counted closing amount is allowed, since an empty drawer is a valid count.
        RequireAmount(actualClosingAmount, allowZero: true);
        // mandatory second-person close is opt-in: the client decides it from its own setting and passes the
        // approver; Bridge validates, stores and enqueues it. Without an approver the close stays direct.
        if (secondApproverUserId is not null)
        {
            // The approver is only checked when one is given; null keeps the close single-person.
            RequireUuid(secondApproverUserId, "Onaylayan kişi geçersiz.");
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(false);
            // Replay: if this operation already closed a shift, that shift's view is returned
            // without any new write.
            if (await ReadClosedByOperationAsync(connection, transaction, businessId, nodeId, operation, ct).ConfigureAwait(false) is { } replay)
            {
                var replayView = await ViewAsync(connection, transaction, businessId, nodeId, replay, ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return replayView;
            }

            // With nothing open the close is refused. A null shiftSyncId skips the identity check
            // that follows and closes whatever shift is open.
            var open = await ReadOpenRowAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false)
                ?? throw new LocalCashRefusedException("Kapatılacak açık bir kasa vardiyası yok.");
            // Both the local ID and the cloud ID of the open shift are accepted as the caller's shift identity.
            if (shiftSyncId is not null && !string.Equals(shiftSyncId, open.ShiftSyncId, StringComparison.Ordinal)
                && !string.Equals(shiftSyncId, open.CloudShiftSyncId, StringComparison.Ordinal))
                throw new LocalCashRefusedException("Vardiya değişmiş; ekranı yenileyip tekrar deneyin.");

            var now = Now();
            // The view is taken before the UPDATE; its balance version and movement count feed the
            // Close payload version.
            var before = await ViewAsync(connection, transaction, businessId, nodeId, open, ct).ConfigureAwait(false);
            await using (var update = Command(connection, transaction, businessId, nodeId, """
UPDATE local_cash_shifts SET closed_at_utc=$now, closed_by_user_id=$user,
    actual_closing_amount=$amount, updated_at_utc=$now
WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift AND closed_at_utc IS NULL
"""))
            {
                update.Parameters.AddWithValue("$now", Format(now));
                update.Parameters.AddWithValue("$user", userId);
                update.Parameters.AddWithValue("$amount", Format(actualClosingAmount));
                update.Parameters.AddWithValue("$shift", open.ShiftSyncId);
                // Exactly one row must change. If it does not, the throw leaves the transaction
                // uncommitted, so its disposal rolls back every write made so far.
                if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                    throw new InvalidDataException("The local cash shift did not close exactly once.");
            }

            // For example, balance version 4 with 3 movements gives version 7. A shift with
            // neither gives 1, so a Close never carries the version 0 that Open used.
            var version = Math.Max(1, before.BalanceVersion + before.Movements.Count);
            // The Close targets the Cloud shift id when the open shift was matched to one, and the
            // local id otherwise.
            var payload = HybridEdgePosCashShiftLifecyclePayloadV1.CreateCanonicalPayload(
                "Close", open.CloudShiftSyncId ?? open.ShiftSyncId, version, open.RegisterSyncId, open.RegisterEpoch,
                open.OpeningAmount, actualClosingAmount, CurrencyCode, secondApproverUserId, operation);
            // This outbox entry is keyed by the close operation rather than the shift, matching
            // the replay lookup above.
            await EnqueueAsync(connection, transaction, businessId, nodeId, operation, "cash-shift.lifecycle", userId, now, payload, ct).ConfigureAwait(false);
            var notification = await AppendEventAsync(
                connection, transaction, businessId, nodeId, "cash-shift", open.ShiftSyncId, operation, "cash-shift.closed", now, ct).ConfigureAwait(false);
            var row = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, open.ShiftSyncId, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("The local cash shift disappeared.");
            var view = await ViewAsync(connection, transaction, businessId, nodeId, row, ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            Publish(notification);
            return view;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records a manual cash or bank Income/Expense movement, optionally with a General Ledger
    /// category and counterpart account. The movement is appended to the open local shift's cash timeline
    /// and enqueued for Cloud in the same transaction. The UUID operation identity is the exact retry key,
    /// so retrying after a lost response can never record the same movement twice.</summary>
    /// <param name="transactionCategoryId">General Ledger category link (Cloud ledger reference id), or null for an unlinked movement.</param>
    /// <param name="accountId">Counterpart cash or bank account link (Cloud account reference id), or null for an unlinked movement. Must be supplied together with <paramref name="transactionCategoryId"/>.</param>
    internal async Task<LocalCashShiftView> RecordMovementAsync(
        int businessId, string nodeId, string userId,
        string movementType, string paymentMethod, decimal amount, string? description, string operationId, CancellationToken ct,
        int? transactionCategoryId = null, int? accountId = null, string? courierStableSyncId = null,
        string? courierPayoutStableSyncId = null, HybridEdgePosCashMovementTipV1? tip = null, string? personName = null,
        string? supplierPaymentStableSyncId = null, string? staffAdvanceUserStableSyncId = null,
        string? storeCreditTopUpCustomerStableSyncId = null)
    {
        RequireIdentity(businessId, nodeId);
        var operation = RequireUuid(operationId, "İşlem kimliği geçersiz.");
        RequireUuid(userId, "Kullanıcı kimliği geçersiz.");
        // Any type that HybridEdgePosCashMovementTypesV1 does not support is refused before the
        // other rules run.
        if (!HybridEdgePosCashMovementTypesV1.IsSupported(movementType))
            throw new LocalCashRefusedException("Kasa hareketi türü geçersiz.");
        // Zero is refused here, unlike opening and closing amounts.
        RequireAmount(amount, allowZero: false);
        // The special-link rules below compare method ordinally to "Cash" after trimming, so
        // "cash" or "CASH" is refused for courier, tip, payout, supplier, advance and top-up
        // movements.
        var method = string.IsNullOrWhiteSpace(paymentMethod) ? "Cash" : paymentMethod.Trim();
        if (method.Length > 50) throw new LocalCashRefusedException("Ödeme yöntemi çok uzun.");
        // A blank description becomes null so that the generated notes below can fill it in.
        var note = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        if (note is not null && note.Length > 500) throw new LocalCashRefusedException("Açıklama en fazla 500 karakter olabilir.");
        // Category and account must both be set or both be absent, and each must be positive.
        // Category 5 without an account is refused, and so is category 0 with account 3; a null id
        // passes the <= 0 test.
        if (transactionCategoryId.HasValue != accountId.HasValue
            || transactionCategoryId is <= 0 || accountId is <= 0)
            throw new LocalCashRefusedException("Kategori ve kasa hesabı birlikte seçilmeli; kasa hareketi kaydedilmedi. İkisini de seçin ya da kategorisiz kaydedin.");
        // Kuryeden teslim: gelir, nakit ve kategorisiz olarak kaydedilir.
        if (courierStableSyncId is not null
            && (!IsUuid(courierStableSyncId) || movementType != "CashIn" || method != "Cash" || transactionCategoryId.HasValue))
            throw new LocalCashRefusedException("Kuryeden teslim yalnız nakit giriş olarak, kategorisiz kaydedilir; teslim kaydedilmedi. Ekranı yenileyip tekrar deneyin.");
        // The courier payout is a cash-only outgoing movement.
        if (courierPayoutStableSyncId is not null
            && (!IsUuid(courierPayoutStableSyncId) || movementType != "CashOut" || method != "Cash"
                || courierStableSyncId is not null || tip is not null))
            throw new LocalCashRefusedException("Kurye ücreti yalnız nakit çıkış olarak kaydedilir; ödeme kaydedilmedi. Ekranı yenileyip tekrar deneyin.");
        // money into the personnel wallet records a tip, money out pays a tip out; the order link is optional,
        // must be a UUID and is only allowed on a received tip. Tip money is cash and uncategorised.
        if (tip is not null
            && (!IsUuid(tip.RecipientUserStableSyncId) || (tip.OrderStableSyncId is not null && !IsUuid(tip.OrderStableSyncId))
                || (movementType != "CashIn" && movementType != "CashOut")
                || (tip.OrderStableSyncId is not null && movementType != "CashIn")
                || method != "Cash" || transactionCategoryId.HasValue || courierStableSyncId is not null))
            throw new LocalCashRefusedException("Bahşiş yalnız nakit olarak ve kategorisiz kaydedilir; bahşiş kaydedilmedi. Ekranı yenileyip tekrar deneyin.");

        // supplier payment and staff advance are money out paying a supplier or staff balance.
        // Cash only and uncategorised — category links belong to ordinary transactions.
        var supplierPayment = supplierPaymentStableSyncId is not null;
        // Supplier payment and staff advance exclude each other, and IsUuid checks whichever one
        // is present. Combining either with a courier, payout or tip link, a category, a non-Cash
        // method or CashIn is refused.
        if ((supplierPayment || staffAdvanceUserStableSyncId is not null)
            && (!IsUuid(supplierPaymentStableSyncId ?? staffAdvanceUserStableSyncId) || (supplierPayment && staffAdvanceUserStableSyncId is not null)
                || movementType != "CashOut" || method != "Cash" || transactionCategoryId.HasValue
                || courierStableSyncId is not null || courierPayoutStableSyncId is not null || tip is not null))
            throw new LocalCashRefusedException(supplierPayment
                ? "Tedarikçi ödemesi yalnız kategorisiz nakit çıkış olarak kaydedilir; ödeme kaydedilmedi. Ekranı yenileyip tekrar deneyin."
                : "Personel avansı yalnız kategorisiz nakit çıkış olarak kaydedilir; avans verilmedi. Ekranı yenileyip tekrar deneyin.");
        // a customer balance top-up is money in, cash only and uncategorised, and stands alone.
        if (storeCreditTopUpCustomerStableSyncId is not null
            && (!IsUuid(storeCreditTopUpCustomerStableSyncId) || movementType != "CashIn" || method != "Cash"
                || transactionCategoryId.HasValue || courierStableSyncId is not null || courierPayoutStableSyncId is not null
                || tip is not null || supplierPayment || staffAdvanceUserStableSyncId is not null))
            throw new LocalCashRefusedException("Bakiye yükleme yalnız kategorisiz nakit giriş olarak kaydedilir; bakiye yüklenmedi. Ekranı yenileyip tekrar deneyin.");
        // Every rule is checked before the gate, so a refused movement never waits on or touches
        // the database.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(false);
            // A retried operation replays even if a different movement has since been recorded.
            if (await ReadMovementShiftAsync(connection, transaction, businessId, nodeId, operation, ct).ConfigureAwait(false) is { } existingShift)
            {
                // The replay returns the view of the shift the movement was first recorded in,
                // which may by now be closed rather than open.
                var existingRow = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, existingShift, ct).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The cash movement's shift is missing.");
                var replayView = await ViewAsync(connection, transaction, businessId, nodeId, existingRow, ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return replayView;
            }

            // With no open shift, the refusal message follows the first link present, in this
            // order: courier, payout, tip, supplier, staff advance, top-up; otherwise a generic
            // message is used.
            var open = await ReadOpenRowAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false)
                ?? throw new LocalCashRefusedException(courierStableSyncId is not null
                    ? "Kasa vardiyası açık değil; teslim kaydedilmedi. Önce vardiyayı açın, sonra kuryeden teslim alın."
                    : courierPayoutStableSyncId is not null
                        ? "Kasa vardiyası açık değil; kurye ücreti ödenmedi. Önce vardiyayı açın, sonra ödeyin."
                        : tip is not null
                            ? "Kasa vardiyası açık değil; bahşiş kaydedilmedi. Önce vardiyayı açın, sonra tekrar deneyin."
                            : supplierPaymentStableSyncId is not null
                                ? "Nakit ödeme için açık kasa vardiyası gerekir; ödeme kaydedilmedi. Vardiyayı açıp tekrar deneyin."
                                : staffAdvanceUserStableSyncId is not null
                                    ? "Nakit avans için açık kasa vardiyası gerekir; avans verilmedi. Vardiyayı açıp tekrar deneyin."
                                    : storeCreditTopUpCustomerStableSyncId is not null
                                        ? "Bakiye yüklemek için açık kasa vardiyası gerekir; bakiye yüklenmedi. Vardiyayı açıp tekrar deneyin."
                                        : "Kasa hareketi için önce vardiya açın.");
            // courier handover: the courier and cash-handover predicates are confirmed before the local row is written
            if (courierStableSyncId is not null)
            {
                // The handover check may throw, which rolls back the transaction; its note is used
                // only when the caller gave none.
                var handoverNote = await RequireCourierHandoverAsync(
                    connection, transaction, businessId, nodeId, courierStableSyncId, amount, ct).ConfigureAwait(false);
                note ??= handoverNote;
            }

            // courier payout: the note is resolved for the paid courier
            if (courierPayoutStableSyncId is not null && note is null)
            {
                // The payout note is resolved only when the caller gave no description of their
                // own.
                note = await CourierPayoutNoteAsync(
                    connection, transaction, businessId, nodeId, courierPayoutStableSyncId, personName, ct).ConfigureAwait(false);
            }

            // tip note names the recipient, or a generic staff word when no name is given
            if (tip is not null && note is null)
            {
                // The generated note is truncated to the same 500-character limit as a caller's
                // note, and the label differs between a received tip (CashIn) and a paid-out tip.
                note = Truncate((movementType == "CashIn" ? "Bahşiş: " : "Bahşiş verildi: ")
                    + (string.IsNullOrWhiteSpace(personName) ? "personel" : personName.Trim()), 500)!;
            }

            // supplier payment and staff advance notes name the person when one is given
            if ((supplierPayment || staffAdvanceUserStableSyncId is not null) && note is null)
            {
                // Without a person name the note is just the label; with one, the trimmed name
                // follows a colon.
                note = Truncate((supplierPayment ? "Tedarikçi ödemesi" : "Personel avansı")
                    + (string.IsNullOrWhiteSpace(personName) ? string.Empty : ": " + personName.Trim()), 500)!;
            }

            if (storeCreditTopUpCustomerStableSyncId is not null && note is null)
            {
                // A top-up with no description gets a fixed label.
                note = "Bakiye yükleme";
            }

            var now = Now();
            // The movement row and its outbox and event data are written here; the notification
            // returned is published only after commit.
            var notification = await InsertMovementAsync(connection, transaction, businessId, nodeId, open, userId, movementType, method, amount, note, operation, now, transactionCategoryId, accountId, courierStableSyncId, ct, courierPayoutStableSyncId, tip, supplierPaymentStableSyncId, staffAdvanceUserStableSyncId, storeCreditTopUpCustomerStableSyncId).ConfigureAwait(false);
            // courier payouts and tips also leave a small labelled extra entry on the shift
            if (courierPayoutStableSyncId is not null || tip is not null)
            {
                // The kind is the courier payout kind, or else the tip kind for CashIn and the tip
                // payout kind for CashOut. The person is the payout id or the tip recipient, and
                // an order link exists only for tips.
                await WriteShiftExtraAsync(
                    connection, transaction, businessId, nodeId, open.ShiftSyncId,
                    new LocalCashExtraEntry(operation, courierPayoutStableSyncId is not null
                        ? CourierPayoutKind
                        : movementType == "CashIn" ? TipKind : TipPayoutKind, amount, now, courierPayoutStableSyncId ?? tip!.RecipientUserStableSyncId, tip?.OrderStableSyncId),
                    ct).ConfigureAwait(false);
            }
            // supplier payment and staff advance record the person's stable ID as a labelled extra entry
            if (supplierPayment || staffAdvanceUserStableSyncId is not null)
            {
                // Whichever of the supplier or staff id is set becomes the person; these entries
                // never carry an order link.
                await WriteShiftExtraAsync(
                    connection, transaction, businessId, nodeId, open.ShiftSyncId,
                    new LocalCashExtraEntry(operation, supplierPayment ? SupplierPaymentKind : StaffAdvanceKind, amount, now,
                        supplierPaymentStableSyncId ?? staffAdvanceUserStableSyncId, null),
                    ct).ConfigureAwait(false);
            }
            // The view is built before commit, inside the transaction, so it includes this
            // movement.
            var view = await ViewAsync(connection, transaction, businessId, nodeId, open, ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            Publish(notification);
            return view;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Whether an open till shift exists for this node; used before a safe drawer opening after a
    /// successful Cash collection.</summary>
    internal async Task<bool> HasOpenShiftForCollectionAsync(
        int businessId,
        string nodeId,
        string? registerSyncId,
        CancellationToken ct)
    {
        // An adopted installation is ready for cash storage only after its restored open shift exists locally.
        if (registerSyncId is not null)
        {
            // The adoption result is ignored: it does nothing when a local shift is already open,
            // and a null registerSyncId skips it altogether.
            await AdoptStoredCloudOpenShiftAsync(businessId, nodeId, registerSyncId, ct).ConfigureAwait(false);
        }

        // Readiness depends only on a local open shift existing, whether it was adopted just now
        // or opened earlier.
        return await ReadOpenShiftAsync(businessId, nodeId, ct).ConfigureAwait(false) is not null;
    }
}
