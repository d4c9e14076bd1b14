/*
 * Turns a JSON order-merge payload into a command and rejects anything that is not in canonical
 * form. Each field is read by one of two helpers, which throw JsonException when a field is
 * missing or malformed. The assembled command is then checked as a whole before it is returned.
 */
using System.Text.Json;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderMergeCommandPayloadParser
{
    public static PosOrderMergeCommand Parse(ReadOnlyMemory<byte> payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var command = new PosOrderMergeCommand(
            Required(root, "sourceOrderSyncId"), Positive(root, "expectedSourceOrderVersion"),
            Required(root, "targetOrderSyncId"), Positive(root, "expectedTargetOrderVersion"),
            Required(root, "sourceTableSyncId"), Positive(root, "expectedSourceTableOccupancyVersion"),
            Required(root, "targetTableSyncId"), Positive(root, "expectedTargetTableOccupancyVersion"),
            Required(root, "expectedFloorSha256"));
        string[] aggregateIds =
        [
            command.SourceOrderStableSyncId, command.TargetOrderStableSyncId,
            command.SourceTableStableSyncId, command.TargetTableStableSyncId
        ];
        // Each of the four ids must be a lowercase hyphenated GUID that is not all zeros, and the
        // four must differ from one another. The floor hash must be exactly 64 lowercase hex
        // characters. Uppercase GUIDs or uppercase hex are rejected even though they parse.
        if (aggregateIds.Any(value => !Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty || value != guid.ToString("D")) ||
            aggregateIds.Distinct(StringComparer.Ordinal).Count() != 4 ||
            command.ExpectedFloorSha256.Length != 64 ||
            command.ExpectedFloorSha256.Any(ch => (ch is < '0' or > '9') && (ch is < 'a' or > 'f')))
            throw new JsonException("The order-merge payload is not canonical.");
        return command;
    }

    /// <summary>
    /// Accepts only a JSON string that is not empty or whitespace; numbers, nulls and absent
    /// properties all throw.
    /// </summary>
    private static string Required(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new JsonException($"Missing {name}.");
        return value.GetString()!;
    }

    /// <summary>
    /// Requires an integer that fits in a long and is at least 1, so a version of 0 or a negative
    /// value is rejected.
    /// </summary>
    private static long Positive(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || !value.TryGetInt64(out var parsed) || parsed <= 0)
            throw new JsonException($"Invalid {name}.");
        return parsed;
    }
}
