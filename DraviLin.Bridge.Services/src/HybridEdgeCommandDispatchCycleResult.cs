namespace DraviLin.Bridge.Services;

/// <summary>
/// The outcome of one dispatch cycle. NextDue is set only by an idle cycle that knows when the
/// next pending row becomes due.
/// </summary>
internal sealed record HybridEdgeCommandDispatchCycleResult(
    HybridEdgeCommandDispatchCycleKind Kind,
    string Reason,
    HybridEdgeCommandDispatchNextDue? NextDue = null);
