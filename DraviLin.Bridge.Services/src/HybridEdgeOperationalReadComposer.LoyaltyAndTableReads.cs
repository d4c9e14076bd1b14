/*
 * Overlays this node's loyalty point spends that are not yet sent onto cached loyalty balance
 * responses, and works out which orders a table read or a notes lookup needs. On the loyalty path,
 * ApplyLocalLoyaltySpendAsync reads unsent spends from the local database.
 * ProjectLocalLoyaltySpend then finds the program response and passes each customer's balance
 * response to ProjectLoyaltyBalance, which subtracts only the spends the served transactions do
 * not yet confirm. On the order path, ReadMissingOrderNotesAsync collects orders whose notes are
 * already covered at their current version and asks the reader for the rest.
 * SelectTableOrdersAsync merges board-listed table orders with local and active order keys.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadComposer
{
    /// <summary>
    /// Returns the input unchanged when no local database is configured, when no balance response
    /// is present, or when there are no unsent spends.
    /// </summary>
    private async Task<ImmutableArray<HybridEdgeOperationalReadResponse>> ApplyLocalLoyaltySpendAsync(ImmutableArray<HybridEdgeOperationalReadResponse> responses, int businessId, CancellationToken cancellationToken)
    {
        // This check runs before the connection is opened, so reads without a loyalty balance
        // never touch SQLite.
        if (_localNodeDatabase is null || !responses.Any(static response => TryReadLoyaltyBalanceCustomerId(response.RequestKey, out _))) return responses;
        // Only the listed data, format and SQLite exceptions are logged and answered with the
        // original responses. Anything else, such as cancellation, propagates to the caller.
        try
        {
            await using var connection = await _localNodeDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var spends = await HybridEdgePosPaymentCustomerValueLedgerStoreV1.ReadUnsentLoyaltySpendsAsync(connection, businessId, cancellationToken).ConfigureAwait(false);
            return spends.Count == 0 ? responses : ProjectLocalLoyaltySpend(responses, spends);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or JsonException or FormatException or OverflowException or SqliteException)
        { _logger.LogWarning(exception, "Local loyalty spend overlay skipped; Cloud's loyalty balance is shown."); return responses; }
    }

    /// <summary>
    /// The loyalty program response supplies the programId and currencyPerPoint that every balance
    /// projection needs. Without a usable program, with an integer id and a currencyPerPoint above
    /// zero, nothing is changed.
    /// </summary>
    internal static ImmutableArray<HybridEdgeOperationalReadResponse> ProjectLocalLoyaltySpend(ImmutableArray<HybridEdgeOperationalReadResponse> responses, IReadOnlyList<HybridEdgePosPaymentUnsentLoyaltySpendV1> spends)
    {
        // ToDictionary throws on a repeated request key, so the response set must have unique
        // keys.
        var byKey = responses.ToDictionary(static response => response.RequestKey, StringComparer.Ordinal);
        if (!byKey.TryGetValue("GET /api/v1/loyalty/program", out var program) || program.Body.ValueKind != JsonValueKind.Object
            || !program.Body.TryGetProperty("id", out var programIdElement) || !programIdElement.TryGetInt32(out var programId)
            || !program.Body.TryGetProperty("currencyPerPoint", out var currencyElement) || !currencyElement.TryGetDecimal(out var currencyPerPoint)
            || currencyPerPoint <= 0m)
            return responses;
        // Groups the spends per customer so that each balance response gets only its own
        // customer's spends.
        var byCustomer = spends.GroupBy(static spend => spend.CustomerId).ToDictionary(static group => group.Key, static group => group.ToArray());
        // The builder is sized to the input, and exactly one response is added per input. This
        // keeps MoveToImmutable valid, because it needs the count to equal the capacity.
        var builder = ImmutableArray.CreateBuilder<HybridEdgeOperationalReadResponse>(responses.Length);
        foreach (var response in responses)
        {
            if (!TryReadLoyaltyBalanceCustomerId(response.RequestKey, out var customerId) || !byCustomer.TryGetValue(customerId, out var customerSpends))
            { builder.Add(response); continue; }
            // A null projection means the balance could not or need not be adjusted, so the
            // original response is kept.
            builder.Add(ProjectLoyaltyBalance(response, customerId, customerSpends, byKey, programId, currencyPerPoint) ?? response);
        }
        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Returns null unless the response is a 200 object whose customerId and programId match and
    /// whose totalPoints is zero or more. Null is also returned when no unconfirmed spend remains.
    /// </summary>
    private static HybridEdgeOperationalReadResponse? ProjectLoyaltyBalance(HybridEdgeOperationalReadResponse response, int customerId, IReadOnlyList<HybridEdgePosPaymentUnsentLoyaltySpendV1> spends, IReadOnlyDictionary<string, HybridEdgeOperationalReadResponse> byKey, int programId, decimal currencyPerPoint)
    {
        if (response.Status != StatusCodes.Status200OK || response.Body.ValueKind != JsonValueKind.Object || JsonNode.Parse(response.Body.GetRawText()) is not JsonObject balance
            || Integer(balance, "customerId") != customerId || Integer(balance, "programId") != programId
            || Integer(balance, "totalPoints") is not { } total || total < 0 || Integer(balance, "minimumPointsToRedeem") is not { } minimum)
            return null;
        HashSet<string> confirmed = new(StringComparer.Ordinal);
        // A spend counts as confirmed when the customer's served transaction list has a row for
        // this program whose sourceOperationId equals the spend's OperationId.
        if (byKey.TryGetValue(PosCustomerOperationalReadPayloadV1.LoyaltyTransactionsRequestKey(customerId), out var transactions)
            && transactions.Body.ValueKind == JsonValueKind.Array)
            foreach (var row in transactions.Body.EnumerateArray())
                if (row.ValueKind == JsonValueKind.Object && row.TryGetProperty("programId", out var program) && program.TryGetInt32(out var proved)
                    && proved == programId && row.TryGetProperty("sourceOperationId", out var source) && source.ValueKind == JsonValueKind.String
                    && source.GetString() is { } sourceOperationId)
                    confirmed.Add(sourceOperationId);
        // Example: totalPoints 500 and spends of 120 and 80, where only the 80 appears as a
        // confirmed source. That gives optimisticSpent 120 and a total of 380.
        long optimisticSpent = spends.Where(spend => !confirmed.Contains(spend.OperationId)).Sum(static spend => spend.Points);
        if (optimisticSpent <= 0) return null;
        // The total is clamped at zero, so spending more than the served balance shows 0 rather
        // than a negative figure.
        var optimisticTotal = (int)Math.Max(0L, total - optimisticSpent);
        balance["totalPoints"] = optimisticTotal;
        // With 380 points and a currencyPerPoint of 0.05, pointsValue becomes 19.00. canRedeem is
        // then recomputed against minimumPointsToRedeem.
        balance["pointsValue"] = optimisticTotal * currencyPerPoint;
        balance["canRedeem"] = optimisticTotal >= minimum;
        return new(response.RequestKey, response.Status, response.Headers, JsonSerializer.SerializeToElement(balance));
    }

    /// <summary>
    /// Yields the property as a long only when it is a JSON value that converts to long. A missing,
    /// null or non-numeric value gives null, which fails the equality checks above.
    /// </summary>
    private static long? Integer(JsonObject owner, string name) => owner[name] as JsonValue is { } value && value.TryGetValue(out long number) ? number : null;

    /// <summary>
    /// Takes the customer id from a balance request key made of a prefix, a digit run and a suffix.
    /// </summary>
    private static bool TryReadLoyaltyBalanceCustomerId(string requestKey, out int customerId)
    {
        customerId = 0;
        // The length check requires at least one character between the prefix and the suffix, and
        // it rules out the two overlapping.
        if (!requestKey.StartsWith(LoyaltyBalanceKeyPrefix, StringComparison.Ordinal) || !requestKey.EndsWith(LoyaltyBalanceKeySuffix, StringComparison.Ordinal)
            || requestKey.Length <= LoyaltyBalanceKeyPrefix.Length + LoyaltyBalanceKeySuffix.Length) return false;
        // NumberStyles.None accepts digits only, with no sign or whitespace. The id must be above
        // zero, and the key is kept only if it equals exactly the key rebuilt from the parsed id.
        // For example, "007" parses to 7 but passes only if the rebuilt key for 7 matches it.
        return int.TryParse(requestKey.AsSpan(LoyaltyBalanceKeyPrefix.Length, requestKey.Length - LoyaltyBalanceKeyPrefix.Length - LoyaltyBalanceKeySuffix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out customerId)
            && customerId > 0 && string.Equals(requestKey, PosCustomerOperationalReadPayloadV1.LoyaltyBalanceRequestKey(customerId), StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives true only when the property is a JSON value that reads as boolean true. A missing,
    /// null or non-boolean value gives false.
    /// </summary>
    private static bool Flag(JsonObject value, string name) => value[name] as JsonValue is { } number && number.TryGetValue<bool>(out var flag) && flag;

    /// <summary>
    /// An order's notes count as known when a source at or above the head's version already covers
    /// them. These sources are a local customer overlay, a settled create at version 1, or a served
    /// board, kitchen or delivery row.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeLocalOperationalOrderNoteSnapshot>> ReadMissingOrderNotesAsync(PosScreenReadResponseIndexV1 source, HybridEdgeOfflineReadOverlaySetV1 overlays, IReadOnlyList<PosOpenOrderSnapshot> heads, int businessId, string nodeId, CancellationToken cancellationToken, IReadOnlyList<HybridEdgeSettledMembershipV1>? settledMembership = null)
    {
        // With no heads there is nothing to look up, and the reader is not called.
        if (heads.Count == 0) return [];
        // ToDictionary throws if two heads share an OrderStableSyncId.
        var currentVersions = heads.ToDictionary(static order => order.OrderStableSyncId, static order => order.Version, StringComparer.Ordinal);
        var known = overlays.LocalOrderCustomerBases
            .Where(pair => currentVersions.TryGetValue(pair.Key, out var version) && pair.Value.Order.Version >= version)
            .Select(static pair => pair.Key).ToHashSet(StringComparer.Ordinal);

        // A settled 0 to 1 create covers a head only while that head is still at version 1 or
        // lower.
        foreach (var row in settledMembership ?? [])
            if (IsLocalOrderCreateHead(row) && currentVersions.TryGetValue(row.AggregateId, out var version) && row.ResultingAggregateVersion >= version)
                known.Add(row.AggregateId);
        foreach (var response in source.Responses)
        {
            if (response.Status != StatusCodes.Status200OK)
                continue;
            var isNodeKnownBoard = response.RequestKey == NodeKnownBoardRequestKey;
            // Only these three 200 responses carry order notes. The board nests its rows under
            // "orders", while the other two are plain arrays with "order"-prefixed field names.
            if (response.RequestKey is not (NodeKnownBoardRequestKey or "GET /api/v1/kitchen/pending-items?includeTakeaway=true" or "GET /api/v1/delivery/ready-items?includeOnboardingTestOrders=false"))
                continue;
            var rows = response.Body;
            // TryGetProperty overwrites rows with the nested "orders" array.
            if (isNodeKnownBoard && (rows.ValueKind != JsonValueKind.Object || !rows.TryGetProperty("orders", out rows)))
                continue;
            if (rows.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var row in rows.EnumerateArray())
            {
                string? stableId;
                // A row is skipped unless it names a known head at a version no older than the
                // head's and carries a notes field that is a string or null. A null note still
                // counts as covered.
                if (row.ValueKind != JsonValueKind.Object
                    || !row.TryGetProperty(isNodeKnownBoard ? "syncId" : "orderSyncId", out var syncIdElement)
                    || syncIdElement.ValueKind != JsonValueKind.String
                    || (stableId = syncIdElement.GetString()) is null
                    || !currentVersions.TryGetValue(stableId, out var currentVersion)
                    || !row.TryGetProperty(isNodeKnownBoard ? "version" : "orderVersion", out var versionElement)
                    || versionElement.ValueKind != JsonValueKind.Number
                    || !versionElement.TryGetInt64(out var projectedVersion)
                    || projectedVersion < currentVersion
                    || !row.TryGetProperty(isNodeKnownBoard ? "notes" : "orderNotes", out var notes)
                    || (notes.ValueKind is not JsonValueKind.String and not JsonValueKind.Null))
                    continue;
                known.Add(stableId);
            }
        }
        // Completed, cancelled, refunded and merged orders are never fetched, even when their
        // notes are not covered.
        var missing = heads.Where(order => !known.Contains(order.OrderStableSyncId) && order.Status is not ("Completed" or "Cancelled" or "Refunded" or "Merged")).ToArray();
        // The reader is called even when missing is empty.
        return await _reader.ReadMissingLocalOrderNotesAsync(businessId, nodeId, missing, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches only the initial creation of an order from an open-order snapshot: previous version
    /// 0 and resulting version 1.
    /// </summary>
    private static bool IsLocalOrderCreateHead(HybridEdgeSettledMembershipV1 row)
        => row.AggregateType == "order" && row.CommandType == "order.created" && row.PayloadKind == "pos-open-order-snapshot-v1"
            && row.PreviousAggregateVersion == 0 && row.ResultingAggregateVersion == 1;

    /// <summary>
    /// Returns null when no table selection can be proven, when the local store has no keys for the
    /// table, or when the union exceeds MaximumReportedIsolations.
    /// </summary>
    private async Task<IReadOnlySet<string>?> SelectTableOrdersAsync(PosScreenReadResponseIndexV1 source, HybridEdgeLocalOperationalTableReadSelector selector, IReadOnlyList<MembershipEntry> activeEntries, int businessId, string nodeId, CancellationToken cancellationToken)
    {
            if (_localCurrentOrders is null || !TrySelectSignedTableOrders(source, selector, businessId, out var tableStableSyncId, out var selected)) return null;
            var local = await _localCurrentOrders.ReadOperationalTableOrderKeysAsync(businessId, nodeId, tableStableSyncId!, cancellationToken).ConfigureAwait(false);
            if (local is null) return null;
            // The board's table orders are widened with the locally held order keys and the ids of
            // active entries whose aggregate type is "order".
            selected!.UnionWith(local.Select(static key => key.OrderStableSyncId));
            selected.UnionWith(activeEntries.Where(static entry => entry.AggregateType == "order").Select(static entry => entry.AggregateId));
            return selected.Count <= MaximumReportedIsolations ? selected : null;
    }

    /// <summary>
    /// Lists table occupancy versions from the served board. The board must be exactly one 200
    /// response; otherwise the list is empty.
    /// </summary>
    internal static ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> ReadServedBoardTableVersions(PosScreenReadResponseIndexV1 source)
    {
        // Take(2) is enough to tell one board response from several.
        var boardResponses = source.Responses.Where(static response => response.RequestKey == NodeKnownBoardRequestKey
            && response.Status == StatusCodes.Status200OK).Take(2).ToArray();
        if (boardResponses.Length != 1 || boardResponses[0].Body.ValueKind != JsonValueKind.Object
            || !boardResponses[0].Body.TryGetProperty("tables", out var tables)
            || tables.ValueKind != JsonValueKind.Array)
            return ImmutableArray<HybridEdgeOfflineReadBaseVersionV1>.Empty;
        var versions = new Dictionary<string, long>(StringComparer.Ordinal);
        var duplicated = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in tables.EnumerateArray())
        {
            var syncId = Text(table, "syncId");
            // A syncId seen twice is marked as duplicated. The first value stays in the dictionary
            // but is filtered out below.
            if (StableId(syncId) && table.TryGetProperty("occupancyVersion", out var versionElement)
                && versionElement.ValueKind == JsonValueKind.Number && versionElement.TryGetInt64(out var version)
                && version > 0 && !versions.TryAdd(syncId!, version))
                duplicated.Add(syncId!);
        }
        // Example: tables A v3, B v5 and A v4 give only B at version 5. Output is sorted ordinally
        // by syncId.
        return [.. versions.Where(pair => !duplicated.Contains(pair.Key)).OrderBy(static pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new HybridEdgeOfflineReadBaseVersionV1("table", pair.Key, pair.Value))];
    }

    /// <summary>
    /// On success, selected holds the stable ids of orders tied to exactly one board table, plus
    /// its occupying order.
    /// </summary>
    internal static bool TrySelectSignedTableOrders(PosScreenReadResponseIndexV1 source, HybridEdgeLocalOperationalTableReadSelector selector, int businessId, out string? tableStableSyncId, out HashSet<string>? selected)
    {
        tableStableSyncId = null; selected = null;
        if (!selector.IsCanonical) return false;
        // Unlike ReadServedBoardTableVersions, this uses the first 200 board response even if more
        // exist.
        var response = source.Responses.FirstOrDefault(static response => response.RequestKey == NodeKnownBoardRequestKey && response.Status == StatusCodes.Status200OK);
        if (response is null || response.Body.ValueKind != JsonValueKind.Object || !response.Body.TryGetProperty("tables", out var tablesElement)
            || tablesElement.ValueKind != JsonValueKind.Array || !response.Body.TryGetProperty("orders", out var ordersElement) || ordersElement.ValueKind != JsonValueKind.Array) return false;
        // A selector with a stable id matches on syncId, and otherwise on the canonical numeric
        // id. A second match makes the selection fail.
        var matches = tablesElement.EnumerateArray()
            .Where(row => selector.TableStableSyncId is { } stableId ? Text(row, "syncId") == stableId : Number(row, "id") == selector.CanonicalTableId).Take(2).ToArray();
        if (matches.Length != 1 || Number(matches[0], "businessId") != businessId || Number(matches[0], "id") is null or <= 0 || !StableId(Text(matches[0], "syncId"))) return false;
        var table = matches[0];
        tableStableSyncId = Text(table, "syncId");
        var tableId = Number(table, "id");
        // currentOrderId takes precedence, and activeOrderId is used only when currentOrderId is
        // absent.
        var activeParticipant = Number(table, "currentOrderId") ?? Number(table, "activeOrderId");
        var occupyingSyncId = Text(table, "occupyingOrderSyncId");
        // An occupying id that is present but fails StableId rejects the whole selection.
        if (occupyingSyncId is not null && !StableId(occupyingSyncId)) return false;
        var ordinaryOrders = new HashSet<string>(StringComparer.Ordinal);
        // With no positive active participant there is nothing to find, so the flag starts true.
        var activeParticipantFound = activeParticipant is null or <= 0;
        foreach (var order in ordersElement.EnumerateArray())
        {
            var orderStableId = Text(order, "syncId");
            // An order belongs to the table by table syncId, by table id, or by being the
            // occupying order itself.
            var belongsToTable = Text(order, "tableSyncId") == tableStableSyncId || Number(order, "tableId") == tableId
                || (occupyingSyncId is not null && orderStableId == occupyingSyncId);
            var matchesActiveParticipant = activeParticipant is > 0 && Number(order, "id") == activeParticipant;
            if (!belongsToTable && !matchesActiveParticipant) continue;
            // One included order without a valid stable id fails the whole selection, rather than
            // being skipped.
            if (!StableId(orderStableId)) return false;
            ordinaryOrders.Add(orderStableId!);
            if (Number(order, "id") == activeParticipant) activeParticipantFound = true;
        }
        // Fails when the table names an active order that the board's orders do not list.
        if (!activeParticipantFound) return false;
        // The occupying order is added even when the board's orders do not list it.
        if (occupyingSyncId is not null) ordinaryOrders.Add(occupyingSyncId);
        selected = ordinaryOrders;
        return true;
    }
}
