/*
 * Turns one accepted customer balance change into canonical UTF-8 JSON and reads it back under
 * strict checks. Writing validates, serializes with camelCase names and canonicalizes. Parsing
 * accepts only bytes that are already canonical and carry exactly the listed member names, then
 * deserializes and validates again. Because both directions run Validate, a value that could not
 * be written is also refused when read. Temporary buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One accepted change of a customer's account balance (an adjustment, a transfer leg, an order
/// payment on account or its reversal), bound to the operation, both revisions and hashes.
/// BalanceDelta is the signed change; Amount is its magnitude as shown to the user.
/// </summary>
internal sealed record HybridEdgeCustomerBalanceOverlayPayloadV1(
    string OperationId,
    string CustomerStableSyncId,
    long PreviousCustomerRevision,
    long ResultingCustomerRevision,
    string AdjustmentType,
    decimal Amount,
    decimal BalanceDelta,
    string? Description,
    string? Reference,
    string? PaymentMethod,
    HybridEdgeCustomerBalanceReversalV1? Reversal,
    DateTimeOffset OccurredAtUtc,
    string CommandSha256,
    string ResultSha256)
{
    /// <summary>
    /// Parse uses these same options, so the member names it reads match the names written here.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Parse compares this list as a sorted set against the payload's members, so a positional
    /// property added to the record must also be added here or parsing of its output fails.
    /// </summary>
    private static readonly string[] PropertyNames =
    [
        "operationId", "customerStableSyncId", "previousCustomerRevision",
        "resultingCustomerRevision", "adjustmentType", "amount", "balanceDelta", "description",
        "reference", "paymentMethod", "reversal", "occurredAtUtc", "commandSha256", "resultSha256",
    ];

    internal byte[] ToCanonicalJsonUtf8()
    {
        Validate();
        // Reaching this line means the record passed Validate, so only valid values are ever
        // serialized.
        var json = JsonSerializer.SerializeToUtf8Bytes(this, Options);
        try
        {
            return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(json);
        }
        finally
        {
            // The uncanonicalized bytes are zeroed even if canonicalization throws; the returned
            // array belongs to the caller.
            CryptographicOperations.ZeroMemory(json);
        }
    }

    internal static HybridEdgeCustomerBalanceOverlayPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        // The span is copied into an owned array, and only that copy is zeroed; the caller's
        // memory is left as it was.
        var payload = canonicalPayload.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            // Any input whose bytes change under canonicalization, such as extra whitespace, fails
            // the equality check below.
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // Only the canonical encoding with exactly the known members is accepted.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical))
                throw Invalid();
            using (var document = JsonDocument.Parse(payload))
            {
                // Every listed name must be present and no other name may appear.
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.EnumerateObject().Select(property => property.Name)
                        .Order(StringComparer.Ordinal)
                        .SequenceEqual(PropertyNames.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                {
                    throw Invalid();
                }
            }
            var parsed = JsonSerializer.Deserialize<HybridEdgeCustomerBalanceOverlayPayloadV1>(payload, Options)
                ?? throw Invalid();
            // The shape checks above say nothing about values, so ranges, revisions and hashes are
            // checked again here.
            parsed.Validate();
            return parsed;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // Only JSON and argument errors are wrapped; the InvalidDataException from Invalid
            // passes through this filter unchanged.
            throw new InvalidDataException("The customer balance overlay payload is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    internal void Validate()
    {
        // For example, previous revision 4 requires resulting revision 5, and Amount 10 allows
        // BalanceDelta from -10 to 10. NoBalanceChange requires delta 0, and the timestamp must
        // carry a zero offset.
        if (!IsCanonicalId(OperationId) || !IsCanonicalId(CustomerStableSyncId) ||
            PreviousCustomerRevision <= 0 ||
            ResultingCustomerRevision != PreviousCustomerRevision + 1 ||
            AdjustmentType is not ("Credit" or "Debit" or "NoBalanceChange") ||
            Amount < 0m ||
            AdjustmentType == "NoBalanceChange" && BalanceDelta != 0m ||
            Math.Abs(BalanceDelta) > Amount ||
            OccurredAtUtc == default || OccurredAtUtc.Offset != TimeSpan.Zero ||
            !IsSha(CommandSha256) || !IsSha(ResultSha256))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// True when this change reverses the transaction with the given cloud id, or the local
    /// transaction recorded for the given source operation.
    /// </summary>
    internal bool Reverses(long? transactionId, string? sourceOperationId) =>
        Reversal is { } reversal &&
        (reversal.TransactionId is { } targetId && transactionId == targetId ||
         reversal.SourceOperationId is { } targetOperation &&
         string.Equals(targetOperation, sourceOperationId, StringComparison.Ordinal));

    /// <summary>
    /// The id must be a non-empty GUID in hyphenated form; uppercase letters are refused because
    /// the round trip to "D" yields lowercase.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex characters; an uppercase digest fails.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid() => new("The customer balance overlay payload is invalid.");
}

/// <summary>The balance transaction a reversal undoes: by cloud id or by source operation.</summary>
internal sealed record HybridEdgeCustomerBalanceReversalV1(long? TransactionId, string? SourceOperationId);
