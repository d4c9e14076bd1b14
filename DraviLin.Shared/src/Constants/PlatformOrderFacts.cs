using System;
using System.Text.Json;

namespace DraviLin.Shared.Constants;

/// <summary>
/// Bounded reader for the platform-owned fields which RenbeVex stores in
/// ExternalOrderData. It is deliberately not a generic platform projection:
/// only customer-safe identity, fulfilment and courier-collection values are
/// extracted, and malformed JSON deterministically yields no contribution.
/// </summary>
public static class PlatformOrderFacts
{
    /// <summary>
    /// Text values longer than this are cut to the first 64 characters rather than rejected, so an
    /// over-long display code still yields a value.
    /// </summary>
    private const int MaximumTextLength = 64;

    /// <summary>
    /// Text marker produced by PostgreSQL JSONB containment casting for a
    /// bounded platform brand channel. Business GIN indexes use this marker so
    /// PostgreSQL can reject ordinary dine-in rows before the default channel
    /// check recursively bounds the JSON tree itself.
    /// </summary>
    public static string BrandMarker(string channel) =>
        $"\"brandChannel\":\"{channel}\"";

    /// <summary>
    /// Every member defaults to null or false, so default(Data) is the "no contribution" result
    /// returned for blank, non-object or malformed input.
    /// </summary>
    public readonly record struct Data(
        string? DisplayCode,
        string? Fulfilment,
        string? Collection,
        decimal? CourierPays,
        string? BrandChannel = null,
        bool CollectAmountUncertain = false);

    public static Data Read(string? externalOrderData)
    {
        // Null, empty and whitespace-only payloads skip parsing and contribute nothing.
        if (string.IsNullOrWhiteSpace(externalOrderData)) return default;
        try
        {
            using var document = JsonDocument.Parse(externalOrderData);
            var root = document.RootElement;
            // A JSON array, string or number at the root is treated the same as missing data.
            if (root.ValueKind != JsonValueKind.Object) return default;

            // A negative, non-numeric or out-of-range courierPays becomes null;
            // collectAmountUncertain is true only for a literal JSON true, so "true" as a string
            // reads false.
            return new Data(
                Text(root, "displayCode"),
                Text(root, "platformFulfilment"),
                Text(root, "platformCollection"),
                root.TryGetProperty("courierPays", out var courierPays)
                && courierPays.ValueKind == JsonValueKind.Number
                && courierPays.TryGetDecimal(out var amount)
                && amount >= 0
                    ? amount
                    : null,
                PlatformOrderIdentity.FoodPlatformChannel(Text(root, "brandChannel")),
                root.TryGetProperty("collectAmountUncertain", out var uncertain)
                && uncertain.ValueKind == JsonValueKind.True);
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException)
        {
            // Only parse and element-kind failures are swallowed; any other exception still
            // propagates.
            return default;
        }
    }

    private static string? Text(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Whitespace-only strings trim to empty and are reported as absent, not as "".
        var text = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return text.Length <= MaximumTextLength
            ? text
            : text[..MaximumTextLength];
    }
}
