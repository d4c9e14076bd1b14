/*
 * Describes how a payment dispatch ended: a kind, a reason code, and an optional retry time and
 * ingest response.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCurrentPaymentDispatchCompletionV1(
    HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1 Kind,
    string ReasonCode,
    DateTimeOffset? RetryAtUtc = null,
    HybridEdgeLocalCurrentPaymentIngestResponseV1? Response = null);
