/*
 * Turns the JSON body of a delivery lifecycle operation into a validated payload and converts that
 * payload onward. TryParse canonicalizes the raw JSON, parses the payload from the canonical bytes
 * and cross-checks it against the envelope. CreateCanonicalPayload rebuilds canonical bytes for
 * journaling, and ToKernelCommand maps the payload onto the kernel's command types. Byte buffers
 * holding the body are zeroed once parsing ends.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosDeliveryLifecycleCommandParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosDeliveryLifecyclePayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null;
        var original = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            // Parsing works on canonical bytes, so different spellings of the same JSON body yield
            // the same payload.
            original = Encoding.UTF8.GetBytes(
                request.Payload.GetRawText());
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(original);
            var candidate = HybridEdgePosDeliveryLifecyclePayloadV1
                .Parse(canonical);
            // BaseVersion must be plain digits, because NumberStyles.None rejects signs, spaces
            // and separators. "7" matches an expected version of 7, while "+7" or " 7" fails.
            if (!string.Equals(
                    request.EntityId,
                    candidate.OrderSyncId,
                    StringComparison.Ordinal) ||
                !long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var envelopeVersion) ||
                envelopeVersion !=
                    candidate.ExpectedOrderVersion)
            {
                return false;
            }

            payload = candidate;
            return true;
        }
        catch (Exception error) when (
            error is ArgumentException or InvalidDataException or
                InvalidOperationException or FormatException or OverflowException or JsonException)
        {
            return false;
        }
        finally
        {
            // Runs whether parsing succeeded or failed.
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Unlike TryParse, this does not catch: an unknown action throws InvalidDataException from
    /// MapAction.
    /// </summary>
    internal static PosDeliveryLifecycleCommand ToKernelCommand(
        HybridEdgePosDeliveryLifecyclePayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return new PosDeliveryLifecycleCommand(
            payload.OrderSyncId,
            payload.ExpectedOrderVersion,
            payload.ExpectedDeliverySnapshotSha256,
            MapAction(payload.Action),
            payload.TargetDeliveryStatus,
            payload.CourierStableSyncId,
            payload.CourierUserStableSyncId,
            payload.CourierName,
            payload.ExpectedCourierRevision,
            payload.Items.Select(item => new PosDeliveryLifecycleLineCommand(
                    item.OrderItemSyncId,
                    item.ExpectedItemVersion))
                .ToImmutableArray());
    }

    internal static byte[] CreateCanonicalPayload(
        HybridEdgePosDeliveryLifecyclePayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Arguments are passed in ordinal alphabetical order of the payload's property names.
        return HybridEdgePosDeliveryLifecyclePayloadV1.CreateCanonicalPayload(
            payload.Action,
            payload.CourierName,
            payload.CourierStableSyncId,
            payload.CourierUserStableSyncId,
            payload.ExpectedCourierRevision,
            payload.ExpectedDeliverySnapshotSha256,
            payload.ExpectedOrderVersion,
            payload.Items,
            payload.OrderSyncId,
            payload.TargetDeliveryStatus);
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "assigncourier" throws instead of mapping.
    /// </summary>
    private static PosDeliveryLifecycleAction MapAction(string action)
    {
        return action switch
        {
            "AssignCourier" => PosDeliveryLifecycleAction.AssignCourier,
            "UpdateStatus" => PosDeliveryLifecycleAction.UpdateStatus,
            "MarkItemsDelivered" => PosDeliveryLifecycleAction.MarkItemsDelivered,
            "UndoDeliveredItems" => PosDeliveryLifecycleAction.UndoDeliveredItems,
            "CustomerDelivered" => PosDeliveryLifecycleAction.CustomerDelivered,
            _ => throw new InvalidDataException(
                "The delivery lifecycle action is not canonical.")
        };
    }
}
