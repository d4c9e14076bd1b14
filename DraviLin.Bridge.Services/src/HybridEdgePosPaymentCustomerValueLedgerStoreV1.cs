/*
 * Keeps a SQLite table of store-credit and loyalty spends this node accepted, and uses it to check
 * new spends. PrepareSpendAsync subtracts the unsent spends of the same customer and kind from the
 * signed snapshot's balance. If the spend fits, it returns a side effect that the command journal
 * later applies inside its own transaction to insert the row. MarkSentAsync stamps sent_at_utc,
 * which removes the row from every unsent sum. ReadUnsentLoyaltySpendsAsync lists the loyalty rows
 * still waiting. The methods that read or write the table create it first if it is missing.
 */
using System.Globalization;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local record of store-credit and loyalty spends the node accepted but the cloud has not
/// confirmed yet. A spend is checked against the customer's signed snapshot less every unsent
/// spend of that customer, so two offline payments cannot spend the same balance twice.
/// </summary>
internal static class HybridEdgePosPaymentCustomerValueLedgerStoreV1
{
    /// <summary>
    /// The amount is stored as invariant-culture text so the decimal reads back exactly. Points are
    /// null for store-credit rows. The primary key allows one spend per operation in each business.
    /// The index covers the business, customer and kind filter used in the unsent sums.
    /// </summary>
    private const string SchemaSql = """
CREATE TABLE IF NOT EXISTS hybrid_edge_payment_value_ledger_customer_spends_v1 (
    business_id INTEGER NOT NULL,
    operation_id TEXT NOT NULL,
    idempotency_key TEXT NOT NULL,
    kind TEXT NOT NULL CHECK (kind IN ('store-credit', 'loyalty')),
    customer_id INTEGER NOT NULL,
    customer_stable_sync_id TEXT NOT NULL,
    amount TEXT NOT NULL,
    points INTEGER NULL,
    snapshot_sha256 TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    sent_at_utc TEXT NULL,
    PRIMARY KEY (business_id, operation_id)
);
CREATE INDEX IF NOT EXISTS ix_hybrid_edge_payment_value_ledger_customer_spends_v1_customer
    ON hybrid_edge_payment_value_ledger_customer_spends_v1 (business_id, customer_id, kind);
""";

    /// <summary>
    /// IF NOT EXISTS makes repeated calls harmless. The optional transaction lets the side effect
    /// create the table inside the journal's transaction.
    /// </summary>
    internal static async Task EnsureSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loyalty points spent locally that the cloud has not confirmed, oldest first.
    /// </summary>
    internal static async Task<IReadOnlyList<HybridEdgePosPaymentUnsentLoyaltySpendV1>> ReadUnsentLoyaltySpendsAsync(
        SqliteConnection connection,
        int businessId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await EnsureSchemaAsync(connection, null, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // created_at_utc holds round-trip "O" strings in UTC, so text order follows time order.
        // operation_id breaks ties between rows created at the same instant.
        command.CommandText = """
SELECT customer_id, operation_id, points
FROM hybrid_edge_payment_value_ledger_customer_spends_v1
WHERE business_id = $businessId AND kind = 'loyalty' AND sent_at_utc IS NULL AND points IS NOT NULL
ORDER BY created_at_utc, operation_id;
""";
        command.Parameters.AddWithValue("$businessId", businessId);
        var spends = new List<HybridEdgePosPaymentUnsentLoyaltySpendV1>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            spends.Add(new HybridEdgePosPaymentUnsentLoyaltySpendV1(
                reader.GetInt32(0), reader.GetString(1), reader.GetInt64(2)));
        }

        return spends;
    }

