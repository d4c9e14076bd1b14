/*
 * Looks up display labels (a trimmed table name plus an optional area name) for a set of table
 * sync ids in the cached, verified floor-screen bundles of the current node. The caller's business
 * and node must match the current storage scope. Up to 16 active, verified generations are read
 * newest first. For each one, a label map is reused from _tableDisplayGenerations under
 * _tableDisplayGate, or else the artifact is loaded, its board response is parsed and the
 * resulting map is cached. The loop stops as soon as every requested id has a label.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    public async Task<IReadOnlyDictionary<string, NodeTableLabel>> TryGetCommittedTableDisplayNamesAsync(
        IReadOnlySet<string> tableIds,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        var labels = new Dictionary<string, NodeTableLabel>(StringComparer.Ordinal);
        // An empty request returns an empty map before the disposal check or any storage access.
        if (tableIds.Count == 0)
        {
            return labels;
        }
        ThrowIfClosingOrDisposed();
        var scope = Protector.ResolveCurrentStorageScope();
        // A scope mismatch gives an empty result, not an error, so labels come only from the
        // storage that is currently bound.
        if (scope.BusinessId != businessId || scope.NodeId != nodeId)
        {
            return labels;
        }
        var keys = new List<(LocalNodeEdgeBundleCacheKey Key, string ActiveHash)>();
        await using (var connection = await _databaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            // The join keeps only each scope's active generation. Rows must be on branch 0 and
            // have integrity_state 'verified', and they are ordered by newest issue time with ties
            // broken by generation id. The reader columns 0 to 3 are read by position below, so
            // the select order must stay as it is.
            command.CommandText = "SELECT m.user_scope_sha256,m.role_version,m.device_id,m.generation_id\nFROM edge_runtime_state r\nJOIN edge_cache_manifests m\n  ON m.bundle_type=r.bundle_type AND m.business_id=r.business_id\n AND m.branch_id=r.branch_id AND m.user_scope_sha256=r.user_scope_sha256\n AND m.role_version=r.role_version AND m.node_id=r.node_id\n AND m.device_id=r.device_id AND m.generation_id=r.active_generation_id\nWHERE r.bundle_type=$type AND r.business_id=$business AND r.branch_id=0\n  AND r.node_id=$node AND m.integrity_state='verified'\nORDER BY m.issued_at_utc DESC,m.generation_id DESC LIMIT 16;";
            command.Parameters.AddWithValue("$type", "pos-floor-screen-read-v1");
            command.Parameters.AddWithValue("$business", businessId);
            command.Parameters.AddWithValue("$node", nodeId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The generation id from column 3 travels alongside the key as ActiveHash, for the
                // exact-match lookup and as part of the cache key.
                keys.Add((new LocalNodeEdgeBundleCacheKey(
                    "pos-floor-screen-read-v1",
                    businessId,
                    null,
                    reader.GetString(0),
                    reader.GetInt32(1),
                    reader.GetString(2)), reader.GetString(3)));
            }
        }
        foreach (var entry in keys)
        {
            var key = entry.Key;
            var activeHash = entry.ActiveHash;
            // The generation hash is an exact cache key. Reuse the display map
            // already built for this generation, rather than decrypting and
            // parsing every floor table row on every board refresh.
            var tableGenerationKey = $"{businessId}:{nodeId}:{activeHash}";
            IReadOnlyDictionary<string, NodeTableLabel>? byName;
            // Only the lookup holds the lock. Two callers can therefore both build the same
            // generation, and the later write replaces the earlier one.
            lock (_tableDisplayGate) { _tableDisplayGenerations.TryGetValue(tableGenerationKey, out byName); }
            if (byName is null)
            {
                // A missing artifact moves on to the next, older generation.
                var artifact = await TryGetExactAsync(key, activeHash, cancellationToken).ConfigureAwait(false);
                if (artifact is null)
                {
                    continue;
                }
                // Web defaults match property names such as camelCase without regard to case.
                var envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(
                    artifact.ResponseBodyUtf8.Span,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (envelope is null)
                {
                    continue;
                }
                var payload = envelope.DecodeCanonicalPayloadUtf8();
                try
                {
                    // A missing resources, data, responses, body or tables property throws and
                    // stops the whole call, and nothing is cached for that generation.
                    using var document = JsonDocument.Parse(payload);
                    var computed = new Dictionary<string, NodeTableLabel>(StringComparer.Ordinal);
                    foreach (var resource in document.RootElement.GetProperty("resources").EnumerateArray())
                    {
                        if (resource.GetProperty("name").GetString() != "responses")
                        {
                            continue;
                        }
                        foreach (var response in resource.GetProperty("data").GetProperty("responses").EnumerateArray())
                        {
                            // Only successful board responses carry table rows used here.
                            if (response.GetProperty("requestKey").GetString() != "GET /api/v1/tables/board" ||
                                response.GetProperty("status").GetInt32() != 200)
                            {
                                continue;
                            }
                            foreach (var table in response.GetProperty("body").GetProperty("tables").EnumerateArray())
                            {
                                // Rows without a syncId, with a null syncId, or with a missing,
                                // non-string or blank name are skipped.
                                if (!table.TryGetProperty("syncId", out var syncIdElement) ||
                                    syncIdElement.GetString() is not { } syncId ||
                                    !table.TryGetProperty("name", out var nameElement) ||
                                    nameElement.ValueKind != JsonValueKind.String ||
                                    nameElement.GetString() is not { } name ||
                                    string.IsNullOrWhiteSpace(name))
                                {
                                    continue;
                                }
                                // A blank or non-string areaName becomes null instead of an empty
                                // label.
                                string? areaName = table.TryGetProperty("areaName", out var areaElement) &&
                                    areaElement.ValueKind == JsonValueKind.String &&
                                    areaElement.GetString() is { } area &&
                                    !string.IsNullOrWhiteSpace(area) ? area.Trim() : null;
                                // The first row for a sync id wins. Names are trimmed, so "  T4 "
                                // is stored as "T4".
                                computed.TryAdd(syncId, new NodeTableLabel(name.Trim(), areaName));
                            }
                        }
                    }
                    byName = computed;
                    lock (_tableDisplayGate)
                    {
                        // When the cache is full, one existing entry is removed before inserting,
                        // which keeps the count at MaximumTableAdmissionGenerations or below.
                        if (_tableDisplayGenerations.Count >= MaximumTableAdmissionGenerations)
                        {
                            _tableDisplayGenerations.Remove(_tableDisplayGenerations.Keys.First());
                        }
                        _tableDisplayGenerations[tableGenerationKey] = byName;
                    }
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
            foreach (var tableId in tableIds)
            {
                // Newer generations are visited first and TryAdd keeps their labels. For ids {A,
                // B}, if the newest map has only A and the next has B, both are found.
                if (byName.TryGetValue(tableId, out var label))
                {
                    labels.TryAdd(tableId, label);
                }
            }
            // labels holds only requested ids, so equal counts mean every id has been found.
            if (labels.Count == tableIds.Count)
            {
                break;
            }
        }
        // The identity binding is checked again after all the awaits, just before the labels are
        // returned.
        Protector.EnsureCurrentIdentityBinding();
        return labels;
    }
}
