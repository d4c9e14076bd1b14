/*
 * Amount returned against one payment source operation, flagged when reversed.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderRefundRuntimeLocalCurrentTenderReturn(
    string PaymentSourceOperationId,
    decimal ReturnedAmount,
    bool IsReversed);
