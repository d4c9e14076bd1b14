/*
 * Turns an accepted POS table move into three overlay writes: one for the order and one each for
 * the table it leaves and the table it joins. CreateWrites checks the result and its two table
 * transitions, then gathers the shared ids, versions and hashes into a CommonBinding along with a
 * binding hash computed over them. Every payload carries that same binding, and the order payload
 * is built inline while TablePayload builds both table payloads. The writes come back sorted by
 * aggregate type and then aggregate id, both compared ordinally.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderTableMoveOverlayBundleV2
{
    /// <summary>
    /// Payload kind for the order write; CreateWrites picks between this and TablePayloadKind by
    /// checking whether the payload's aggregate type is "order".
    /// </summary>
    internal const string OrderPayloadKind = "pos-order-table-move-order-v2";
    internal const string TablePayloadKind = "pos-order-table-move-table-v2";

    internal static IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> CreateWrites(
        int businessId,
        string nodeId,
        string operationId,
        string journalCommandSha256,
        PosOrderTableMoveResult result,
        DateTimeOffset occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Rejects anything but a complete accepted move. The operation id must parse as a
        // non-empty "D"-format GUID, though unlike the other ids it is not checked for lowercase
        // form. The time must be set and carry a zero offset, and there must be exactly two
        // transitions. The order version must rise by exactly one, e.g. 4 to 5, and every hash
        // must pass IsSha.
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) || !Guid.TryParseExact(operationId, "D", out var parsedOperationId) ||
            parsedOperationId == Guid.Empty || occurredAtUtc == default || occurredAtUtc.Offset != TimeSpan.Zero ||
            result.Disposition != PosOrderTableMoveDisposition.Accepted || result.ResultingOrder is null ||
            result.TableTransitions.Length != 2 || !CanonicalId(result.OrderStableSyncId) ||
            !CanonicalId(result.ResultingOrder.TableStableSyncId) || !string.Equals(result.ResultingOrder.OrderStableSyncId, result.OrderStableSyncId, StringComparison.Ordinal) ||
            result.PreviousOrderVersion <= 0 || result.ResultingOrderVersion != result.PreviousOrderVersion + 1 ||
            result.ResultingOrder.Version != result.ResultingOrderVersion || !IsSha(journalCommandSha256) || !IsSha(result.CommandSha256) || !IsSha(result.ResultSha256))
        {
            throw new InvalidOperationException("A complete accepted table move is required for an overlay bundle.");
        }

        // The source is the one transition whose table differs from the order's resulting table,
        // and the target is the one that matches it. Single throws InvalidOperationException if
        // the match count is not one, e.g. when both transitions name the target table.
        var source = result.TableTransitions.Single(transition =>
            !string.Equals(transition.TableStableSyncId, result.ResultingOrder.TableStableSyncId, StringComparison.Ordinal));
        var target = result.TableTransitions.Single(transition =>
            string.Equals(transition.TableStableSyncId, result.ResultingOrder.TableStableSyncId, StringComparison.Ordinal));
        // Enforces the shape of a move. The source goes from Occupied to Free and loses this order
        // as occupant, while the target goes from Free or Available to Occupied and gains it. The
        // two tables must differ, and each occupancy version must rise by one from a positive
        // start.
        if (!CanonicalId(source.TableStableSyncId) || !CanonicalId(target.TableStableSyncId) ||
            string.Equals(source.TableStableSyncId, target.TableStableSyncId, StringComparison.Ordinal) ||
            source.PreviousOccupancyVersion <= 0 || source.ResultingOccupancyVersion != source.PreviousOccupancyVersion + 1 ||
            target.PreviousOccupancyVersion <= 0 || target.ResultingOccupancyVersion != target.PreviousOccupancyVersion + 1 ||
            !string.Equals(source.PreviousStatus, "Occupied", StringComparison.Ordinal) ||
            !string.Equals(source.ResultingStatus, "Free", StringComparison.Ordinal) ||
            !string.Equals(source.PreviousOccupyingOrderStableSyncId, result.OrderStableSyncId, StringComparison.Ordinal) ||
            source.ResultingOccupyingOrderStableSyncId is not null ||
            target.PreviousStatus is not ("Free" or "Available") ||
            !string.Equals(target.ResultingStatus, "Occupied", StringComparison.Ordinal) ||
            target.PreviousOccupyingOrderStableSyncId is not null ||
            !string.Equals(target.ResultingOccupyingOrderStableSyncId, result.OrderStableSyncId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The accepted table move transitions are inconsistent.");
        }

        // The binding hash is computed once from the operation id, time, ids, versions and both
        // hashes, so all three payloads carry the same value.
        var common = new CommonBinding(
            result.OrderStableSyncId, source.TableStableSyncId, target.TableStableSyncId,
            result.PreviousOrderVersion, result.ResultingOrderVersion,
            source.PreviousOccupancyVersion, source.ResultingOccupancyVersion,
            target.PreviousOccupancyVersion, target.ResultingOccupancyVersion,
            journalCommandSha256, result.ResultSha256,
            BundleBindingSha256(operationId, occurredAtUtc, result.OrderStableSyncId, source.TableStableSyncId, target.TableStableSyncId,
                result.PreviousOrderVersion, result.ResultingOrderVersion,
                source.PreviousOccupancyVersion, source.ResultingOccupancyVersion,
                target.PreviousOccupancyVersion, target.ResultingOccupancyVersion, journalCommandSha256, result.ResultSha256));
        // The order payload passes null for the four status and occupant fields that only table
        // payloads fill. Each payload is tagged with the same event name and carries its canonical
        // JSON bytes. "order" sorts before "table" ordinally, so the order write comes first,
        // followed by the two table writes in table-id order.
        return new HybridEdgePosOrderTableMoveOverlayPayloadV2[]
        {
            new(operationId, occurredAtUtc, "order", common.OrderId, result.PreviousOrderVersion, result.ResultingOrderVersion,
                common.OrderId, common.SourceId, common.TargetId, common.PreviousOrderVersion, common.ResultingOrderVersion,
                common.PreviousSourceVersion, common.ResultingSourceVersion, common.PreviousTargetVersion, common.ResultingTargetVersion,
                null, null, null, null, common.CommandSha, common.ResultSha, common.BindingSha),
            TablePayload(operationId, occurredAtUtc, source, common),
            TablePayload(operationId, occurredAtUtc, target, common)
        }.Select(payload => new HybridEdgeAggregateOverlayWriteV2(
                operationId, businessId, nodeId, payload.AggregateType, payload.AggregateId, "order.table-move-requested",
                payload.PreviousAggregateVersion, payload.ResultingAggregateVersion,
                common.CommandSha, common.ResultSha,
                payload.AggregateType == "order" ? OrderPayloadKind : TablePayloadKind,
                payload.ToCanonicalJsonUtf8()))
            .OrderBy(write => write.AggregateType, StringComparer.Ordinal)
            .ThenBy(write => write.AggregateId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Builds a table payload that keys on the transition's own table and versions and adds its
    /// status and occupant before and after the move, on top of the shared binding fields.
    /// </summary>
    private static HybridEdgePosOrderTableMoveOverlayPayloadV2 TablePayload(
        string operationId,
        DateTimeOffset occurredAtUtc,
        PosTableOccupancyTransition transition,
        CommonBinding common)
        => new(operationId, occurredAtUtc, "table", transition.TableStableSyncId,
            transition.PreviousOccupancyVersion, transition.ResultingOccupancyVersion,
            common.OrderId, common.SourceId, common.TargetId, common.PreviousOrderVersion, common.ResultingOrderVersion,
            common.PreviousSourceVersion, common.ResultingSourceVersion, common.PreviousTargetVersion, common.ResultingTargetVersion,
            transition.PreviousStatus, transition.ResultingStatus,
            transition.PreviousOccupyingOrderStableSyncId, transition.ResultingOccupyingOrderStableSyncId,
            common.CommandSha, common.ResultSha, common.BindingSha);

    /// <summary>
    /// Builds an order-shaped payload from the shared values and asks it for the bundle hash. The
    /// binding argument is a fixed string of 64 '0' characters because the hash does not exist yet.
    /// </summary>
    private static string BundleBindingSha256(string operationId, DateTimeOffset occurredAtUtc,
        string orderId, string sourceId, string targetId,
        long previousOrderVersion, long resultingOrderVersion,
        long previousSourceVersion, long resultingSourceVersion,
        long previousTargetVersion, long resultingTargetVersion,
        string commandSha, string resultSha)
    {
        var payload = new HybridEdgePosOrderTableMoveOverlayPayloadV2(operationId, occurredAtUtc, "order", orderId,
            previousOrderVersion, resultingOrderVersion, orderId, sourceId, targetId, previousOrderVersion, resultingOrderVersion,
            previousSourceVersion, resultingSourceVersion, previousTargetVersion, resultingTargetVersion,
            null, null, null, null, commandSha, resultSha, new string('0', 64));
        return payload.ComputeBundleBindingSha256();
    }

    /// <summary>
    /// Accepts only 64 lowercase hex characters, so a null value or any uppercase digit fails.
    /// </summary>
    private static bool IsSha(string? value)
        => value is not null && value.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Requires a non-empty GUID whose text equals its own "D" rendering, which Guid writes in
    /// lowercase, so an uppercase or braced form is rejected.
    /// </summary>
    private static bool CanonicalId(string? value)
        => Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
           string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Holds the values shared by all three payloads of one move, so the order payload and both
    /// table payloads read them from one place.
    /// </summary>
    private sealed record CommonBinding(
        string OrderId,
        string SourceId,
        string TargetId,
        long PreviousOrderVersion,
        long ResultingOrderVersion,
        long PreviousSourceVersion,
        long ResultingSourceVersion,
        long PreviousTargetVersion,
        long ResultingTargetVersion,
        string CommandSha,
        string ResultSha,
        string BindingSha);
}
