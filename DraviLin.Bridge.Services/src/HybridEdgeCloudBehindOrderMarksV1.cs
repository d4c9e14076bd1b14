using System.Collections.Concurrent;
using System.Globalization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Orders whose cloud copy is known to be ahead of the local copy. While an order is marked, local
/// writes to it wait for the newer version. Marks are kept durably, so a restart does not forget
/// them, and each mark is held at most MaximumHold: a mark the local copy never catches up with
/// (a phantom) is lowered then and counted.
/// </summary>
internal sealed class HybridEdgeCloudBehindOrderMarksV1
{
    internal const string TableName = "hybrid_edge_cloud_behind_marks_v1";
    internal static readonly TimeSpan MaximumHold = TimeSpan.FromMinutes(2);
    internal const string AppliedReleaseReason = "cloud_copy_applied";
    internal const string PhantomReleaseReason = "hold_expired";

    internal const string CreateTableSql = """
        CREATE TABLE IF NOT EXISTS hybrid_edge_cloud_behind_marks_v1 (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            order_stable_sync_id TEXT NOT NULL CHECK (length(order_stable_sync_id) BETWEEN 1 AND 64),
            target_version INTEGER NOT NULL CHECK (target_version > 0),
            held_since_utc TEXT NOT NULL,
            PRIMARY KEY (business_id, node_id, order_stable_sync_id)
        );
        """;

    private readonly LocalNodeDatabaseService _database;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<LocalCurrentOrderKey, Mark> _marks = new();
    private readonly ConcurrentDictionary<LocalCurrentOrderKey, Release> _released = new();
    private long _phantomLowered;

    public HybridEdgeCloudBehindOrderMarksV1(LocalNodeDatabaseService database, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// How many marks were lowered without the local copy catching up.
    /// </summary>
    internal long PhantomLowered => Interlocked.Read(ref _phantomLowered);

    /// <summary>
    /// Reads the durable marks into memory (their table is part of the current schema).
    /// </summary>
    internal async Task LoadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (var create = connection.CreateCommand())
        {
            create.CommandText = CreateTableSql;
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Marks whose hold ran out while the node was down are lowered here for good.
        await using (var purge = connection.CreateCommand())
        {
            purge.CommandText = "DELETE FROM " + TableName + " WHERE held_since_utc < $cutoff;";
            purge.Parameters.AddWithValue("$cutoff", FormatUtc(_time.GetUtcNow() - MaximumHold));
            await purge.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var select = connection.CreateCommand();
        select.CommandText =
            "SELECT business_id, node_id, order_stable_sync_id, target_version, held_since_utc FROM " + TableName + ";";
        await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (DateTimeOffset.TryParse(
                    reader.GetString(4),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var heldSince))
            {
                _marks[new LocalCurrentOrderKey(reader.GetInt32(0), reader.GetString(1), reader.GetString(2))] =
                    new Mark(reader.GetInt64(3), heldSince);
            }
        }
    }

    /// <summary>
    /// A cloud bundle shows the order at bundleVersion, ahead of the local copy. The order is
    /// marked (or its mark raised to the newer version); a version not above the current mark is
    /// ignored. A version its released mark already reached is not marked again: cleared when the
    /// applied copy reached it, dropped when the mark was lowered as a phantom.
    /// </summary>
    internal async Task<HybridEdgeCloudBehindFloorOutcomeV1> SignalFloorCandidateAsync(
        LocalCurrentOrderKey key,
        long bundleVersion,
        CancellationToken cancellationToken)
    {
        if (bundleVersion <= 0)
        {
            return HybridEdgeCloudBehindFloorOutcomeV1.Ignored;
        }

        var now = _time.GetUtcNow();
        var existing = ReadLiveMark(key, now);
        if (existing is not null && existing.TargetVersion >= bundleVersion)
        {
            return HybridEdgeCloudBehindFloorOutcomeV1.Ignored;
        }

        if (existing is null && _released.TryGetValue(key, out var released) && released.TargetVersion >= bundleVersion)
        {
            return released.Reason == AppliedReleaseReason
                ? HybridEdgeCloudBehindFloorOutcomeV1.Cleared
                : HybridEdgeCloudBehindFloorOutcomeV1.Dropped;
        }

        var mark = new Mark(bundleVersion, now);
        await using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var upsert = connection.CreateCommand())
        {
            upsert.CommandText =
                CreateTableSql +
                "INSERT INTO " + TableName + " (business_id, node_id, order_stable_sync_id, target_version, held_since_utc) " +
                "VALUES ($businessId, $nodeId, $orderId, $targetVersion, $heldSince) " +
                "ON CONFLICT (business_id, node_id, order_stable_sync_id) DO UPDATE SET " +
                "target_version = excluded.target_version, held_since_utc = excluded.held_since_utc;";
            upsert.Parameters.AddWithValue("$businessId", key.BusinessId);
            upsert.Parameters.AddWithValue("$nodeId", key.NodeId);
            upsert.Parameters.AddWithValue("$orderId", key.OrderStableSyncId);
            upsert.Parameters.AddWithValue("$targetVersion", bundleVersion);
            upsert.Parameters.AddWithValue("$heldSince", FormatUtc(now));
            await upsert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        _marks[key] = mark;
        _released.TryRemove(key, out _);
        return existing is null ? HybridEdgeCloudBehindFloorOutcomeV1.Marked : HybridEdgeCloudBehindFloorOutcomeV1.Updated;
    }

    /// <summary>
    /// The cloud answers again after a silence: marks held through the outage get a fresh hold, so
    /// the cloud has time to deliver the newer versions before they are lowered.
    /// </summary>
    internal void EndSilence()
    {
        var now = _time.GetUtcNow();
        foreach (var (key, mark) in _marks)
        {
            _marks.TryUpdate(key, mark with { HeldSinceUtc = now }, mark);
        }
    }

    /// <summary>
    /// The local copy now holds the cloud's copy at appliedVersion: a mark it reached is released
    /// (its durable row deleted) with the applied reason. True when a mark was released.
    /// </summary>
    internal async Task<bool> ReleaseAppliedAsync(
        LocalCurrentOrderKey key,
        long appliedVersion,
        CancellationToken cancellationToken)
    {
        if (ReadLiveMark(key, _time.GetUtcNow()) is not { } mark || appliedVersion < mark.TargetVersion)
        {
            return false;
        }

        await using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var delete = connection.CreateCommand())
        {
            delete.CommandText =
                "DELETE FROM " + TableName + " WHERE business_id = $businessId AND node_id = $nodeId " +
                "AND order_stable_sync_id = $orderId AND target_version <= $appliedVersion;";
            delete.Parameters.AddWithValue("$businessId", key.BusinessId);
            delete.Parameters.AddWithValue("$nodeId", key.NodeId);
            delete.Parameters.AddWithValue("$orderId", key.OrderStableSyncId);
            delete.Parameters.AddWithValue("$appliedVersion", appliedVersion);
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_marks.TryRemove(new KeyValuePair<LocalCurrentOrderKey, Mark>(key, mark)))
        {
            return false;
        }

        _released[key] = new Release(mark.TargetVersion, AppliedReleaseReason);
        return true;
    }

