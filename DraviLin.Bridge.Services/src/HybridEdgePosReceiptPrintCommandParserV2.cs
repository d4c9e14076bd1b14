/*
 * Validates a receipt-print payload against the request envelope and extracts the order sync id
 * and the expected order version, returning false instead of throwing on malformed input.
 */
using System.Globalization;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosReceiptPrintCommandParserV2
{
    private static readonly string[] RootProperties = ["expectedOrderVersion", "orderSyncId"];
    internal static bool TryParseDraft(HybridEdgeOperationIntakeRequestV2 request, out PosReceiptPrintCommandV1? command)
    {
        ArgumentNullException.ThrowIfNull(request); command = null;
        // The payload must be an object with exactly these two names, each appearing once.
        // Counting distinct names catches an object that repeats a name, which enumeration lists
        // twice.
        try { string[] names = request.Payload.ValueKind == JsonValueKind.Object ? [.. request.Payload.EnumerateObject().Select(static value => value.Name)] : []; if (names.Length != RootProperties.Length || names.Distinct(StringComparer.Ordinal).Count()!=names.Length || names.Any(value=>!RootProperties.Contains(value,StringComparer.Ordinal))) return false;
            // The round-trip comparison accepts only the lowercase hyphenated form, so an
            // uppercase id parses but is refused.
            var orderIdValue=request.Payload.GetProperty("orderSyncId").GetString(); if (orderIdValue is null || !Guid.TryParseExact(orderIdValue,"D",out var orderId) || orderId==Guid.Empty || !string.Equals(orderIdValue,orderId.ToString("D"),StringComparison.Ordinal)) return false;
            // BaseVersion must be plain digits, since NumberStyles.None allows no sign or spaces,
            // and must equal the payload version ("12" with 12). EntityId must be the same order
            // id string.
            var version=request.Payload.GetProperty("expectedOrderVersion"); if (!version.TryGetInt64(out var expected) || expected<=0 || !long.TryParse(request.BaseVersion,NumberStyles.None,CultureInfo.InvariantCulture,out var baseVersion) || baseVersion!=expected || !string.Equals(request.EntityId,orderIdValue,StringComparison.Ordinal)) return false;
            command=new PosReceiptPrintCommandV1(orderIdValue,expected); return true;
        } catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException) { return false; }
    }
}
