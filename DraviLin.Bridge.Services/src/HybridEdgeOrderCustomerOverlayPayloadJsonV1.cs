using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical-form parsing and the shared step checks of the order customer overlay payloads.
/// </summary>
internal static class HybridEdgeOrderCustomerOverlayPayloadJsonV1
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal static T Parse<T>(ReadOnlySpan<byte> canonicalPayload, string[] propertyNames)
    {
        var payload = canonicalPayload.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            // One accepted encoding per payload keeps stored hashes stable.
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical))
                throw new InvalidDataException("The order customer overlay payload is not canonical.");
            using var document = JsonDocument.Parse(payload);
            var names = document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().Select(static property => property.Name).ToArray()
                : [];
            if (names.Length != propertyNames.Length ||
                names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
                names.Any(name => !propertyNames.Contains(name, StringComparer.Ordinal)))
                throw new InvalidDataException("The order customer overlay payload has unknown properties.");
            return JsonSerializer.Deserialize<T>(payload, Options)
                ?? throw new InvalidDataException("The order customer overlay payload is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The order customer overlay payload is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    internal static bool IsStep(string operationId, string orderStableSyncId, long previousOrderVersion,
        long resultingOrderVersion, string commandSha256, string resultSha256) =>
        IsId(operationId) && IsId(orderStableSyncId) && previousOrderVersion > 0 &&
        resultingOrderVersion == previousOrderVersion + 1 && IsSha(commandSha256) && IsSha(resultSha256);

    internal static bool IsId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);

    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
