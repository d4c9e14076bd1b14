/*
 * Wraps 1 to 32 version-3 dispatch requests in one canonical JSON document. Create enforces the
 * count and rejects any two items that share an operation id, an idempotency key or an aggregate
 * type and id pair. GetCanonicalJsonUtf8 embeds each item's own canonical bytes and canonicalizes
 * the whole document under a 16 MiB cap. Parse applies strict reader options, exact members, the
 * version and the item cap, parses each item on its own, runs Create again, and accepts the input
 * only if it equals the bytes the result writes back.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// A batch of up to 32 independent version-3 dispatch requests. The wrapper
/// never inspects one command to choose an implicit transaction and never
/// aggregates the independent receipts.
/// </summary>
public sealed class HybridEdgeCommandDispatchBatchRequestV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumItemCount = 32;
    public const int MaximumCanonicalRequestBytes = 16 * 1024 * 1024;

    private readonly ImmutableArray<HybridEdgeCommandDispatchRequestV3> _items;

    private HybridEdgeCommandDispatchBatchRequestV1(
        ImmutableArray<HybridEdgeCommandDispatchRequestV3> items)
    {
        _items = items;
    }

    public int ContractVersion => CurrentContractVersion;
    public ImmutableArray<HybridEdgeCommandDispatchRequestV3> Items => _items;

    public static HybridEdgeCommandDispatchBatchRequestV1 Create(
        IEnumerable<HybridEdgeCommandDispatchRequestV3> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var values = items.ToArray();
        // The pattern rejects both an empty batch and one with more than 32 items; a count cannot
        // be negative.
        if (values.Length is > MaximumItemCount or 0 ||
            values.Any(item => item is null))
            throw InvalidRequest();
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var idempotencyKeys = new HashSet<string>(StringComparer.Ordinal);
        // Two items that target the same aggregate are rejected, so no two commands in one batch
        // touch the same aggregate.
        var aggregateKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in values)
        {
            var command = item.Envelope.Command;
            if (!operationIds.Add(command.OperationId) ||
                !idempotencyKeys.Add(command.IdempotencyKey) ||
                !aggregateKeys.Add(CreateAggregateKey(
                    command.AggregateType, command.AggregateId)))
                throw InvalidRequest();
        }
        return new HybridEdgeCommandDispatchBatchRequestV1(
            ImmutableArray.ToImmutableArray(values));
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteStartArray("items");
            foreach (var item in _items)
            {
                var bytes = item.GetCanonicalJsonUtf8();
                // Input validation stays on, so an item whose bytes are not valid JSON throws here
                // instead of corrupting the array; the item buffer is zeroed once the writer has
                // its copy.
                try { writer.WriteRawValue(bytes, skipInputValidation: false); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        var raw = stream.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonical.Length > MaximumCanonicalRequestBytes)
                throw InvalidRequest();
            // Emptying canonical before returning keeps the finally block from zeroing the buffer
            // handed to the caller.
            var result = canonical;
            canonical = [];
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    public static HybridEdgeCommandDispatchBatchRequestV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty ||
            canonicalJsonUtf8.Length > MaximumCanonicalRequestBytes)
            throw InvalidRequest();
        var input = canonicalJsonUtf8.ToArray();
        var values = new List<HybridEdgeCommandDispatchRequestV3>();
        var item = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            // Trailing commas and comments are refused and nesting depth is capped at 64 before
            // any member is read.
            using var document = JsonDocument.Parse(input,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 64,
                });
            var root = document.RootElement;
            RequireExactObject(root, ["contractVersion", "items"]);
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw InvalidRequest();
            var array = root.GetProperty("items");
            if (array.ValueKind != JsonValueKind.Array)
                throw InvalidRequest();
            var count = 0;
            foreach (var entry in array.EnumerateArray())
            {
                // Counting during enumeration rejects the 33rd entry before it is parsed; an empty
                // array gets through here and Create rejects it.
                if (++count > MaximumItemCount)
                    throw InvalidRequest();
                // Each entry is parsed from its raw text on its own, so the item parser applies
                // its own canonical and size rules to that slice.
                item = Encoding.UTF8.GetBytes(entry.GetRawText());
                values.Add(HybridEdgeCommandDispatchRequestV3.Parse(item));
                CryptographicOperations.ZeroMemory(item);
                // Resetting after zeroing means the finally block only zeroes an item buffer that
                // was left behind when parsing failed partway.
                item = [];
            }
            // Create repeats the count, null and uniqueness rules, so a parsed batch holds to the
            // same rules as one built in code.
            var parsed = Create(values);
            canonical = parsed.GetCanonicalJsonUtf8();
            // The batch is accepted only if the input equals, byte for byte, what this batch
            // writes back.
            if (!CryptographicOperations.FixedTimeEquals(input, canonical))
                throw InvalidRequest();
            return parsed;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception caught) when (
            caught is JsonException or ArgumentException or
            FormatException or InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException(
                "The Hybrid Edge command dispatch batch request is invalid.",
                caught);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(item);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Only the version and the item count are shown; no command content is written.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandDispatchBatchRequestV1)} {{ " +
        $"ContractVersion = {ContractVersion}, Items = {_items.Length} }}";

    private static string CreateAggregateKey(
        string aggregateType,
        string aggregateId) => aggregateType + "\0" + aggregateId;

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw InvalidRequest();
        var actual = value.EnumerateObject().Select(property => property.Name).ToArray();
        // Names must match in count and in exact ordinal order, so a reordered or duplicated
        // member is rejected.
        if (actual.Length != expected.Count ||
            !actual.SequenceEqual(expected, StringComparer.Ordinal))
            throw InvalidRequest();
    }

    private static InvalidDataException InvalidRequest() =>
        new("The Hybrid Edge command dispatch batch request is invalid.");
}
