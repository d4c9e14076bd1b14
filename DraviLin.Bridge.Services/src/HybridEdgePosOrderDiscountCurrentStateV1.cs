/*
 * Reads the current protected order for a discount command and sorts the result into one of four
 * kinds: not held, held at a newer version, held in some other inconsistent state, or captured as
 * a discount ledger order. CaptureAsync reads by the command's stable id with the durable commit
 * included. It checks that the aggregate, snapshot, discount history and applied campaigns all sit
 * at the command's expected version. It then rebuilds the manual and campaign entries and checks
 * their non-reversed totals against the snapshot's discount amount. The exception type carries a
 * kernel disposition and an optional rejection code.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderDiscountCaptureV1(
    HybridEdgePosOrderDiscountCaptureKindV1 Kind,
    DraviLin.Edge.Contracts.Bundles.PosDiscountLedgerOrderV1? Order = null,
    long? HeldVersion = null);

internal static class HybridEdgePosOrderDiscountCurrentStateV1
{
    internal static async Task<HybridEdgePosOrderDiscountCaptureV1> CaptureAsync(
        HybridEdgeLocalOperationalOrderReadService reader,
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgePosOrderDiscountCommandDraftV2 command,
        CancellationToken cancellationToken)
    {
        var read = await reader.ReadCurrentByStableIdAsync(
            lease,
            includeDurableCommit: true,
            command.OrderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if the view holds more than one order, while a null view or an
        // empty list yields NotHeld.
        var view = read.View?.Orders.SingleOrDefault();
        if (view is null)
        {
            return new HybridEdgePosOrderDiscountCaptureV1(HybridEdgePosOrderDiscountCaptureKindV1.NotHeld);
        }

        // Unprojected deltas mean the view may not reflect every change, so the order is reported
        // as HeldOtherwise rather than captured.
        if (view.HasUnprojectedDeltas)
        {
            return new HybridEdgePosOrderDiscountCaptureV1(HybridEdgePosOrderDiscountCaptureKindV1.HeldOtherwise);
        }

        // Only a strictly newer version returns HeldNewer with that version: expected 4 and held 6
        // gives HeldNewer with HeldVersion 6.
        if (view.AggregateVersion > command.ExpectedOrderVersion)
        {
            return new HybridEdgePosOrderDiscountCaptureV1(HybridEdgePosOrderDiscountCaptureKindV1.HeldNewer, HeldVersion: view.AggregateVersion);
        }

        // An older aggregate version also lands here. A missing campaign list is accepted only
        // when the snapshot records no campaign history, and any campaign list that is present
        // must match the expected version too.
        if (view.AggregateVersion != command.ExpectedOrderVersion
            || view.Snapshot.Version != command.ExpectedOrderVersion
            || view.DiscountHistory is null
            || view.DiscountHistory.Version != command.ExpectedOrderVersion
            || (view.AppliedCampaigns is null && view.Snapshot.HasCampaignHistory)
            || (view.AppliedCampaigns is not null && view.AppliedCampaigns.Version != command.ExpectedOrderVersion))
        {
            return new HybridEdgePosOrderDiscountCaptureV1(HybridEdgePosOrderDiscountCaptureKindV1.HeldOtherwise);
        }

        var snapshot = view.Snapshot;
        var manualEntries = view.DiscountHistory.Entries
            .Select(entry => new DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1(
                entry.SourceOperationId,
                entry.Amount,
                entry.DiscountType,
                entry.PercentValue,
                entry.Reason,
                entry.AppliedByUserId,
                entry.AppliedAtUtc,
                entry.IsReversed,
                entry.ReversalSourceOperationId,
                entry.ReversalCommandSha256,
                entry.ApplyCommandSha256))
            .ToImmutableArray();
        var campaignEntries = view.AppliedCampaigns?.Entries
            .Select(entry => new DraviLin.Edge.Contracts.Bundles.PosDiscountCampaignEntryV1(
                entry.CampaignStableSyncId,
                entry.SourceOperationId,
                entry.DiscountAmount,
                entry.IsReversed))
            .ToImmutableArray()
            ?? ImmutableArray<DraviLin.Edge.Contracts.Bundles.PosDiscountCampaignEntryV1>.Empty;
        // Reversed entries are excluded from both sums, so only retained discounts count toward
        // the snapshot total.
        var retainedManualSum = manualEntries.Where(entry => !entry.IsReversed).Sum(entry => entry.Amount);
        var retainedCampaignSum = campaignEntries.Where(entry => !entry.IsReversed).Sum(entry => entry.Amount);
        // A snapshot discount of 15 with retained manual 10 and campaign 5 passes. Any mismatch
        // throws instead of returning a capture kind.
        if (snapshot.DiscountAmount != retainedManualSum + retainedCampaignSum)
        {
            throw new InvalidDataException("The protected current order and discount history disagree.");
        }

        return new HybridEdgePosOrderDiscountCaptureV1(
            HybridEdgePosOrderDiscountCaptureKindV1.Captured,
            new DraviLin.Edge.Contracts.Bundles.PosDiscountLedgerOrderV1(
                snapshot.OrderStableSyncId,
                checked((int)snapshot.Version),
                snapshot.Status,
                snapshot.CurrencyCode,
                snapshot.TotalAmount,
                retainedManualSum,
                retainedCampaignSum,
                snapshot.TaxAmount,
                snapshot.FinalAmount,
                snapshot.AmountPaid,
                snapshot.AmountDue,
                snapshot.ChangeAmount,
                manualEntries,
                campaignEntries));
    }
}

/// <summary>
/// Holds the kernel's disposition and optional rejection code for a discount command that was not
/// accepted, exposing both as read-only properties.
/// </summary>
internal sealed class HybridEdgePosOrderDiscountKernelDecisionExceptionV2(
    DraviLin.PosKernel.PosOrderDiscountDisposition disposition,
    string? rejectionCode = null)
    : Exception("The exact discount command was not accepted by the shared kernel.")
{
    internal DraviLin.PosKernel.PosOrderDiscountDisposition Disposition { get; } = disposition;
    internal string? RejectionCode { get; } = rejectionCode;
}