    /// <summary>
    /// Checks a store-credit or loyalty claim against its signed snapshot. A claim that names only
    /// the customer has no balance to check and asks for a warm-up of the customer read.
    /// </summary>
    internal static async Task<HybridEdgePosPaymentValueLedgerPreparationV1> PrepareSpendAsync(
        SqliteConnection connection,
        int businessId,
        HybridEdgePosPaymentValueLedgerClaimV1 claim,
        decimal amount,
        string operationId,
        string idempotencyKey,
        string? orderCustomerStableSyncId,
        HybridEdgeBundleAcquisitionRequest? warmupRequest,
        CancellationToken cancellationToken)
    {
        // A customer-only claim has no signed balance, so it is denied before any database read.
        // The warm-up intent is attached only when the caller supplies a request.
        if (claim.IsCustomerIdOnlyStoreCredit || claim.IsCustomerIdOnlyLoyalty)
        {
            return HybridEdgePosPaymentValueLedgerPreparationV1.Denied(
                HybridEdgePosPaymentValueLedgerPreparationV1.EvidenceUnavailableReason,
                customerWarmupIntent: warmupRequest is null
                    ? null
                    : new HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1(warmupRequest));
        }

        string kind;
        string customerStableSyncId;
        string snapshotSha256;
        decimal available;
        long? points = null;
        // Example: a snapshot balance of 100 with unsent spends of 30 and 20 leaves 50 available.
        // A spend of 60 is then denied for insufficient balance.
        if (claim.HasExactStoreCreditSnapshot && claim.StoreCreditSnapshot is { } storeCredit)
        {
            kind = HybridEdgePosPaymentValueLedgerClaimV1.StoreCreditKind;
            customerStableSyncId = storeCredit.CustomerStableSyncId;
            snapshotSha256 = storeCredit.SnapshotSha256;
            available = storeCredit.CurrentBalance - await SumUnsentAsync(
                connection, businessId, storeCredit.CustomerId, kind, "amount", cancellationToken).ConfigureAwait(false);
        }
        else if (claim.HasExactLoyaltySnapshot && claim.LoyaltySnapshot is { } loyalty)
        {
            kind = HybridEdgePosPaymentValueLedgerClaimV1.LoyaltyKind;
            customerStableSyncId = loyalty.CustomerStableSyncId;
            snapshotSha256 = loyalty.SnapshotSha256;
            // If the loyalty policy cannot turn the amount into a valid point count, the spend is
            // denied as lacking evidence.
            if (!PosLoyaltyRedemptionPolicy.TryResolvePoints(
                    amount,
                    loyalty.CurrencyPerPoint,
                    loyalty.MinimumPointsToRedeem,
                    loyalty.MaximumPointsPerOrder,
                    out var redeemed))
            {
                return HybridEdgePosPaymentValueLedgerPreparationV1.Denied(
                    HybridEdgePosPaymentValueLedgerPreparationV1.EvidenceUnavailableReason);
            }

            points = redeemed;
            // Loyalty is compared in points; the amount is then the points' currency value.
            available = (loyalty.CurrentPoints - await SumUnsentAsync(
                connection, businessId, loyalty.CustomerId, kind, "points", cancellationToken).ConfigureAwait(false))
                * loyalty.CurrencyPerPoint;
        }
        else
        {
            return HybridEdgePosPaymentValueLedgerPreparationV1.Denied(
                HybridEdgePosPaymentValueLedgerPreparationV1.EvidenceUnavailableReason);
        }

        // A signed order-customer binding must name the snapshot's customer.
        if (orderCustomerStableSyncId is not null
            && !string.Equals(orderCustomerStableSyncId, customerStableSyncId, StringComparison.Ordinal))
        {
            return HybridEdgePosPaymentValueLedgerPreparationV1.Denied(
                HybridEdgePosPaymentValueLedgerPreparationV1.EvidenceUnavailableReason);
        }

        // The check runs in currency for both kinds: a store-credit amount against the balance,
        // and a loyalty amount against the value of the remaining points.
        if (amount > available)
        {
            return HybridEdgePosPaymentValueLedgerPreparationV1.Denied(
                HybridEdgePosPaymentValueLedgerPreparationV1.InsufficientBalanceReason);
        }

        // Nothing is written here. The row exists only once the journal applies the returned side
        // effect.
        return HybridEdgePosPaymentValueLedgerPreparationV1.Ready(
            claim,
            new SpendSideEffect(
                businessId,
                operationId,
                idempotencyKey,
                kind,
                claim.CustomerId!.Value,
                customerStableSyncId,
                amount,
                points,
                snapshotSha256));
    }

