/*
 * Builds, serializes and parses the overlay record that describes one accepted inventory stock
 * mutation. Create combines the kernel's accepted result with the command's parsed payload and
 * metadata, GetCanonicalJsonUtf8 turns a record into canonical JSON bytes, and Parse accepts only
 * bytes that are already canonical. Create and Parse both end in Validate, so any instance they
 * return has passed the same identifier, hash, version, stock and extension checks. Temporary
 * buffers holding payload or JSON bytes are zeroed in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Exact protocol-neutral aggregate overlay body.  The base value contains only
/// kernel-proved movement facts.  Reason, note, and acting operator are
/// initial command-subset extensions and are never serialized as null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosInventoryStockMutationOverlayV2(
    string OperationId,
    string CommandSha256,
    string KernelResultSha256,
    string ItemKind,
    string ItemStableSyncId,
    string? ParentProductStableSyncId,
    long PreviousVersion,
    long ResultingVersion,
    decimal StockBefore,
    decimal StockAfter,
    decimal AppliedDelta,
    DateTimeOffset OccurredAtUtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UnitStableSyncId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? UnitCost = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Action = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UserId = null)
{
    /// <summary>
    /// The side-effect factory passes this projection kind tag to the overlay store together with
    /// the serialized body.
    /// </summary>
    internal const string ProjectionKind = "pos-inventory-stock-mutation-v1";

    /// <summary>
    /// Movement facts come from the kernel result, the Action, Reason and Note extensions come from
    /// the parsed payload, and identity, hash, timestamp and user come from the command.
    /// </summary>
    internal static HybridEdgePosInventoryStockMutationOverlayV2 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosInventoryStockMutationExactEvaluationV2 evaluation) {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        PosInventoryStockMutationResult result = evaluation.KernelResult;
        // An overlay can only come from an accepted, non-duplicate result that produced an item, a
        // result hash and an item id and that raised the version by exactly one, for example from
        // 4 to 5.
        if (result.Disposition != PosInventoryStockDisposition.Accepted
            || result.IsDuplicate
            || result.ResultingItem is null
            || result.ResultSha256 is null
            || result.ItemStableSyncId is null
            || result.ResultingItemVersion != result.PreviousItemVersion + 1) {
            throw Invalid();
        }
        byte[] payloadJson = command.GetCanonicalPayloadJsonUtf8();
        HybridEdgePosInventoryStockMutationPayloadV1 payload;
        try {
            payload = HybridEdgePosInventoryStockMutationPayloadV1.Parse(payloadJson);
        } finally {
            CryptographicOperations.ZeroMemory(payloadJson);
        }
        // The occurrence time is the command's creation time, not a kernel value, and Validate
        // rejects it unless its offset is zero.
        return Validate(new HybridEdgePosInventoryStockMutationOverlayV2(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            command.GetCanonicalInventoryItemKind(),
            result.ItemStableSyncId,
            result.ResultingItem.ParentProductStableSyncId,
            result.PreviousItemVersion,
            result.ResultingItemVersion,
            result.StockBefore,
            result.StockAfter,
            result.AppliedDelta,
            command.CreatedAtUtc,
            result.ResultingItem.UnitStableSyncId,
            result.ResultingItem.UnitCost,
            payload.Action,
            payload.Reason,
            payload.Note,
            command.UserId));
    }

    /// <summary>
    /// Serializes with default options, so the WhenWritingNull attributes drop null optional
    /// members, then canonicalizes the bytes; the caller owns the returned array.
    /// </summary>
    internal byte[] GetCanonicalJsonUtf8() {
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(this, (JsonSerializerOptions?)null);
        try {
            return CanonicalJsonV1.CanonicalizeToUtf8(serialized);
        } finally {
            CryptographicOperations.ZeroMemory(serialized);
        }
    }

    /// <summary>
    /// Copies the span so it can be compared and zeroed; unknown properties fail deserialization
    /// because the record disallows unmapped members.
    /// </summary>
    internal static HybridEdgePosInventoryStockMutationOverlayV2 Parse(ReadOnlySpan<byte> canonicalUtf8) {
        byte[] input = canonicalUtf8.ToArray();
        byte[] canonical = Array.Empty<byte>();
        try {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(input);
            // The input must equal its own canonical form byte for byte, so reordered keys or
            // extra whitespace are rejected; FixedTimeEquals also returns false when the lengths
            // differ.
            if (!CryptographicOperations.FixedTimeEquals(input, canonical)) {
                throw Invalid();
            }
            return Validate(
                JsonSerializer.Deserialize<HybridEdgePosInventoryStockMutationOverlayV2>(
                    input, (JsonSerializerOptions?)null)
                ?? throw Invalid());
        } catch (Exception exception) when (exception is JsonException
            or ArgumentException
            or InvalidOperationException
            or OverflowException) {
            // Serializer and argument failures are rethrown with the cause as the inner exception;
            // InvalidDataException from the canonical check or from Validate falls outside this
            // filter and propagates unchanged.
            throw Invalid(exception);
        } finally {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosInventoryStockMutationOverlayV2 Validate(
        HybridEdgePosInventoryStockMutationOverlayV2 value) {
        // Every identifier must be a non-empty hyphenated GUID and both hashes lowercase hex. A
        // parent product id must appear exactly when the kind is ProductVariant, and UnitCost must
        // be null or non-negative. Versions must step by one from at least 1. Stock must add up
        // and stay non-negative: StockBefore 10 with AppliedDelta -3 needs StockAfter 7, while a
        // delta of -12 gives -2 and fails. The time must be set and in UTC.
        bool invalid = !(Guid.TryParseExact(value.OperationId, "D", out Guid operation)
            && operation != Guid.Empty
            && IsSha(value.CommandSha256)
            && IsSha(value.KernelResultSha256)
            && IsItemKind(value.ItemKind)
            && Guid.TryParseExact(value.ItemStableSyncId, "D", out Guid item)
            && item != Guid.Empty
            && (value.UnitStableSyncId is null
                || (Guid.TryParseExact(value.UnitStableSyncId, "D", out Guid unit) && unit != Guid.Empty))
            && (value.ItemKind == "ProductVariant") == (value.ParentProductStableSyncId is not null)
            && (value.ParentProductStableSyncId is null
                || (Guid.TryParseExact(value.ParentProductStableSyncId, "D", out Guid parent)
                    && parent != Guid.Empty))
            && value.PreviousVersion > 0
            && value.UnitCost is not < 0m
            && value.ResultingVersion == value.PreviousVersion + 1
            && value.StockAfter == value.StockBefore + value.AppliedDelta
            && value.StockAfter >= 0m
            && value.OccurredAtUtc != default
            && value.OccurredAtUtc.Offset == TimeSpan.Zero);
        if (!invalid) {
            // Without an Action the overlay is base-only, so any Reason, Note or UserId makes it
            // invalid.
            if (value.Action is null) {
                invalid = value.Reason is not null || value.Note is not null || value.UserId is not null;
            } else {
                // With an Action, the Action must be one of the three names and Reason is
                // required, at most 100 characters. Note may be at most 500 characters, and UserId
                // must parse as a non-empty GUID, so a null UserId fails.
                invalid = value.Action is not ("ManualAdjustment" or "RecordWaste" or "PhysicalCount")
                    || value.Reason is null || value.Reason.Length > 100
                    || (value.Note is not null && value.Note.Length > 500)
                    || !Guid.TryParseExact(value.UserId, "D", out Guid user)
                    || user == Guid.Empty;
            }
        }
        if (invalid) {
            throw Invalid();
        }
        return value;
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters and rejects null or uppercase digits.
    /// </summary>
    private static bool IsSha(string? value) {
        return value is { Length: 64 }
            && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    private static bool IsItemKind(string? value) {
        return value is "Product" or "ProductVariant" or "Ingredient";
    }

    /// <summary>
    /// Every rejection uses the same message, so the only added detail is an optional inner
    /// exception.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) {
        return new InvalidDataException("The inventory stock mutation overlay is invalid.", inner);
    }
}
