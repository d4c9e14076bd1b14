using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The earlier retirement of the legacy per-order cash tender table, the predecessor of the
/// alternate payment-writer retirement. Once its marker is recorded the table must be gone.
/// </summary>
internal static class HybridEdgeLegacyOrderCashTenderRetirementMigrationV1
{
    internal const string MigrationId = "20260826_0113_legacy_order_cash_tender_retirement_v1";
    internal const string RetiredTableName = "hybrid_edge_order_cash_tenders";

    internal static Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        HybridEdgeMigrationCatalogSql.ReadMarkerCountAsync(connection, transaction, MigrationId, cancellationToken);

    /// <summary>
    /// Requires the marker exactly once and the retired table absent.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1 ||
            await HybridEdgeMigrationCatalogSql.ObjectExistsAsync(connection, transaction, RetiredTableName, cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidDataException("The legacy order cash tender retirement is not applied exactly.");
        }
    }
}
