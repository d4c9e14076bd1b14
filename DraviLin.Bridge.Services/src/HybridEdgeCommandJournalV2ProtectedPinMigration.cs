using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Adds the protected-pin table of the V2 journal. Its marker and the table must agree: both present or both absent.
/// </summary>
internal static class HybridEdgeCommandJournalV2ProtectedPinMigration
{
    internal const string MigrationId = "20260804_0071_hybrid_edge_v2_protected_pins";

    /// <summary>
    /// True when the marker is recorded once; a repeated marker is ambiguous and throws.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return await HybridEdgeMigrationCatalogSql.ReadMarkerCountAsync(connection, transaction, MigrationId, cancellationToken)
                .ConfigureAwait(false) switch
            {
                0 => false,
                1 => true,
                _ => throw new InvalidDataException("The V2 protected-pin migration marker is ambiguous.")
            };
    }

    /// <summary>
    /// Successor fence steps read the protected-pin table, so they require the marker and the
    /// table to agree before they run.
    /// </summary>
    internal static async Task ValidateSuccessorPrerequisitesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var applied = await IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        var tablePresent = await HybridEdgeMigrationCatalogSql.ObjectExistsAsync(
                connection,
                transaction!,
                "hybrid_edge_command_v2_protected_pins",
                cancellationToken)
            .ConfigureAwait(false);
        if (applied != tablePresent)
        {
            throw new InvalidDataException("The V2 protected-pin marker and table do not agree.");
        }
    }
}
