/*
 * Decides which local current orders belong on a floor read and loads their rows once per session
 * from the local current-order store, along with small JSON field readers used in this class.
 * FloorReadSession keeps a memoized key list, a per-id cache of read results, and a set of ids
 * accepted as members. HasCurrentMembershipAsync fills that set from the source's signed floor ids
 * and order-creation entries, then checks that every candidate row exists, is projectable and is
 * backed by evidence. ResolveCurrentOrderIdsAsync reuses that set, so calling it afterwards can
 * admit more rows. Both go through ReadManyAsync, which fetches only ids not already cached.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadComposer
{
    /// <summary>
    /// Web defaults give camelCase naming, but property matching is kept case-sensitive and nesting
    /// is capped at 64 levels.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        PropertyNameCaseInsensitive = false
    };
    private static readonly ConcurrentDictionary<string, byte> ReportedTableMoveHistoryFaults =
        new(StringComparer.Ordinal);
    internal static readonly TimeSpan FloorSettledMargin = TimeSpan.FromMinutes(2);
    private static readonly string[] DailyOrderIdKeys =
        ["orderSyncId", "orderStableSyncId", "syncId"];
    private static readonly HashSet<string> CloudClosedShiftReasons = new(StringComparer.Ordinal)
    {
        "local_current_cash_shift_closed",
        "local_current_cash_shift_already_closed",
        "cloud_closed_shift"
    };

    /// <summary>
    /// Compares with string ==, which is ordinal, so a missing property, a non-string value or a
    /// case difference all yield false.
    /// </summary>
    internal static bool TextEquals(JsonElement row, string name, string id) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        value.GetString() == id;

    private static string? Text(JsonElement row, string property) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A fractional value such as 3.5, or one outside the Int32 range, returns null instead of
    /// throwing.
    /// </summary>
    private static int? Number(JsonElement row, string property) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// Requires a round trip to the canonical form: an uppercase or braced GUID parses but its "D"
    /// output differs from the input, so it is rejected, as is Guid.Empty.
    /// </summary>
    private static bool StableId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        parsed.ToString("D") == value;

    private sealed record DurableFloorHeads(
        IReadOnlyList<PosOpenOrderSnapshot> Heads,
        IReadOnlyList<LocalCurrentOrderDisplayIdentity> Identities,
        IReadOnlyDictionary<string, string> Numbers,
        IReadOnlyList<HybridEdgeCurrentOrderItemReturnsV1> ItemReturns,
        IReadOnlyList<HybridEdgeLocalCourierAssignmentV1> CourierAssignments,
        IReadOnlyCollection<string>? CustomerAccountTransferredOrders = null);

    private sealed partial class FloorReadSession(
        ILocalCurrentOrderStore store,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? selectedOrderIds = null)
    {
        /// <summary>
        /// Null until ReadKeysAsync first runs; later calls reuse the same list.
        /// </summary>
        private IReadOnlyList<LocalCurrentOrderKey>? _keys;
        /// <summary>
        /// Rows keyed by stable sync id; an id the store did not return stays absent and is asked
        /// for again on the next read.
        /// </summary>
        private readonly Dictionary<string, LocalCurrentOrderReadResult> _orders =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Filled by HasCurrentMembershipAsync and consulted by ResolveCurrentOrderIdsAsync, so
        /// resolving before the membership check admits rows only through a valid display identity.
        /// </summary>
        private readonly HashSet<string> _verifiedMembership = new(StringComparer.Ordinal);

        internal async Task<IReadOnlySet<string>> ResolveCurrentOrderIdsAsync(
            IReadOnlyList<string> candidateIds)
        {
            // A row counts as current when it has membership evidence or a display identity valid
            // for its key, and it can also be turned into an operational read projection.
            var rows = (await ReadManyAsync(candidateIds).ConfigureAwait(false)).Where(row =>
                    (_verifiedMembership.Contains(row.Key.OrderStableSyncId) ||
                     (row.DisplayIdentity?.IsValidFor(row.Key) ?? false)) &&
                    LocalCurrentOrderStore.TryCreateOperationalReadProjection(row, out _))
                .Select(row => row.Key.OrderStableSyncId);
            var resolved = new HashSet<string>(rows, StringComparer.Ordinal);
            if (selectedOrderIds is not null)
            {
                // Candidates outside the selected set were never read, because ReadManyAsync drops
                // them, so they pass through as resolved unchanged.
                resolved.UnionWith(candidateIds.Where(id => !selectedOrderIds.Contains(id)));
            }
            return resolved;
        }

        internal async Task<bool> HasCurrentMembershipAsync(
            PosScreenReadResponseIndexV1 source,
            IReadOnlyList<MembershipEntry> activeEntries)
        {
            var signedIds = HybridEdgeOfflineReadProjectionV1.ReadFloorWorkflowOrderStableSyncIds(source);
            // Recorded before any fallback return, so even a failed check leaves these ids usable
            // by ResolveCurrentOrderIdsAsync.
            _verifiedMembership.UnionWith(signedIds);
            // A fresh order creation is admitted before its floor head arrives.
            // The outbox/lineage entry is durable local evidence of membership,
            // so hydrate exactly those orders instead of dropping a sub-second
            // card after node restart or when PosKernel has not yet projected it.
            _verifiedMembership.UnionWith(activeEntries.Where(entry =>
                entry.AggregateType == "order" &&
                entry.CommandType == "order.created").Select(entry => entry.AggregateId));
            // With a selected set the candidates are exactly those ids, and the scope and size
            // checks below are skipped.
            var candidateIds = selectedOrderIds is null
                ? null
                : new HashSet<string>(selectedOrderIds, StringComparer.Ordinal);
            if (candidateIds is null)
            {
                if (!HasSharedOperationalOrderScope(source))
                {
                    return MembershipFallback("no-shared-scope");
                }
                candidateIds = new HashSet<string>(signedIds, StringComparer.Ordinal);
                // Any order entry becomes a candidate here, whatever its command type, but it only
                // passes verification below if other evidence backs it.
                candidateIds.UnionWith(activeEntries
                    .Where(entry => entry.AggregateType == "order")
                    .Select(entry => entry.AggregateId));
                candidateIds.UnionWith((await ReadKeysAsync().ConfigureAwait(false))
                    .Select(key => key.OrderStableSyncId));
                LocalNodeRequestPhases.Current?.Add("n.membership-candidates", candidateIds.Count);
                // Every gathered candidate counts toward the limit; for example, limit plus one
                // ids triggers the over-limit fallback before any rows are read.
                if (candidateIds.Count > MaximumReportedIsolations)
                {
                    return MembershipFallback("over-limit");
                }
            }

            // A set has no duplicates, so the row count compared below can only drop when the
            // store lacks a row.
            var orders = await ReadManyAsync([.. candidateIds]).ConfigureAwait(false);
            // The unknown floor head continuation remains fail closed: without a
            // selected set this page needs the node's canonical cache to be complete.
            if (selectedOrderIds is null)
            {
                // Each canonical order id the source expects must match a display identity that is
                // valid for a loaded row; one missing id fails the whole check.
                var wantedOrders = HybridEdgeOfflineReadProjectionV1.ReadFloorOperationalCanonicalOrderIds(source);
                var cachedById = new HashSet<int>(orders
                    .Where(row => row.DisplayIdentity?.IsValidFor(row.Key) == true)
                    .Select(row => row.DisplayIdentity!.CanonicalOrderId));
                if (!wantedOrders.All(cachedById.Contains))
                {
                    return MembershipFallback("canonical-anchor");
                }
            }
            // ReadManyAsync omits ids the store did not return, so any missing candidate makes the
            // counts differ.
            if (orders.Count != candidateIds.Count)
            {
                return MembershipFallback("missing-row");
            }
            foreach (var row in orders)
            {
                if (!LocalCurrentOrderStore.TryCreateOperationalReadProjection(row, out _))
                {
                    return MembershipFallback("unprojectable");
                }
                // Same evidence as the membership set above, checked per row; a row failing all
                // three tests rejects the whole membership.
                var verified = signedIds.Contains(row.Key.OrderStableSyncId)
                    || row.DisplayIdentity?.IsValidFor(row.Key) == true
                    || activeEntries.Any(entry =>
                        entry.AggregateType == "order" &&
                        entry.AggregateId == row.Key.OrderStableSyncId &&
                        entry.CommandType == "order.created");
                if (!verified)
                {
                    return MembershipFallback("unverified");
                }
            }
            return true;
        }

        /// <summary>
        /// Logs the reason as a phase with value 0 and returns false, so callers can return its
        /// result directly.
        /// </summary>
        private static bool MembershipFallback(string reason)
        {
            LocalNodeRequestPhases.Current?.Add("compose.membership-fallback." + reason, 0d);
            return false;
        }

        /// <summary>
        /// Without a selected set the store query is capped at MaximumReportedIsolations; with one,
        /// keys are built from the selected ids without a store call.
        /// </summary>
        internal async Task<IReadOnlyList<LocalCurrentOrderKey>> ReadKeysAsync() =>
            _keys ??= selectedOrderIds is null
                ? await store.ReadOperationalOrderKeysAsync(businessId, nodeId, MaximumReportedIsolations, cancellationToken).ConfigureAwait(false)
                : selectedOrderIds.Select(id => new LocalCurrentOrderKey(businessId, nodeId, id)).ToArray();

        /// <summary>
        /// Returns rows in the order of orderIds, repeating a row when an id repeats and skipping
        /// ids with no row.
        /// </summary>
        internal async Task<IReadOnlyList<LocalCurrentOrderReadResult>> ReadManyAsync(IReadOnlyList<string> orderIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (selectedOrderIds is not null)
            {
                // Ids outside the selected set are dropped before any cache or store lookup.
                orderIds = orderIds.Where(selectedOrderIds.Contains).ToArray();
            }
            // Distinct keeps repeated ids from being fetched twice in one store call.
            var missing = orderIds.Where(id => !_orders.ContainsKey(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (missing.Length > 0)
            {
                foreach (var row in await store.ReadManyAsync(businessId, nodeId, missing, cancellationToken).ConfigureAwait(false))
                {
                    _orders[row.Key.OrderStableSyncId] = row;
                }
            }
            return orderIds.Where(_orders.ContainsKey).Select(id => _orders[id]).ToArray();
        }
    }
}
