namespace DraviLin.PosKernel;

/// <summary>
/// A command that reverses an applied order-level discount, identified by the operation id that applied it,
/// with the reason the operator typed.
/// </summary>
public sealed record PosOrderDiscountReverseCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string DiscountSourceOperationId,
    string Reason);
