/*
 * Strictly validates a table-move operation request and turns it into a PosOrderTableMoveCommand,
 * and can also serialize such a command back to canonical JSON. TryParse checks the envelope
 * fields and requires the payload to hold exactly seven named properties. It reads each property
 * as a lowercase canonical GUID, a positive integer version or a lowercase hex digest, then
 * cross-checks them against the request's entity id and base version. A failed check, or one of
 * three caught exception types, yields false with no command. CreateCanonicalPayload writes the
 * same seven names and zeroes its intermediate buffer.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderTableMoveCommandParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderTableMoveCommand command)
    {
        ArgumentNullException.ThrowIfNull(request);
        command = null!;
        try
        {
            // Schema version must be 1, branch id must be absent, and the creation time must be
            // present, non-default and at offset zero. Source and target tables must differ, and
            // EntityId must equal the payload's order id. BaseVersion is parsed with
            // NumberStyles.None, so only plain digits pass: "7" with expectedOrderVersion 7
            // succeeds, while "+7", " 7" or "7" against a payload version of 8 all fail.
            if (!string.Equals(request.EntityType, "order", StringComparison.Ordinal)
                || !string.Equals(request.OperationType, "order.table-move-requested", StringComparison.Ordinal)
                || request.SchemaVersion != 1
                || request.BranchId is not null
                || request.CreatedAtUtc is not { } createdAtUtc
                || createdAtUtc == default
                || createdAtUtc.Offset != TimeSpan.Zero
                || !HasExactShape(request.Payload)
                || !TryReadId(request.Payload, "orderSyncId", out var orderId)
                || !TryReadId(request.Payload, "sourceTableSyncId", out var sourceId)
                || !TryReadId(request.Payload, "targetTableSyncId", out var targetId)
                || string.Equals(sourceId, targetId, StringComparison.Ordinal)
                || !TryReadVersion(request.Payload, "expectedOrderVersion", out var orderVersion)
                || !TryReadVersion(request.Payload, "expectedSourceTableOccupancyVersion", out var sourceVersion)
                || !TryReadVersion(request.Payload, "expectedTargetTableOccupancyVersion", out var targetVersion)
                || !TryReadSha(request.Payload, "expectedFloorSha256", out var floorSha256)
                || !string.Equals(request.EntityId, orderId, StringComparison.Ordinal)
                || !long.TryParse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture, out var baseVersion)
                || baseVersion != orderVersion)
            {
                return false;
            }

            // Arguments follow the constructor's order: order id and version, source id and
            // version, target id and version, then floor digest.
            command = new PosOrderTableMoveCommand(
                orderId,
                orderVersion,
                sourceId,
                sourceVersion,
                targetId,
                targetVersion,
                floorSha256);
            return true;
        }
        catch (Exception exception) when(
            exception is InvalidOperationException or FormatException or OverflowException)
        {
            command = null!;
            return false;
        }
    }

    internal static byte[] CreateCanonicalPayload(PosOrderTableMoveCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The anonymous property names are the same seven as in Properties, and canonicalization
        // fixes the byte form. The raw serializer output is zeroed in the finally block even if
        // canonicalization throws.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedFloorSha256 = command.ExpectedFloorSha256,
            expectedOrderVersion = command.ExpectedOrderVersion,
            expectedSourceTableOccupancyVersion = command.ExpectedSourceTableOccupancyVersion,
            expectedTargetTableOccupancyVersion = command.ExpectedTargetTableOccupancyVersion,
            orderSyncId = command.OrderStableSyncId,
            sourceTableSyncId = command.SourceTableStableSyncId,
            targetTableSyncId = command.TargetTableStableSyncId
        });
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    private static readonly string[] Properties =
    [
        "expectedFloorSha256",
        "expectedOrderVersion",
        "expectedSourceTableOccupancyVersion",
        "expectedTargetTableOccupancyVersion",
        "orderSyncId",
        "sourceTableSyncId",
        "targetTableSyncId"
    ];

    /// <summary>
    /// The payload must be an object with exactly seven names, no name repeated, and every name in
    /// Properties. For example, six known names plus an unknown one fail the membership test, and
    /// seven names with one repeated fail the distinct count.
    /// </summary>
    private static bool HasExactShape(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = value.EnumerateObject().Select(static p => p.Name).ToArray();
        return names.Length == Properties.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => Properties.Contains(name, StringComparer.Ordinal));
    }

    /// <summary>
    /// GUID "D" parsing accepts either case, but the round-trip through ToString("D") emits
    /// lowercase. The result must equal the input, so an uppercase or otherwise non-canonical id
    /// fails, and the all-zero GUID is rejected explicitly.
    /// </summary>
    private static bool TryReadId(JsonElement parent, string name, out string value)
    {
        value = null!;
        return parent.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { } raw
            && Guid.TryParseExact(raw, "D", out var guid)
            && guid != Guid.Empty
            && (value = guid.ToString("D")) == raw;
    }

    /// <summary>
    /// TryGetInt64 fails for fractional or out-of-range numbers such as 1.5. A zero or negative
    /// value fails the positive check even though it was already written to the out value.
    /// </summary>
    private static bool TryReadVersion(JsonElement parent, string name, out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value)
            && value > 0;
    }

    /// <summary>
    /// Only exactly 64 characters of lowercase hex pass, so an uppercase digest fails. The final
    /// comparison just assigns the out value and is always true.
    /// </summary>
    private static bool TryReadSha(JsonElement parent, string name, out string value)
    {
        value = null!;
        return parent.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { Length: 64 } sha
            && sha.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            && (value = sha) == sha;
    }
}
