/*
 * Groups 1 to 32 single-item payment ingest requests under a fixed contract version and source
 * kind. Create snapshots the input and rejects nulls, duplicate identities and oversized results.
 * GetCanonicalJsonUtf8 embeds each item's canonical bytes in an envelope and canonicalizes the
 * whole object. Parse checks the envelope, parses each element with the single-item Parse,
 * rebuilds the batch through Create and requires the input to equal the rebuilt canonical bytes.
 * Temporary buffers are zeroed along the way.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Bounded local-current batch request.  Each item is the exact static request
/// shape used by the single-item endpoint, but a batch is not itself an
/// operation identity and no retry mode is expressible.
/// </summary>
public sealed class HybridEdgeLocalCurrentPaymentIngestBatchRequestV1
{
    public const int CurrentContractVersion = 1;
    public const string CurrentSourceKind = "local-current-v1";
    /// <summary>
    /// Also bounds the Index accepted in batch response items.
    /// </summary>
    public const int MaximumItemCount = 32;
    /// <summary>
    /// 16,777,216 bytes; the limit applies both to Parse input and to the output of
    /// GetCanonicalJsonUtf8.
    /// </summary>
    public const int MaximumCanonicalRequestBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Fixed by Create and never reassigned after that.
    /// </summary>
    private readonly ImmutableArray<HybridEdgeLocalCurrentPaymentIngestRequestV1>
        _items;

    private HybridEdgeLocalCurrentPaymentIngestBatchRequestV1(
        ImmutableArray<HybridEdgeLocalCurrentPaymentIngestRequestV1> items)
    {
        _items = items;
    }

    public int ContractVersion => CurrentContractVersion;

    public string SourceKind => CurrentSourceKind;

    public ImmutableArray<HybridEdgeLocalCurrentPaymentIngestRequestV1> Items =>
        _items;

    /// <summary>
    /// ToArray enumerates the source once, so later changes to it do not affect the batch. Zero
    /// items or more than 32 items are rejected.
    /// </summary>
    public static HybridEdgeLocalCurrentPaymentIngestBatchRequestV1 Create(
        IEnumerable<HybridEdgeLocalCurrentPaymentIngestRequestV1> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var snapshot = items.ToArray();
        if (snapshot.Length is <= 0 or > MaximumItemCount ||
            snapshot.Any(item => item is null))
        {
            throw InvalidRequest();
        }

        // All comparisons are ordinal, so "Abc" and "abc" count as different keys.
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var idempotencyKeys = new HashSet<string>(StringComparer.Ordinal);
        var localReceiptIds = new HashSet<string>(StringComparer.Ordinal);
        var aggregateKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in snapshot)
        {
            // Operation ids are added first. That makes the fallback aggregate keys unique, so
            // only two items naming the same order can collide on the aggregate key.
            if (!operationIds.Add(item.OperationId) ||
                !idempotencyKeys.Add(item.IdempotencyKey) ||
                !localReceiptIds.Add(item.LocalReceiptId) ||
                !aggregateKeys.Add(GetAggregateKey(item)))
            {
                throw InvalidRequest();
            }
        }

        var batch = new HybridEdgeLocalCurrentPaymentIngestBatchRequestV1(
            ImmutableArray.Create(snapshot));
        // The batch is serialized once just to enforce the byte limit before it is returned; the
        // bytes are then discarded and zeroed.
        var canonical = batch.GetCanonicalJsonUtf8();
        try
        {
            if (canonical.Length > MaximumCanonicalRequestBytes)
            {
                throw InvalidRequest();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
        return batch;
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteStartArray("items");
            foreach (var item in _items)
            {
                var canonical = item.GetCanonicalJsonUtf8();
                try
                {
                    // Each item's canonical bytes are embedded unchanged and zeroed as soon as
                    // they are written.
                    writer.WriteRawValue(canonical);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(canonical);
                }
            }
            writer.WriteEndArray();
            writer.WriteString("sourceKind", SourceKind);
            writer.WriteEndObject();
        }

        var raw = memory.ToArray();
        byte[] canonicalRequest = Array.Empty<byte>();
        try
        {
            // The canonicalizer sees the whole envelope, including the already-canonical items.
            canonicalRequest =
                CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonicalRequest.Length >
                MaximumCanonicalRequestBytes)
            {
                throw InvalidRequest();
            }
            // The local is reset before returning so that the finally block zeroes an empty array
            // rather than the bytes handed to the caller.
            var exact = canonicalRequest;
            canonicalRequest = Array.Empty<byte>();
            return exact;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonicalRequest);
        }
    }

    public static HybridEdgeLocalCurrentPaymentIngestBatchRequestV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty ||
            canonicalJsonUtf8.Length > MaximumCanonicalRequestBytes)
        {
            throw InvalidRequest();
        }

        var owned = canonicalJsonUtf8.ToArray();
        var items = new List<HybridEdgeLocalCurrentPaymentIngestRequestV1>();
        var itemBytes = Array.Empty<byte>();
        var canonicalBatch = Array.Empty<byte>();
        try
        {
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            };
            using var document = JsonDocument.Parse(owned, options);
            var root = document.RootElement;
            RequireExactObject(
                root,
                new[] { "contractVersion", "items", "sourceKind" });
            var version = root.GetProperty("contractVersion");
            // A non-numeric version makes GetInt32 throw, which is wrapped below; sourceKind must
            // match exactly, including case.
            if (version.GetInt32() != CurrentContractVersion ||
                !string.Equals(
                    RequiredString(root, "sourceKind"),
                    CurrentSourceKind,
                    StringComparison.Ordinal))
            {
                throw InvalidRequest();
            }
            var itemsValue = root.GetProperty("items");
            if (itemsValue.ValueKind != JsonValueKind.Array)
            {
                throw InvalidRequest();
            }
            var count = 0;
            foreach (var itemValue in itemsValue.EnumerateArray())
            {
                // The count is checked before each element is parsed, so a 33rd element fails
                // without being parsed.
                if (++count > MaximumItemCount)
                {
                    throw InvalidRequest();
                }
                // The element's raw text is re-encoded and handed to the single-item Parse, which
                // applies that contract's own checks. Each buffer is zeroed after use, and again
                // in the finally block if Parse throws.
                itemBytes = Encoding.UTF8.GetBytes(itemValue.GetRawText());
                items.Add(
                    HybridEdgeLocalCurrentPaymentIngestRequestV1.Parse(
                        itemBytes));
                CryptographicOperations.ZeroMemory(itemBytes);
                itemBytes = Array.Empty<byte>();
            }
            // Create reapplies the count, uniqueness and size rules; the comparison that follows
            // then rejects any non-canonical spelling of the envelope.
            var request = Create(items);
            canonicalBatch = request.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(
                owned,
                canonicalBatch))
            {
                throw InvalidRequest();
            }
            return request;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex)
            when (ex is JsonException or ArgumentException or FormatException or
                      InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException(
                "The local-current payment ingest batch request is invalid.",
                ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(owned);
            CryptographicOperations.ZeroMemory(itemBytes);
            CryptographicOperations.ZeroMemory(canonicalBatch);
        }
    }

    /// <summary>
    /// Shows only the version and item count, never item contents.
    /// </summary>
    public override string ToString()
    {
        return
            $"{nameof(HybridEdgeLocalCurrentPaymentIngestBatchRequestV1)} {{ " +
            $"ContractVersion = {ContractVersion}, Items = {_items.Length} }}";
    }

    /// <summary>
    /// Uses payload.orderSyncId when it is a non-empty string, and the operation id otherwise. The
    /// NUL separator keeps the two forms apart, e.g. "order\0x" versus "operation\0x". As a result,
    /// two items for the same order cannot share a batch.
    /// </summary>
    private static string GetAggregateKey(
        HybridEdgeLocalCurrentPaymentIngestRequestV1 item)
    {
        try
        {
            using var document = JsonDocument.Parse(item.Payment.GetRawText());
            var root = document.RootElement;
            if (root.TryGetProperty("payload", out var payload) &&
                payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("orderSyncId", out var order) &&
                order.ValueKind == JsonValueKind.String)
            {
                var value = order.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    return "order\0" + value;
                }
            }
        }
        catch (JsonException)
        {
            // The single-item contract has already validated the business
            // payload boundaries; the operation id is the only stable local
            // aggregate identity for a non-sale event.
        }
        return "operation\0" + item.OperationId;
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } result)
        {
            throw InvalidRequest();
        }
        return result;
    }

    /// <summary>
    /// Same ordered, exact-name check as in the response item. Here it expects contractVersion,
    /// items and sourceKind in that order.
    /// </summary>
    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidRequest();
        }
        var actual = value.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        if (actual.Length != expected.Count ||
            !actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidRequest();
        }
    }

    /// <summary>
    /// Returns, rather than throws, one shared message for every request failure.
    /// </summary>
    private static InvalidDataException InvalidRequest()
    {
        return new InvalidDataException(
            "The local-current payment ingest batch request is invalid.");
    }
}
