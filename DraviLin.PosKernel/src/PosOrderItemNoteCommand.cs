/*
 * Asks to change notes on several items of one order, giving the order version the caller expects.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemNoteCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<PosOrderItemNoteLineCommand> Items);

public sealed record PosOrderItemNoteLineCommand(
    string OrderItemStableSyncId,
    string? Notes);
