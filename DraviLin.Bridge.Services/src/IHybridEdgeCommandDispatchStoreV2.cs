/*
 * Defines the operations on a durable v2 command dispatch queue. They claim the next operation,
 * record that sending started or that the acknowledgement is uncertain, persist verified
 * responses, deferrals or terminal rejections, and resolve uncertain acknowledgements through a
 * status inquiry. Three members have default bodies: a batch claim built on the single claim, no
 * next due time, and no money amount. Implementers can replace them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Durable v2 dispatch queue.
/// </summary>
internal interface IHybridEdgeCommandDispatchStoreV2
{
    /// <summary>
    /// A null result means there was nothing to claim, and the default batch claim passes that null
    /// on.
    /// </summary>
    Task<HybridEdgeCommandDispatchClaimV2?> ClaimNextAsync(
        string dispatcherId,
        CancellationToken cancellationToken = default);

    Task MarkSendStartedAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        CancellationToken cancellationToken = default);

    Task MarkAckUncertainAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        string transportCode,
        string errorCode,
        CancellationToken cancellationToken = default);

    Task PersistVerifiedResponseAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken = default);

    Task PersistVerifiedTerminalRejectionAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken = default);

    Task PersistVerifiedDeferredResponseAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken = default);

    Task<HybridEdgeCommandStatusInquiryRequestV2> CreateAckUncertainStatusInquiryAsync(
        string operationId,
        CancellationToken cancellationToken = default);

    Task ApplyAckUncertainStatusInquiryResponseAsync(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The count must be between 1 and 32, so 0 or 33 throws before anything is claimed. The
    /// default then wraps at most one claim from ClaimNextAsync and returns null when that claim is
    /// null.
    /// </summary>
    public async Task<HybridEdgeCommandDispatchBatchClaimV2?> ClaimBatchAsync(
        string dispatcherId,
        string expectedOperationId,
        int maximumOperationCount,
        CancellationToken cancellationToken = default)
    {
        if (maximumOperationCount is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(maximumOperationCount));

        var claim = await ClaimNextAsync(dispatcherId, cancellationToken).ConfigureAwait(false);
        return claim is null
            ? null
            : new HybridEdgeCommandDispatchBatchClaimV2(
                System.Collections.Immutable.ImmutableArray.Create(claim));
    }

    /// <summary>
    /// By default no next due time is reported.
    /// </summary>
    public Task<HybridEdgeCommandDispatchNextDue?> ReadNextDispatchDueAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<HybridEdgeCommandDispatchNextDue?>(null);

    /// <summary>
    /// By default no money amount is known for any operation id.
    /// </summary>
    public Task<decimal?> ReadMoneyCommandAmountAsync(
        string operationId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<decimal?>(null);
}
