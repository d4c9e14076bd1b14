namespace DraviLin.Bridge.Services;

/// <summary>
/// A caller side effect that binds evidence to the admitted operation itself, such as its print
/// proof and local print jobs; the journal runs it before the admission's own side effect.
/// </summary>
internal interface IHybridEdgeCommandJournalV2OperationAdmissionBindingSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
{
}
