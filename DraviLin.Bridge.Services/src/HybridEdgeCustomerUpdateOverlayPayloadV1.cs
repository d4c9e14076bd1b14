/*
 * Holds the contact state that one customer update leaves, and converts it to and from canonical
 * camel-case UTF-8 JSON. Writing validates first and canonicalizes the serializer output. Reading
 * accepts bytes only if they already equal their canonical form, form an object with exactly the
 * thirteen known members, and deserialize into a record that passes the same Validate.
 * Intermediate buffers are zeroed in finally blocks.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The contact state one accepted customer update left at its resulting revision, bound to the
/// operation, both revisions and the command and kernel result hashes.
/// </summary>
internal sealed record HybridEdgeCustomerUpdateOverlayPayloadV1(
    string OperationId,
    string CustomerStableSyncId,
    long PreviousCustomerRevision,
    long ResultingCustomerRevision,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    string? Notes,
    bool IsActive,
    DateTimeOffset OccurredAtUtc,
    string CommandSha256,
    string ResultSha256)
{
    private static readonly JsonSerializerOptions Options =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Compared as sorted sequences, so the array order here is irrelevant. A missing, extra or
    /// duplicated key changes the sequence and fails. Null optional members still count, because
    /// the default serializer writes them out as null.
    /// </summary>
    private static readonly string[] PropertyNames =
    [
        "operationId", "customerStableSyncId", "previousCustomerRevision",
        "resultingCustomerRevision", "name", "phone", "email", "address", "notes", "isActive",
        "occurredAtUtc", "commandSha256", "resultSha256",
    ];

    internal byte[] ToCanonicalJsonUtf8()
    {
        Validate();
        var json = JsonSerializer.SerializeToUtf8Bytes(this, Options);
        try
        {
            return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(json);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    internal static HybridEdgeCustomerUpdateOverlayPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        var payload = canonicalPayload.ToArray();
        // Starts empty so the finally block can zero it even when canonicalization throws.
        var canonical = Array.Empty<byte>();
        try
        {
            // Input that canonicalization alters in any byte, or in its length, fails the
            // comparison below before any parsing.
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // Only the canonical encoding with exactly the known members is accepted.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical))
                throw Invalid();
            using (var document = JsonDocument.Parse(payload))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.EnumerateObject().Select(property => property.Name)
                        .Order(StringComparer.Ordinal)
                        .SequenceEqual(PropertyNames.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                {
                    throw Invalid();
                }
            }
            var parsed = JsonSerializer.Deserialize<HybridEdgeCustomerUpdateOverlayPayloadV1>(payload, Options)
                ?? throw Invalid();
            parsed.Validate();
            return parsed;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // Only JSON and argument failures are wrapped here. InvalidDataException from Invalid
            // or Validate passes the filter untouched, with the same message.
            throw new InvalidDataException("The customer update overlay payload is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    internal void Validate()
    {
        // Previous revision 7 must pair with resulting 8. A previous revision of 0, or a resulting
        // 9, is rejected. A time written with a +02:00 offset fails even if the instant is valid.
        if (!IsCanonicalId(OperationId) || !IsCanonicalId(CustomerStableSyncId) ||
            PreviousCustomerRevision <= 0 ||
            ResultingCustomerRevision != PreviousCustomerRevision + 1 ||
            string.IsNullOrWhiteSpace(Name) ||
            OccurredAtUtc == default || OccurredAtUtc.Offset != TimeSpan.Zero ||
            !IsSha(CommandSha256) || !IsSha(ResultSha256))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated "D" form of a non-empty GUID. An uppercase spelling
    /// parses but differs from ToString("D"), so it is rejected.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Uppercase hex fails, as does any length other than 64.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid() => new("The customer update overlay payload is invalid.");
}
