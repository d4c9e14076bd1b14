using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Kernel result proof for a runtime-local order refund backend operation.</summary>
public sealed record PosOrderRefundRuntimeLocalOrderRefundProof(string OperationId, string CommandSha256, string KernelResultSha256, string OrderStableSyncId, long PreviousOrderVersion, long ResultingOrderVersion, string SelectionKind, string Reason, string CurrencyCode, decimal RefundAmount, decimal ResultingLedgerReturned, decimal ResultingAmountDue, decimal ResultingChangeAmount, decimal ResultingRefundDueAmount, string ResultingOrderStatus, ImmutableArray<PosOrderRefundOperationalItem> ItemReturns, ImmutableArray<PosOrderRefundOperationalTender> TenderAllocations);
