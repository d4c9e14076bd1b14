/*
 * Declares nested outcome enums for the order store and stores complimentary-item history per
 * order key. Items that carry complimentary data become entries; with none, the stored record is
 * deleted, otherwise every entry is validated and one serialized record is upserted into
 * local_node_metadata.
 */
using DraviLin.PosKernel;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    internal enum CloudRebuildDue
    {
        NotDue,
        Retired,
        WaitsForSnapshot,
    }

    private enum LocalCurrentOrderHistoryApplyOutcome
    {
        Applied,
        Replayed,
        SkippedOlder,
        Deferred,
        Conflict,
    }

    /// <summary>
    /// Uses the caller's connection and transaction, so the delete or upsert commits or rolls back
    /// with the rest of that transaction.
    /// </summary>
    private static async System.Threading.Tasks.Task RecordComplimentaryHistoryCoreAsync(SqliteConnection connection, SqliteTransaction transaction, LocalCurrentOrderKey key, System.Collections.Immutable.ImmutableArray<LocalCurrentOrderItemFact> items, CancellationToken cancellationToken)
    {
        ComplimentaryEntry[] entries = items.Where(item => item.Complimentary is not null).Select(item => new ComplimentaryEntry(item.OrderItemStableSyncId, item.Complimentary!)).ToArray();
        // If the order no longer has complimentary items, its stored record is removed instead of
        // being overwritten with an empty list.
        if (entries.Length == 0)
        {
            await DeleteComplimentaryAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Every entry is checked before the command is built, so nothing is written until all
        // entries have been validated.
        foreach (var entry in entries)
        {
            ValidateComplimentary(entry.Complimentary);
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On a key conflict the existing value and timestamp are replaced, which leaves one latest
        // record per order key.
        command.CommandText = @"INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;";
        AddParameter(command, "$key", ComplimentaryMetadataKey(key));
        // All entries go into a single record, so each call replaces the whole complimentary set
        // for the order.
        AddParameter(command, "$value", JsonSerializer.Serialize(new ComplimentaryRecord(entries), ComplimentaryJsonOptions));
        AddParameter(command, "$now", FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
