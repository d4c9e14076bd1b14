/*
 * Stores, per business, node and cash shift, the highest local sequence whose cash movements are
 * superseded, as a row in local_node_metadata, and builds a SQL predicate that keeps only
 * movements above that mark. WriteAsync sets the mark inside the caller's transaction; the
 * predicate reads it back through a subquery.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One monotonic/idempotent DB anchor for the singleton current cash-shift
/// compensation stream identity.
/// </summary>
internal static class HybridEdgeLocalCurrentCashCompensationAnchorV1
{
    private const string KeyPrefix = "hybrid-edge.local-current-cash.superseded-through.v1:";

    internal static string Key(int businessId, string nodeId, string cashShiftStableSyncId) =>
        KeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + nodeId + ":" + cashShiftStableSyncId;

    /// <summary>
    /// The arguments are spliced into the SQL text as column expressions, not bound as parameters,
    /// and the key concatenated in SQL must match Key. A missing anchor counts as 0, so sequence 7
    /// is live with no row, live above anchor 5, and hidden at anchor 7.
    /// </summary>
    internal static string LiveMovementPredicate(string localSequence, string businessId, string nodeId, string cashShiftStableSyncId) => $"{localSequence} > COALESCE((\n    SELECT CAST(anchor.value AS INTEGER) FROM local_node_metadata AS anchor\n    WHERE anchor.key = '{KeyPrefix}' || {businessId} || ':' ||\n          {nodeId} || ':' || {cashShiftStableSyncId}), 0)";

    internal static string LiveMovementPredicate(string alias) =>
        LiveMovementPredicate(alias + ".local_sequence", alias + ".business_id", alias + ".node_id", alias + ".cash_shift_stable_sync_id");

    internal static async Task WriteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        long supersededThroughLocalSequence,
        string updatedAtUtc,
        CancellationToken cancellationToken)
    {
        // Zero or below is rejected because 0 is already the predicate's default.
        if (supersededThroughLocalSequence <= 0)
            throw new InvalidDataException("The cash compensation anchor is invalid.");

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // The conflict WHERE only raises the stored value, so writing 5 over 8 leaves 8 and
        // repeating 8 changes nothing.
        cmd.CommandText = "INSERT INTO local_node_metadata (key, value, updated_at_utc)\nVALUES ($key, $value, $updatedAtUtc)\nON CONFLICT (key) DO UPDATE SET\n    value = excluded.value,\n    updated_at_utc = excluded.updated_at_utc\nWHERE CAST(local_node_metadata.value AS INTEGER) < CAST(excluded.value AS INTEGER);";
        cmd.Parameters.AddWithValue("$key", Key(businessId, nodeId, cashShiftStableSyncId));
        cmd.Parameters.AddWithValue("$value", supersededThroughLocalSequence.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$updatedAtUtc", updatedAtUtc);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
