using System.Globalization;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Adds to left-out read operations their durable age: how long ago the journal first recorded
/// them, which survives a restart unlike the in-memory quarantine age.
/// </summary>
internal static class HybridEdgeBridgeDurableAgeReaderV1
{
    private const int MaximumOperations = 256;

    internal static async Task<IReadOnlyList<HybridEdgeBridgeReadQuarantineOperationV1>> AddDurableAgesAsync(
        LocalNodeDatabaseService database,
        IReadOnlyList<HybridEdgeBridgeReadQuarantineOperationV1> operations,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(operations);
        var ids = operations
            .Select(operation => operation.OperationId)
            .OfType<string>()
            .Where(id => id.Length is > 0 and <= 128)
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumOperations)
            .ToArray();
        if (ids.Length == 0)
        {
            return operations;
        }

        var createdAt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        await using (var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT operation_id, created_at_utc
                FROM hybrid_edge_command_v2_journal
                WHERE operation_id IN (SELECT value FROM json_each($ids));
                """;
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(ids));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!reader.IsDBNull(1)
                    && DateTimeOffset.TryParse(
                        reader.GetString(1),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var created))
                {
                    createdAt[reader.GetString(0)] = created;
                }
            }
        }

        // An operation without a journal row keeps a null durable age.
        return operations
            .Select(operation => operation.OperationId is { } id && createdAt.TryGetValue(id, out var created)
                ? operation with { DurableAgeSeconds = Math.Max(0L, (long)(now - created).TotalSeconds) }
                : operation)
            .ToArray();
    }
}
