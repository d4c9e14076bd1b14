/*
 * Checks an intake request for a table-merge operation and turns it into a PosOrderMergeCommand,
 * and turns such a command back into canonical JSON bytes. TryParse first checks the request's own
 * fields and then the payload. HasExactShape checks that the payload has exactly the expected
 * property names, and the TryRead helpers check each value's format. Any failed check, or one of
 * the caught exception types, yields false with a null command. CreateCanonicalPayload writes the
 * same nine property names that parsing accepts, so a parsed command can be re-serialized in the
 * same shape.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderTableMergeCommandParserV2
{
    /// <summary>
    /// The payload must contain exactly these nine names, no more and no fewer; HasExactShape
    /// compares against this list with ordinal matching.
    /// </summary>
    private static readonly string[] Properties =
    [
        "expectedFloorSha256",
        "expectedSourceOrderVersion",
        "expectedSourceTableOccupancyVersion",
        "expectedTargetOrderVersion",
        "expectedTargetTableOccupancyVersion",
        "sourceOrderSyncId",
        "sourceTableSyncId",
        "targetOrderSyncId",
        "targetTableSyncId",
    ];

    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderMergeCommand command)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Assigned before the try so that every false path leaves the out parameter null.
        command = null;
        try
        {
            // CreatedAtUtc must be present, have a zero UTC offset and not be the default value.
            // The four ids must be pairwise distinct: if the source order id equals the target
            // table id, Distinct gives 3 and the request is rejected. BaseVersion is parsed with
            // NumberStyles.None, so "7" passes but " 7" or "+7" fail. It must then equal
            // expectedSourceOrderVersion, and EntityId must equal the source order id.
            if (!string.Equals(request.EntityType, "order", StringComparison.Ordinal)
                || !string.Equals(
                    request.OperationType,
                    "order.table-merge-requested",
                    StringComparison.Ordinal)
                || request.SchemaVersion != 1
                || request.BranchId != null
                || request.CreatedAtUtc is not { Offset: { Ticks: 0 } } createdAtUtc
                || createdAtUtc == default
                || !HasExactShape(request.Payload)
                || !TryReadId(request.Payload, "sourceOrderSyncId", out var sourceOrder)
                || !TryReadId(request.Payload, "targetOrderSyncId", out var targetOrder)
                || !TryReadId(request.Payload, "sourceTableSyncId", out var sourceTable)
                || !TryReadId(request.Payload, "targetTableSyncId", out var targetTable)
                || new[] { sourceOrder, targetOrder, sourceTable, targetTable }
                    .Distinct(StringComparer.Ordinal).Count() != 4
                || !TryReadVersion(
                    request.Payload,
                    "expectedSourceOrderVersion",
                    out var sourceOrderVersion)
                || !TryReadVersion(
                    request.Payload,
                    "expectedTargetOrderVersion",
                    out var targetOrderVersion)
                || !TryReadVersion(
                    request.Payload,
                    "expectedSourceTableOccupancyVersion",
                    out var sourceTableVersion)
                || !TryReadVersion(
                    request.Payload,
                    "expectedTargetTableOccupancyVersion",
                    out var targetTableVersion)
                || !TryReadSha(request.Payload, "expectedFloorSha256", out var floorSha)
                || !string.Equals(request.EntityId, sourceOrder, StringComparison.Ordinal)
                || !long.TryParse(
                    request.BaseVersion,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var baseVersion)
                || baseVersion != sourceOrderVersion)
            {
                return false;
            }

            command = new PosOrderMergeCommand(
                sourceOrder,
                sourceOrderVersion,
                targetOrder,
                targetOrderVersion,
                sourceTable,
                sourceTableVersion,
                targetTable,
                targetTableVersion,
                floorSha);
            return true;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or FormatException or OverflowException)
        {
            // Only these three exception types become a false result; any other exception
            // propagates to the caller.
            command = null;
            return false;
        }
    }

    internal static byte[] CreateCanonicalPayload(PosOrderMergeCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // With no naming policy, JsonSerializer keeps these anonymous member names as written, so
        // they match the Properties list exactly.
        var raw = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                expectedFloorSha256 = command.ExpectedFloorSha256,
                expectedSourceOrderVersion = command.ExpectedSourceOrderVersion,
                expectedSourceTableOccupancyVersion =
                    command.ExpectedSourceTableOccupancyVersion,
                expectedTargetOrderVersion = command.ExpectedTargetOrderVersion,
                expectedTargetTableOccupancyVersion =
                    command.ExpectedTargetTableOccupancyVersion,
                sourceOrderSyncId = command.SourceOrderStableSyncId,
                sourceTableSyncId = command.SourceTableStableSyncId,
                targetOrderSyncId = command.TargetOrderStableSyncId,
                targetTableSyncId = command.TargetTableStableSyncId,
            });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // The intermediate serialized bytes are cleared whether canonicalization succeeds or
            // throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Rejects a payload that is not an object. Also rejects one whose names repeat or are missing:
    /// nine names with one repeated and one absent give length 9 but only 8 distinct names, so the
    /// check fails.
    /// </summary>
    private static bool HasExactShape(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == Properties.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => Properties.Contains(name, StringComparer.Ordinal));
    }

    /// <summary>
    /// Accepts only a non-empty GUID in lowercase "D" form. The input string must equal its own
    /// re-formatted value, so an uppercase GUID parses but then fails the final comparison. The out
    /// value can be set even when the method returns false.
    /// </summary>
    private static bool TryReadId(
        JsonElement parent,
        string name,
        out string value)
    {
        value = null;
        return parent.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            && Guid.TryParseExact(property.GetString(), "D", out var parsed)
            && parsed != Guid.Empty
            && (value = parsed.ToString("D")) is not null
            && string.Equals(property.GetString(), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires a JSON number that fits in Int64 and is above zero; 0, -3 and 1.5 are all rejected.
    /// </summary>
    private static bool TryReadVersion(
        JsonElement parent,
        string name,
        out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value > 0;
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase letters or any other length return
    /// false.
    /// </summary>
    private static bool TryReadSha(
        JsonElement parent,
        string name,
        out string value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String
            || property.GetString() is not { Length: 64 } candidate
            || !candidate.All(character =>
                (character is >= '0' and <= '9') || character is >= 'a' and <= 'f'))
        {
            return false;
        }

        value = candidate;
        return true;
    }
}
