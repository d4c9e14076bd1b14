using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates, writes and reads the immutable current-user permission set stored with each V2
/// command. The JSON is the canonical array whose SHA-256 the journal row carries.
/// </summary>
internal static class HybridEdgeCommandJournalV2PermissionEvidenceMigration
{
    internal const string TableName = "hybrid_edge_command_v2_permission_evidence";
    internal const string ImmutableTriggerName = $"trg_{TableName}_immutable";

    private const string TableSql =
        """
        CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_permission_evidence (
            operation_id TEXT NOT NULL PRIMARY KEY,
            required_user_permissions_json TEXT NOT NULL
                CHECK (json_valid(required_user_permissions_json)
                    AND json_type(required_user_permissions_json) = 'array'
                    AND json_array_length(required_user_permissions_json) BETWEEN 1 AND 2),
            required_user_permissions_sha256 TEXT NOT NULL
                CHECK (length(required_user_permissions_sha256) = 64
                    AND required_user_permissions_sha256 =
                        lower(required_user_permissions_sha256)
                    AND required_user_permissions_sha256 NOT GLOB '*[^0-9a-f]*'),
            created_at_utc TEXT NOT NULL,
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_journal(operation_id)
                ON DELETE CASCADE
        ) STRICT;
        """;

    private const string ImmutableTriggerSql =
        """
        CREATE TRIGGER IF NOT EXISTS trg_hybrid_edge_command_v2_permission_evidence_immutable
        BEFORE UPDATE ON hybrid_edge_command_v2_permission_evidence
        BEGIN
            SELECT RAISE(ROLLBACK, 'command permission evidence is immutable');
        END;
        """;

    internal static IEnumerable<string> CurrentSchemaObjectSql => [TableSql, ImmutableTriggerSql];

    internal static async Task InsertAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        ImmutableArray<string> requiredUserPermissions,
        string requiredUserPermissionsSha256,
        string createdAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The hash must be the hash of exactly this array, so a reader can prove the pair.
        if (!HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(requiredUserPermissionsSha256)
            || !string.Equals(
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredUserPermissions),
                requiredUserPermissionsSha256,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("The command permission evidence is invalid.");
        }
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO hybrid_edge_command_v2_permission_evidence (
                operation_id,
                required_user_permissions_json,
                required_user_permissions_sha256,
                created_at_utc)
            VALUES ($operationId, $json, $sha256, $createdAtUtc);
            """;
        command.Parameters.AddWithValue("$operationId", operationId);
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(requiredUserPermissions));
        command.Parameters.AddWithValue("$sha256", requiredUserPermissionsSha256);
        command.Parameters.AddWithValue("$createdAtUtc", createdAtUtc);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses stored permission JSON. It must be the canonical serialization, hash to the stored
    /// SHA-256 and be an exact set for the descriptor; anything else throws InvalidDataException.
    /// </summary>
    internal static ImmutableArray<string> ParsePermissions(
        HybridEdgePosCommandDescriptorV2 descriptor,
        string requiredUserPermissionsJson,
        string requiredUserPermissionsSha256)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ImmutableArray<string> permissions;
        try
        {
            string[]? parsed = JsonSerializer.Deserialize<string[]>(requiredUserPermissionsJson);
            if (parsed is null || parsed.Any(static permission => permission is null))
            {
                throw new InvalidDataException("The stored command permission set is invalid.");
            }
            permissions = [.. parsed];
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The stored command permission set is not valid JSON.", exception);
        }
        if (permissions.IsDefaultOrEmpty
            || !string.Equals(
                JsonSerializer.Serialize(permissions),
                requiredUserPermissionsJson,
                StringComparison.Ordinal)
            || !HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(requiredUserPermissionsSha256)
            || !HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions),
                requiredUserPermissionsSha256))
        {
            throw new InvalidDataException("The stored command permission evidence does not match.");
        }
        return HybridEdgeRequiredUserPermissionsV2.RequireExact(
            descriptor,
            permissions,
            allowDescriptorDefault: false);
    }
}
