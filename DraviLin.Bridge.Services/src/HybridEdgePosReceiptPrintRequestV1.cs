using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The receipt print a POS command requests: order, version, receipt, the payment fence it was
/// printed under and the kernel input it was evaluated from.
/// </summary>
internal sealed record HybridEdgePosReceiptPrintRequestV1(
    long? BranchId,
    string OrderId,
    long OrderVersion,
    string ReceiptId,
    string PaymentFence,
    string KernelCanonicalInputHash)
{
    private static readonly string[] Properties =
        ["branchId", "kernelCanonicalInputHash", "orderId", "orderVersion", "paymentFence", "receiptId"];

    /// <summary>
    /// Null when the payload is not a receipt print request; a request with wrong shapes throws.
    /// </summary>
    internal static HybridEdgePosReceiptPrintRequestV1? Parse(ReadOnlySpan<byte> canonicalPayloadUtf8)
    {
        using JsonDocument document = JsonDocument.Parse(canonicalPayloadUtf8.ToArray());
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.EnumerateObject().Select(static property => property.Name)
                .Order(StringComparer.Ordinal)
                .SequenceEqual(Properties, StringComparer.Ordinal))
        {
            return null;
        }
        JsonElement branch = root.GetProperty("branchId");
        JsonElement fence = root.GetProperty("paymentFence");
        if (fence.ValueKind != JsonValueKind.Object
            || branch.ValueKind is not (JsonValueKind.Null or JsonValueKind.Number))
        {
            throw new InvalidDataException("The receipt print request is invalid.");
        }
        return new HybridEdgePosReceiptPrintRequestV1(
            branch.ValueKind == JsonValueKind.Null ? null : branch.GetInt64(),
            root.GetProperty("orderId").GetString()
                ?? throw new InvalidDataException("The receipt print order is missing."),
            root.GetProperty("orderVersion").GetInt64(),
            root.GetProperty("receiptId").GetString()
                ?? throw new InvalidDataException("The receipt print receipt is missing."),
            System.Text.Encoding.UTF8.GetString(
                DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(fence.GetRawText())),
            root.GetProperty("kernelCanonicalInputHash").GetString()
                ?? throw new InvalidDataException("The receipt print kernel input is missing."));
    }
}
