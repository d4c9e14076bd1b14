/*
 * Records one item's note change with the previous and new notes, the acting user and the time.
 */
using System;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemNoteAuditIntent(
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    string? PreviousNotes,
    string? Notes,
    string? UserId,
    DateTimeOffset OccurredAtUtc);
