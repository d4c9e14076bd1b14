using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Retires the old direct split-payment writer: its batch tables, index and triggers are dropped
/// once they hold no rows, and the retirement marker is recorded.
/// </summary>
internal static class HybridEdgeLegacyAlternatePaymentWriterRetirementMigrationV1
{
    internal const string MigrationId = HybridEdgeLegacyAlternatePaymentWriterRetirement.MigrationId;

    internal static Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        HybridEdgeMigrationCatalogSql.ReadMarkerCountAsync(connection, transaction, MigrationId, cancellationToken);

    /// <summary>
    /// Drops the retired writer's objects and records the marker. Rows in the retired tables are
    /// payment evidence, so any row refuses the retirement.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await DropRetiredObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        await HybridEdgeMigrationCatalogSql.InsertMarkerAsync(connection, transaction, MigrationId, cancellationToken)
            .ConfigureAwait(false);
        await ValidateRetiredObjectsAbsentAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// On a marked database, drops any retired object an interrupted run left behind and then
    /// requires the whole retired boundary to be gone.
    /// </summary>
    internal static async Task RepairAndValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException("The legacy alternate payment-writer retirement marker is not exact.");
        }

        await DropRetiredObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        await ValidateRetiredObjectsAbsentAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    private static async Task DropRetiredObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredTableNames)
        {
            if (await HybridEdgeMigrationCatalogSql.HasRowsAsync(connection, transaction, table, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "The legacy alternate payment-writer tables hold durable rows and cannot be retired.");
            }
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = HybridEdgeLegacyAlternatePaymentWriterRetirement.DropSchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task ValidateRetiredObjectsAbsentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var name in HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredSchemaObjectNames)
        {
            if (await HybridEdgeMigrationCatalogSql.ObjectExistsAsync(connection, transaction, name, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "The retired alternate payment-writer schema is still present after its retirement.");
            }
        }
    }
}
