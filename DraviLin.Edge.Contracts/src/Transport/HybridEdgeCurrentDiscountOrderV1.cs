using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The current discount-ledger order a discount command may carry under "currentDiscountOrder",
/// in place of prior claims. It travels in the same canonical form as the signed ledger.
/// </summary>
public static class HybridEdgeCurrentDiscountOrderV1
{
    public const string PropertyName = "currentDiscountOrder";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>
    /// Null when the payload has no current order; a present value must be a valid order in its
    /// exact canonical form, else InvalidDataException.
    /// </summary>
    public static PosDiscountLedgerOrderV1? ReadOptional(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
            throw Invalid();
        if (!payload.TryGetProperty(PropertyName, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid();

        var raw = Encoding.UTF8.GetBytes(value.GetRawText());
        var canonical = Array.Empty<byte>();
        try
        {
            var order = JsonSerializer.Deserialize<PosDiscountLedgerOrderV1>(raw, SerializerOptions)
                ?? throw Invalid();
            canonical = Serialize(order);
            if (!CryptographicOperations.FixedTimeEquals(raw, canonical))
                throw Invalid();
            return order;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    public static byte[] Serialize(PosDiscountLedgerOrderV1 order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return PosSignedPaymentPayloadCanonicalizerV1.Serialize(order);
    }

    private static InvalidDataException Invalid(Exception? inner = null)
        => new("The current discount order is invalid.", inner);
}
