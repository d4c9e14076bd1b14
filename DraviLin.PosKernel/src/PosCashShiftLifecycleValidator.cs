using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel
{
    /// <summary>
    /// Persist intent for one cash-shift aggregate state transition.
    /// </summary>
    public sealed record PosCashShiftPersistIntent(
        string CashShiftStableSyncId,
        string RegisterStableSyncId,
        string UserId,
        string CurrencyCode,
        bool IsOpen,
        decimal OpeningAmount,
        decimal ExpectedClosingAmount,
        decimal ActualClosingAmount,
        decimal DifferenceAmount,
        long PreviousVersion,
        long ResultingVersion,
        string SourceOperationId,
        string IdempotencyKey,
        DateTimeOffset OccurredAtUtc);

    /// <summary>
    /// Immutable domain event produced by cash-shift open/close validation.
    /// </summary>
    public sealed record PosCashShiftEventIntent(
        string EventType,
        string CashShiftStableSyncId,
        string RegisterStableSyncId,
        string UserId,
        long ResultingVersion,
        DateTimeOffset OccurredAtUtc);

    /// <summary>
    /// Cash-shift validation result.
    /// </summary>
    public sealed record PosCashShiftLifecycleResult(
        PosCashShiftLifecycleDisposition Disposition,
        string? RejectionCode,
        string? RejectionMessage,
        string CommandSha256,
        string PreStateSha256,
        string ResultSha256,
        string CashShiftStableSyncId,
        long PreviousVersion,
        long ResultingVersion,
        ImmutableArray<PosCashShiftPersistIntent> CashShiftIntents,
        ImmutableArray<PosCashShiftEventIntent> CashShiftEventIntents);
}
