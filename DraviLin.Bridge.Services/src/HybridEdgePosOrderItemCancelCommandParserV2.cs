/*
 * Checks a cancellation request body against a strict JSON shape and builds a
 * PosOrderItemCancelCommand from it, and also serializes such a command into canonical UTF-8 JSON.
 * TryParse first chooses between the partial and full-order root shapes, then ties the order id
 * and version to the request's EntityId and BaseVersion before handing each array element to
 * TryParseItem. TryParseItem shares one ordinal set of item ids across all lines, so a repeated id
 * fails the whole request. Every reader returns false on a mismatch instead of throwing, and the
 * out command stays null unless every check passes.
 */
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderItemCancelCommandParserV2
{
    /// <summary>
    /// TryParse rejects an items array that is empty or longer than this.
    /// </summary>
    private const int MaximumItems = 100;
    private const int MaximumReasonLength = 200;
    private const int MaximumNotesLength = 500;
    /// <summary>
    /// HasExactShape requires exactly these names, no more and no fewer; the full-order variant
    /// adds only fullOrderCancellation.
    /// </summary>
    private static readonly string[] RootProperties = ["expectedOrderVersion", "items", "orderSyncId"];
    private static readonly string[] FullOrderRootProperties =
        ["expectedOrderVersion", "fullOrderCancellation", "items", "orderSyncId"];
    private static readonly string[] ItemProperties = ["cancelledQuantity", "notes", "orderItemSyncId", "reason"];

    internal static byte[] CreateCanonicalPayload(PosOrderItemCancelCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The two anonymous shapes differ only by fullOrderCancellation, so a partial cancellation
        // is written without that property, matching the root shape TryParse accepts for it.
        var rawPayload = command.IsFullOrderCancellation
            ? JsonSerializer.SerializeToUtf8Bytes(new
            {
                expectedOrderVersion = command.ExpectedOrderVersion,
                fullOrderCancellation = true,
                items = command.Items.Select(static item => new
                {
                    cancelledQuantity = item.CancelledQuantity,
                    notes = item.Notes,
                    orderItemSyncId = item.OrderItemStableSyncId,
                    reason = item.Reason,
                }),
                orderSyncId = command.OrderStableSyncId,
            })
            : JsonSerializer.SerializeToUtf8Bytes(new
            {
                expectedOrderVersion = command.ExpectedOrderVersion,
                items = command.Items.Select(static item => new
                {
                    cancelledQuantity = item.CancelledQuantity,
                    notes = item.Notes,
                    orderItemSyncId = item.OrderItemStableSyncId,
                    reason = item.Reason,
                }),
                orderSyncId = command.OrderStableSyncId,
            });
        try
        {
            // The intermediate buffer is zeroed in finally, whether or not canonicalization
            // throws.
            return CanonicalJsonV1.CanonicalizeToUtf8(rawPayload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawPayload);
        }
    }

    /// <summary>
    /// Reads the request body. A full-order cancellation carries fullOrderCancellation as literal
    /// true; a partial one has no such property. Order id, expected version and 1 to 100 distinct
    /// item lines are read as for any cancellation.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderItemCancelCommand? command)
    {
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        var root = request.Payload;
        // A body that fails the full-order shape must then match the partial shape exactly.
        var isFullOrderCancellation = HasExactShape(root, FullOrderRootProperties);
        // && binds tighter than ||, so each guarded pair is one reject case; fullOrderCancellation
        // is known to exist here, and false or the string "true" fails the True kind check.
        if (!isFullOrderCancellation && !HasExactShape(root, RootProperties)
            || isFullOrderCancellation
                && root.GetProperty("fullOrderCancellation").ValueKind != JsonValueKind.True
            || !TryReadCanonicalStableId(root, "orderSyncId", out var orderSyncId)
            || !HasExactEntityBinding(request.EntityId, orderSyncId)
            || !TryReadPositiveInt64(root, "expectedOrderVersion", out var expectedOrderVersion)
            || !HasExactBaseVersion(request.BaseVersion, expectedOrderVersion)
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() is 0 or > MaximumItems)
        {
            return false;
        }

        // One ordinal set for all lines, so Add returning false in TryParseItem marks a duplicate
        // item id.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        // Capacity equals the array length, and each element is either added or ends the method,
        // so Count equals Capacity when MoveToImmutable runs, as that call requires.
        var lines = ImmutableArray.CreateBuilder<PosOrderItemCancelLineCommand>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            // A single bad line rejects the whole request; no partial command is returned.
            if (!TryParseItem(item, itemIds, out var line) || line is null)
            {
                return false;
            }
            lines.Add(line);
        }

        command = new PosOrderItemCancelCommand(
            orderSyncId,
            expectedOrderVersion,
            lines.MoveToImmutable(),
            isFullOrderCancellation);
        return true;
    }

    private static bool TryParseItem(
        JsonElement item,
        ISet<string> itemIds,
        out PosOrderItemCancelLineCommand? command)
    {
        command = null;
        // The id enters the shared set before the remaining fields are read; any later failure
        // aborts the whole parse, so the partly filled set is discarded.
        if (!HasExactShape(item, ItemProperties)
            || !TryReadCanonicalStableId(item, "orderItemSyncId", out var orderItemSyncId)
            || !itemIds.Add(orderItemSyncId)
            || !TryReadQuantity(item, "cancelledQuantity", out var cancelledQuantity)
            || !TryReadReason(item, out var reason)
            || !TryReadNotes(item, out var notes))
        {
            return false;
        }

        command = new PosOrderItemCancelLineCommand(
            orderItemSyncId,
            cancelledQuantity,
            reason,
            notes);
        return true;
    }

    private static bool TryReadQuantity(
        JsonElement item,
        string propertyName,
        out decimal quantity)
    {
        quantity = default;
        if (!item.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDecimal(out quantity))
        {
            return false;
        }

        // Accepted range is above 0 up to 999999 inclusive: 0.5 and 999999 pass, 0 and 1000000
        // fail.
        return quantity > 0m && quantity <= 999999m;
    }

    private static bool TryReadReason(
        JsonElement item,
        out string reason)
    {
        reason = null!;
        // The reason must be 1 to 200 chars, not blank, without leading or trailing whitespace,
        // already in NFC and free of control chars; " Damaged" fails because Trim changes it.
        if (!item.TryGetProperty("reason", out var value)
            || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } rawReason
            || rawReason.Length < 1
            || rawReason.Length > MaximumReasonLength
            || string.IsNullOrWhiteSpace(rawReason)
            || !string.Equals(rawReason, rawReason.Trim(), StringComparison.Ordinal)
            || !string.Equals(
                rawReason,
                rawReason.Normalize(NormalizationForm.FormC),
                StringComparison.Ordinal)
            || rawReason.Any(char.IsControl))
        {
            return false;
        }

        reason = rawReason;
        return true;
    }

    private static bool TryReadNotes(
        JsonElement item,
        out string? notes)
    {
        notes = null;
        // The notes property must be present even when it has no value.
        if (!item.TryGetProperty("notes", out var value))
        {
            return false;
        }

        // An explicit JSON null is accepted and leaves notes null.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // Unlike the reason, notes may be empty and up to 500 chars, must already be NFC, and may
        // contain tab, LF and CR but no other control chars.
        if (value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } rawNotes
            || rawNotes.Length > MaximumNotesLength
            || !rawNotes.IsNormalized(NormalizationForm.FormC)
            || rawNotes.Any(static character =>
                char.IsControl(character)
                && character is not ('\t' or '\n' or '\r')))
        {
            return false;
        }

        notes = rawNotes;
        return true;
    }

    private static bool TryReadCanonicalStableId(
        JsonElement parent,
        string propertyName,
        out string value)
    {
        value = null!;
        // Only an id already written in canonical form passes: an uppercase or braced GUID parses,
        // but differs from the lowercase "D" output and is rejected.
        if (!parent.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.String
            || property.GetString() is not { } rawValue
            || !TryNormalizeStableId(rawValue, out var canonicalValue)
            || !string.Equals(rawValue, canonicalValue, StringComparison.Ordinal))
        {
            return false;
        }

        value = canonicalValue;
        return true;
    }

    private static bool TryNormalizeStableId(
        string input,
        [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        // Guid.TryParse accepts several formats, and the all-zero GUID is refused explicitly.
        if (!Guid.TryParse(input, out var guid) || guid == Guid.Empty)
        {
            return false;
        }

        normalized = guid.ToString("D");
        return true;
    }

    private static bool TryReadPositiveInt64(
        JsonElement parent,
        string propertyName,
        out long value)
    {
        value = 0;
        // The number must fit a long and be above zero; a fraction such as 1.5 fails TryGetInt64.
        return parent.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value > 0;
    }

    private static bool HasExactBaseVersion(
        string baseVersion,
        long expectedOrderVersion)
    {
        // NumberStyles.None allows digits only, so "+3", " 3" or "3,000" fail, as does null; the
        // parsed value must equal the body's expectedOrderVersion.
        return long.TryParse(
                baseVersion,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsedBaseVersion)
            && parsedBaseVersion == expectedOrderVersion;
    }

    private static bool HasExactEntityBinding(
        string? entityId,
        string orderSyncId)
    {
        // The comparison is ordinal, and orderSyncId is already canonical lowercase, so entityId
        // must be written in that exact form.
        return !string.IsNullOrWhiteSpace(entityId)
            && string.Equals(entityId, orderSyncId, StringComparison.Ordinal);
    }

    private static bool HasExactShape(
        JsonElement value,
        IReadOnlyCollection<string> properties)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var actual = value
            .EnumerateObject()
            .Select(static property => property.Name)
            .ToArray();
        // Equal count, no repeated names and membership of each name together make the name set
        // equal to the expected one in any order; a body with two "items" keys fails the distinct
        // check.
        return actual.Length == properties.Count
            && actual.Distinct(StringComparer.Ordinal).Count() == actual.Length
            && actual.All(name => properties.Contains(name, StringComparer.Ordinal));
    }
}
