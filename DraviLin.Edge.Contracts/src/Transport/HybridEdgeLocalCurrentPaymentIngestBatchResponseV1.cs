/*
 * Builds, renders and parses a batch response holding 1 to 32 per-item responses as one canonical
 * UTF-8 JSON object with contractVersion, items and sourceKind. Create checks the item count, the
 * index range and that indexes and operation ids are unique. It then renders the batch once, so an
 * oversize batch is rejected when it is built. GetCanonicalJsonUtf8 embeds each item's own
 * canonical bytes and passes the whole object through CanonicalJsonV1. Parse accepts only bytes
 * equal to what Create and GetCanonicalJsonUtf8 produce again from the parsed items, and scratch
 * buffers are zeroed after use.
 */
using DraviLin.Edge.Contracts.Bundles;
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeLocalCurrentPaymentIngestBatchResponseV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Caps both the item count and each item's Index, so valid indexes run from 0 to 31.
    /// </summary>
    public const int MaximumItemCount = 32;
    /// <summary>
    /// 16 * 1024 * 1024 is 16,777,216 bytes; the limit applies to Parse input and to every rendered
    /// canonical form.
    /// </summary>
    public const int MaximumCanonicalResponseBytes = 16 * 1024 * 1024;
    private readonly ImmutableArray<HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1> _items;

    private HybridEdgeLocalCurrentPaymentIngestBatchResponseV1(
        ImmutableArray<HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1> items)
    {
        _items = items;
    }

    public int ContractVersion => CurrentContractVersion;

    /// <summary>
    /// Parse requires sourceKind to equal the request type's source tag exactly.
    /// </summary>
    public string SourceKind => HybridEdgeLocalCurrentPaymentIngestRequestV1.CurrentSource;

    public ImmutableArray<HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1> Items => _items;

    public static HybridEdgeLocalCurrentPaymentIngestBatchResponseV1 Create(
        IEnumerable<HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The sequence is copied into an array once, so a lazy sequence is enumerated a single
        // time and later changes to the caller's collection do not reach the instance.
        var owned = items.ToArray();
        if (owned.Length is < 1 or > MaximumItemCount ||
            owned.Any(static item => item is null))
        {
            throw InvalidResponse();
        }
        // Neither an index nor an OperationId may repeat; ids are compared ordinally, so two ids
        // differing only in letter case count as distinct.
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var indexes = new HashSet<int>();
        foreach (var item in owned)
        {
            if (item.Index is < 0 or >= MaximumItemCount ||
                !indexes.Add(item.Index) ||
                !operationIds.Add(item.OperationId))
            {
                throw InvalidResponse();
            }
        }

        var response = new HybridEdgeLocalCurrentPaymentIngestBatchResponseV1(
            [.. owned]);
        // Rendering here rejects a batch whose canonical form is too large; the bytes are only
        // measured and then zeroed.
        var canonical = response.GetCanonicalJsonUtf8();
        try
        {
            if (canonical.Length > MaximumCanonicalResponseBytes)
            {
                throw InvalidResponse();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }

        return response;
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false, SkipValidation = false }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteStartArray("items");
            foreach (var item in _items)
            {
                // Each item contributes its own canonical bytes as a raw value, which the writer
                // still validates as JSON; the buffer is zeroed whether or not the write succeeds.
                var raw = item.GetCanonicalJsonUtf8();
                try
                {
                    writer.WriteRawValue(raw, skipInputValidation: false);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(raw);
                }
            }

            writer.WriteEndArray();
            writer.WriteString("sourceKind", SourceKind);
            writer.WriteEndObject();
        }

        var preliminary = stream.ToArray();
        var result = Array.Empty<byte>();
        try
        {
            result = CanonicalJsonV1.CanonicalizeToUtf8(preliminary);
            if (result.Length > MaximumCanonicalResponseBytes)
            {
                throw InvalidResponse();
            }

            // Handing the array out and swapping in an empty one keeps the finally block from
            // wiping the returned bytes, while on an exception the canonical bytes are zeroed.
            var output = result;
            result = Array.Empty<byte>();
            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(preliminary);
            CryptographicOperations.ZeroMemory(result);
        }
    }

    public static HybridEdgeLocalCurrentPaymentIngestBatchResponseV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty ||
            canonicalJsonUtf8.Length > MaximumCanonicalResponseBytes)
        {
            throw InvalidResponse();
        }

        // The span is copied into an owned array so the same bytes can be parsed and later
        // compared with the re-rendered form.
        var input = canonicalJsonUtf8.ToArray();
        var items = new List<HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1>();
        var itemBytes = Array.Empty<byte>();
        var reconstructedBytes = Array.Empty<byte>();
        try
        {
            // Comments, trailing commas and nesting deeper than 16 levels fail with a
            // JsonException, which the catch below turns into InvalidDataException.
            using var document = JsonDocument.Parse(
                input,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 16
                });
            var root = document.RootElement;
            // Property names must appear exactly in this order; a reordered, missing, extra or
            // repeated name is rejected.
            RequireExactObject(root, ["contractVersion", "items", "sourceKind"]);
            var contractVersion = root.GetProperty("contractVersion");
            // GetInt32 throws for a non-number or a value outside the int range, and that
            // exception is also mapped to InvalidDataException.
            if (contractVersion.GetInt32() != CurrentContractVersion ||
                !string.Equals(
                    RequiredString(root, "sourceKind"),
                    HybridEdgeLocalCurrentPaymentIngestRequestV1.CurrentSource,
                    StringComparison.Ordinal))
            {
                throw InvalidResponse();
            }

            var itemArray = root.GetProperty("items");
            if (itemArray.ValueKind != JsonValueKind.Array)
            {
                throw InvalidResponse();
            }

            var count = 0;
            foreach (var itemElement in itemArray.EnumerateArray())
            {
                // The counter stops the batch at its 33rd element before that element is parsed.
                if (++count > MaximumItemCount)
                {
                    throw InvalidResponse();
                }

                // Each element's raw text is handed to the item type's own Parse as UTF-8, and the
                // buffer is cleared before the next element.
                itemBytes = Encoding.UTF8.GetBytes(itemElement.GetRawText());
                items.Add(
                    HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1.Parse(
                        itemBytes));
                CryptographicOperations.ZeroMemory(itemBytes);
                itemBytes = Array.Empty<byte>();
            }

            // Create reapplies the batch rules, so an empty items array or a duplicated index or
            // operation id fails here.
            var response = Create(items);
            reconstructedBytes = response.GetCanonicalJsonUtf8();
            // Byte equality with the re-rendered form means only canonical input is accepted;
            // FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(input, reconstructedBytes))
            {
                throw InvalidResponse();
            }

            return response;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or
            ArgumentException or
            FormatException or
            InvalidOperationException or
            OverflowException)
        {
            throw new InvalidDataException(
                "The local-current payment ingest batch response is invalid.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            // Also covers an item whose Parse threw before its buffer was cleared.
            CryptographicOperations.ZeroMemory(itemBytes);
            CryptographicOperations.ZeroMemory(reconstructedBytes);
        }
    }

    /// <summary>
    /// Prints only the version and item count, never item contents.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeLocalCurrentPaymentIngestBatchResponseV1)} {{ " +
        $"ContractVersion = {ContractVersion}, Items = {_items.Length} }}";

    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw InvalidResponse()
            : throw InvalidResponse();
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidResponse();
        }

        // Names are compared as an ordered list, ordinally; a repeated property adds a name and so
        // fails the length check.
        var actual = value.EnumerateObject().Select(static property => property.Name).ToArray();
        if (actual.Length != expected.Count ||
            !actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidResponse();
        }
    }

    private static InvalidDataException InvalidResponse() =>
        new("The local-current payment ingest batch response is invalid.");
}
