/*
 * Validates a refund request body and binds it to its request metadata. TryParse takes the
 * payload's raw JSON text, canonicalizes it, parses the refund payload, then requires the entity
 * id, base version and operational envelope to agree with it. Listed parse and format exceptions
 * turn into false, and the UTF-8 buffers are zeroed on every exit. CreateCanonicalPayload gives
 * the canonical bytes that the intake places into the typed command.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderRefundCommandParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosOrderRefundPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null!;
        // Both buffers start empty, so the zeroing in finally stays valid when encoding or
        // canonicalization throws early.
        var rawUtf8 = Array.Empty<byte>();
        var canonicalUtf8 = Array.Empty<byte>();
        try
        {
            rawUtf8 = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(rawUtf8);
            var parsed = HybridEdgePosOrderRefundPayloadV1.Parse(canonicalUtf8);
            // NumberStyles.None allows digits only, so "-1", "+3" and " 3" all fail. The parsed
            // value must also equal the payload's expected order version.
            if (!string.Equals(request.EntityId, parsed.OrderStableSyncId, StringComparison.Ordinal) ||
                !long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var baseVersion) ||
                baseVersion != parsed.ExpectedOrderVersion ||
                !HasExactOperationalBinding(request, parsed))
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidDataException or InvalidOperationException or
                FormatException or OverflowException or JsonException)
        {
            // The payload stays null on this path, so callers must rely on the returned value.
            return false;
        }
        finally
        {
            // Clears the raw and canonical bytes even on success. The parsed payload keeps its own
            // data.
            CryptographicOperations.ZeroMemory(rawUtf8);
            CryptographicOperations.ZeroMemory(canonicalUtf8);
        }
    }

    internal static byte[] CreateCanonicalPayload(
        HybridEdgePosOrderRefundPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Delegates to the payload so the command carries its canonical serialization.
        return payload.CreateCanonicalPayload();
    }

    /// <summary>
    /// Requires a fixed command type, contract, schema and engine, together with aggregate,
    /// operation, idempotency and time fields equal to the request and payload. It also requires a
    /// branchless actor, Bridge operational authority and a writer proof equal to the authorization
    /// proof. The dependency count must equal the tender count, and each tender must match exactly
    /// one dependency on operation id, receipt id and result hash. For example, two tenders with
    /// two dependencies pass only if each tender finds its own single match, while a duplicated
    /// dependency makes a count of 2 and fails.
    /// </summary>
    private static bool HasExactOperationalBinding(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosOrderRefundPayloadV1 payload)
    {
        var envelope = request.OperationalEnvelope;
        return envelope is not null &&
               envelope.CommandType == "order.refunded" &&
               envelope.CommandContractVersion == 1 &&
               envelope.PayloadSchemaVersion == 1 &&
               envelope.EngineVersion == "pos-order-refund-kernel-v1" &&
               envelope.AggregateType == "order" &&
               envelope.AggregateId == payload.OrderStableSyncId &&
               envelope.ExpectedAggregateVersion == payload.ExpectedOrderVersion &&
               envelope.OperationId == request.OperationId &&
               envelope.IdempotencyKey == request.IdempotencyKey &&
               envelope.CreatedAtUtc == request.CreatedAtUtc &&
               envelope.Actor.BranchId is null &&
               envelope.Authority.Mode == "BridgeOperational" &&
               envelope.Authority.Writer == "Bridge" &&
               envelope.Authority.WriterProofSha256 == payload.AuthorizationProofSha256 &&
               envelope.Dependencies.Length == payload.Tenders.Length &&
               payload.Tenders.All(tender =>
                   envelope.Dependencies.Count(dependency =>
                       dependency.OperationId == tender.PaymentSourceOperationId &&
                       dependency.ReceiptId == tender.OriginalPaymentReceiptId &&
                       dependency.ResultSha256 == tender.OriginalPaymentResultSha256) == 1);
    }
}
