/*
 * Turns a request's JSON payload into a kitchen item workflow payload by canonicalizing the raw
 * JSON and parsing the canonical form. The result is accepted only when it agrees with the
 * request's entity id and base version. It can also rebuild canonical bytes from a parsed payload.
 * The working byte buffers are zeroed on every exit.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosKitchenItemWorkflowCommandParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosKitchenItemWorkflowPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);

        payload = null;
        // Both buffers start empty so the finally block can zero them even if encoding or
        // canonicalization throws.
        byte[] rawBytes = [];
        byte[] canonicalSource = [];
        try
        {
            rawBytes = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalSource = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1
                .CanonicalizeToUtf8(rawBytes);
            HybridEdgePosKitchenItemWorkflowPayloadV1 parsed =
                HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(canonicalSource);
            // BaseVersion is parsed with NumberStyles.None, so "7" matches an expected order
            // version of 7, while "+7", " 7" and "-1" fail.
            if (!string.Equals(request.EntityId, parsed.OrderSyncId, StringComparison.Ordinal)
                || !long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long requestBaseVersion)
                || requestBaseVersion != parsed.ExpectedOrderVersion)
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or FormatException
            or OverflowException
            or JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawBytes);
            CryptographicOperations.ZeroMemory(canonicalSource);
        }
    }

    internal static byte[] CreateCanonicalPayload(
        HybridEdgePosKitchenItemWorkflowPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return HybridEdgePosKitchenItemWorkflowPayloadV1.CreateCanonicalPayload(
            payload.Action,
            payload.ExpectedOrderVersion,
            payload.ExpectedKitchenSnapshotSha256,
            payload.Items,
            payload.OrderSyncId);
    }
}

internal sealed record HybridEdgePosKitchenItemWorkflowExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosKitchenItemWorkflowResult KernelResult,
    System.Collections.Immutable.ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>
        LinkedInventoryOverlays,
    string? ResultingDeliverySnapshotSha256 = null);
