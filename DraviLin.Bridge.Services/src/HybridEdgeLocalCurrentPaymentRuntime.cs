/*
 * Defines the records and factory contract that carry a local-current payment from preparation
 * through kernel execution to an accepted result, plus the data bound to a local cash refund. A
 * preparation pairs kernel input with order read facts, and a runtime result pairs the kernel
 * result with an accepted write and a transactional side effect.
 */
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCurrentPaymentPreparation(
    HybridEdgeLocalCurrentPaymentPreparationDisposition Disposition,
    string Reason,
    PosPaymentCreateLocalCurrentInput? KernelInput = null,
    LocalCurrentOrderReadResult? ReadFacts = null)
{
    /// <summary>
    /// Readiness needs both payloads as well as the Ready disposition, so a Ready record missing
    /// either one still reads as not ready.
    /// </summary>
    internal bool IsReady =>
        Disposition == HybridEdgeLocalCurrentPaymentPreparationDisposition.Ready &&
        KernelInput is not null &&
        ReadFacts is not null;
}

internal interface IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
{
    IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 Create(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentCreateResult result,
        PosCashMovementIntent movement);

    /// <summary>
    /// Only Create has to be implemented, because both optional creators default to null, so
    /// callers must handle a null side effect for reversals and local refunds.
    /// </summary>
    IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? CreateReversal(
        PosPaymentReversalLocalCurrentInput input,
        PosPaymentReversalLocalCurrentResult result,
        PosCashMovementIntent movement)
        => null;

    IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? CreateLocalRefund(
        HybridEdgeLocalCurrentRefundCashBinding binding)
        => null;
}

internal sealed record HybridEdgeLocalCurrentRefundCashBinding(
    int BusinessId,
    string NodeId,
    string OperationId,
    string IdempotencyKey,
    string PaymentSourceOperationId,
    string OrderStableSyncId,
    PosPaymentLocalCurrentCashState Cash,
    decimal Amount,
    decimal CapturedAmount,
    string ResultSha256,
    DateTimeOffset OccurredAtUtc,
    long ExpectedOrderRevision);

internal sealed record HybridEdgeLocalCurrentPaymentRuntimeResult(
    HybridEdgeLocalCurrentPaymentDisposition Disposition,
    string Reason,
    PosPaymentCreateResult? KernelResult,
    LocalCurrentOrderAcceptedWrite? AcceptedWrite = null,
    IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? TransactionalSideEffect = null)
{
    /// <summary>
    /// Acceptance needs all three payloads besides the Accepted disposition, so a result missing
    /// only its transactional side effect is still not accepted.
    /// </summary>
    internal bool IsAccepted =>
        Disposition == HybridEdgeLocalCurrentPaymentDisposition.Accepted &&
        KernelResult is not null &&
        AcceptedWrite is not null &&
        TransactionalSideEffect is not null;
}
