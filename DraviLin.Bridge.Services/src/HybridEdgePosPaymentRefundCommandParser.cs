/*
 * Checks a refund intake request and turns its JSON payload into a typed refund payload, returning
 * false instead of throwing for the listed parse and format failures. TryParse canonicalizes the
 * raw payload bytes and parses them. It then requires the request's entity id and base version to
 * match the payload, the operational envelope to bind exactly to this refund and its single source
 * payment, and the operation id to be derived from the idempotency key. Buffers holding payload
 * and key bytes are zeroed on every exit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Contracts = DraviLin.Edge.Contracts;
using Kernel = DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Fail-closed parser for the exact refund payload. The parser retains no
/// cash, provider, DPAPI, settlement, or printer capability.
/// </summary>
internal static class HybridEdgePosPaymentRefundCommandParser
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out Contracts.Transport.HybridEdgePosPaymentRefundPayloadV1 payload)
    {
        // A null request throws here, outside the try, rather than producing a false result.
        ArgumentNullException.ThrowIfNull(request);
        // The out value is assigned on every path, so callers must check the return value before
        // using payload.
        payload = null!;
        // Buffers start empty so the finally block can zero them even when an exception happens
        // before they are filled.
        byte[] rawPayload = [];
        byte[] canonicalPayload = [];
        try
        {
            rawPayload = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalPayload = Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(rawPayload);
            var candidate = Contracts.Transport.HybridEdgePosPaymentRefundPayloadV1.Parse(canonicalPayload);
            // NumberStyles.None accepts digits only, so "7" matches an ExpectedOrderVersion of 7,
            // while " 7", "+7" or "7,000" fail to parse and reject the request.
            if (!string.Equals(request.EntityId, candidate.OrderStableSyncId, StringComparison.Ordinal) ||
                !long.TryParse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture, out var requestBaseVersion) ||
                requestBaseVersion != candidate.ExpectedOrderVersion ||
                !HasExactOperationalBinding(request, candidate) ||
                !HasDeterministicOperationIdentity(request))
            {
                return false;
            }

            payload = candidate;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or InvalidOperationException or FormatException or
            OverflowException or JsonException)
        {
            // Only these exception types become a false result; any other exception propagates to
            // the caller.
            return false;
        }
        finally
        {
            // Zeroing also runs after a successful parse, so the byte copies never outlive the
            // call.
            CryptographicOperations.ZeroMemory(rawPayload);
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Each envelope field must equal a fixed literal or the matching request or payload value, the
    /// actor must carry no branch id, and exactly one dependency is allowed; the writer proof is
    /// compared with a fixed-time SHA-256 helper.
    /// </summary>
    private static bool HasExactOperationalBinding(
        HybridEdgeOperationIntakeRequestV2 request,
        Contracts.Transport.HybridEdgePosPaymentRefundPayloadV1 payload)
    {
        var envelope = request.OperationalEnvelope;
        if (envelope is null ||
            envelope.CommandType != "payment.refunded" ||
            envelope.CommandContractVersion != 1 ||
            envelope.PayloadSchemaVersion != 1 ||
            envelope.EngineVersion != "pos-payment-refund-kernel-v1" ||
            envelope.AggregateType != "order" ||
            envelope.AggregateId != payload.OrderStableSyncId ||
            envelope.ExpectedAggregateVersion != payload.ExpectedOrderVersion ||
            envelope.OperationId != request.OperationId ||
            envelope.IdempotencyKey != request.IdempotencyKey ||
            envelope.CreatedAtUtc != request.CreatedAtUtc ||
            envelope.Actor.BranchId != null ||
            envelope.Authority.Mode != "BridgeOperational" ||
            envelope.Authority.Writer != "Bridge" ||
            !Contracts.Transport.HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                envelope.Authority.WriterProofSha256,
                payload.AuthorizationProofSha256) ||
            envelope.Dependencies.Length != 1)
        {
            return false;
        }

        // The sole dependency must name the source payment operation and original receipt, carry a
        // result hash equal to the payload's, and must not be the refund operation itself.
        var dependency = envelope.Dependencies[0];
        return dependency.OperationId == payload.PaymentSourceOperationId &&
            dependency.ReceiptId == payload.OriginalPaymentReceiptId &&
            dependency.ResultSha256 is { } resultHash &&
            Contracts.Transport.HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                resultHash,
                payload.OriginalPaymentResultSha256) &&
            !string.Equals(envelope.OperationId, dependency.OperationId, StringComparison.Ordinal);
    }

    private static bool HasDeterministicOperationIdentity(HybridEdgeOperationIntakeRequestV2 request)
    {
        byte[] keyBytes = [];
        byte[] operationDigest = [];
        try
        {
            // The key is trimmed before hashing, so "abc" and "abc " yield the same expected
            // operation id.
            keyBytes = Encoding.UTF8.GetBytes(request.IdempotencyKey.Trim());
            operationDigest = SHA256.HashData(keyBytes);
            // The first 16 of the 32 SHA-256 bytes form the Guid; the request's OperationId must
            // equal its "D" text exactly, so an uppercase or brace-wrapped form fails the ordinal
            // comparison.
            var expectedId = new Guid(operationDigest.AsSpan(0, 16));
            return expectedId != Guid.Empty &&
                string.Equals(request.OperationId, expectedId.ToString("D"), StringComparison.Ordinal);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
            CryptographicOperations.ZeroMemory(operationDigest);
        }
    }
}

/// <summary>
/// Groups the kernel evidence, kernel refund result, parsed payload and reversal target of the
/// source payment as one evaluation result.
/// </summary>
internal sealed record HybridEdgePosPaymentRefundExactEvaluation(
    Contracts.Transport.HybridEdgeCommandKernelEvidenceV2 Evidence,
    Kernel.PosPaymentRefundResult KernelResult,
    Contracts.Transport.HybridEdgePosPaymentRefundPayloadV1 Payload,
    Contracts.Bundles.PosPaymentReversalTargetV2 SourceTarget);

/// <summary>
/// The refund authority requires the replicated cash-session state and therefore
/// must remain in the cloud flow even while order fallback is enabled.
/// </summary>
internal sealed class HybridEdgePosPaymentRefundRequiresCloudException : Exception
{
    public HybridEdgePosPaymentRefundRequiresCloudException(string message) : base(message)
    {
    }
}

/// <summary>
/// The order version replicated to the embedded adapter is stale. Cloud catch-up
/// needs a fresh immutable command identity; replaying the same operation would be
/// misclassified as a deterministic-id conflict.
/// </summary>
internal sealed class HybridEdgePosPaymentRefundVersionConflictException : Exception
{
    /// <summary>
    /// The reason string doubles as the exception message, so callers can match on either.
    /// </summary>
    internal const string Reason = "edge_pos_payment_refund_order_version_stale";
    public HybridEdgePosPaymentRefundVersionConflictException() : base(Reason) { }
}

/// <summary>
/// The session/drawer/cash version replicated to the embedded adapter is stale.
/// Cloud execution rejects the same stale-cash condition before any write, and a
/// new read/preview identity is required for catch-up.
/// </summary>
internal sealed class HybridEdgePosPaymentRefundCashConflictException : Exception
{
    /// <summary>
    /// As with the order-version conflict, the reason string is also the exception message.
    /// </summary>
    internal const string Reason = "edge_pos_payment_refund_cash_version_stale";
    public HybridEdgePosPaymentRefundCashConflictException() : base(Reason) { }
}
