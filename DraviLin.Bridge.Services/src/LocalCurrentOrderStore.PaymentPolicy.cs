/*
 * Stores payment-policy facts in the local SQLite table hybrid_edge_local_current_payment_policies
 * and can mark payment types missing from a verified snapshot as inactive.
 * ApplyPaymentPolicyCoreAsync validates the whole batch first, then opens one immediate
 * transaction and upserts each fact. If a snapshot is given, it also retires every active row for
 * that business and node that is older than the snapshot and absent from the batch, so the upserts
 * and the retirement commit or roll back together. Freshness is decided in SQL by comparing
 * ISO-8601 UTC issue stamps, or logical revisions when no stamp exists. A separate helper clears
 * set-aside history records and swallows any failure except cancellation.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns the number of rows retired by the snapshot step, not the number of facts applied.
    /// With a snapshot and an empty batch, the listed set is empty, so every older active row for
    /// that business and node is retired.
    /// </summary>
    private async Task<int> ApplyPaymentPolicyCoreAsync(
        IReadOnlyList<LocalCurrentOrderPaymentPolicyFact> facts,
        LocalCurrentOrderPaymentPolicySnapshotSource? snapshot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The size limit is checked before any fact is validated, so an oversized batch is
        // rejected without inspecting its contents.
        if (facts.Count > 1024)
        {
            throw InvalidCurrentRow("The local payment-policy batch exceeds its bound.");
        }

        // Every fact is validated before the database is touched, so one bad fact rejects the
        // whole batch and nothing is written.
        foreach (var fact in facts)
        {
            ValidatePaymentPolicyFact(fact);
        }

        // Nothing to upsert and no snapshot to retire against, so the method returns without
        // acquiring the proof or opening a connection.
        if (facts.Count == 0 && snapshot is null)
        {
            return 0;
        }

        // The proof is disposed only after the transaction and connection, because using
        // declarations dispose in reverse order, so it covers the whole commit or rollback.
        using var proof = await _database.WriterQueue.AcquireReadProofAsync(
            cancellationToken,
            callerMember:
            nameof(ApplyPaymentPolicyCoreAsync)).ConfigureAwait(false);
        await using var connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With deferred set to false, Microsoft.Data.Sqlite issues BEGIN IMMEDIATE, taking the
        // write lock at the start rather than at the first write.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            foreach (var fact in facts)
            {
                await ApplyPaymentPolicyFactAsync(
                    connection,
                    transaction,
                    fact,
                    cancellationToken).ConfigureAwait(false);
            }

            // Retirement runs after the upserts inside the same transaction, so rows just written
            // from this batch are excluded by the listed-id filter and stay active.
            var retired = snapshot is null
                ? 0
                : await RetireUnlistedPaymentTypesAsync(
                    connection,
                    transaction,
                    snapshot,
                    facts,
                    cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return retired;
        }
        catch
        {
            // CancellationToken.None is passed so that a cancelled caller token cannot stop the
            // rollback; the original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Deactivates a row only when it is active, belongs to the snapshot's business and node, has
    /// no issue stamp or one strictly earlier than the snapshot's, and its stable sync id is not
    /// among the batch's ids. A row with an equal or later stamp is left alone. The row also takes
    /// on the snapshot's source binding and is stamped as verified-policy.
    /// </summary>
    private static async Task<int> RetireUnlistedPaymentTypesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderPaymentPolicySnapshotSource snapshot,
        IReadOnlyList<LocalCurrentOrderPaymentPolicyFact> facts,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE hybrid_edge_local_current_payment_policies
            SET payment_type_active = 0,
                logical_canonical_revision = $logicalCanonicalRevision,
                source_kind = 'verified-policy',
                source_generation_id = $sourceGenerationId,
                source_payload_sha256 = $sourcePayloadSha256,
                source_issued_at_utc = $sourceIssuedAtUtc,
                updated_at_utc = $updatedAtUtc
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND payment_type_active = 1
              AND (source_issued_at_utc IS NULL OR source_issued_at_utc < $sourceIssuedAtUtc)
              AND payment_type_stable_sync_id NOT IN (SELECT value FROM json_each($listedJson));
            """;
        // Converting to UTC before formatting with "O" gives every stored stamp the same +00:00
        // offset and fixed-width fields. The SQL's text comparisons of source_issued_at_utc then
        // follow time order.
        var issuedAt = snapshot.SourceIssuedAtUtc.ToUniversalTime();
        AddParameter(command, "$businessId", snapshot.BusinessId);
        AddParameter(command, "$nodeId", snapshot.NodeId);
        // The revision is the number of whole microseconds since the Unix epoch. For example,
        // 1970-01-01T00:00:01Z is 10,000,000 ticks after the epoch, and dividing by 10 ticks per
        // microsecond gives 1,000,000. This matches the relation that ValidatePaymentPolicyFact
        // requires of facts that carry an issue time.
        AddParameter(
            command,
            "$logicalCanonicalRevision",
            (issuedAt.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) /
                TimeSpan.TicksPerMicrosecond);
        AddParameter(command, "$sourceGenerationId", snapshot.SourceGenerationId);
        AddParameter(command, "$sourcePayloadSha256", snapshot.SourcePayloadSha256);
        AddParameter(
            command,
            "$sourceIssuedAtUtc",
            issuedAt.ToString("O", CultureInfo.InvariantCulture));
        AddParameter(
            command,
            "$updatedAtUtc",
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // The ids are passed as one JSON array and expanded by json_each, so the NOT IN list needs
        // no per-id parameters however many facts there are.
        AddParameter(
            command,
            "$listedJson",
            JsonSerializer.Serialize(facts.Select(
                static fact => fact.PaymentTypeStableSyncId).ToArray()));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts or overwrites one row keyed by business, node and payment-type stable sync id;
    /// fact_state is always written as 1. On conflict the stored row is replaced only when the
    /// incoming fact is newer, or is a replay of the same payload.
    /// </summary>
    private static async Task ApplyPaymentPolicyFactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderPaymentPolicyFact fact,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // If the incoming row has an issue stamp, it wins when the stored stamp is null or
        // earlier, or when the stamps are equal and the payload hashes match. If both stamps are
        // null, the incoming row wins on a higher revision, or on an equal revision with a
        // non-null matching hash. An incoming row without a stamp never overwrites a stored row
        // that has one, because neither branch matches.
        command.CommandText =
            """
            INSERT INTO hybrid_edge_local_current_payment_policies (
                business_id, node_id, payment_type_stable_sync_id,
                logical_canonical_revision, source_kind, source_generation_id,
                source_payload_sha256, fact_state, pos_module_enabled,
                allow_dine_in, allow_take_away, allow_delivery,
                kitchen_module_enabled, delivery_module_enabled,
                business_currency_code, default_tax_percentage,
                tax_included_in_prices, stock_module_enabled, snapshot_sha256,
                payment_type_name, payment_type_active, tender_category,
                collection_mode, minimum_amount, maximum_amount,
                allows_partial_payment, requires_approval, commission_rate,
                fixed_commission_amount, print_receipt, affects_cash_drawer,
                is_revenue_center_restricted, allowed_revenue_center_ids_json,
                required_value_ledger_kind, updated_at_utc, source_issued_at_utc)
            VALUES (
                $businessId, $nodeId, $paymentTypeStableSyncId,
                $logicalCanonicalRevision, $sourceKind, $sourceGenerationId,
                $sourcePayloadSha256, 1, $posModuleEnabled, $allowDineIn,
                $allowTakeAway, $allowDelivery, $kitchenModuleEnabled,
                $deliveryModuleEnabled, $businessCurrencyCode,
                $defaultTaxPercentage, $taxIncludedInPrices, $stockModuleEnabled,
                $snapshotSha256, $paymentTypeName, $paymentTypeActive,
                $tenderCategory, $collectionMode, $minimumAmount,
                $maximumAmount, $allowsPartialPayment, $requiresApproval,
                $commissionRate, $fixedCommissionAmount, $printReceipt,
                $affectsCashDrawer, $isRevenueCenterRestricted,
                $allowedRevenueCenterIdsJson, $requiredValueLedgerKind,
                $updatedAtUtc, $sourceIssuedAtUtc)
            ON CONFLICT (business_id, node_id, payment_type_stable_sync_id)
            DO UPDATE SET
                logical_canonical_revision = excluded.logical_canonical_revision,
                source_kind = excluded.source_kind,
                source_generation_id = excluded.source_generation_id,
                source_payload_sha256 = excluded.source_payload_sha256,
                fact_state = excluded.fact_state,
                pos_module_enabled = excluded.pos_module_enabled,
                allow_dine_in = excluded.allow_dine_in,
                allow_take_away = excluded.allow_take_away,
                allow_delivery = excluded.allow_delivery,
                kitchen_module_enabled = excluded.kitchen_module_enabled,
                delivery_module_enabled = excluded.delivery_module_enabled,
                business_currency_code = excluded.business_currency_code,
                default_tax_percentage = excluded.default_tax_percentage,
                tax_included_in_prices = excluded.tax_included_in_prices,
                stock_module_enabled = excluded.stock_module_enabled,
                snapshot_sha256 = excluded.snapshot_sha256,
                payment_type_name = excluded.payment_type_name,
                payment_type_active = excluded.payment_type_active,
                tender_category = excluded.tender_category,
                collection_mode = excluded.collection_mode,
                minimum_amount = excluded.minimum_amount,
                maximum_amount = excluded.maximum_amount,
                allows_partial_payment = excluded.allows_partial_payment,
                requires_approval = excluded.requires_approval,
                commission_rate = excluded.commission_rate,
                fixed_commission_amount = excluded.fixed_commission_amount,
                print_receipt = excluded.print_receipt,
                affects_cash_drawer = excluded.affects_cash_drawer,
                is_revenue_center_restricted = excluded.is_revenue_center_restricted,
                allowed_revenue_center_ids_json = excluded.allowed_revenue_center_ids_json,
                required_value_ledger_kind = excluded.required_value_ledger_kind,
                updated_at_utc = excluded.updated_at_utc,
                source_issued_at_utc = excluded.source_issued_at_utc
            WHERE (excluded.source_issued_at_utc IS NOT NULL AND (
                      hybrid_edge_local_current_payment_policies.source_issued_at_utc IS NULL
                      OR excluded.source_issued_at_utc > hybrid_edge_local_current_payment_policies.source_issued_at_utc
                      OR (excluded.source_issued_at_utc = hybrid_edge_local_current_payment_policies.source_issued_at_utc
                          AND excluded.source_payload_sha256 = hybrid_edge_local_current_payment_policies.source_payload_sha256)))
               OR (excluded.source_issued_at_utc IS NULL
                   AND hybrid_edge_local_current_payment_policies.source_issued_at_utc IS NULL
                   AND (excluded.logical_canonical_revision >
                          hybrid_edge_local_current_payment_policies.logical_canonical_revision
                        OR (excluded.logical_canonical_revision =
                              hybrid_edge_local_current_payment_policies.logical_canonical_revision
                            AND excluded.source_payload_sha256 IS NOT NULL
                            AND excluded.source_payload_sha256 =
                              hybrid_edge_local_current_payment_policies.source_payload_sha256)));
            """;
        var businessPolicy = fact.BusinessPolicy;
        var paymentTypePolicy = fact.PaymentTypePolicy;
        AddParameter(command, "$businessId", fact.BusinessId);
        AddParameter(command, "$nodeId", fact.NodeId);
        AddParameter(command, "$paymentTypeStableSyncId", fact.PaymentTypeStableSyncId);
        AddParameter(command, "$logicalCanonicalRevision", fact.LogicalCanonicalRevision);
        // A null issue time is stored as SQL NULL, which selects the revision-based branch of the
        // conflict rule.
        AddNullableParameter(
            command,
            "$sourceIssuedAtUtc",
            fact.SourceIssuedAtUtc?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        AddParameter(command, "$sourceKind", fact.SourceKind);
        AddNullableParameter(command, "$sourceGenerationId", fact.SourceGenerationId);
        AddNullableParameter(command, "$sourcePayloadSha256", fact.SourcePayloadSha256);
        AddParameter(
            command,
            "$posModuleEnabled",
            businessPolicy.PosModuleEnabled ? 1 : 0);
        AddParameter(command, "$allowDineIn", businessPolicy.AllowDineIn ? 1 : 0);
        AddParameter(command, "$allowTakeAway", businessPolicy.AllowTakeAway ? 1 : 0);
        AddParameter(command, "$allowDelivery", businessPolicy.AllowDelivery ? 1 : 0);
        AddParameter(
            command,
            "$kitchenModuleEnabled",
            businessPolicy.KitchenModuleEnabled ? 1 : 0);
        AddParameter(
            command,
            "$deliveryModuleEnabled",
            businessPolicy.DeliveryModuleEnabled ? 1 : 0);
        AddParameter(command, "$businessCurrencyCode", businessPolicy.CurrencyCode);
        // Decimal values go through DecimalText rather than being bound as numbers, and booleans
        // are bound as 1 or 0.
        AddParameter(
            command,
            "$defaultTaxPercentage",
            DecimalText(businessPolicy.DefaultTaxPercentage));
        AddParameter(
            command,
            "$taxIncludedInPrices",
            businessPolicy.TaxIncludedInPrices ? 1 : 0);
        AddParameter(command, "$stockModuleEnabled", businessPolicy.StockModuleEnabled ? 1 : 0);
        AddParameter(command, "$snapshotSha256", paymentTypePolicy.SnapshotSha256);
        AddParameter(command, "$paymentTypeName", paymentTypePolicy.PaymentTypeName);
        AddParameter(command, "$paymentTypeActive", paymentTypePolicy.IsActive ? 1 : 0);
        AddParameter(command, "$tenderCategory", (int)paymentTypePolicy.Category);
        AddParameter(command, "$collectionMode", (int)paymentTypePolicy.CollectionMode);
        AddParameter(command, "$minimumAmount", DecimalText(paymentTypePolicy.MinimumAmount));
        AddParameter(command, "$maximumAmount", DecimalText(paymentTypePolicy.MaximumAmount));
        AddParameter(
            command,
            "$allowsPartialPayment",
            paymentTypePolicy.AllowsPartialPayment ? 1 : 0);
        AddParameter(
            command,
            "$requiresApproval",
            paymentTypePolicy.RequiresApproval ? 1 : 0);
        AddParameter(command, "$commissionRate", DecimalText(paymentTypePolicy.CommissionRate));
        AddParameter(
            command,
            "$fixedCommissionAmount",
            DecimalText(paymentTypePolicy.FixedCommissionAmount));
        AddParameter(command, "$printReceipt", paymentTypePolicy.PrintReceipt ? 1 : 0);
        AddParameter(
            command,
            "$affectsCashDrawer",
            paymentTypePolicy.AffectsCashDrawer ? 1 : 0);
        AddParameter(
            command,
            "$isRevenueCenterRestricted",
            paymentTypePolicy.IsRevenueCenterRestricted ? 1 : 0);
        // The revenue-center ids are stored as a JSON array text column.
        AddParameter(
            command,
            "$allowedRevenueCenterIdsJson",
            JsonSerializer.Serialize(
                paymentTypePolicy.AllowedRevenueCenterStableSyncIds));
        AddParameter(
            command,
            "$requiredValueLedgerKind",
            (int)paymentTypePolicy.RequiredValueLedgerKind);
        // updated_at_utc records the local write time and takes no part in the freshness rule,
        // which compares only the source stamp, revision and payload hash.
        AddParameter(
            command,
            "$updatedAtUtc",
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The business id must be positive, and both text parts of the key must pass IsBounded with
    /// MaximumHistoryCursorLength.
    /// </summary>
    private static void ValidatePolicyKey(
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId)
    {
        if (businessId <= 0 ||
            !IsBounded(nodeId, MaximumHistoryCursorLength) ||
            !IsBounded(paymentTypeStableSyncId, MaximumHistoryCursorLength))
        {
            throw new ArgumentException("The local payment-policy key is invalid.");
        }
    }

    /// <summary>
    /// Throws on the first rule broken. The key, source binding, business policy and payment-type
    /// policy are checked in that order, and each group has its own message.
    /// </summary>
    private static void ValidatePaymentPolicyFact(LocalCurrentOrderPaymentPolicyFact fact)
    {
        ArgumentNullException.ThrowIfNull(fact);
        ValidatePolicyKey(
            fact.BusinessId,
            fact.NodeId,
            fact.PaymentTypeStableSyncId);
        // The revision must be non-negative and below 9,007,199,254,740,991. When an issue time is
        // present, it must not be before the Unix epoch, and the revision must equal its
        // microseconds since the epoch. The source kind must be verified-policy, local-operation
        // or a kind accepted by IsHistorical. The generation id and payload hash are optional but,
        // when present, must be bounded.
        if (fact.LogicalCanonicalRevision < 0 ||
            fact.LogicalCanonicalRevision >= 9_007_199_254_740_991L ||
            fact.SourceIssuedAtUtc is { } sourceIssuedAt &&
                (sourceIssuedAt < DateTimeOffset.UnixEpoch ||
                 fact.LogicalCanonicalRevision !=
                    (sourceIssuedAt.UtcTicks -
                        DateTimeOffset.UnixEpoch.UtcTicks) /
                        TimeSpan.TicksPerMicrosecond) ||
            !IsBounded(fact.SourceKind, 64) ||
            !((string.Equals(
                    fact.SourceKind,
                    "verified-policy",
                    StringComparison.Ordinal) ||
                string.Equals(
                    fact.SourceKind,
                    "local-operation",
                    StringComparison.Ordinal) ||
                LocalCurrentOrderSourceKinds.IsHistorical(fact.SourceKind)) &&
              IsOptionalBounded(fact.SourceGenerationId, 256) &&
              IsOptionalSha256(fact.SourcePayloadSha256)))
        {
            throw InvalidCurrentRow("The local payment-policy source binding is invalid.");
        }

        // Either policy may be null on the fact, and each is turned into an invalid-row exception
        // here rather than failing later during binding.
        var businessPolicy = fact.BusinessPolicy ??
            throw InvalidCurrentRow("The local current-order row is invalid.");
        var paymentTypePolicy = fact.PaymentTypePolicy ??
            throw InvalidCurrentRow("The local current-order row is invalid.");
        // The payment type's own id must equal the fact's key id, so one row cannot carry another
        // type's policy. Amounts must satisfy 0 ≤ minimum ≤ maximum, the commission rate must lie
        // in 0–100, and the fixed commission must be non-negative. The revenue-center array must
        // be initialised and hold at most 4096 entries, each within the length bound.
        if (!IsBounded(businessPolicy.CurrencyCode, 16) ||
            !IsMoney(businessPolicy.DefaultTaxPercentage) ||
            !IsSha256(paymentTypePolicy.SnapshotSha256) ||
            !IsBounded(
                paymentTypePolicy.PaymentTypeStableSyncId,
                MaximumHistoryCursorLength) ||
            paymentTypePolicy.PaymentTypeStableSyncId != fact.PaymentTypeStableSyncId ||
            !IsBounded(paymentTypePolicy.PaymentTypeName, 256) ||
            !Enum.IsDefined(paymentTypePolicy.Category) ||
            !Enum.IsDefined(paymentTypePolicy.CollectionMode) ||
            !IsMoney(paymentTypePolicy.MinimumAmount) ||
            !IsMoney(paymentTypePolicy.MaximumAmount) ||
            paymentTypePolicy.MinimumAmount < 0m ||
            paymentTypePolicy.MaximumAmount < paymentTypePolicy.MinimumAmount ||
            paymentTypePolicy.CommissionRate < 0m ||
            paymentTypePolicy.CommissionRate > 100m ||
            !IsMoney(paymentTypePolicy.FixedCommissionAmount) ||
            paymentTypePolicy.FixedCommissionAmount < 0m ||
            !PosPaymentValueLedgerPolicy.IsDefined(
                paymentTypePolicy.RequiredValueLedgerKind) ||
            paymentTypePolicy.AllowedRevenueCenterStableSyncIds.IsDefault ||
            paymentTypePolicy.AllowedRevenueCenterStableSyncIds.Length > 4096 ||
            paymentTypePolicy.AllowedRevenueCenterStableSyncIds.Any(
                value => !IsBounded(value, MaximumHistoryCursorLength)))
        {
            throw InvalidCurrentRow("The local payment-policy fact is invalid.");
        }
    }

    /// <summary>
    /// Turns a stored integer back into an enum member. Any value that names no member, for example
    /// 7 for an enum defined only up to 3, throws with the field name in the message.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(int value, string field) where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(typeof(TEnum), value))
        {
            throw InvalidCurrentRow("The local " + field + " value is invalid.");
        }

        return (TEnum)Enum.ToObject(typeof(TEnum), value);
    }

    /// <summary>
    /// Groups the entries by business id and clears each group's set-aside history records, one
    /// call per business. Any failure other than cancellation is logged at debug level and
    /// swallowed. Because the try wraps the whole loop, a failure in one group skips the groups
    /// after it.
    /// </summary>
    private async Task TryClearHistorySetAsideAsync(
        IEnumerable<LocalCurrentOrderHistoryBatch> entries,
        CancellationToken cancellationToken)
    {
        try
        {
            foreach (var grouped in entries.GroupBy(entry => entry.Key.BusinessId))
            {
                await ClearHistorySetAsideAsync(
                    grouped.Key,
                    grouped.Select(entry => entry.Key.OrderStableSyncId),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above and reaches the caller; every other
            // error ends here without being rethrown.
            Log.Debug(ex, "A set-aside history record was not cleared.");
        }
    }
}
