/*
 * Turns one accepted order-to-table merge result into four overlay writes that share one bundle
 * binding hash: one for the source order, one for the target order, and one for each of the two
 * tables whose occupancy changed. CreateWrites checks the result and builds a source-order payload
 * as a template. It derives the binding from that template, then makes the other three payloads as
 * record copies, so every field that is not overridden stays the same. Each payload is validated
 * before it is serialised, and the writes come back in a fixed sorted order.
 */
using System.Linq;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>Projects one accepted PosKernel merge result into the v32 same-transaction aggregate profile.</summary>
internal static class HybridEdgePosOrderTableMergeOverlayBundleV2
{
    internal const string OrderPayloadKind = "pos-order-table-merge-order-v2";
    internal const string TablePayloadKind = "pos-order-table-merge-table-v2";

    internal static IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> CreateWrites(
        int businessId,
        string nodeId,
        string operationId,
        string journalCommandSha256,
        PosOrderMergeResult result,
        DateTimeOffset occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Besides acceptance, both resulting orders must be present and there must be exactly two
        // table transitions. The journal, command and result hashes must each pass IsSha, so an
        // uppercase or 63-character hash stops the bundle here.
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId)
            || result.Disposition != PosOrderMergeDisposition.Accepted
            || result.ResultingSourceOrder is null || result.ResultingTargetOrder is null
            || result.TableTransitions.Length != 2
            || !IsSha(journalCommandSha256) || !IsSha(result.CommandSha256) || !IsSha(result.ResultSha256))
        {
            throw new InvalidOperationException("A complete accepted table merge is required for an overlay bundle.");
        }

        var source = result.SourceOrderStableSyncId;
        var target = result.TargetOrderStableSyncId;
        // Single throws unless exactly one transition leaves its table with no occupying order;
        // that one is used as the emptied source table. The next line picks the single transition
        // that still has an occupant.
        var emptySource = result.TableTransitions.Single(item => item.ResultingOccupyingOrderStableSyncId is null);
        var clearedTarget = result.TableTransitions.Single(item => item.ResultingOccupyingOrderStableSyncId is not null);

        var sourceHash = HybridEdgePosOrderTableMergeOverlayPayloadV2.HashState(result.ResultingSourceOrder);
        var targetHash = HybridEdgePosOrderTableMergeOverlayPayloadV2.HashState(result.ResultingTargetOrder);
        // This source-order payload doubles as the template for all four payloads. Its trailing
        // binding argument is a placeholder that is overwritten in every payload before any write
        // is built.
        var order = new HybridEdgePosOrderTableMergeOverlayPayloadV2(
            operationId, occurredAtUtc, "order",
            source, result.PreviousSourceOrderVersion, result.ResultingSourceOrderVersion,
            source, target, emptySource.TableStableSyncId, clearedTarget.TableStableSyncId,
            result.PreviousSourceOrderVersion, result.ResultingSourceOrderVersion,
            result.PreviousTargetOrderVersion, result.ResultingTargetOrderVersion,
            emptySource.PreviousOccupancyVersion, emptySource.ResultingOccupancyVersion,
            clearedTarget.PreviousOccupancyVersion, clearedTarget.ResultingOccupancyVersion,
            sourceHash, targetHash, result.ResultingSourceOrder, null, null, null, null,
            journalCommandSha256, result.ResultSha256, new string('0', 64));
        // The binding is computed once from the template, so all four payloads carry the same
        // value and are tied together as one bundle.
        var binding = order.ComputeBundleBindingSha256();
        var payloads = new[]
        {
            order with { BundleBindingSha256 = binding },
            order with
            {
                AggregateId = target,
                PreviousAggregateVersion = result.PreviousTargetOrderVersion,
                ResultingAggregateVersion = result.ResultingTargetOrderVersion,
                ResultingOrderState = result.ResultingTargetOrder,
                BundleBindingSha256 = binding
            },
            Table(order, emptySource, binding),
            Table(order, clearedTarget, binding)
        };
        // Validate runs on all four payloads before any write is built from them.
        foreach (var payload in payloads)
        {
            payload.Validate();
        }

        // Order payloads get OrderPayloadKind and table payloads get TablePayloadKind. Ordinal
        // sorting puts both order writes before both table writes, with each pair sorted by
        // aggregate id.
        return payloads.Select(payload => new HybridEdgeAggregateOverlayWriteV2(
                operationId, businessId, nodeId, payload.AggregateType, payload.AggregateId,
                "order.table-merge-requested", payload.PreviousAggregateVersion, payload.ResultingAggregateVersion,
                journalCommandSha256, result.ResultSha256,
                payload.AggregateType == "order" ? OrderPayloadKind : TablePayloadKind,
                payload.ToCanonicalJsonUtf8()))
            .OrderBy(write => write.AggregateType, StringComparer.Ordinal)
            .ThenBy(write => write.AggregateId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Copies the template into a table payload. Order state is cleared, and the status, occupant
    /// and version fields come from the transition. Operation, hashes and the order and table
    /// cross-reference fields stay as in the template.
    /// </summary>
    private static HybridEdgePosOrderTableMergeOverlayPayloadV2 Table(
        HybridEdgePosOrderTableMergeOverlayPayloadV2 seed,
        PosTableOccupancyTransition transition,
        string binding) => seed with
        {
            AggregateType = "table",
            AggregateId = transition.TableStableSyncId,
            PreviousAggregateVersion = transition.PreviousOccupancyVersion,
            ResultingAggregateVersion = transition.ResultingOccupancyVersion,
            ResultingOrderState = null,
            PreviousStatus = transition.PreviousStatus,
            ResultingStatus = transition.ResultingStatus,
            PreviousOccupyingOrderStableSyncId = transition.PreviousOccupyingOrderStableSyncId,
            ResultingOccupyingOrderStableSyncId = transition.ResultingOccupyingOrderStableSyncId,
            BundleBindingSha256 = binding
        };

    /// <summary>
    /// Accepts only exactly 64 lowercase hex characters; null fails the pattern.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
