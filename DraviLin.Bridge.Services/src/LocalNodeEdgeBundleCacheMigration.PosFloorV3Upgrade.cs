using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task UpgradePosFloorV3BundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Both flags are captured before anything changes so the finally blocks can put back the
        // connection's own settings, whatever they were.
        bool foreignKeysEnabled = await ReadPragmaFlagAsync(
            connection,
            "foreign_keys",
            cancellationToken).ConfigureAwait(false);
        bool legacyAlterTableEnabled = await ReadPragmaFlagAsync(
            connection,
            "legacy_alter_table",
            cancellationToken).ConfigureAwait(false);

        try
        {
            await SetPragmaFlagAsync(
                connection,
                "foreign_keys",
                enabled: false,
                cancellationToken).ConfigureAwait(false);
            await SetPragmaFlagAsync(
                connection,
                "legacy_alter_table",
                enabled: true,
                cancellationToken).ConfigureAwait(false);
            await RebuildPosFloorV3BundleCacheAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The nested finally still restores foreign_keys if restoring legacy_alter_table
            // throws. CancellationToken.None lets restoration run even after cancellation.
            try
            {
                await SetPragmaFlagAsync(
                    connection,
                    "legacy_alter_table",
                    legacyAlterTableEnabled,
                    CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await SetPragmaFlagAsync(
                    connection,
                    "foreign_keys",
                    foreignKeysEnabled,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private static string ExpandPosFloorV3BundleType(string sql)
    {
        // Throws rather than returning the SQL unchanged, so a schema without the V2 marker is not
        // rebuilt without V3.
        if (!sql.Contains("'pos-floor-v2'", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The current edge-cache schema is missing POS floor V2.");
        }

        // Every occurrence is widened. For example, "IN ('pos-floor-v1', 'pos-floor-v2')" becomes
        // "IN ('pos-floor-v1', 'pos-floor-v2',\n 'pos-floor-v3')".
        return sql.Replace(
            "'pos-floor-v2'",
            "'pos-floor-v2',\n                    'pos-floor-v3'",
            StringComparison.Ordinal);
    }

    private static async Task RenamePosFloorV3GenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (string tableName in GenerationTableNames)
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $"ALTER TABLE {tableName} RENAME TO {tableName}{PosFloorV3MigrationSuffix};",
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task DropPosFloorV3GenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Walks GenerationTableNames backwards, the reverse of the order used for renaming.
        for (int index = GenerationTableNames.Length - 1; index >= 0; index--)
        {
            string tableName = GenerationTableNames[index];
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $"DROP TABLE {tableName}{PosFloorV3MigrationSuffix};",
                cancellationToken).ConfigureAwait(false);
        }
    }
}
