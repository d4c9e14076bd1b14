using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Yerel ödeme iadesi kanıtı.
/// </summary>
public sealed record PosOrderRefundRuntimeLocalPaymentRefundProof(
	string OperationId,
	string CommandSha256,
	string KernelResultSha256,
	string OrderStableSyncId,
	long PreviousOrderVersion,
	long ResultingOrderVersion,
	string PaymentSourceOperationId,
	long PreviousPaymentRevision,
	long ResultingPaymentRevision,
	string PaymentTypeStableSyncId,
	string OriginalPaymentReceiptId,
	string OriginalPaymentResultSha256,
	string CurrencyCode,
	decimal CapturedAmount,
	decimal PreviousReturnedAmount,
	decimal RefundAmount,
	decimal ResultingReturnedAmount,
	decimal RemainingReturnCapacity,
	decimal ChangeAmount,
	decimal OrderLedgerCaptured,
	decimal OrderLedgerReturnedBefore,
	decimal OrderLedgerReturnedAfter,
	string ResultingPaymentStatus,
	string ResultingOrderStatus,
	bool AffectsCashDrawer,
	PaymentRefundOpenOrderTransitionV1? OpenOrderTransition = null);
