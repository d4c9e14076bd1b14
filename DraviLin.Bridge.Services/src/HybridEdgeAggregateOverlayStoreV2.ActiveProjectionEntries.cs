/*
 * Reads the active overlay entries for one business and node inside a transaction the caller
 * supplies. It first resolves optional exclusions: settled operations, and retired stock lines. It
 * also works out canonical inventory predecessors and table replay ids. One SQL query, shaped by
 * the request flags, then lists the aggregate scopes to read. Each scope is checked for complete
 * claim bundles before its rows are read. Afterwards the exclusion objects passed in receive what
 * was dropped (ids, maximum local sequences or membership), and the merged entries come back in a
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Every query runs on the caller's connection and transaction, so the scope list, the
    /// per-scope rows and the exclusion bookkeeping are all read inside that one transaction. The
    /// settledExclusion and retiredStockExclusion arguments are written to as well as read, so
    /// callers inspect them after the call.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadActiveProjectionEntriesInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? canonicalCustomerReadBaseVersions = null,
        bool includeCanonicalCashMovements = false,
        bool inventoryEvidenceOnly = false,
        bool includeInventoryStock = false,
        DateTimeOffset? canonicalInventoryReadBaseUtc = null,
        string? orderProjectionId = null,
        bool includeCanonicalInventoryPredecessors = false,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? canonicalCashReadBaseVersions = null,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? canonicalTableReadBaseVersions = null,
        ICollection<string>? replayedCanonicalTableOperationIds = null,
        IReadOnlyDictionary<string, long>? tableKnownVersions = null,
        HybridEdgeSettledExclusionV1? settledExclusion = null,
        HybridEdgeRetiredStockExclusionV1? retiredStockExclusion = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Rejects a non-positive business id, a blank node id, and a node id longer than the
        // MaximumActiveInventoryCanonicalizationOperations constant.
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) || nodeId.Length > MaximumActiveInventoryCanonicalizationOperations)
        {
            throw new ArgumentException("The projection overlay scope is invalid.");
        }

        // Only "customer" versions are kept, each reshaped as AppClientId and BaseVersion; an id
        // "c1" at version 3 becomes {"AppClientId":"c1","BaseVersion":3}. A non-null list with no
        // customer entries still yields "[]" rather than null, and that still switches on the
        // customer branch of the scope SQL.
        var canonicalizedCustomerReadBaseJson = canonicalCustomerReadBaseVersions is null
            ? null
            : JsonSerializer.Serialize(canonicalCustomerReadBaseVersions.Where(static value => value.AggregateType == "customer").Select(static value => new { AppClientId = value.AggregateId, BaseVersion = value.Version }));
        // Cash read bases are used only when cash movements are requested, and only "cash-shift"
        // versions survive, renamed to ShiftId and BaseVersion.
        var canonicalizedCashReadBaseJson = includeCanonicalCashMovements && canonicalCashReadBaseVersions is not null
            ? JsonSerializer.Serialize(canonicalCashReadBaseVersions.Where(static value => value.AggregateType == "cash-shift").Select(static value => new { ShiftId = value.AggregateId, BaseVersion = value.Version }))
            : null;
        var timingPrefix = inventoryEvidenceOnly
            ? "inventory.projection-evidence"
            : "projection-entries";
        // The timing prefix tells evidence-only reads apart from full projection reads; every Mark
        // and phase counter below reuses it.
        using var timing = new HybridEdgeLocalOperationTiming(timingPrefix);

        // The phase recorder may be null, so each phase record is written with a null check.
        var phases = LocalNodeRequestPhases.Current;
        // Starts as an empty ordinal set so the later Contains checks work even when no settled
        // exclusion is given.
        IReadOnlySet<string> settledIds = new HashSet<string>(StringComparer.Ordinal);
        string? settledIdsJson = null;
        if (settledExclusion is not null)
        {
            // A settled exclusion built for inventory-only reads cannot be used for a full read,
            // or the reverse; the mismatch throws.
            if (settledExclusion.InventoryOnly != inventoryEvidenceOnly)
            {
                throw new ArgumentException("The settled exclusion does not fit this read.");
            }

            settledIds = await ReadVerifiedSettledOperationIdsAsync(connection, transaction, businessId, nodeId,
                settledExclusion, cancellationToken).ConfigureAwait(false);
            // The verified ids are written back to the exclusion object, so the caller sees
            // exactly which operations this read left out.
            settledExclusion.ExcludedOperationIds = settledIds;
            if (settledIds.Count > 0)
            {
                // The ids are sorted ordinally before serializing, so the same set always produces
                // the same JSON. An empty set leaves the JSON null, which turns settled filtering
                // off further down.
                settledIdsJson = JsonSerializer.Serialize(settledIds.Order(StringComparer.Ordinal));
            }

            phases?.Add(timingPrefix + ".n.settled-excluded", settledIds.Count);
            timing.Mark("settled");
        }

        (string LineScopesJson, string ItemScopesJson, string PurchaseScopesJson)? retiredScopes = null;
        string? retiredStockIdsJson = null;
        // Retired stock filtering needs the retired-lines table to be active. When canonical
        // inventory predecessors are requested, it also needs HasRetiredInventoryHistoryQuery.
        if (retiredStockExclusion is not null && _database.RetiredStockLines.IsActive
            && (!includeCanonicalInventoryPredecessors || HasRetiredInventoryHistoryQuery))
        {
            retiredStockExclusion.Split(
                await HybridEdgeRetiredStockLinesV1.ReadValidAsync(connection, transaction, businessId, nodeId,
                    cancellationToken: cancellationToken).ConfigureAwait(false));
            if (retiredStockExclusion.ExcludedOperationIds.Count > 0)
            {
                retiredStockIdsJson = HybridEdgeRetiredStockLinesV1.SerializeIds(retiredStockExclusion.ExcludedOperationIds);
                var retiredOnlyScopes = await HybridEdgeRetiredStockLinesV1.ReadRetiredOnlyScopesAsync(connection, transaction,
                    businessId, nodeId, retiredStockIdsJson, cancellationToken).ConfigureAwait(false);
                // First throws unless the retired-only scopes contain each of the three inventory
                // aggregate types. Each matching row's AggregateId column carries the JSON passed
                // to the scope query.
                retiredScopes = (
                    retiredOnlyScopes.First(static scope => scope.AggregateType == "order-item-inventory").AggregateId,
                    retiredOnlyScopes.First(static scope => scope.AggregateType == "inventory-item").AggregateId,
                    retiredOnlyScopes.First(static scope => scope.AggregateType == "purchase-document").AggregateId);
                phases?.Add(timingPrefix + ".n.retired-scopes", retiredOnlyScopes.Count);
            }

            phases?.Add(timingPrefix + ".n.retired-excluded", retiredStockExclusion.ExcludedOperationIds.Count);
            timing.Mark("retired");
        }

        // The settled ids are passed to the canonical inventory id lookup only when the exclusion
        // is inventory-only. The retired ids are passed in both cases, so predecessors drop the
        // same operations.
        var canonicalInventoryOperationIdsJson = includeCanonicalInventoryPredecessors
            ? await ReadCanonicalInventoryOperationIdsAsync(connection, transaction, businessId, nodeId,
                canonicalInventoryReadBaseUtc, cancellationToken,
                settledExclusion is { InventoryOnly: true } ? settledIdsJson : null,
                settledExclusion?.CommandCreatedBeforeUtc,
                retiredStockIdsJson).ConfigureAwait(false)
            : null;
        timing.Mark("canonical-ids");

        // Evidence-only reads never include table replays. Otherwise each "table" base version
        // becomes AppTableId, BaseVersion and BaseUpdatedAtUtc.
        var replayedCanonicalTableIdsJson = inventoryEvidenceOnly || canonicalTableReadBaseVersions is null
            ? null
            : JsonSerializer.Serialize(
                canonicalTableReadBaseVersions.Where(static value => value.AggregateType == "table")
                .Select(static value => new { AppTableId = value.AggregateId, BaseVersion = value.Version, BaseUpdatedAtUtc = value.AggregateUpdatedAtUtc }));
        string? replayedCanonicalTableOperationIdsJson = null;
        if (replayedCanonicalTableIdsJson is not null)
        {
            // The caller's replay id collection and known table versions are handed to this
            // lookup, and the JSON it returns drives the table scopes below.
            replayedCanonicalTableOperationIdsJson = await ReadCanonicalTableReplayOperationIdsAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                replayedCanonicalTableIdsJson,
                replayedCanonicalTableOperationIds,
                tableKnownVersions,
                cancellationToken).ConfigureAwait(false);
        }

        var scopes = new List<(string AggregateType, string AggregateId)>();
        await using (var scopeCommand = connection.CreateCommand())
        {
            scopeCommand.Transaction = transaction;
            // The SQL text is built from the flags and from which JSON inputs are present. Settled
            // exclusion mode is None without ids, InventoryLines for evidence-only reads, and
            // WholeOperations otherwise.
            scopeCommand.CommandText = BuildProjectionScopesSql(inventoryEvidenceOnly, includeInventoryStock,
                includeCanonicalInventoryPredecessors, includeCanonicalCashMovements, canonicalizedCustomerReadBaseJson is not null,
                orderProjectionId is not null, canonicalizedCashReadBaseJson is not null,
                replayedCanonicalTableOperationIdsJson is not null,
                settledIdsJson is null ? SettledScopeExclusion.None
                    : inventoryEvidenceOnly ? SettledScopeExclusion.InventoryLines : SettledScopeExclusion.WholeOperations,
                retiredScopes.HasValue);
            // The settled and retired parameters are added only when those exclusions are active,
            // the same cases in which the SQL builder was told to use them.
            if (settledIdsJson is not null)
            {
                AddParameter(scopeCommand, "$settledIdsJson", settledIdsJson);
            }
            if (retiredScopes is { } excludedScopes)
            {
                AddParameter(scopeCommand, "$retiredLineScopesJson", excludedScopes.LineScopesJson);
                AddParameter(scopeCommand, "$retiredItemScopesJson", excludedScopes.ItemScopesJson);
                AddParameter(scopeCommand, "$retiredPurchaseScopesJson", excludedScopes.PurchaseScopesJson);
            }
            scopeCommand.Parameters.AddWithValue("$businessId", businessId);
            scopeCommand.Parameters.AddWithValue("$nodeId", nodeId);
            AddParameter(scopeCommand, "$orderProjectionId", orderProjectionId);
            scopeCommand.Parameters.AddWithValue("$inventoryEvidenceOnly", inventoryEvidenceOnly ? 1 : 0);
            scopeCommand.Parameters.AddWithValue("$includeInventoryStock", includeInventoryStock ? 1 : 0);
            scopeCommand.Parameters.AddWithValue("$includeCanonicalInventoryPredecessors", includeCanonicalInventoryPredecessors ? 1 : 0);
            AddParameter(
                scopeCommand,
                "$canonicalInventoryReadBaseUtc",
                canonicalInventoryReadBaseUtc.HasValue
                    ? FormatNow(canonicalInventoryReadBaseUtc.Value) : null);
            AddParameter(scopeCommand, "$canonicalInventoryOperationIdsJson", canonicalInventoryOperationIdsJson);
            scopeCommand.Parameters.AddWithValue("$includeCanonicalCashMovements", includeCanonicalCashMovements ? 1 : 0);
            AddParameter(scopeCommand, "$canonicalizedCustomerReadBaseJson", canonicalizedCustomerReadBaseJson);
            AddParameter(scopeCommand, "$canonicalizedCashReadBaseJson", canonicalizedCashReadBaseJson);
            AddParameter(scopeCommand, "$canonicalTableOperationIdsJson", replayedCanonicalTableOperationIdsJson);
            await using var scopeReader = await scopeCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await scopeReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Each row gives an aggregate type and id; the list is read in full before any
                // scope is processed, so the reader closes before the per-scope queries run.
                scopes.Add((scopeReader.GetString(0), scopeReader.GetString(1)));
            }
        }

        timing.Mark("scopes");
        var entries = new List<HybridEdgeAggregateOverlayEntryV2>();
        foreach (var scope in scopes)
        {
            var bundleStart = Stopwatch.GetTimestamp();
            // Runs before each scope's rows are read; an exception here ends the whole read with
            // no partial result.
            await RequireCompleteClaimBundlesAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                scope.AggregateType,
                scope.AggregateId,
                cancellationToken).ConfigureAwait(false);
            var scopeBodyStart = Stopwatch.GetTimestamp();
            if (phases is not null)
            {
                phases.Add(timingPrefix + ".bundles", Stopwatch.GetElapsedTime(bundleStart, scopeBodyStart).TotalMilliseconds);
            }

            // Canonicalized rows are included for every scope when inventory predecessors are
            // requested. Otherwise they are included only for a scope whose type matches an active
            // canonical option. For example, a "cash-shift" scope with cash movements on also
            // turns on movements-only, lifecycle history and the cash base JSON. "inventory-item"
            // scopes always ask for corrected stock history.
            entries.AddRange(await ReadProjectionScopeAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                scope.AggregateType,
                scope.AggregateId,
                cancellationToken,
                includeCanonicalized: includeCanonicalInventoryPredecessors
                    || (includeCanonicalCashMovements
                        && string.Equals(scope.AggregateType, "cash-shift", StringComparison.Ordinal))
                    || (replayedCanonicalTableOperationIdsJson is not null
                        && string.Equals(scope.AggregateType, "table", StringComparison.Ordinal))
                    || (canonicalizedCustomerReadBaseJson is not null
                        && string.Equals(scope.AggregateType, "customer", StringComparison.Ordinal)),
                null,
                null,
                canonicalizedCustomerReadBaseJson: canonicalizedCustomerReadBaseJson,
                null,
                canonicalizedCashMovementsOnly: includeCanonicalCashMovements && scope.AggregateType == "cash-shift",
                null,
                includeCorrectedOrderHistory: false,
                canonicalizedInventoryPredecessorsOnly: includeCanonicalInventoryPredecessors,
                null,
                includeCorrectedStockHistory: scope.AggregateType == "inventory-item",
                canonicalInventoryReadBaseUtc: canonicalInventoryReadBaseUtc,
                orderProjectionId: orderProjectionId,
                canonicalInventoryOperationIdsJson: canonicalInventoryOperationIdsJson,
                attachDisjointTerminalAcks: true,
                includeCorrectedCashLifecycleHistory: includeCanonicalCashMovements && scope.AggregateType == "cash-shift",
                canonicalizedCashReadBaseJson: scope.AggregateType == "cash-shift" ? canonicalizedCashReadBaseJson : null,
                excludeReconciledMoneyOperations: false,
                canonicalTableOperationIdsJson: scope.AggregateType == "table" ? replayedCanonicalTableOperationIdsJson : null,
                retiredStockIdsJson: retiredStockIdsJson).ConfigureAwait(false));
            if (settledIdsJson is not null)
            {
                // Settled operations are removed from the collected entries after each scope is
                // read, not inside the scope query.
                _ = entries.RemoveAll(entry => settledIds.Contains(entry.OperationId));
            }

            if (phases is not null)
            {
                phases.Add(timingPrefix + ".rows", Stopwatch.GetElapsedTime(scopeBodyStart).TotalMilliseconds);
            }
        }

        timing.Mark("protected-payloads");

        // A non-null retired id list means a retired exclusion was given. In that case, an
        // evidence-only read records the highest local sequence among the active inventory overlay
        // rows it dropped. The unary plus on the filter columns keeps SQLite from using indexes on
        // them, so the lookup runs from the json_each id list by operation id.
        if (retiredStockIdsJson is not null && inventoryEvidenceOnly)
        {
            await using var maxCommand = connection.CreateCommand();
            maxCommand.Transaction = transaction;
            maxCommand.CommandText = """
SELECT MAX(o.local_sequence)
FROM json_each($retiredStockIdsJson) AS r
CROSS JOIN hybrid_edge_aggregate_overlays AS o ON o.operation_id = r.value
WHERE +o.business_id = $businessId AND +o.node_id = $nodeId AND +o.state = 'active'
  AND +o.aggregate_type IN ('order-item-inventory', 'inventory-item', 'purchase-document')
""";
            AddParameter(maxCommand, "$retiredStockIdsJson", retiredStockIdsJson);
            AddParameter(maxCommand, "$businessId", businessId);
            AddParameter(maxCommand, "$nodeId", nodeId);
            var rawMax = await maxCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // MAX over no matching rows returns NULL, which is stored as 0.
            retiredStockExclusion.DroppedMaximumLocalSequence = rawMax is null or DBNull
                ? 0
                : Convert.ToInt64(rawMax, CultureInfo.InvariantCulture);
        }

        if (settledIdsJson is not null)
        {
            if (inventoryEvidenceOnly)
            {
                // Evidence-only reads keep just the maximum, so they do not need the whole ledger.
                settledExclusion!.DroppedMaximumLocalSequence = await ReadSettledInventoryMaximumLocalSequenceAsync(
                    connection, transaction, businessId, nodeId, settledIdsJson, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // Full reads append the settled membership to the exclusion's list; AddRange does
                // not clear anything already there.
                settledExclusion!.Membership.AddRange(await ReadSettledMembershipAsync(
                    connection, transaction, businessId, nodeId, settledIdsJson, cancellationToken)
                    .ConfigureAwait(false));
            }

            timing.Mark("settled-membership");
        }

        // Sorting by local sequence, with ordinal ties broken on operation id, aggregate type and
        // id, gives the same order whatever order the scopes were read in.
        return entries
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .ThenBy(entry => entry.AggregateType, StringComparer.Ordinal)
            .ThenBy(entry => entry.AggregateId, StringComparer.Ordinal)
            .ToArray();
    }
}
