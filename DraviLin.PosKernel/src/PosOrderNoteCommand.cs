namespace DraviLin.PosKernel;

/// <summary>Exact replay envelope for updating an open order's bounded floor note.</summary>
public sealed record PosOrderNoteCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string? Notes);