    /// <summary>
    /// The order's current cloud-behind state: "behind" while it carries a live mark, "released"
    /// with the reason once its last mark was released, or null when it was never marked.
    /// </summary>
    internal HybridEdgeCloudBehindViewV1? ReadView(LocalCurrentOrderKey key)
    {
        var now = _time.GetUtcNow();
        var mark = ReadLiveMark(key, now);
        if (mark is null)
        {
            return _released.TryGetValue(key, out var released)
                ? new HybridEdgeCloudBehindViewV1("released", released.TargetVersion, null, released.Reason)
                : null;
        }

        return new HybridEdgeCloudBehindViewV1(
            "behind",
            mark.TargetVersion,
            (long)Math.Max(0, (mark.HeldSinceUtc + MaximumHold - now).TotalMilliseconds),
            null);
    }

    private Mark? ReadLiveMark(LocalCurrentOrderKey key, DateTimeOffset now)
    {
        if (!_marks.TryGetValue(key, out var mark))
        {
            return null;
        }

        if (now - mark.HeldSinceUtc < MaximumHold)
        {
            return mark;
        }

        // Held too long without the local copy catching up: lowered as a phantom. The durable row
        // goes at the next load.
        if (_marks.TryRemove(new KeyValuePair<LocalCurrentOrderKey, Mark>(key, mark)))
        {
            Interlocked.Increment(ref _phantomLowered);
            _released[key] = new Release(mark.TargetVersion, PhantomReleaseReason);
        }

        return null;
    }

    private static string FormatUtc(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private sealed record Mark(long TargetVersion, DateTimeOffset HeldSinceUtc);

    private sealed record Release(long TargetVersion, string Reason);
}
