/*
 * Verifies stored aggregate overlay rows and gathers the inventory evidence that reads depend on.
 * ReadEntry first checks a row's plain fields, then looks in a verified-entry cache keyed by
 * aggregate scope, operation and a row fingerprint. On a miss it checks the protected blob's hash,
 * unprotects it, and checks the plaintext hash and canonical form before caching the entry. The
 * purchase, protected-command and inventory readers run SQL inside a caller's transaction and
 * throw InvalidOverlay for any row that fails a shape or cross-field check. The snapshot helpers
 * open a connection and a deferred transaction, run the evidence reads and the caller's callback
 * on it, and commit only after both succeed.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Turns the current reader row into a verified overlay entry. Columns 0 to 13 fill the
    /// protection context, column 14 must equal the protector's key ID, column 15 is the protected
    /// payload hash, and the blob is read by column name. The same context object is handed to the
    /// protector's Unprotect call. Any bad field, hash or payload throws InvalidOverlay.
    /// </summary>
    private HybridEdgeAggregateOverlayEntryV2 ReadEntry(
        SqliteDataReader reader,
        string transportState)
    {
        var context = new HybridEdgeAggregateOverlayProtectionContextV2(
            reader.GetString(0), reader.GetString(1), reader.GetInt64(2),
            reader.GetInt32(3), reader.GetString(4), reader.GetString(5),
            reader.GetString(6), reader.GetString(7), reader.GetInt64(8),
            reader.GetInt64(9), reader.GetString(10), reader.GetString(11),
            reader.GetString(12), reader.GetString(13));
        // Shape checks run before any crypto or cache work. The version pair must step by exactly
        // one, so previous 4 needs resulting 5. Excluding long.MaxValue as the previous version
        // keeps the +1L from overflowing.
        if (!IsCanonicalGuid(context.OperationId)
            || !IsBounded(context.ReceiptId, MaximumActiveInventoryCanonicalizationOperations)
            || context.LocalSequence <= 0
            || context.BusinessId <= 0
            || !IsBounded(context.NodeId, MaximumActiveInventoryCanonicalizationOperations)
            || !IsBounded(context.AggregateType, 64)
            || !IsBounded(context.AggregateId, MaximumActiveInventoryCanonicalizationOperations)
            || !IsBounded(context.CommandType, MaximumActiveInventoryCanonicalizationOperations)
            || context.PreviousAggregateVersion < 0
            || context.PreviousAggregateVersion >= long.MaxValue
            || context.ResultingAggregateVersion
                != context.PreviousAggregateVersion + 1L
            || !IsSha256(context.CommandSha256)
            || !IsSha256(context.ResultSha256)
            || !IsBounded(context.PayloadKind, MaximumActiveInventoryCanonicalizationOperations)
            || !IsSha256(context.PayloadSha256)
            || !string.Equals(reader.GetString(14), _protector.KeyId, StringComparison.Ordinal))
        {
            throw InvalidOverlay();
        }

        // The fingerprint covers the stored row plus the protector key ID and
        // transport state, so a key change cannot reuse an older verification.
        var evidenceFingerprint = HybridEdgeSqlEvidenceFingerprint.Create(
            Enumerable.Range(0, 17).Select(reader.GetValue),
            "aggregate-overlay-entry-v2",
            _protector.KeyId,
            transportState);
        // The key combines the aggregate scope, the operation ID and the first fingerprint part. A
        // changed row, key ID or transport state therefore misses the cache and goes through full
        // verification again.
        var cacheKey = new HybridEdgeVerifiedEvidenceReadCache<
                HybridEdgeAggregateOverlayEntryV2>.Key(
            HybridEdgeVerifiedEvidenceReadCache<HybridEdgeAggregateOverlayEntryV2>.CreateScope(
                context.BusinessId,
                context.NodeId,
                context.AggregateType,
                context.AggregateId),
            context.OperationId,
            evidenceFingerprint.Item1);
        // A cache hit returns before the timer starts, so only misses are recorded under
        // evidence.overlay.
        if (_verifiedOverlayEntries.TryGet(cacheKey, out var cached))
        {
            return cached;
        }

        var overlayTimer = Stopwatch.GetTimestamp();
        byte[] protectedPayload = [];
        byte[] payload = [];
        try
        {
            // The blob is read by name and cast to byte[]. A NULL column comes back as DBNull, so
            // the cast fails with InvalidCastException rather than InvalidOverlay.
            protectedPayload =
                (byte[])reader["protected_payload_blob"];
            payload = UnprotectAndVerify(
                protectedPayload,
                context,
                reader.GetString(15),
                context.PayloadSha256);
            // Matching the hash is not enough: the plaintext must also pass the canonical-form
            // check against the same hash before an entry is built.
            ValidateCanonicalPayload(payload, context.PayloadSha256);
            var verified = new HybridEdgeAggregateOverlayEntryV2(
                context.OperationId, context.ReceiptId, context.LocalSequence,
                context.BusinessId, context.NodeId, context.AggregateType,
                context.AggregateId, context.CommandType,
                context.PreviousAggregateVersion,
                context.ResultingAggregateVersion, context.CommandSha256,
                context.ResultSha256, context.PayloadKind, context.PayloadSha256,
                transportState, payload);
            // Only fully verified entries reach the cache. The second fingerprint part is stored
            // with the entry.
            _verifiedOverlayEntries.Remember(
                cacheKey,
                verified,
                evidenceFingerprint.Item2);
            return verified;
        }
        finally
        {
            // This runs on every path after a cache miss, including throws. It wipes both buffers
            // and, when a request phase collector is active, adds the elapsed milliseconds to it.
            CryptographicOperations.ZeroMemory(protectedPayload);
            CryptographicOperations.ZeroMemory(payload);
            LocalNodeRequestPhases.Current?.Add(
                "evidence.overlay",
                Stopwatch.GetElapsedTime(overlayTimer).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Verifies in two stages. First, the protected bytes must be non-empty, within the size limit
    /// and match the stored protected hash before Unprotect is tried. Second, the plaintext must
    /// match the expected payload hash. A plaintext that fails is wiped before the throw.
    /// Protection exceptions are rethrown as InvalidOverlay with the original exception passed
    /// along.
    /// </summary>
    private byte[] UnprotectAndVerify(
        byte[] protectedPayload,
        HybridEdgeAggregateOverlayProtectionContextV2 context,
        string protectedPayloadSha,
        string payloadSha)
    {
        if (protectedPayload.Length is 0 or > 1052672
            || !FixedSha(Sha(protectedPayload), protectedPayloadSha))
        {
            throw InvalidOverlay();
        }
        try
        {
            var payload = _protector.Unprotect(protectedPayload, context);
            if (!FixedSha(Sha(payload), payloadSha))
            {
                CryptographicOperations.ZeroMemory(payload);
                throw InvalidOverlay();
            }
            return payload;
        }
        catch (HybridEdgeAggregateOverlayProtectionExceptionV2 exception)
        {
            throw InvalidOverlay(exception);
        }
    }

    /// <summary>
    /// Loads the journal command for each given overlay entry, joined to its permission evidence,
    /// and returns the commands keyed by operation ID. There must be exactly one row per entry: a
    /// missing, unexpected or repeated operation throws InvalidOverlay. Duplicate operation IDs in
    /// entries make ToDictionary throw before any query runs.
    /// </summary>
    private async Task<IReadOnlyDictionary<string,
            HybridEdgeTypedPosCommandV2>>
        ReadExactProtectedCommandsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
            CancellationToken cancellationToken)
    {
        var expected = entries.ToDictionary(
            entry => entry.OperationId,
            StringComparer.Ordinal);
        var result = new Dictionary<string, HybridEdgeTypedPosCommandV2>(
            StringComparer.Ordinal);
        // Operation IDs are queried in chunks of MaximumActiveInventoryCanonicalizationOperations.
        // Each chunk gets its own command, so parameter names restart at $operation0.
        foreach (var chunk in entries.Chunk(
                     MaximumActiveInventoryCanonicalizationOperations))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Select is lazy here. The parameters are added only when string.Join enumerates names
            // while building CommandText, which happens before the command executes.
            var names = chunk.Select((entry, index) =>
            {
                var name = "$operation" + index.ToString();
                command.Parameters.AddWithValue(name, entry.OperationId);
                return name;
            });
            command.CommandText = """
SELECT j.operation_id, j.receipt_id, j.local_sequence,
       j.business_id, j.branch_id, j.node_id, j.device_id,
       j.user_id, j.aggregate_type, j.aggregate_id,
       j.command_type, j.expected_aggregate_version,
       j.idempotency_key, j.command_sha256,
       j.command_payload_sha256, j.permission_lease_id,
       j.fencing_epoch, j.capability_token_sha256,
       j.cloud_bridge_device_id, j.bridge_token_id,
       j.parent_principal_lease_id,
       p.required_user_permissions_sha256,
       j.command_protection_key_id,
       j.protected_command_sha256,
       j.protected_command_blob, j.transport_state
FROM hybrid_edge_command_v2_journal AS j
INNER JOIN hybrid_edge_command_v2_permission_evidence AS p
  ON p.operation_id = j.operation_id WHERE j.operation_id IN (
""" + string.Join(",", names) + ") ORDER BY j.local_sequence;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Each row must have exactly 26 columns, with branch_id (column 4) NULL and every
                // other column non-NULL.
                if (reader.FieldCount != 26
                    || !reader.IsDBNull(4)
                    || Enumerable.Range(0, 26).Any(
                        index => index != 4 && reader.IsDBNull(index)))
                {
                    throw InvalidOverlay();
                }
                var row = Enumerable.Range(0, reader.FieldCount)
                    .Select(reader.GetValue).ToArray();
                // The row's operation ID must be one that was requested. TryAdd rejects a second
                // row for the same operation, such as one produced by more than one
                // permission-evidence match in the join.
                if (!expected.TryGetValue((string)row[0], out var entry)
                    || !result.TryAdd(entry.OperationId,
                        ReadExactProtectedCommandRow(row, entry)))
                {
                    throw InvalidOverlay();
                }
            }
        }
        // After all chunks, counts and keys must match exactly, so an entry with no journal row is
        // rejected too.
        if (result.Count != entries.Count
            || entries.Any(entry => !result.ContainsKey(entry.OperationId)))
        {
            throw InvalidOverlay();
        }
        return result;
    }

    /// <summary>
    /// Reads one overlay by operation ID and requires its stored state to equal expectedState. It
    /// then cross-checks the purchase-document posting payload against the row's business,
    /// document, operation, versions and hashes. Only after that does it return the posting's
    /// effects hash.
    /// </summary>
    internal async Task<string> ReadPurchaseInclusionEffectAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string expectedState,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT o.operation_id, o.receipt_id, o.local_sequence,
       o.business_id, o.node_id, o.aggregate_type, o.aggregate_id,
       o.command_type, o.previous_aggregate_version, o.resulting_aggregate_version,
       o.command_sha256, o.result_sha256, o.payload_kind, o.payload_sha256,
       o.protection_key_id, o.protected_payload_sha256, o.protected_payload_blob, o.state
FROM hybrid_edge_aggregate_overlays AS o
WHERE o.operation_id = $operationId;
""";
        command.Parameters.AddWithValue("$operationId", operationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // No row and a row in a different state both throw InvalidOverlay.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || reader.GetString(17) != expectedState)
        {
            throw InvalidOverlay();
        }
        // ReadEntry is given the transport state "acked" here, which becomes part of the
        // fingerprint and of the built entry.
        var entry = ReadEntry(reader, "acked");
        // A second row for the same operation ID is rejected. So is any overlay that is not a
        // purchase-document post with the posting payload kind.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || entry.AggregateType != "purchase-document"
            || entry.CommandType != "purchase-document.post"
            || entry.PayloadKind != "purchase-document-posting-v1")
        {
            throw InvalidOverlay();
        }
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var overlay = HybridEdgePurchaseDocumentPostingOverlayV1.Parse(payload);
            // Every parsed field must agree with the verified row. For example, previous revision
            // 7 requires stored versions 7 and 8, and the recomputed canonical result hash must
            // equal result_sha256.
            if (overlay.BusinessId != entry.BusinessId
                || overlay.DocumentId.ToString("D") != entry.AggregateId
                || overlay.Calculation.PostingId.ToString("D") != entry.OperationId
                || overlay.PreviousRevision != entry.PreviousAggregateVersion
                || overlay.PreviousRevision + 1L != entry.ResultingAggregateVersion
                || overlay.CommandSha256 != entry.CommandSha256
                || overlay.GetCanonicalResult().Sha256 != entry.ResultSha256)
            {
                throw InvalidOverlay();
            }
            // A posting without an effects hash counts as invalid instead of returning null.
            return overlay.Calculation.EffectsSha256 ?? throw InvalidOverlay();
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Opens a connection with a deferred transaction, runs the callback on it, and commits only if
    /// the callback returns. If the callback throws, the transaction is disposed uncommitted, which
    /// Microsoft.Data.Sqlite rolls back.
    /// </summary>
    internal async Task<T> WithInventorySnapshotAsync<T>(
        Func<SqliteConnection, SqliteTransaction, Task<T>> read,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(true);
        var result = await read(connection, transaction);
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Follows the same pattern, but reads the inventory evidence first inside the same
    /// transaction. The callback therefore sees evidence and data from one transaction.
    /// </summary>
    internal async Task<T> WithInventoryReadSnapshotAsync<T>(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        HybridEdgeCommandDispatchResponseVerifierV2 verifier,
        Func<SqliteConnection, SqliteTransaction,
            HybridEdgeInventoryReadEvidenceV1,
            Task<T>> read,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(true);
        var evidence = await ReadInventoryEvidenceAsync(
            connection, transaction, catalog, verifier, cancellationToken);
        var result = await read(connection, transaction, evidence);
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Adds lifecycle evidence for catalog operations not yet present in existing. For each new
    /// (parent operation, order item) pair, it requires complete claim bundles and collects that
    /// item's order-item-inventory entries older than the newest existing entry. It then validates
    /// all collected entries together and returns old plus new evidence ordered by local sequence.
    /// </summary>
    internal async Task<ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2>>
        ReadCanonicalInventoryPrebaseEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
            ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2> existing,
            HybridEdgeCommandDispatchResponseVerifierV2 verifier,
            CancellationToken cancellationToken)
    {
        var known = existing.Select(value => (value.Entry.OperationId,
            value.Entry.AggregateId)).ToHashSet();
        var entries = new List<HybridEdgeAggregateOverlayEntryV2>();
        // existing must be non-empty, because Max over an empty sequence throws. Only entries
        // strictly below this value are taken: with existing sequences 10, 12 and 15, a new entry
        // at 15 is excluded.
        var maximumSequence = existing.Max(value => value.Entry.LocalSequence);
        foreach (var member in catalog.CanonicalOperations)
        {
            if (known.Contains((member.ParentOperationStableSyncId,
                    member.OrderItemStableSyncId)))
            {
                continue;
            }
            await RequireCompleteClaimBundlesAsync(connection, transaction,
                catalog.Scope.BusinessId, catalog.Scope.NodeId,
                "order-item-inventory", member.OrderItemStableSyncId,
                cancellationToken);
            entries.AddRange((await ReadProjectionScopeAsync(connection,
                    transaction, catalog.Scope.BusinessId,
                    catalog.Scope.NodeId, "order-item-inventory",
                    member.OrderItemStableSyncId, cancellationToken,
                    includeBounded: true,
                    parentOperationId: member.ParentOperationStableSyncId))
                .Where(value => value.LocalSequence < maximumSequence));
        }
        var lifecycle = await ReadActiveInventoryLifecycleEvidenceAsync(
            connection, transaction, catalog.Scope.BusinessId,
            catalog.Scope.NodeId, verifier, cancellationToken, entries);
        return ImmutableArray.ToImmutableArray(existing.AddRange(lifecycle)
            .OrderBy(value => value.Entry.LocalSequence));
    }

    /// <summary>
    /// Standalone form: opens its own connection and deferred transaction, reads the evidence, and
    /// commits.
    /// </summary>
    internal async Task<HybridEdgeInventoryReadEvidenceV1> ReadInventoryEvidenceAsync(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        HybridEdgeCommandDispatchResponseVerifierV2 verifier,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(true);
        var evidence = await ReadInventoryEvidenceAsync(
            connection,
            transaction,
            catalog,
            verifier,
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return evidence;
    }

    /// <summary>
    /// Builds inventory evidence inside the caller's transaction in three steps, each marked on the
    /// timing. It reads active projection entries for the catalog scope (passing
    /// catalog.IssuedAtUtc and the optional exclusions), validates lifecycle evidence over those
    /// entries, then reads stock evidence.
    /// </summary>
    internal async Task<HybridEdgeInventoryReadEvidenceV1> ReadInventoryEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        HybridEdgeCommandDispatchResponseVerifierV2 verifier,
        CancellationToken cancellationToken,
        HybridEdgeSettledExclusionV1 settledExclusion = null,
        HybridEdgeRetiredStockExclusionV1 retiredStockExclusion = null)
    {
        using var timing = new HybridEdgeLocalOperationTiming("inventory.evidence");
        var entries = await ReadActiveProjectionEntriesInTransactionAsync(
            connection, transaction, catalog.Scope.BusinessId,
            catalog.Scope.NodeId, cancellationToken,
            null, false, true, true,
            catalog.IssuedAtUtc,
            null, false, null, null, null, null,
            settledExclusion,
            retiredStockExclusion);
        timing.Mark("projection-entries");
        var lifecycleEvidence = await ReadActiveInventoryLifecycleEvidenceAsync(
            connection,
            transaction,
            catalog.Scope.BusinessId,
            catalog.Scope.NodeId,
            verifier,
            cancellationToken,
            entries);
        timing.Mark("lifecycle-validation");
        var stockEvidence = await ReadInventoryStockEvidenceAsync(
            connection,
            transaction,
            catalog,
            cancellationToken);
        timing.Mark("stock-evidence");
        // Purchase-document entries from the same projection read are returned separately, ordered
        // by local sequence.
        return new HybridEdgeInventoryReadEvidenceV1(
            lifecycleEvidence,
            entries.Where(e => e.AggregateType == "purchase-document")
                .OrderBy(e => e.LocalSequence).ToArray(),
            stockEvidence);
    }

    /// <summary>
    /// For each operation that has order-item-inventory entries, adds that operation's single
    /// protected parent order entry. The result is sorted by local sequence, then ordinally by
    /// operation ID, aggregate type and aggregate ID, so entries that share a sequence always come
    /// out in the same order.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        CompleteStockProjectionOperationsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
            CancellationToken cancellationToken)
    {
        var result = entries.ToList();
        foreach (var group in entries.Where(
                         entry => entry.AggregateType == "order-item-inventory")
                     .GroupBy(entry => entry.OperationId))
        {
            var parentIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in group)
            {
                // Each decrypted payload copy is wiped once its order ID has been read, even if
                // parsing throws.
                var payload = entry.GetCanonicalPayloadJsonUtf8();
                try
                {
                    parentIds.Add(HybridEdgePosInventoryOrderLifecycleOverlayV2
                        .Parse(payload).OrderStableSyncId);
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
            // Every entry of one operation must name the same order. Payloads naming orders A and
            // A pass, while A and B throw.
            if (parentIds.Count != 1)
            {
                throw new InvalidDataException(
                    "Inventory operation has an ambiguous parent.");
            }
            var parent = await ReadProjectionScopeAsync(
                connection, transaction, businessId, nodeId, "order",
                parentIds.Single(), cancellationToken,
                includeBounded: true,
                parentOperationId: group.Key).ConfigureAwait(false);
            // The order scope read for that parent, limited to this operation, must return exactly
            // one entry. A group with several inventory entries still adds only one parent.
            if (parent.Count != 1)
            {
                throw new InvalidDataException(
                    "Inventory operation's protected parent is missing.");
            }
            result.Add(parent[0]);
        }
        return result.OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .ThenBy(entry => entry.AggregateType, StringComparer.Ordinal)
            .ThenBy(entry => entry.AggregateId, StringComparer.Ordinal)
            .ToArray();
    }
}
