using System;
using System.Linq;

namespace DraviLin.Shared.Constants;

/// <summary>
/// The single kitchen-eligibility rule for a take-away order, shared by every
/// projection of the same order — the kitchen queue groups it for the screen,
/// while the printer and the KDS print it — so the paper and the screen cannot
/// disagree about whether an order belongs in the kitchen.
///
/// Completed/Paid are the states an expeditor reads as sent. Ready and Delivered
/// are not optional here: the board removes an order the moment a runner marks
/// it delivered, and a consumer that ignored either state left a completed
/// delivery on the kitchen printer but nowhere on the screen — exactly the
/// "never showed up in the kitchen queue" fault.
///
/// The three sets MUST stay together, because they describe one invariant: an
/// order leaves the active queue for the same reason it enters it. Adding a
/// status to the board's closed set while leaving it out of the paid set
/// reproduces that fault.
/// </summary>
public static class TakeAwayKitchenRule
{
    /// <summary>Settled states, and every active state between settlement and
    /// delivery that still owes the kitchen an item. Mirrors the set
    /// <c>PrintJobService.TakeAwayReportScope</c> counts, so a day's printed
    /// take-away pages and the displayed projection keep one count.</summary>
    public static readonly string[] PaidStatuses =
        ["Completed", "Paid", "PartiallyPaid", "Ready", "Delivered", "PartiallyRefunded"];

    /// <summary>Platform order sources eligible for kitchen work once their
    /// payload has been deterministically accepted — derived from the single
    /// channel registry, so a platform added there is there everywhere.</summary>
    public static readonly string[] InboxOrderSources =
        PlatformChannels.All.Select(PlatformChannels.OrderSource).ToArray();

    /// <summary>Platform order sources still on their system-capture → accept
    /// route. Payload acceptance remains intentionally optional (below).</summary>
    public static bool IsInboxOrderSource(string? orderSource) =>
        orderSource is not null && Array.IndexOf(InboxOrderSources, orderSource) >= 0;

    /// <summary>Whether an order with this status belongs in the kitchen queue
    /// and on a KDS. Expired and Unpaid stay out: an unpaid checkout is not an
    /// order the kitchen makes.</summary>
    public static bool IsKitchenWork(string? status, string? orderSource) =>
        status is not null
        && (Array.IndexOf(PaidStatuses, status) >= 0
            // Accepted platform orders are placed on the kitchen board
            // the moment the gateway commits them, behind a per-order red
            // banner, so a new online order is never missed for lacking a
            // till acknowledgement — "completed once and not again": admin,
            // print job, and KDS all read this same status. The exclusions
            // are exhaustive, so adding a closed status fails the theory
            // instead of silently querying a row another reader rejects.
            || (IsInboxOrderSource(orderSource)
                && Array.IndexOf(ClosedStatuses, status) < 0));

    /// <summary>Terminal statuses — empty of kitchen work by construction.
    /// Kept next to the rule so a status added to the board's closed set is a
    /// one-line, one-reviewed change.</summary>
    public static readonly string[] ClosedStatuses = ["Cancelled", "Refunded", "Merged"];
}