    /// <summary>
    /// Marks a spend as confirmed by the cloud, so it no longer lowers the local balance.
    /// </summary>
    internal static async Task MarkSentAsync(
        SqliteConnection connection,
        string operationId,
        DateTimeOffset sentAtUtc,
        CancellationToken cancellationToken)
    {
        await EnsureSchemaAsync(connection, null, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only rows still unsent are updated, so the first confirmation time is kept and repeated
        // calls change nothing. Rows are matched by operation id alone.
        command.CommandText = """
UPDATE hybrid_edge_payment_value_ledger_customer_spends_v1
SET sent_at_utc = $sentAtUtc
WHERE operation_id = $operationId AND sent_at_utc IS NULL;
""";
        command.Parameters.AddWithValue("$operationId", operationId);
        command.Parameters.AddWithValue("$sentAtUtc", sentAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<decimal> SumUnsentAsync(
        SqliteConnection connection,
        int businessId,
        int customerId,
        string kind,
        string column,
        CancellationToken cancellationToken)
    {
        await EnsureSchemaAsync(connection, null, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The column name is one of two fixed names chosen above; values are parameters.
        command.CommandText = (column == "points"
                ? "SELECT points"
                : "SELECT amount")
            + """

FROM hybrid_edge_payment_value_ledger_customer_spends_v1
WHERE business_id = $businessId AND customer_id = $customerId AND kind = $kind AND sent_at_utc IS NULL;
""";
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$customerId", customerId);
        command.Parameters.AddWithValue("$kind", kind);
        // With no unsent rows the sum stays 0, and the snapshot balance is used as it is.
        var total = 0m;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!reader.IsDBNull(0))
            {
                // Amounts are parsed with the invariant culture, the same culture the insert uses
                // to write them. Null values, such as points on store-credit rows, are skipped.
                total += column == "points"
                    ? reader.GetInt64(0)
                    : decimal.Parse(reader.GetString(0), NumberStyles.Number, CultureInfo.InvariantCulture);
            }
        }

        return total;
    }

    /// <summary>
    /// Records the spend in the journal's own transaction, so it exists exactly when the payment
    /// does. A replayed append records nothing again.
    /// </summary>
    private sealed class SpendSideEffect(
        int businessId,
        string operationId,
        string idempotencyKey,
        string kind,
        int customerId,
        string customerStableSyncId,
        decimal amount,
        long? points,
        string snapshotSha256) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // A replay of the same command inserts no second row, so the spend counts against the
            // balance only once.
            if (context.IsExactDuplicate)
            {
                return;
            }

            // Creating the schema inside the journal's transaction means the table and the row
            // commit or roll back together with the payment.
            await EnsureSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO hybrid_edge_payment_value_ledger_customer_spends_v1
    (business_id, operation_id, idempotency_key, kind, customer_id, customer_stable_sync_id,
     amount, points, snapshot_sha256, created_at_utc, sent_at_utc)
VALUES ($businessId, $operationId, $idempotencyKey, $kind, $customerId, $customerStableSyncId,
     $amount, $points, $snapshotSha256, $createdAtUtc, NULL);
""";
            command.Parameters.AddWithValue("$businessId", businessId);
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$idempotencyKey", idempotencyKey);
            command.Parameters.AddWithValue("$kind", kind);
            command.Parameters.AddWithValue("$customerId", customerId);
            command.Parameters.AddWithValue("$customerStableSyncId", customerStableSyncId);
            command.Parameters.AddWithValue("$amount", amount.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$points", (object?)points ?? DBNull.Value);
            command.Parameters.AddWithValue("$snapshotSha256", snapshotSha256);
            // The creation time comes from the journaled command, not from the clock. It uses the
            // same "O" format that MarkSentAsync writes and that the unsent loyalty listing sorts
            // on.
            command.Parameters.AddWithValue(
                "$createdAtUtc",
                context.Command.CreatedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            // A second row with the same business and operation id violates the primary key, and
            // this insert throws.
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
