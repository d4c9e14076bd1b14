/*
 * Declares the nested positional records that this partial factory uses to carry local cash state:
 * a balance row with one cash shift's version, expected closing amount, currency and open flag,
 * and a movement row pairing the previous and resulting version and expected closing amount of a
 * single change. Because they are records, two instances are equal when every field matches.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
    : IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1,
      IHybridEdgeLocalCurrentCashStateReaderV1
{
    sealed partial record CashMovementBinding;

    /// <summary>
    /// Snapshot of one cash shift; the Last fields tie it to an operation, payment, order, receipt
    /// and result hash, and LastLocalSequence alone is nullable.
    /// </summary>
    sealed record CashBalanceRow(
        int BusinessId,
        string NodeId,
        string CashShiftStableSyncId,
        string RegisterStableSyncId,
        long RegisterEpoch,
        long CashShiftVersion,
        decimal ExpectedClosingAmount,
        string CurrencyCode,
        bool IsOpen,
        string LastOperationId,
        string LastPaymentStableSyncId,
        string LastOrderStableSyncId,
        string LastReceiptId,
        long? LastLocalSequence,
        string LastResultSha256,
        string UpdatedAtUtc);

    sealed partial record CashMovementRow(
        int BusinessId,
        string NodeId,
        string CashShiftStableSyncId,
        string SourceOperationId,
        string PaymentStableSyncId,
        string OrderStableSyncId,
        string RegisterStableSyncId,
        long RegisterEpoch,
        long PreviousCashShiftVersion,
        long ResultingCashShiftVersion,
        decimal PreviousExpectedClosingAmount,
        decimal ResultingExpectedClosingAmount,
        decimal MovementAmount,
        decimal CapturedAmount,
        decimal? RefundAmount,
        string CurrencyCode,
        string Direction,
        string IdempotencyKey,
        string ResultSha256,
        string ReceiptId,
        long LocalSequence,
        string OccurredAtUtc);
}
