/*
 * Replays quantity repricing overlay entries onto a list of manual discount entries, replacing
 * each matched entry's amount with the repriced amount, up to a given aggregate version. The
 * replay state holds the entry array, a cursor and the manual list, so later calls with higher
 * versions resume where earlier ones stopped. Also declares records for a parsed payload and a
 * local chain tip with its last step.
 */
using System.IO;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    internal static partial class HybridEdgeLocalOperationalDiscountHistoryComposerV1
    {
        internal static void ReplayQuantityRepricingsThrough(long version, ref HybridEdgeLocalOperationalOrderReadService.HybridEdgeLocalOperationalDiscountHistoryComposerV1.RepricingReplayState state)
        {
            // Entries are consumed in array order. With versions 3, 5, 8 and version 5, two are
            // applied and the cursor rests at index 2.
            while (state.nextRepricing < state.repricings.Length && state.repricings[state.nextRepricing].ResultingAggregateVersion <= version)
            {
                var repricing = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(state.repricings[state.nextRepricing++]);
                var previous = repricing?.PreviousLedger.ManualDiscount;
                // The cursor has already advanced, so a repricing with no prior manual discount is
                // skipped for good.
                if (previous is null) continue;
                // The prior discount must match a non-reversed entry's amount, type and percent,
                // and the result must carry an amount; otherwise this throws.
                if (!HybridEdgeLocalOperationalOrderReadService.TryFindManual(state.manuals, previous.SourceOperationId, out var index, out var entry)
                    || entry.IsReversed || entry.Amount != previous.Amount || entry.DiscountType != previous.DiscountType || entry.PercentValue != previous.PercentValue
                    || repricing.ManualDiscountAmount is not { } amount)
                    throw new InvalidDataException("The quantity manual discount history is not exact.");
                // Only the amount changes, at the same index.
                state.manuals[index] = new(
                    entry.SourceOperationId, amount, entry.DiscountType, entry.PercentValue,
                    entry.Reason, entry.AppliedByUserId, entry.AppliedAtUtc, entry.IsReversed,
                    entry.ReversalSourceOperationId, entry.ReversalCommandSha256, entry.ApplyCommandSha256);
            }
        }

        /// <summary>
        /// Passed by ref, so cursor and list changes reach the caller.
        /// </summary>
        internal struct RepricingReplayState
        {
            public HybridEdgeAggregateOverlayEntryV2[] repricings;
            public int nextRepricing;
            public List<PosDiscountManualEntryV1> manuals;
        }
    }

    private sealed record ParsedPayload(
        PosOpenOrderSnapshot Snapshot,
        HybridEdgeLocalOperationalOrderNoteSnapshot Note);

    private sealed record LocalChainTipLastStepV1(
        string OperationId,
        string ResultSha256,
        long ResultingVersion,
        bool IsDiscount,
        bool IsAckedAppliedAtResultingVersion);

    private readonly record struct LocalChainTipV1(
        HybridEdgeLocalOperationalOrderView Tip,
        LocalChainTipLastStepV1 LastStep);
}
