/*
 * Carries the outcome of handling one local current payment: the disposition and reason, plus
 * optional identifiers, hashes, kernel and journal results.
 */
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;
namespace DraviLin.Bridge.Services;
internal sealed record HybridEdgeLocalCurrentPaymentHostResult(
    bool Handled,
    HybridEdgeLocalCurrentPaymentDisposition Disposition,
    string Reason,
    string? OperationId = null,
    string? ReceiptId = null,
    long? LocalSequence = null,
    string? ResultSha256 = null,
    PosPaymentCreateResult? KernelResult = null,
    HybridEdgeLocalCurrentPaymentJournalAppendResultV1? AppendResult = null,
    HybridEdgeLocalCurrentPaymentResultEvidenceV1? AcceptedResult = null,
    object? AcceptedResponseResult = null,
    bool? KnownNotCommitted = null)
{
    /// <summary>
    /// True only when both the disposition is Accepted and the journal append accepted; a null
    /// AppendResult yields false.
    /// </summary>
    internal bool IsAccepted => Disposition
        == HybridEdgeLocalCurrentPaymentDisposition.Accepted
        && AppendResult?.IsAccepted == true;
}
