/*
 * Declares private nested records that carry values for the store, with value equality and no
 * behavior of their own.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
      IHybridEdgeLocalCurrentPaymentJournalV1
{
    private sealed partial record HistoricalPrimaryAggregateHead;

    private sealed record SecondaryTargetPrerequisite(
        bool IsValid,
        string OperationId);

    /// <summary>
    /// The three daily fields default to null, so a notice can be built from the four required
    /// strings alone.
    /// </summary>
    private sealed record CloudNotice(
        string OrderNumber,
        string TableName,
        string TargetTableName,
        string OtherOrderNumber,
        string? DailyOrderNumber = null,
        string? DailyBusinessDate = null,
        string? DailyOtherOrderNumber = null);

    /// <summary>
    /// Record equality compares the ImmutableArray by its underlying array reference, not by
    /// contents.
    /// </summary>
    private sealed record TableStateFenceGap(
        bool IsAdmitted,
        string HeadState,
        ImmutableArray<string> UnsentLocalTableChanges);


}
