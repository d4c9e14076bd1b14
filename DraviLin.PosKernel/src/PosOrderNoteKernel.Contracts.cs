/*
 * Immutable records for an order-note change: a snapshot of order state and authority goes in, and
 * a result comes out with disposition, hashes, before-and-after versions and notes, and audit and
 * side-effect intents.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosOrderNoteAuthoritySnapshot(bool CanCreateNewOrder);

public sealed record PosOrderNoteSnapshot(
    string? SnapshotHash,
    string OrderStableSyncId,
    long Version,
    string Status,
    string? Notes,
    PosOrderNoteAuthoritySnapshot Authority);

/// <summary>
/// Keeps the notes from before and after a change, with the user and time.
/// </summary>
public sealed record PosOrderNoteAuditIntent(
    string OrderStableSyncId,
    string? PreviousNotes,
    string? Notes,
    string UserId,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Holds previous and resulting versions and notes together, so a single result shows both states.
/// </summary>
public sealed record PosOrderNoteResult(
    PosOrderNoteDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string? PreviousNotes,
    string? Notes,
    ImmutableArray<PosOrderNoteAuditIntent> AuditIntents,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents);
