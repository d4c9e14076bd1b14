/*
 * Reads and writes a JSON array of prior order-mutation claims in one canonical byte form, and
 * checks that the claims form an unbroken chain for a single aggregate. Parsing decodes the bytes
 * with strict reader options, builds claims only from objects with the exact property set,
 * validates the chain, then requires the input to match its canonicalized form byte for byte.
 * Serializing validates first, writes properties in a fixed order, canonicalizes and enforces the
 * size cap. Both directions share ValidateClaims, which walks the claims in order while carrying
 * the last sequence, resulting version and chain hash.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <remarks>Prior order mutation identity anchored against the command chain.</remarks>
public sealed record HybridEdgePosOrderDiscountPriorClaimV2(
    long LocalSequence,
    string OperationId,
    string IdempotencyKey,
    string CommandType,
    string AggregateId,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    string TransportCommandSha256,
    string CommandPayloadSha256,
    string KernelCanonicalInputSha256,
    string KernelResultSha256,
    string PreviousChainSha256,
    string ChainSha256)
{
    /// <summary>
    /// Only the sequence and command type are printed; identifiers, keys and hashes are replaced by
    /// a fixed marker so logging a claim does not expose them.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderDiscountPriorClaimV2)} {{ " +
        $"LocalSequence = {LocalSequence}, CommandType = {CommandType}, " +
        "Claim = [PROTECTED] }";
}

/// Canonical byte contract for order-discount prior claims.
public static class HybridEdgePosOrderDiscountPriorClaimsContractV2
{
    public const int MaximumClaimCount = 64;
    public const int MaximumCanonicalJsonBytes = 131072;
    public const int MaximumIdempotencyKeyLength = 128;
    /// <summary>
    /// The exact property set every claim object must carry, in ordinal order, which matches the
    /// write order in SerializeCanonicalJson. Adding a claim field means updating this list, the
    /// writer and ParseAndValidate together.
    /// </summary>
    private static readonly string[] ClaimProperties =
    [
        "aggregateId", "chainSha256", "commandPayloadSha256", "commandType", "idempotencyKey",
        "kernelCanonicalInputSha256", "kernelResultSha256", "localSequence", "operationId",
        "previousAggregateVersion", "previousChainSha256", "resultingAggregateVersion", "transportCommandSha256"
    ];

    public static ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> ParseCanonicalJson(
        ReadOnlySpan<byte> canonicalJsonUtf8,
        string aggregateId,
        long expectedAggregateVersion)
    {
        // Empty input is rejected before parsing, and the byte cap also bounds the parser's work.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalJsonBytes)
            throw InvalidClaims();
        // A private copy lets the same bytes feed the parser and the canonicalizer and then be
        // wiped in the finally block.
        var buffer = canonicalJsonUtf8.ToArray();
        // Starts empty so the finally block can zero it even when parsing fails before
        // canonicalization.
        byte[] reserialized = [];
        try
        {
            // Claims are flat objects inside one array, so a low depth limit rejects deeply nested
            // input early; nested values inside a claim still fail the string and number readers.
            using var document = JsonDocument.Parse(buffer, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
            // Content validation runs before the canonical comparison, so input must be both valid
            // and canonical to be returned.
            var result = ParseAndValidate(document.RootElement, aggregateId, expectedAggregateVersion);
            reserialized = Bundles.CanonicalJsonV1.CanonicalizeToUtf8(buffer);
            // Any input the canonicalizer would rewrite, such as extra whitespace or reordered
            // keys, is rejected, so each accepted claim list has exactly one byte form. A length
            // mismatch also yields false here.
            if (!CryptographicOperations.FixedTimeEquals(buffer, reserialized))
                throw InvalidClaims();
            return result;
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException or InvalidOperationException or
            KeyNotFoundException or FormatException or OverflowException)
        {
            // The listed parser and conversion failures are rewrapped into the single contract
            // error with the cause kept as inner exception; ArgumentException is not in the
            // filter, so errors already raised by InvalidClaims pass through unwrapped.
            throw InvalidClaims(exception);
        }
        finally
        {
            // Both the input copy and the canonical bytes are wiped whether parsing succeeds or
            // throws.
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(reserialized);
        }
    }

    public static byte[] SerializeCanonicalJson(
        ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> claims,
        string aggregateId,
        long expectedAggregateVersion)
    {
        // A default array is rejected because enumerating it would throw; an empty array is
        // allowed and serializes as an empty JSON array.
        if (claims.IsDefault || claims.Length > MaximumClaimCount)
            throw InvalidClaims();
        // Validating before writing means only chains that ParseCanonicalJson would accept are
        // ever emitted.
        var validated = ValidateClaims(claims, aggregateId, expectedAggregateVersion);
        using var stream = new MemoryStream();
        byte[] raw;
        // The writer is disposed, and so flushed, in this inner block before the stream is copied
        // out.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var claim in validated)
            {
                writer.WriteStartObject();
                writer.WriteString("aggregateId", claim.AggregateId);
                writer.WriteString("chainSha256", claim.ChainSha256);
                writer.WriteString("commandPayloadSha256", claim.CommandPayloadSha256);
                writer.WriteString("commandType", claim.CommandType);
                writer.WriteString("idempotencyKey", claim.IdempotencyKey);
                writer.WriteString("kernelCanonicalInputSha256", claim.KernelCanonicalInputSha256);
                writer.WriteString("kernelResultSha256", claim.KernelResultSha256);
                writer.WriteNumber("localSequence", claim.LocalSequence);
                writer.WriteString("operationId", claim.OperationId);
                writer.WriteNumber("previousAggregateVersion", claim.PreviousAggregateVersion);
                writer.WriteString("previousChainSha256", claim.PreviousChainSha256);
                writer.WriteNumber("resultingAggregateVersion", claim.ResultingAggregateVersion);
                writer.WriteString("transportCommandSha256", claim.TransportCommandSha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        raw = stream.ToArray();
        try
        {
            // The cap is checked on the canonical output because that is the form
            // ParseCanonicalJson measures.
            var canonical = Bundles.CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonical.Length > MaximumCanonicalJsonBytes)
            {
                // Rejected output is wiped before throwing, since the caller never receives it.
                CryptographicOperations.ZeroMemory(canonical);
                throw InvalidClaims();
            }
            return canonical;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> ParseAndValidate(
        JsonElement root,
        string aggregateId,
        long expectedAggregateVersion)
    {
        // Checking the count first keeps the builder capacity below at most 64.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() > MaximumClaimCount)
            throw InvalidClaims();
        var builder = ImmutableArray.CreateBuilder<HybridEdgePosOrderDiscountPriorClaimV2>(root.GetArrayLength());
        foreach (var element in root.EnumerateArray())
        {
            // The shape check runs first so every later GetProperty lookup finds its property.
            RequireExactClaimShape(element);
            builder.Add(new HybridEdgePosOrderDiscountPriorClaimV2(
                RequiredInt64(element, "localSequence"),
                RequiredString(element, "operationId"),
                RequiredString(element, "idempotencyKey"),
                RequiredString(element, "commandType"),
                RequiredString(element, "aggregateId"),
                RequiredInt64(element, "previousAggregateVersion"),
                RequiredInt64(element, "resultingAggregateVersion"),
                RequiredString(element, "transportCommandSha256"),
                RequiredString(element, "commandPayloadSha256"),
                RequiredString(element, "kernelCanonicalInputSha256"),
                RequiredString(element, "kernelResultSha256"),
                RequiredString(element, "previousChainSha256"),
                RequiredString(element, "chainSha256")));
        }
        return ValidateClaims(builder.ToImmutable(), aggregateId, expectedAggregateVersion);
    }

    /// <summary>
    /// Example with expected version 7: claims 5→6 then 6→7 pass, because the first sets
    /// expectedVersion to 6, the second must start at 6, and the final value 7 matches. With no
    /// claims, expectedVersion stays 0 and the final check is skipped, so an empty list is accepted
    /// for any positive version.
    /// </summary>
    private static ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> ValidateClaims(
        ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> claims,
        string aggregateId,
        long expectedAggregateVersion)
    {
        var normalizedAggregate = Commands.HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
            aggregateId,
            nameof(aggregateId));
        // The caller's aggregate id must already be in normalized form, and the expected version
        // must be positive even when there are no claims.
        if (!string.Equals(aggregateId, normalizedAggregate, StringComparison.Ordinal) ||
            expectedAggregateVersion <= 0)
            throw InvalidClaims();
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var idempotencyKeys = new HashSet<string>(StringComparer.Ordinal);
        // Zero acts as a sentinel: the first LocalSequence must be at least 1, and the first
        // claim's previous version is only required to be positive.
        long previousSequence = 0, expectedVersion = 0;
        string? previousChainSha256 = null;
        foreach (var claim in claims)
        {
            // Sequences must strictly increase but may skip values, such as 3 then 9. The
            // long.MaxValue check keeps the +1 from overflowing. Each claim after the first must
            // link its previous chain hash to the prior claim's chain hash; the first claim's link
            // is not compared.
            if (claim is null || claim.LocalSequence <= previousSequence ||
                claim.PreviousAggregateVersion <= 0 || claim.PreviousAggregateVersion == long.MaxValue ||
                claim.ResultingAggregateVersion != claim.PreviousAggregateVersion + 1 ||
                expectedVersion != 0 && claim.PreviousAggregateVersion != expectedVersion ||
                previousChainSha256 is not null &&
                !FixedTimeEquals(claim.PreviousChainSha256, previousChainSha256))
                throw InvalidClaims();
            Transport.HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
                claim.OperationId,
                nameof(claim.OperationId));
            // The raw key must already equal its normalized form, which prevents two spellings of
            // one key from both passing the duplicate check.
            var normalizedIdempotency = Commands.HybridEdgePosOrderCommandGuardV1.NormalizeIdempotencyKey(
                claim.IdempotencyKey,
                nameof(claim.IdempotencyKey));
            var normalizedAggregateId = Commands.HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
                claim.AggregateId,
                nameof(claim.AggregateId));
            // HashSet.Add returns false on a repeat, so a repeated operation id or idempotency key
            // anywhere in the list fails.
            if (!string.Equals(claim.IdempotencyKey, normalizedIdempotency, StringComparison.Ordinal) ||
                claim.IdempotencyKey.Length > MaximumIdempotencyKeyLength ||
                !string.Equals(claim.AggregateId, normalizedAggregateId, StringComparison.Ordinal) ||
                !string.Equals(normalizedAggregateId, normalizedAggregate, StringComparison.Ordinal) ||
                !IsSupportedPriorCommandType(claim.CommandType) ||
                !operationIds.Add(claim.OperationId) || !idempotencyKeys.Add(claim.IdempotencyKey))
                throw InvalidClaims();
            ValidateHashes(claim);
            previousSequence = claim.LocalSequence;
            expectedVersion = claim.ResultingAggregateVersion;
            previousChainSha256 = claim.ChainSha256;
        }
        // The last claim's resulting version must equal the version the caller expects the
        // aggregate to be at.
        if (expectedVersion != 0 && expectedVersion != expectedAggregateVersion)
            throw InvalidClaims();
        return claims;
    }

    private static void ValidateHashes(HybridEdgePosOrderDiscountPriorClaimV2 claim)
    {
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(
            claim.TransportCommandSha256,
            nameof(claim.TransportCommandSha256));
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(
            claim.CommandPayloadSha256,
            nameof(claim.CommandPayloadSha256));
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(
            claim.KernelCanonicalInputSha256,
            nameof(claim.KernelCanonicalInputSha256));
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(
            claim.KernelResultSha256,
            nameof(claim.KernelResultSha256));
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(
            claim.PreviousChainSha256,
            nameof(claim.PreviousChainSha256));
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(
            claim.ChainSha256,
            nameof(claim.ChainSha256));
    }

    /// <summary>
    /// For strings, == compares ordinally, so the three comparisons behave alike. A null or
    /// differently cased value returns false.
    /// </summary>
    public static bool IsSupportedPriorCommandType(string commandType)
        => commandType == "order.item-quantity-updated" ||
            string.Equals(commandType, "order.discount-applied", StringComparison.Ordinal) ||
            string.Equals(commandType, "order.discount-reversed", StringComparison.Ordinal);

    /// <summary>
    /// Both sides must be well-formed SHA-256 text before the constant-time comparison runs.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(left, nameof(left));
        Transport.HybridEdgeCommandTransportGuardV1.ValidateSha256(right, nameof(right));
        return Transport.HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(left, right);
    }

    private static void RequireExactClaimShape(JsonElement claim)
    {
        if (claim.ValueKind != JsonValueKind.Object)
            throw InvalidClaims();
        // Names are collected with repeats because JsonDocument accepts duplicate property names;
        // the count, distinct and membership checks together require exactly the 13 listed names.
        var names = claim.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != ClaimProperties.Length ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            names.Any(name => Array.IndexOf(ClaimProperties, name) < 0))
            throw InvalidClaims();
    }

    /// <summary>
    /// Only JSON strings are accepted; numbers, null and booleans are rejected rather than
    /// converted.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        return owner.GetProperty(name) is { ValueKind: JsonValueKind.String } value
            ? value.GetString() ?? throw InvalidClaims()
            : throw InvalidClaims();
    }

    /// <summary>
    /// TryGetInt64 fails for fractional values such as 1.5 and for numbers outside the long range,
    /// so those are rejected.
    /// </summary>
    private static long RequiredInt64(JsonElement owner, string name)
    {
        return owner.GetProperty(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var result)
            ? result
            : throw InvalidClaims();
    }

    /// <summary>
    /// Every failure yields the same message and parameter name, and at most the inner exception
    /// tells one failed check from another.
    /// </summary>
    private static ArgumentException InvalidClaims(Exception? innerException = null) =>
        new("The order-discount prior-claim contract is invalid.", "priorClaims", innerException);
}

/// <summary>
/// Unknown JSON members cause deserialization to fail, and ReturnToStock is left out of the output
/// when null, which is also its default.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HybridEdgePosOrderRefundItemV1(
    long ExpectedItemVersion,
    string OrderItemStableSyncId,
    decimal Quantity,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ReturnToStock = null);
