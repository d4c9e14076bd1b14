using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Fences order-create commands with their identity pins. Once recorded, both fence-pin triggers must be installed; later fence steps may rewrite their text.
/// </summary>
internal static class HybridEdgeCommandJournalV2OrderCreateIdentityPinFenceMigration
{
    internal const string MigrationId = "20260809_0076_hybrid_edge_order_create_identity_pin_fence";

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
                _ => throw new InvalidDataException("The order-create identity-pin fence migration marker is ambiguous.")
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
            throw new InvalidDataException("The order-create identity-pin fence migration is not applied.");
        }
    }
}
