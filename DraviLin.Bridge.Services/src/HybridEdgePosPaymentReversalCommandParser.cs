/*
 * Checks POS payment reversal commands in two forms: incoming intake requests and journaled typed
 * commands. Each path gets canonical UTF-8 JSON, parses it into a reversal payload, and requires
 * the payload's order id and expected version to match the surrounding request or command. Intake
 * requests must also carry an operational envelope that matches the payload field for field. Any
 * of the listed parse exceptions yields false instead of propagating, and the byte buffers are
 * zeroed on every exit.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosPaymentReversalCommandParser
{
    /// <summary>
    /// Encodes the raw payload text, canonicalizes it, then parses it. BaseVersion uses
    /// NumberStyles.None, so only plain digits pass: "7" matches an ExpectedOrderVersion of 7,
    /// while "+7", " 7" or "-1" fail.
    /// </summary>
    internal static bool TryParse(HybridEdgeOperationIntakeRequestV2 request, out HybridEdgePosPaymentReversalPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null;
        // Starts as an empty array so the finally block can zero it even if encoding throws first.
        byte[] rawPayload = [];
        byte[] canonical = [];
        try
        {
            rawPayload = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(rawPayload);
            var parsed = HybridEdgePosPaymentReversalPayloadV1.Parse(canonical);
            if (!string.Equals(request.EntityId, parsed.OrderStableSyncId, StringComparison.Ordinal)
                || !long.TryParse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture, out var baseVersion)
                || baseVersion != parsed.ExpectedOrderVersion
                || !HasExactOperationalBinding(request, parsed))
                return false;
            payload = parsed;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException or FormatException or OverflowException or JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawPayload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Reads a journaled reversal command back; its order and expected version must be the
    /// command's aggregate and version.
    /// </summary>
    internal static bool TryParseProtectedCommand(HybridEdgeTypedPosCommandV2 command, out HybridEdgePosPaymentReversalPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(command);
        payload = null;
        // Rejects wrong command or aggregate types before any payload bytes are read.
        if (command.CommandType != "payment.reversed" || command.AggregateType != "order")
            return false;
        byte[] canonical = [];
        try
        {
            canonical = command.GetCanonicalPayloadJsonUtf8();
            var parsed = HybridEdgePosPaymentReversalPayloadV1.Parse(canonical);
            if (!string.Equals(command.AggregateId, parsed.OrderStableSyncId, StringComparison.Ordinal)
                || command.ExpectedAggregateVersion != parsed.ExpectedOrderVersion)
                return false;
            payload = parsed;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException or FormatException or OverflowException or JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Returns false for a null envelope or any mismatched field. Exactly one dependency is
    /// required, and it must name the original payment by operation id, receipt and result hash.
    /// The hash is compared in fixed time. The last check stops the reversal from listing its own
    /// operation as the dependency, and the actor must carry no branch id.
    /// </summary>
    private static bool HasExactOperationalBinding(HybridEdgeOperationIntakeRequestV2 request, HybridEdgePosPaymentReversalPayloadV1 payload)
        => request.OperationalEnvelope is { } operational
           && operational.CommandType == "payment.reversed"
           && operational.CommandContractVersion == 1
           && operational.PayloadSchemaVersion == 1
           && operational.EngineVersion == "pos-payment-reversal-kernel-v2"
           && operational.AggregateType == "order" && operational.AggregateId == payload.OrderStableSyncId
           && operational.ExpectedAggregateVersion == payload.ExpectedOrderVersion
           && operational.OperationId == request.OperationId
           && operational.IdempotencyKey == request.IdempotencyKey
           && operational.CreatedAtUtc == request.CreatedAtUtc
           && !operational.Actor.BranchId.HasValue
           && operational.Authority.Mode == "BridgeOperational" && operational.Authority.Writer == "Bridge"
           && operational.Dependencies.Length == 1
           && operational.Dependencies[0] is var dependency
           && dependency.OperationId == payload.PaymentSourceOperationId
           && dependency.ReceiptId == payload.OriginalPaymentReceiptId
           && dependency.ResultSha256 is { } resultSha256
           && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(resultSha256, payload.OriginalPaymentResultSha256)
           && operational.OperationId != dependency.OperationId;
}
