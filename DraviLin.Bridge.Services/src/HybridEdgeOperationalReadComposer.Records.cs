/*
 * Defines the composer's private record shapes and widens a floor read session's order selection.
 * MembershipEntry gives overlay entries and settled membership rows one shape with the same six
 * fields. VerifiedSource carries a checked generation's hashes, response index, base versions and
 * capture time. AddCurrentOrderIdsAsync reads current rows for the orders already selected and
 * gathers their table ids. It then adds the ids of known-board orders seated at those tables.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadComposer
{
    private sealed record MembershipEntry(
        int BusinessId,
        string NodeId,
        string OperationId,
        string AggregateType,
        string AggregateId,
        string CommandType)
    {
        internal static MembershipEntry From(HybridEdgeAggregateOverlayEntryV2 entry) =>
            new(entry.BusinessId, entry.NodeId, entry.OperationId,
                entry.AggregateType, entry.AggregateId, entry.CommandType);

        internal static MembershipEntry From(HybridEdgeSettledMembershipV1 row) =>
            new(row.BusinessId, row.NodeId, row.OperationId,
                row.AggregateType, row.AggregateId, row.CommandType);
    }

    private sealed record VerifiedSource(
        string GenerationId,
        string PayloadSha256,
        string UserScopeSha256,
        PosScreenReadResponseIndexV1 ResponseIndex,
        ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> BaseVersions,
        DateTimeOffset CapturedAtUtc);

    private sealed partial class FloorReadSession
    {
        public async Task AddCurrentOrderIdsAsync(PosScreenReadResponseIndexV1 source)
        {
            // Nothing happens unless the selection is a HashSet, so no other selection kind is
            // widened.
            if (selectedOrderIds is not HashSet<string> selected)
                return;
            var response = source.Responses.FirstOrDefault(response =>
                response.RequestKey == NodeKnownBoardRequestKey &&
                response.Status == StatusCodes.Status200OK);
            // A missing, non-200 or malformed board response ends the method with the selection
            // unchanged.
            if (response?.Body.ValueKind != JsonValueKind.Object ||
                !response.Body.TryGetProperty("orders", out var orders) ||
                orders.ValueKind != JsonValueKind.Array)
                return;
            var current = await ReadManyAsync(selected.ToArray()).ConfigureAwait(false);
            // Null table ids are dropped and matching is ordinal, so a table id must match
            // exactly, case included.
            var localTableIds = current
                .Select(row => row.Current?.TableStableSyncId)
                .Where(id => id is not null)
                .ToHashSet(StringComparer.Ordinal);
            // An id is added only when it round-trips in D format. An uppercase syncId parses but
            // formats back in lowercase, so it is skipped, as are the empty guid and orders
            // lacking either field.
            foreach (var order in orders.EnumerateArray())
                if (order.ValueKind == JsonValueKind.Object &&
                    order.TryGetProperty("tableSyncId", out var tableId) &&
                    tableId.ValueKind == JsonValueKind.String &&
                    localTableIds.Contains(tableId.GetString()!) &&
                    order.TryGetProperty("syncId", out var syncId) &&
                    syncId.ValueKind == JsonValueKind.String &&
                    Guid.TryParseExact(syncId.GetString(), "D", out var id) &&
                    id != Guid.Empty &&
                    id.ToString("D") == syncId.GetString())
                    selected.Add(id.ToString("D"));
        }
    }
}
