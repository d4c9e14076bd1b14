/*
 * Immutable positional records carrying identifiers, sequence numbers, hashes and JSON payloads as
 * plain data, with value equality over every field.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// CreatedAtUtc stays an unparsed string; Payload is usable only while its source JsonDocument
/// lives, unless cloned.
/// </summary>
internal sealed record HybridEdgePurchaseOrderRecovery(
    string OperationId,
    string CreatedAtUtc,
    JsonElement Payload
);

/// <summary>
/// Omitted trailing arguments default to one retry, no legacy hash and a fixed mismatch error code.
/// </summary>
internal sealed record HybridEdgeLocalCurrentReversalRecoveryCandidateV1(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string SourceSha256,
    int RetryCount = 1,
    string? LegacyTransitionSha256 = null,
    string LastErrorCode = "local_current_reversal_result_mismatch"
);

/// <summary>
/// Unlike the record above, RetryCount must be given and LastErrorCode may be null.
/// </summary>
internal sealed record HybridEdgeLocalCurrentReversalRebaseCandidateV1(
    int BusinessId,
    string NodeId,
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    int RetryCount,
    string? LastErrorCode
);

internal sealed record HybridEdgeLocalCurrentEndedReturnV1(
    string OperationId,
    string OrderStableSyncId,
    string CommandType,
    string SourcePaymentOperationId,
    decimal? Amount
);

internal sealed record HybridEdgeReceiptAdmissionRecoveryResultV1(
    HybridEdgeReceiptAdmissionRecoveryStateV1 State,
    string? OperationId
);
