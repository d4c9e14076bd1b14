/*
 * Converts an intake request's JSON payload to canonical UTF-8, parses the typed cash-shift
 * payload and cross-checks it against the request's own identity fields. CreateCanonicalPayload
 * turns a typed payload back into canonical bytes for the command and for comparisons.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosCashShiftLifecycleCommandParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCashShiftLifecyclePayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null;
        byte[] transportBytes = [];
        byte[] canonicalBytes = [];
        try
        {
            // The raw JSON text is canonicalized before parsing, so the typed payload is read from
            // canonical bytes and not from the caller's formatting.
            transportBytes = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalBytes = CanonicalJsonV1.CanonicalizeToUtf8(transportBytes);
            HybridEdgePosCashShiftLifecyclePayloadV1 parsed =
                HybridEdgePosCashShiftLifecyclePayloadV1.Parse(canonicalBytes);
            // The operation id and entity id must match ordinally. BaseVersion is parsed with
            // NumberStyles.None, so digits only: "-1", "+3" or " 3" fail, and the parsed value
            // must equal the expected cash-shift version.
            if (!string.Equals(request.OperationId, parsed.SourceOperationId, StringComparison.Ordinal) ||
                !string.Equals(request.EntityId, parsed.CashShiftStableSyncId, StringComparison.Ordinal) ||
                !long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long requestedBaseVersion) ||
                requestedBaseVersion != parsed.ExpectedCashShiftVersion)
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or FormatException or OverflowException or JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(transportBytes);
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    /// <summary>
    /// Passes every field, including the second-approver member flag and the permit id, so a
    /// permit-bound payload produces different bytes from its unbound form.
    /// </summary>
    internal static byte[] CreateCanonicalPayload(HybridEdgePosCashShiftLifecyclePayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return HybridEdgePosCashShiftLifecyclePayloadV1.CreateCanonicalPayload(
            payload.Operation,
            payload.CashShiftStableSyncId,
            payload.ExpectedCashShiftVersion,
            payload.RegisterStableSyncId,
            payload.RegisterEpoch,
            payload.OpeningAmount,
            payload.ActualClosingAmount,
            payload.CurrencyCode,
            payload.SecondApproverUserId,
            payload.SourceOperationId,
            payload.HasSecondApproverUserIdMember,
            payload.RegisterOpenPermitId);
    }
}
