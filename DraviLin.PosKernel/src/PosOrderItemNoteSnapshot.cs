/*
 * Holds a hash-identified open order snapshot with an authority flag, and per-item results giving
 * the old note, the new note and a status.
 */
namespace DraviLin.PosKernel;

public sealed record PosOrderItemNoteAuthoritySnapshot(bool CanCreateNewOrder);

public sealed record PosOrderItemNoteSnapshot(
    string SnapshotHash,
    PosOpenOrderSnapshot Order,
    PosOrderItemNoteAuthoritySnapshot Authority);

public sealed record PosOrderItemNoteLineResult(
    string OrderItemStableSyncId,
    string? PreviousNotes,
    string? Notes,
    string Status);
