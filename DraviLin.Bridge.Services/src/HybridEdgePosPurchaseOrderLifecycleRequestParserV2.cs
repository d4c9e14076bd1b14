/*
 * Validates a purchase-order lifecycle intake header and parses its payload. It accepts only when
 * the header's entity id and base version equal the payload's stable sync id and expected
 * revision.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>Binds the typed purchase-order operation header to its exact signed payload.</summary>
internal static class HybridEdgePosPurchaseOrderLifecycleRequestParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosPurchaseOrderLifecyclePayloadV1? payload)
    {
        payload = null;
        // The header must be schema 1 with no branch and a non-default creation time at UTC offset
        // zero; a time at +02:00, for example, is rejected.
        if (!string.Equals(request.EntityType, "purchase-order", StringComparison.Ordinal)
            || !string.Equals(request.OperationType, "purchase-order.lifecycle", StringComparison.Ordinal)
            || request.SchemaVersion != 1
            || request.BranchId.HasValue
            || request.CreatedAtUtc is not { } createdAtUtc
            || createdAtUtc == default
            || createdAtUtc.Offset != TimeSpan.Zero)
            return false;

        var rawBytes = Array.Empty<byte>();
        try
        {
            rawBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            payload = HybridEdgePosPurchaseOrderLifecyclePayloadV1.Parse(rawBytes);
            // The base version is compared with the revision as an invariant decimal string, so
            // revision 7 needs BaseVersion "7" and "07" fails. On a mismatch the result is false
            // while payload stays set, so callers must check the return value.
            return string.Equals(request.EntityId, payload.PurchaseOrderStableSyncId, StringComparison.Ordinal)
                && string.Equals(
                    request.BaseVersion,
                    payload.ExpectedPurchaseOrderRevision.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException or InvalidOperationException or JsonException
            or FormatException or OverflowException)
        {
            // Only the listed exceptions are caught; payload is reset so a failed parse reports
            // false with a null payload.
            payload = null;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawBytes);
        }
    }
}
