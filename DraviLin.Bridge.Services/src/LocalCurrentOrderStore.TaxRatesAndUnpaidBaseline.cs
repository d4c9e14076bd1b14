/*
 * Keeps per-item KDV percentages for one order as a single JSON row in local_node_metadata, and
 * overlays them back onto item facts when reading, after checking size, shape and range. Also
 * reports whether the outbound command journal still holds unsettled money commands for an order.
 * Also seeds a local current-order baseline from a verified unpaid snapshot, taken either from a
 * local operational read or from a signed POS floor bundle. Seeding writes only when the order has
 * no header yet, or its header is invalidated and not newer. The static fields below hold status
 * sets, bounds, serializer options and a per-connection cache used by the rest of the partial
 * class.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Upserts the rates of items that carry a percentage, all inside the caller's transaction.
    /// Items without a value are left out of the record, so on read they keep whatever
    /// TaxPercentage their fact already had.
    /// </summary>
    private static async Task WriteTaxRatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderItemFact> items,
        CancellationToken cancellationToken)
    {
        // Example: three items where two carry 20 and 10 give two entries; the third item is not
        // recorded at all.
        var entries = items
            .Where(static item => item.TaxPercentage.HasValue)
            .Select(static item => new TaxRateEntry(item.OrderItemStableSyncId, item.TaxPercentage!.Value))
            .ToArray();
        // With no rates the row is deleted rather than stored as an empty list, so a record left
        // by an earlier write cannot be reattached later.
        if (entries.Length == 0)
        {
            await DeleteTaxRatesAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT makes this an upsert on the per-order metadata key, replacing both the JSON
        // value and its timestamp.
        command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
        AddParameter(command, "$key", TaxRateMetadataKey(key));
        AddParameter(command, "$value", JsonSerializer.Serialize(
            new TaxRateRecord(entries),
            ComplimentaryJsonOptions));
        AddParameter(command, "$now", FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the order's rate row inside the caller's transaction; deleting a key that is not
    /// there changes nothing.
    /// </summary>
    private static async Task DeleteTaxRatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
        AddParameter(command, "$key", TaxRateMetadataKey(key));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches stored entries to items by OrderItemStableSyncId with ordinal comparison. Items
    /// without an entry come back unchanged, and entries that name no current item are ignored.
    /// </summary>
    private static async Task<ImmutableArray<LocalCurrentOrderItemFact>> AttachTaxRatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderItemFact> items,
        CancellationToken cancellationToken)
    {
        string? json;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
            AddParameter(command, "$key", TaxRateMetadataKey(key));
            json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }

        // A missing row means nothing was stored, so the items pass through as they are.
        if (json is null)
        {
            return items;
        }
        // The bound is checked on the string length before parsing, so an oversized value is
        // rejected without being deserialized.
        if (json.Length > MaximumTaxRateMetadataBytes)
        {
            throw InvalidCurrentRow("The local KDV rate record exceeds its bound.");
        }
        TaxRateRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<TaxRateRecord>(json, ComplimentaryJsonOptions);
        }
        catch (JsonException exception)
        {
            // Parse failures become invalid-row errors and keep the JSON exception as the inner
            // cause.
            throw InvalidCurrentRow("The local KDV rate record is invalid.", exception);
        }
        var entries = record?.Items;
        // Rejects a missing list, a null entry or id, and duplicate ids. Example: two entries with
        // id "a" give one distinct id against a length of two, so this throws. The null check must
        // come first, or the projection below would dereference a null entry.
        if (entries is null ||
            entries.Any(static entry => entry?.OrderItemStableSyncId is null) ||
            entries.Select(static entry => entry.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != entries.Length)
        {
            throw InvalidCurrentRow("The local KDV rate record is invalid.");
        }
        // Each rate is validated while the dictionary is built, so one bad rate rejects the whole
        // record.
        var byItem = entries.ToDictionary(
            static entry => entry.OrderItemStableSyncId,
            static entry => ValidateTaxRate(entry.TaxPercentage),
            StringComparer.Ordinal);
        return items.Select(item => byItem.TryGetValue(item.OrderItemStableSyncId, out var taxPercentage)
            ? item with { TaxPercentage = taxPercentage }
            : item)
            .ToImmutableArray();
    }

    /// <summary>
    /// Accepts 0 through 100 inclusive with at most two decimal places. Example: 18.5 passes.
    /// 18.005 rounds to 18.00, which differs from the input, so it throws, and 100.01 throws on
    /// range.
    /// </summary>
    private static decimal ValidateTaxRate(decimal taxPercentage)
    {
        if (taxPercentage < 0m || taxPercentage > 100m ||
            decimal.Round(taxPercentage, 2) != taxPercentage)
        {
            throw InvalidCurrentRow("The local KDV rate record is invalid.");
        }
        return taxPercentage;
    }

    /// <summary>
    /// Reports whether any order-aggregate command of a money type is still pending, dispatching,
    /// ack-uncertain or quarantined for this order. The shown code returns only true or false,
    /// never null.
    /// </summary>
    public async Task<bool?> ReadHasUnsyncedMoneyWorkAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken = default)
    {
        var key = CreateKey(businessId, nodeId, orderStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Builds one placeholder per money type, $type0 through $type7, and the loop below binds
        // the same names in the same array order.
        command.CommandText = """
SELECT EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_journal
    WHERE business_id = $businessId AND node_id = $nodeId
      AND aggregate_type = 'order' AND aggregate_id = $orderId
      AND transport_state IN ('pending', 'dispatching', 'ack_uncertain', 'quarantined')
      AND command_type IN (
"""
+ string.Join(", ", MoneyCommandTypes.Select(static (_, index) => "$type" + index.ToString("D", CultureInfo.InvariantCulture)))
+ "));";
        AddParameter(command, "$businessId", key.BusinessId);
        AddParameter(command, "$nodeId", key.NodeId);
        AddParameter(command, "$orderId", key.OrderStableSyncId);
        for (var index = 0; index < MoneyCommandTypes.Length; index++)
        {
            AddParameter(
                command,
                "$type" + index.ToString("D", CultureInfo.InvariantCulture),
                MoneyCommandTypes[index]);
        }
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // EXISTS yields integer 0 or 1, and anything other than 0 counts as true.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0L;
    }

    /// <summary>
    /// Refuses views that still have unprojected deltas, or whose snapshot disagrees with the
    /// aggregate version or the key. It also returns false when the order is not a verified unpaid
    /// one. True means the seed transaction committed, even if the seed step left an existing
    /// header untouched.
    /// </summary>
    public async Task<bool> SeedVerifiedUnpaidOperationalOrderAsync(
        int businessId,
        string nodeId,
        HybridEdgeLocalOperationalOrderView order,
        CancellationToken cancellationToken)
    {
        var key = new LocalCurrentOrderKey(businessId, nodeId, order.OrderStableSyncId);
        ValidateKey(key);
        if (order.HasUnprojectedDeltas ||
            order.Snapshot.Version != order.AggregateVersion ||
            order.Snapshot.OrderStableSyncId != key.OrderStableSyncId)
        {
            return false;
        }
        // For local reads the snapshot hash serves twice: prefixed with "verified-local-read:" as
        // the generation id, and again as the payload hash.
        var baseline = TryCreateVerifiedUnpaidBaseline(
            order.Snapshot,
            key,
            "verified-local-read:" + order.Snapshot.SnapshotHash,
            order.Snapshot.SnapshotHash);
        if (baseline is null)
        {
            return false;
        }
        // The writer-queue lease is disposed at method end, so it is held across the whole
        // transaction, including the header check and the write.
        using var writerLease =
            await _database.WriterQueue.AcquireReadProofAsync(cancellationToken)
                .ConfigureAwait(false);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        await SeedVerifiedUnpaidBaselineAsync(connection, transaction, baseline, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static LocalCurrentOrderHistoryBatch? TryCreateVerifiedUnpaidBaseline(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        LocalCurrentOrderKey key,
        long expectedRevision)
    {
        // SingleOrDefault throws if more than one PosFloorV2 generation is present; a missing or
        // unsigned generation yields no baseline.
        var generation = context.ExactGenerations.Generations.SingleOrDefault(static value => value.Pin.BundleType == EdgeBundleTypes.PosFloorV2);
        if (generation is null || !generation.IsEnvelopeSignatureVerified)
        {
            return null;
        }
        var command = context.Command;
        // The payload is validated against the command's business, user scope and role version
        // before any order in it is used.
        var details = PosFloorPayloadV2Validator.ParseAndValidate(
            generation.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion).OrderDetails.Data;
        // Take(2) is enough to tell exactly one match from several; zero or two or more matches
        // give no baseline.
        var matches = details?.OpenOrders.Where(value =>
            value.SyncId == key.OrderStableSyncId && value.Version == expectedRevision).Take(2).ToArray();
        return matches is null || matches.Length != 1
            ? null
            : TryCreateVerifiedUnpaidBaseline(
                PosFloorOpenOrderSnapshotMapper.MapTrustedOrder(matches[0], generation.Pin.PayloadSha256),
                key,
                generation.Pin.GenerationId,
                generation.Pin.PayloadSha256);
    }

    private static LocalCurrentOrderHistoryBatch? TryCreateVerifiedUnpaidBaseline(
        PosOpenOrderSnapshot order,
        LocalCurrentOrderKey key,
        string generationId,
        string payloadSha256)
    {
        // Any trace of money or campaigns disqualifies the order. Example: one item with 0.5
        // quantity paid is enough to return null.
        if (order.HasPaymentHistory ||
            order.HasRefundHistory ||
            order.HasCampaignHistory ||
            order.AmountPaid != 0m ||
            order.ChangeAmount != 0m ||
            order.Items.Any(static item => item.QuantityPaid != 0m))
        {
            return null;
        }
        // Payment and refund ledgers are marked Known because they are provably empty here; stock
        // movements are not asserted, so they stay Unknown.
        var snapshot = FromOpenOrder(
            key,
            order,
            returnedByItemId: null,
            migrationPending: false,
            paymentLedgerState: LocalCurrentOrderFactState.Known,
            refundLedgerState: LocalCurrentOrderFactState.Known,
            stockMovementState: LocalCurrentOrderFactState.Unknown);
        return new LocalCurrentOrderHistoryBatch(
            key,
            order.Version,
            VerifiedUnpaidBaselineSource,
            generationId,
            payloadSha256,
            payloadSha256,
            snapshot,
            ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,
            ImmutableArray<LocalCurrentOrderRefundLedgerFact>.Empty,
            ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty,
            LocalCurrentOrderHistoryFactSet.OrderSnapshot,
            LocalCurrentOrderHistoryFactSet.StockMovementReferences,
            ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact>.Empty,
            ImmutableArray<LocalCurrentOrderHistoricalRefundBinding>.Empty,
            null,
            ImmutableArray<LocalCurrentCanonicalPaymentAlias>.Empty,
            null);
    }

    /// <summary>
    /// Writes when there is no header, or when the header is invalidated and its revision does not
    /// exceed the baseline's LogicalCanonicalRevision. Example: an invalidated header at revision 5
    /// with a baseline at 7 is replaced; one at 9 is kept. A valid header is always kept.
    /// </summary>
    private async ValueTask SeedVerifiedUnpaidBaselineAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch baseline,
        CancellationToken cancellationToken)
    {
        var header = await ReadHeaderAsync(connection, transaction, baseline.Key, cancellationToken).ConfigureAwait(false);
        if (header is not null)
        {
            if (!header.IsInvalidated || header.Revision > baseline.LogicalCanonicalRevision)
            {
                return;
            }
        }
        await ApplyHistorySnapshotAsync(
            connection,
            transaction,
            baseline.Key,
            baseline.Snapshot,
            baseline,
            cancellationToken).ConfigureAwait(false);
    }

    private sealed partial record DaySalesCandidate(
        string OrderStableSyncId,
        bool IsInvalidated,
        string Status,
        long Revision,
        long? LogicalRevision,
        string SourceKind,
        DateTimeOffset UpdatedAtUtc,
        LocalCurrentOrderDisplayIdentity? Display,
        LocalCompletion? Completion,
        DateTimeOffset? FirstItemAtUtc,
        long? CloudRevision,
        bool PaidInDay);

    private sealed record LocalCompletion(DateTimeOffset CompletedAtUtc, long Revision);

    /// <summary>
    /// This set and the other DaySales sets match case-insensitively, while TerminalOrderStatuses
    /// and the DaySummary sets below use ordinal, case-sensitive matching.
    /// </summary>
    private static readonly HashSet<string> DaySalesSettledStatuses = new(new[]
        { "Completed", "Paid", "PartiallyRefunded" }, StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> DaySalesWorkflowStatuses = new(new[]
        { "Ready", "Delivered", "HandedOver" }, StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> DaySalesNeverStatuses = new(new[]
        { "Cancelled", "Merged", "Refunded" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One cent, in the same decimal units as MaximumMoney.
    /// </summary>
    private static readonly decimal DaySalesTolerance = 0.01m;

    private static readonly HashSet<string> DaySalesCompletedStatuses = new(new[]
        { "Completed", "PartiallyRefunded", "Refunded" }, StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan DaySalesClockMargin = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan LocalWorkDeferralBound = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LocalWorkDeferralStaleAfter = TimeSpan.FromHours(1);

    private static readonly HashSet<string> TerminalOrderStatuses = new(new[]
    {
        "Completed",
        "Cancelled",
        "Refunded",
        "PartiallyRefunded",
        "Merged",
        "Paid",
    }, StringComparer.Ordinal);

    /// <summary>
    /// AsyncLocal flows with the async execution context: a value set in one flow is seen by its
    /// awaited continuations but not by unrelated concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<bool> ForegroundHistoryApplyScope = new();

    /// <summary>
    /// Web defaults give camelCase names; case-insensitive matching is switched off, so property
    /// names in stored JSON must match exactly on read.
    /// </summary>
    private static readonly JsonSerializerOptions ComplimentaryJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>
    /// The largest amount with two decimals that stays below 10^13.
    /// </summary>
    private static readonly decimal MaximumMoney = 9_999_999_999_999.99m;

    private static readonly HashSet<string> DaySummaryOrderStatuses = new(new[]
    {
        "Completed",
        "Paid",
        "PartiallyPaid",
        "Ready",
        "Delivered",
        "HandedOver",
        "PartiallyRefunded",
        "Refunded",
    }, StringComparer.Ordinal);

    private static readonly HashSet<string> DaySummaryPaymentStatuses = new(new[]
    {
        "Completed",
        "PartiallyRefunded",
        "Refunded",
        "Reversed",
    }, StringComparer.Ordinal);

    /// <summary>
    /// The array order fixes which value is bound to each $typeN placeholder in
    /// ReadHasUnsyncedMoneyWorkAsync.
    /// </summary>
    private static readonly string[] MoneyCommandTypes =
    {
        "payment.cash-created",
        "payment.manual-created",
        "payment.change-confirmed",
        "payment.refunded",
        "payment.reversed",
        "order.refunded",
        "order.customer-account-transferred",
        "order.customer-account-transfer-reversed",
    };

    private static readonly TimeSpan DaySummarySyncedThroughPersistInterval =
        TimeSpan.FromMinutes(1);
    private static readonly JsonSerializerOptions HistoryCursorJsonOptions =
        new(JsonSerializerDefaults.Web);
    /// <summary>
    /// ConditionalWeakTable does not keep a connection alive; its batch entry is released once the
    /// connection is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, ReadCommandBatch> ReadBatches = new();

    /// <summary>
    /// The same local time is returned as both the completion time and the revision value.
    /// </summary>
    internal static (DateTimeOffset AuditCompletedAt, DateTimeOffset AuditRevision) LocalAuditValues(DateTimeOffset localNow)
    {
        return (localNow, localNow);
    }

    /// <summary>
    /// Converts to UTC with seven fractional digits and a literal Z. Example: 12:00 at +03:00
    /// becomes 09:00:00.0000000Z. The fixed width makes text order match time order.
    /// </summary>
    internal static string LocalAuditTimestampText(DateTimeOffset value)
    {
        return value.UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture);
    }
}
