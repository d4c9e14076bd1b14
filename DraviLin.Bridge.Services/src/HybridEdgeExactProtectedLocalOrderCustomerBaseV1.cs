using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Exact bridge-local prerequisite for a bounded tender direction.
/// The full order aggregate and its independently captured customer/account state
/// are supplied only by the dispatcher; this record must never be constructed from
/// cache heuristics.
/// </summary>
internal sealed record HybridEdgeExactProtectedLocalOrderCustomerBaseV1(
    string SourceOperationId,
    PosOpenOrderSnapshot Order,
    HybridEdgeCurrentOrderCustomerFinancialStateV1 CustomerFinancialBase,
    string? OrderNotes = null,
    DateTimeOffset? ScheduledForUtc = null);
