using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>Binds the sold-out operation header to its exact product payload.</summary>
internal static class HybridEdgePosProductSoldOutRequestParserV2
{
    /// <summary>
    /// The header must name this operation on a product at schema 1, with no branch, a UTC creation
    /// time and a positive product version; the entity must be the payload's product. Returns false
    /// without throwing and leaves payload null on any failure.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosProductSoldOutPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null;
        if (!string.Equals(request.EntityType, HybridEdgePosProductSoldOutContractV1.AggregateType, StringComparison.Ordinal)
            || !string.Equals(request.OperationType, HybridEdgePosProductSoldOutContractV1.CommandType, StringComparison.Ordinal)
            || request.SchemaVersion != HybridEdgePosProductSoldOutContractV1.PayloadSchemaVersion
            || request.BranchId.HasValue
            || request.CreatedAtUtc is not { } createdAtUtc
            || createdAtUtc == default
            || createdAtUtc.Offset != TimeSpan.Zero
            || !long.TryParse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture, out var baseVersion)
            || baseVersion <= 0)
        {
            return false;
        }

        var rawBytes = Array.Empty<byte>();
        try
        {
            rawBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            var parsed = HybridEdgePosProductSoldOutPayloadV1.Parse(rawBytes);
            if (!string.Equals(request.EntityId, parsed.ProductStableSyncId, StringComparison.Ordinal))
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException or InvalidOperationException or JsonException
            or FormatException or OverflowException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawBytes);
        }
    }
}
