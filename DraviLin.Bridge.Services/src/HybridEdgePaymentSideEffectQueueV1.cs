using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the payloads of the durable payment side-effect queue
/// (hybrid_edge_payment_side_effects_v1).
/// </summary>
internal static class HybridEdgePaymentSideEffectQueueV1
{
    /// <summary>
    /// The receipt a payment asked to print, with the canonical JSON of the payment fence it was
    /// requested under. Exactly the properties "fence" and "receiptId" are allowed.
    /// </summary>
    internal static HybridEdgeReceiptPrintRequestedSideEffectV1 ParseReceiptPrintRequestedPayload(
        ReadOnlySpan<byte> canonicalPayloadUtf8)
    {
        using JsonDocument document = JsonDocument.Parse(canonicalPayloadUtf8.ToArray());
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || root.EnumerateObject().Count() != 2
            || !root.TryGetProperty("receiptId", out JsonElement receiptId)
            || receiptId.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(receiptId.GetString())
            || !root.TryGetProperty("fence", out JsonElement fence)
            || fence.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The receipt print side-effect payload is invalid.");
        }
        return new HybridEdgeReceiptPrintRequestedSideEffectV1(
            receiptId.GetString()!,
            System.Text.Encoding.UTF8.GetString(
                DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(fence.GetRawText())));
    }
}
