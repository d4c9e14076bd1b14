/*
 * Defines the contract for sending locally authorized payment dispatch claims to the cloud, one at
 * a time or in batches, and the result shapes that come back. Prepare takes a command cloud
 * authority, while the send methods and capability queries take a prepared authority.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The capability queries have default bodies, so an implementer that does not override them
/// reports no support (false) or an unknown refund unit release (null).
/// </summary>
internal interface IHybridEdgeLocalCurrentPaymentCloudSenderV1
{
    HybridEdgeCommandCloudPreparation Prepare(HybridEdgeCommandCloudAuthority authority);
    Task<HybridEdgeLocalCurrentPaymentCloudSendResultV1> SendAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        CancellationToken cancellationToken);
    Task<HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1> SendBatchAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        IReadOnlyList<HybridEdgeLocalCurrentPaymentDispatchClaimV1> claims,
        CancellationToken cancellationToken);
    Task<bool> SupportsReversalRecoveryAsync(HybridEdgePreparedCommandCloudAuthority authority, CancellationToken cancellationToken)
        => Task.FromResult(false);
    Task<bool> SupportsReversalRebaseAsync(HybridEdgePreparedCommandCloudAuthority authority, CancellationToken cancellationToken)
        => Task.FromResult(false);
    Task<bool> SupportsPaymentRebaseAsync(HybridEdgePreparedCommandCloudAuthority authority, CancellationToken cancellationToken)
        => Task.FromResult(false);
    Task<bool?> ReadRefundUnitReleaseAsync(HybridEdgePreparedCommandCloudAuthority authority, CancellationToken cancellationToken)
        => Task.FromResult<bool?>(null);
}

internal sealed record HybridEdgeLocalCurrentPaymentCloudSendResultV1(
    HybridEdgeLocalCurrentPaymentCloudSendKindV1 Kind,
    string Reason,
    HybridEdgeLocalCurrentPaymentIngestResponseV1? Response,
    HybridEdgeLocalCurrentPaymentResponseClassV1? ResponseClass,
    System.Net.HttpStatusCode? StatusCode)
{
    /// <summary>
    /// A verified result carries the response, its class, the HTTP status and a fixed reason
    /// string, while an uncertain result carries only a caller-given reason and an optional status.
    /// </summary>
    internal static HybridEdgeLocalCurrentPaymentCloudSendResultV1 Verified(
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response,
        HybridEdgeLocalCurrentPaymentResponseClassV1 responseClass,
        System.Net.HttpStatusCode statusCode)
        => new(HybridEdgeLocalCurrentPaymentCloudSendKindV1.Verified, "edge_local_current_cloud_response_verified", response, responseClass, statusCode);

    internal static HybridEdgeLocalCurrentPaymentCloudSendResultV1 Uncertain(
        string reason,
        System.Net.HttpStatusCode? statusCode = null)
        => new(HybridEdgeLocalCurrentPaymentCloudSendKindV1.Uncertain, reason, null, null, statusCode);

    /// <summary>
    /// Replaces the record's generated ToString so a logged result never prints the response; the
    /// response class and status code are left out too.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeLocalCurrentPaymentCloudSendResultV1)} {{ " +
           $"Kind = {Kind}, Reason = {Reason}, " +
           "Response = [PROTECTED] }";
}

/// <summary>
/// Ties one claim's send result to its operation id within a batch send.
/// </summary>
internal sealed record HybridEdgeLocalCurrentPaymentCloudBatchItemSendResultV1(
    string OperationId,
    HybridEdgeLocalCurrentPaymentCloudSendResultV1 Result);
