/*
 * Defines an endpoint descriptor and a receipt for a live-control attempt in which the cloud
 * response arrived but the local acknowledgement was held back. Create fills the receipt's fixed
 * schema, lifetime and outcome strings. It replaces raw identifiers with lowercase hex SHA-256
 * digests of their UTF-8 text, so the receipt carries digests of those values instead of the
 * values.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

internal sealed record S2LiveControlEndpointDescriptor(
    string SchemaVersion,
    string Endpoint,
    object Process,
    string AdminNonceSha256,
    DateTimeOffset StartedAtUtc);

internal sealed record S2LiveControlReceipt(
    string SchemaVersion,
    string ArmLifetime,
    string ControlRequestIdSha256,
    string OperationIdempotencyFingerprintSha256,
    string IdempotencyKeySha256,
    string Stage,
    DateTimeOffset ArmedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset CloudResponseReceivedAtUtc,
    DateTimeOffset SuppressedAtUtc,
    string AttemptIdSha256,
    string RequestSha256,
    string CloudResponseSha256,
    string CloudResponseDisposition,
    string? CloudReceiptIdSha256,
    string? ServerWatermarkSha256,
    string Outcome,
    object Process)
{
    /// <summary>
    /// observedAtUtc fills both the response-received and suppressed times. The disposition is
    /// stored by its enum name, and a null receipt id or watermark stays null instead of being
    /// hashed.
    /// </summary>
    internal static S2LiveControlReceipt Create(
        string controlRequestId,
        string idempotencyKeySha256,
        string stage,
        DateTimeOffset armedAtUtc,
        DateTimeOffset expiresAtUtc,
        string operationFingerprint,
        string attemptId,
        string requestSha256,
        DateTimeOffset observedAtUtc,
        string responseSha256,
        DraviLin.Edge.Contracts.Transport.HybridEdgeCommandDispatchResponseDispositionV2 responseDisposition,
        string? cloudReceiptId,
        string? serverWatermark,
        object processIdentity) => new(
            "renbevex-s2-live-control-bridge-receipt-v1",
            "bridge_process",
            Sha256(controlRequestId),
            operationFingerprint,
            idempotencyKeySha256,
            stage,
            armedAtUtc,
            expiresAtUtc,
            observedAtUtc,
            observedAtUtc,
            Sha256(attemptId),
            requestSha256,
            responseSha256,
            responseDisposition.ToString(),
            cloudReceiptId is null ? null : Sha256(cloudReceiptId),
            serverWatermark is null ? null : Sha256(serverWatermark),
            "cloud_response_received_local_ack_suppressed",
            processIdentity);

    /// <summary>
    /// Produces 64 lowercase hex characters, the same form IsSha256 accepts. The finally block
    /// clears the byte copy of the input even when hashing throws.
    /// </summary>
    private static string Sha256(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
