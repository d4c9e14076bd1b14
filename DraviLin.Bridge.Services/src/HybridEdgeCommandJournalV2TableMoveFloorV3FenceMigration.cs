using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Fences the V2 journal with the table-move floor-v3 descriptors. Later fence steps rewrite the fence-pin triggers, so an applied step is proven by its marker and by both fence-pin triggers being installed.
/// </summary>
internal static class HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
{
    internal const string MigrationId = "20260812_0079_hybrid_edge_table_move_floor_v3_fence";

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
                _ => throw new InvalidDataException("The table-move floor-v3 fence migration marker is ambiguous.")
            };
    }

    /// <summary>
    /// Throws unless the marker is recorded once and both fence-pin triggers exist.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (!await IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false) ||
            (await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false)).Count != 2)
        {
            throw new InvalidDataException("The table-move floor-v3 fence migration is not applied.");
        }
    }
}
