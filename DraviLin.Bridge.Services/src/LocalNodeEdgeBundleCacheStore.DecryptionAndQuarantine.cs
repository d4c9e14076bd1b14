/*
 * Handles the failure and recovery side of a SQLite-backed edge bundle cache: settling write
 * receipts that activated nothing, decrypting and checking one stored generation, and moving the
 * per-scope runtime row between ready, degraded and quarantined. Every database helper takes the
 * caller's connection and transaction, so a caller can run several of them (deactivate the
 * runtime, quarantine a corrupt manifest, activate a fallback found by
 * ReadVerifiedGenerationsAsync) as one unit. Runtime writes that change the active generation are
 * compare-and-swap updates on active_revision and active_generation_id, and DeactivateRuntimeAsync
 * returns the values the next such write must match. ReadCleanupCandidatesAsync lists expired
 * generations while sparing retained, pinned and last-ledger copies.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    /// <summary>
    /// Records a receipt outcome for a write that leaves the active generation unchanged: the
    /// runtime receipt is updated first, then the receipt itself is closed with a null candidate
    /// generation, because nothing was activated.
    /// </summary>
    private async Task FinishWithoutActivationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        GenerationRuntime runtime,
        LocalNodeEdgeBundleCacheArtifact artifact,
        string receiptId,
        LocalNodeEdgeBundleCacheWriteDisposition disposition,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await UpdateRuntimeReceiptAsync(
            connection,
            transaction,
            scope,
            runtime,
            receiptId,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
        // Only AlreadyCurrent and IgnoredOlder count as benign; every other disposition, Replaced
        // included, lands in the discard arm and is recorded as verification_rejected with reason
        // issued_generation_conflict.
        var state = disposition switch
        {
            LocalNodeEdgeBundleCacheWriteDisposition.AlreadyCurrent =>
                (State: "already_current",
                    ReasonCode: (string?)null),
            LocalNodeEdgeBundleCacheWriteDisposition.IgnoredOlder =>
                (State: "ignored_older", ReasonCode: (string?)null),
            _ => (State: "verification_rejected",
                ReasonCode: "issued_generation_conflict"),
        };
        // The reason code is null for the two benign states, so only rejected receipts carry a
        // reason.
        await CompleteReceiptAsync(
            connection,
            transaction,
            receiptId,
            state.State,
            artifact,
            candidateGenerationId: null,
            state.ReasonCode,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes Replaced purely to reach the discard arm of the switch in
    /// FinishWithoutActivationAsync, giving verification_rejected with issued_generation_conflict;
    /// no activation happens here.
    /// </summary>
    private async Task RejectAndCommitAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        GenerationRuntime runtime,
        LocalNodeEdgeBundleCacheArtifact artifact,
        string receiptId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await FinishWithoutActivationAsync(
            connection,
            transaction,
            scope,
            runtime,
            artifact,
            receiptId,
            LocalNodeEdgeBundleCacheWriteDisposition.Replaced,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the encryption binding from a live artifact. DecryptGenerationAsync rebuilds the same
    /// binding from the stored manifest, with the same fields in the same order, the same FormatUtc
    /// text for every timestamp and the same node and device ids; if the two constructions drift
    /// apart, the same generation yields two different bindings.
    /// </summary>
    private HybridEdgeBundleCacheEncryptionBinding CreateGenerationBinding(
        LocalNodeEdgeBundleCacheArtifact artifact,
        GenerationStoreScope scope) => new(
        artifact.Key,
        artifact.ContractVersion,
        artifact.SnapshotVersion,
        FormatUtc(artifact.IssuedAtUtc),
        FormatUtc(artifact.FreshUntilUtc),
        FormatUtc(artifact.StaleUntilUtc),
        artifact.PayloadSha256,
        artifact.SigningKeyId,
        artifact.ResponseETag,
        artifact.ResponseSha256,
        FormatUtc(artifact.VerifiedAtUtc))
    {
        NodeId = scope.NodeId,
        DeviceId = scope.DeviceId
    };

    /// <summary>
    /// Turns one stored generation back into an artifact after three checks, each of which surfaces
    /// as InvalidDataException: the encryption version, the SHA-256 of the ciphertext, and
    /// authenticated decryption against a binding rebuilt from the manifest and scope.
    /// </summary>
    private async Task<LocalNodeEdgeBundleCacheArtifact> DecryptGenerationAsync(
        LocalNodeEdgeBundleCacheKey key,
        GenerationStoreScope scope,
        StoredGeneration candidate,
        CancellationToken cancellationToken)
    {
        // Only version 2 is understood; any other stored version is rejected before the digest is
        // computed or decryption is tried.
        if (candidate.EncryptionVersion != 2)
        {
            throw new InvalidDataException(
                "The encrypted cache version is unsupported.");
        }

        // The digest is lowercase hex and compared ordinally, so the stored ciphertext_sha256
        // matches only if it was also written as 64 lowercase hex characters; an uppercase copy of
        // the right hash still fails.
        var digest = Convert.ToHexString(
            SHA256.HashData(candidate.Ciphertext)).ToLowerInvariant();
        if (!string.Equals(
            digest,
            candidate.CiphertextSha256,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The encrypted cache ciphertext digest is invalid.");
        }

        // Mirrors CreateGenerationBinding field for field, but takes every value from the stored
        // manifest, so any manifest column altered after encryption gives a binding that differs
        // from the one used when the generation was stored.
        var binding = new HybridEdgeBundleCacheEncryptionBinding(
            key,
            candidate.Manifest.ContractVersion,
            candidate.Manifest.SnapshotVersion,
            FormatUtc(candidate.Manifest.IssuedAtUtc),
            FormatUtc(candidate.Manifest.FreshUntilUtc),
            FormatUtc(candidate.Manifest.StaleUntilUtc),
            candidate.Manifest.PayloadSha256,
            candidate.Manifest.SigningKeyId,
            candidate.Manifest.ResponseETag,
            candidate.Manifest.ResponseSha256,
            FormatUtc(candidate.Manifest.VerifiedAtUtc))
        {
            NodeId = scope.NodeId,
            DeviceId = scope.DeviceId
        };

        byte[] plaintext;
        // The library's protection exception is rewrapped as InvalidDataException with the
        // original kept as the inner exception, so all three rejection paths in this method share
        // one exception type.
        try
        {
            plaintext = await Protector.DecryptAsync(
                candidate.Nonce,
                candidate.Tag,
                candidate.Ciphertext,
                binding,
                cancellationToken).ConfigureAwait(false);
        }
        catch (HybridEdgeBundleCacheProtectionException exception)
        {
            throw new InvalidDataException(
                "The encrypted edge bundle cache payload failed authenticated decryption.",
                exception);
        }

        // The finally wipes the decrypted buffer whether Create returns or throws; whatever Create
        // keeps must therefore not alias this array, since it is zeroed straight after.
        try
        {
            return LocalNodeEdgeBundleCacheArtifact.Create(
                key,
                candidate.Manifest.ContractVersion,
                candidate.Manifest.SnapshotVersion,
                candidate.Manifest.IssuedAtUtc,
                candidate.Manifest.FreshUntilUtc,
                candidate.Manifest.StaleUntilUtc,
                candidate.Manifest.PayloadSha256,
                candidate.Manifest.SigningKeyId,
                candidate.Manifest.ResponseETag,
                plaintext,
                candidate.Manifest.VerifiedAtUtc);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Returns up to maximumRows verified generations for one scope, each joined to its encrypted
    /// entry row. A manifest with no matching entry row is left out by the inner join. A null
    /// payloadSha256 turns that filter off.
    /// </summary>
    private static async Task<IReadOnlyList<StoredGeneration>>
        ReadVerifiedGenerationsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            GenerationStoreScope scope,
            string? activeGenerationId,
            int maximumRows,
            CancellationToken cancellationToken,
            string? payloadSha256 = null)
    {
        var rows = new List<StoredGeneration>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Ordering puts the active generation first, then the newest by issued_at_utc, with
        // generation_id as a tie-break so equal timestamps still give a fixed order. The
        // issued_at_utc sort compares stored text, so it follows time only as far as FormatUtc
        // writes a fixed-width sortable form. In SQLite a negative LIMIT means no upper bound and
        // zero returns no rows.
        command.CommandText = """
            SELECT
                manifest.generation_id,
                manifest.contract_version,
                manifest.snapshot_version,
                manifest.issued_at_utc,
                manifest.fresh_until_utc,
                manifest.stale_until_utc,
                manifest.payload_sha256,
                manifest.signing_key_id,
                manifest.response_etag,
                manifest.response_sha256,
                manifest.verified_at_utc,
                entry.encryption_version,
                entry.response_nonce,
                entry.response_tag,
                entry.response_ciphertext,
                entry.ciphertext_sha256
            FROM edge_cache_manifests AS manifest
            INNER JOIN edge_cache_entries AS entry
                ON entry.bundle_type = manifest.bundle_type
               AND entry.business_id = manifest.business_id
               AND entry.branch_id = manifest.branch_id
               AND entry.user_scope_sha256 =
                   manifest.user_scope_sha256
               AND entry.role_version = manifest.role_version
               AND entry.node_id = manifest.node_id
               AND entry.device_id = manifest.device_id
               AND entry.generation_id = manifest.generation_id
            WHERE manifest.bundle_type = $bundleType
              AND manifest.business_id = $businessId
              AND manifest.branch_id = $branchId
              AND manifest.user_scope_sha256 = $userScopeSha256
              AND manifest.role_version = $roleVersion
              AND manifest.node_id = $nodeId
              AND manifest.device_id = $deviceId
              AND manifest.integrity_state = 'verified'
              AND ($payloadSha256 IS NULL OR manifest.payload_sha256 = $payloadSha256)
            ORDER BY
                CASE
                    WHEN manifest.generation_id IS $activeGenerationId
                    THEN 0
                    ELSE 1
                END,
                manifest.issued_at_utc DESC,
                manifest.generation_id
            LIMIT $maximumRows;
            """;
        AddScopeParameters(command, scope);
        // DBNull makes "$payloadSha256 IS NULL" true, so a null argument returns every verified
        // generation in the scope.
        command.Parameters.AddWithValue(
            "$payloadSha256",
            payloadSha256 ?? (object)DBNull.Value);
        // The SQL uses IS rather than =, so a null active id simply matches no row and every row
        // sorts into the second group by issue time.
        command.Parameters.AddWithValue(
            "$activeGenerationId",
            activeGenerationId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$maximumRows", maximumRows);
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column indexes 0 to 15 follow the SELECT list; reordering the select without these
            // reads shifts every field. The trailing true is set for every row because the WHERE
            // clause admits only integrity_state 'verified'.
            rows.Add(new StoredGeneration(
                new GenerationManifest(
                    reader.GetString(0),
                    reader.GetInt32(1),
                    reader.GetString(2),
                    ParseUtc(reader.GetString(3)),
                    ParseUtc(reader.GetString(4)),
                    ParseUtc(reader.GetString(5)),
                    reader.GetString(6),
                    reader.GetString(7),
                    reader.GetString(8),
                    reader.GetString(9),
                    ParseUtc(reader.GetString(10)),
                    true),
                reader.GetInt32(11),
                reader.GetFieldValue<byte[]>(12),
                reader.GetFieldValue<byte[]>(13),
                reader.GetFieldValue<byte[]>(14),
                reader.GetString(15)));
        }

        return rows;
    }

    /// <summary>
    /// Moves the runtime row to degraded, drops its active generation and adds one to both the
    /// revision and the failure count, all as a compare-and-swap on the runtime's current revision
    /// and active generation id.
    /// </summary>
    private static async Task<GenerationRuntime>
        DeactivateRuntimeAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            GenerationStoreScope scope,
            GenerationRuntime runtime,
            string reasonCode,
            DateTimeOffset nowUtc,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // "active_generation_id IS $activeGenerationId" lets a null id match a NULL column, which
        // = would not; the revision check makes a runtime read before another writer's update
        // match zero rows.
        command.CommandText = """
            UPDATE edge_runtime_state
            SET state = 'degraded',
                active_generation_id = NULL,
                active_revision = active_revision + 1,
                active_since_utc = NULL,
                invalidated_at_utc = $nowUtc,
                updated_at_utc = $nowUtc,
                consecutive_failure_count =
                    consecutive_failure_count + 1,
                reason_code = $reasonCode
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId
              AND active_revision = $activeRevision
              AND active_generation_id IS $activeGenerationId;
            """;
        AddScopeParameters(command, scope);
        AddRuntimeCasParameters(command, runtime);
        command.Parameters.AddWithValue("$reasonCode", reasonCode);
        command.Parameters.AddWithValue("$nowUtc", FormatUtc(nowUtc));
        var changed = await command.ExecuteNonQueryAsync(
            cancellationToken).ConfigureAwait(false);
        // Zero rows means the row is missing or was changed since the runtime was read; the method
        // throws rather than degrade a state it did not see.
        if (changed != 1)
        {
            throw new InvalidDataException(
                "The active edge-cache generation could not be deactivated.");
        }

        // The returned copy tracks the row just written so the next compare-and-swap matches: for
        // example revision 7 with active "g1" becomes revision 8 with null, which is exactly what
        // MarkRuntimeQuarantinedAsync and ActivateFallbackAsync then test. Only these two
        // properties are refreshed; checked makes a revision at long.MaxValue throw instead of
        // wrapping negative.
        return runtime with
        {
            ActiveRevision = checked(runtime.ActiveRevision + 1L),
            ActiveGenerationId = null
        };
    }

    /// <summary>
    /// Marks one verified manifest as quarantined with a timestamp and reason, which removes it
    /// from every later ReadVerifiedGenerationsAsync result; the encrypted entry row is left in
    /// place.
    /// </summary>
    private static async Task QuarantineManifestAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        string generationId,
        string reason,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The integrity_state = 'verified' condition makes quarantine one-way and single-shot: a
        // generation that is already quarantined, or absent, updates no row.
        command.CommandText = """
            UPDATE edge_cache_manifests
            SET integrity_state = 'quarantined',
                quarantined_at_utc = $nowUtc,
                quarantine_reason = $reason
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId
              AND generation_id = $generationId
              AND integrity_state = 'verified';
            """;
        AddScopeParameters(command, scope);
        command.Parameters.AddWithValue("$generationId", generationId);
        command.Parameters.AddWithValue("$reason", reason);
        command.Parameters.AddWithValue("$nowUtc", FormatUtc(nowUtc));
        var changed = await command.ExecuteNonQueryAsync(
            cancellationToken).ConfigureAwait(false);
        // So quarantining the same generation twice, or one from another scope, throws here.
        if (changed != 1)
        {
            throw new InvalidDataException(
                "The corrupt edge-cache generation was not quarantined.");
        }
    }

    /// <summary>
    /// Makes a verified fallback generation active under the same compare-and-swap as
    /// DeactivateRuntimeAsync, normally fed the runtime that method returned.
    /// </summary>
    private static async Task<bool> ActivateFallbackAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        GenerationRuntime runtime,
        string generationId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Clears invalidated_at_utc and stamps the active, checked and served times, but leaves
        // consecutive_failure_count as it is, so failures counted by earlier deactivations stay on
        // the row.
        command.CommandText = """
            UPDATE edge_runtime_state
            SET state = 'ready',
                active_generation_id = $generationId,
                active_revision = active_revision + 1,
                active_since_utc = $nowUtc,
                invalidated_at_utc = NULL,
                last_checked_at_utc = $nowUtc,
                last_served_at_utc = $nowUtc,
                updated_at_utc = $nowUtc,
                reason_code = 'verified_fallback'
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId
              AND active_revision = $activeRevision
              AND active_generation_id IS $activeGenerationId;
            """;
        AddScopeParameters(command, scope);
        AddRuntimeCasParameters(command, runtime);
        command.Parameters.AddWithValue("$generationId", generationId);
        command.Parameters.AddWithValue("$nowUtc", FormatUtc(nowUtc));
        var changed = await command.ExecuteNonQueryAsync(
            cancellationToken).ConfigureAwait(false);
        // Unlike its neighbours this reports a lost compare-and-swap as false instead of throwing,
        // leaving the caller to decide what a concurrent change means.
        return changed == 1;
    }

    /// <summary>
    /// Stamps the checked, served and updated times for a scope without any revision check, so it
    /// succeeds whatever generation is currently active.
    /// </summary>
    private static async Task TouchServedRuntimeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE edge_runtime_state
            SET last_checked_at_utc = $nowUtc,
                last_served_at_utc = $nowUtc,
                updated_at_utc = $nowUtc
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId;
            """;
        AddScopeParameters(command, scope);
        command.Parameters.AddWithValue("$nowUtc", FormatUtc(nowUtc));
        var changed = await command.ExecuteNonQueryAsync(
            cancellationToken).ConfigureAwait(false);
        // Throws only when the scope has no runtime row at all, since the WHERE clause matches the
        // full scope key and nothing else.
        if (changed != 1)
        {
            throw new InvalidDataException(
                "The served edge-cache generation state was not updated.");
        }
    }

    /// <summary>
    /// Marks a runtime that already has no active generation as quarantined with reason
    /// no_verified_generation, typically after DeactivateRuntimeAsync found no fallback.
    /// </summary>
    private static async Task MarkRuntimeQuarantinedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        GenerationRuntime runtime,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The revision is not incremented here, so the caller's runtime copy stays valid after
        // this call; the NULL test is written in the SQL, which is why only $activeRevision is
        // bound instead of the full compare-and-swap pair.
        command.CommandText = """
            UPDATE edge_runtime_state
            SET state = 'quarantined',
                updated_at_utc = $nowUtc,
                reason_code = 'no_verified_generation'
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId
              AND active_revision = $activeRevision
              AND active_generation_id IS NULL;
            """;
        AddScopeParameters(command, scope);
        command.Parameters.AddWithValue(
            "$activeRevision",
            runtime.ActiveRevision);
        command.Parameters.AddWithValue("$nowUtc", FormatUtc(nowUtc));
        var changed = await command.ExecuteNonQueryAsync(
            cancellationToken).ConfigureAwait(false);
        if (changed != 1)
        {
            // Zero rows means the revision moved on or a generation was activated meanwhile, and
            // the method throws rather than quarantine a live runtime.
            throw new InvalidDataException(
                "The empty edge-cache runtime was not quarantined.");
        }
    }

    /// <summary>
    /// Quarantines the runtime and deletes every encrypted entry in the scope, across all
    /// generations. Manifest rows stay, but since ReadVerifiedGenerationsAsync inner-joins entries,
    /// the scope then yields no readable generation even where a manifest is still marked verified.
    /// </summary>
    private static async Task PurgeScopeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        GenerationStoreScope scope,
        string reasonCode,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // This runtime update has no revision check and its row count is ignored, so it overrides
        // any concurrent state and a scope without a runtime row is purged without error. It runs
        // before the delete, so within the transaction the active pointer is cleared before the
        // entries it named disappear.
        await using (var runtimeCommand = connection.CreateCommand())
        {
            runtimeCommand.Transaction = transaction;
            runtimeCommand.CommandText = """
            UPDATE edge_runtime_state
            SET state = 'quarantined',
                active_generation_id = NULL,
                active_revision = active_revision + 1,
                active_since_utc = NULL,
                invalidated_at_utc = $nowUtc,
                updated_at_utc = $nowUtc,
                consecutive_failure_count =
                    consecutive_failure_count + 1,
                reason_code = $reasonCode
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId;
            """;
            AddScopeParameters(runtimeCommand, scope);
            runtimeCommand.Parameters.AddWithValue("$reasonCode", reasonCode);
            runtimeCommand.Parameters.AddWithValue("$nowUtc", FormatUtc(nowUtc));
            await runtimeCommand.ExecuteNonQueryAsync(
                cancellationToken).ConfigureAwait(false);
        }

        // Deletes entries only; quarantine status and timestamps on the manifests are not touched.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM edge_cache_entries
            WHERE bundle_type = $bundleType
              AND business_id = $businessId
              AND branch_id = $branchId
              AND user_scope_sha256 = $userScopeSha256
              AND role_version = $roleVersion
              AND node_id = $nodeId
              AND device_id = $deviceId;
            """;
        AddScopeParameters(command, scope);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists generations for one business and node whose stale end is at or before cutoffUtc,
    /// oldest first, as scope plus generation id; rows can span branches, users and devices. Three
    /// kinds of row are spared: retained copies for current staff, the last verified cash-shift
    /// seed, and generations pinned by a command bundle.
    /// </summary>
    private static async Task<IReadOnlyList<CleanupCandidate>>
        ReadCleanupCandidatesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeBundleCacheStorageScope identity,
            DateTimeOffset cutoffUtc,
            int maximumRows,
            CancellationToken cancellationToken,
            string? currentStaffJson = null,
            string? retainedTypesJson = null)
    {
        var candidates = new List<CleanupCandidate>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // For cash-shift snapshots a verified row is a candidate only if another verified row in
        // the same business, node and branch is newer, by issue time and then generation_id; user
        // scope, role and device are ignored there, and the newer row need not be expired.
        // Unverified ones expire normally.
        command.CommandText = """
            SELECT
                manifest.bundle_type,
                manifest.business_id,
                manifest.branch_id,
                manifest.user_scope_sha256,
                manifest.role_version,
                manifest.node_id,
                manifest.device_id,
                manifest.generation_id
            FROM edge_cache_manifests AS manifest
            WHERE manifest.business_id = $businessId
              AND manifest.node_id = $nodeId
              AND manifest.stale_until_utc <= $cutoffUtc
              -- A current staff member's newest active copy of a
              -- prepared read (across this node's terminals) stays past its
              -- signed stale end (paired local data); any other terminal
              -- hydrates it on demand (sibling path). Older active copies on
              -- other terminals and every inactive generation still expire
              -- here, so the store holds at most one retained copy per
              -- person, role version and read.
              AND NOT (
                  $currentStaff IS NOT NULL
                  AND manifest.bundle_type IN (SELECT value FROM json_each($retainedTypes))
                  AND (manifest.user_scope_sha256 || ':' || manifest.role_version)
                      IN (SELECT value FROM json_each($currentStaff))
                  AND manifest.integrity_state = 'verified'
                  AND EXISTS (
                      SELECT 1
                      FROM edge_runtime_state AS runtime
                      WHERE runtime.bundle_type = manifest.bundle_type
                        AND runtime.business_id = manifest.business_id
                        AND runtime.branch_id = manifest.branch_id
                        AND runtime.user_scope_sha256 =
                            manifest.user_scope_sha256
                        AND runtime.role_version = manifest.role_version
                        AND runtime.node_id = manifest.node_id
                        AND runtime.device_id = manifest.device_id
                        AND runtime.active_generation_id =
                            manifest.generation_id)
                  AND NOT EXISTS (
                      SELECT 1
                      FROM edge_runtime_state AS other
                      JOIN edge_cache_manifests AS newer
                        ON newer.bundle_type = other.bundle_type
                       AND newer.business_id = other.business_id
                       AND newer.branch_id = other.branch_id
                       AND newer.user_scope_sha256 = other.user_scope_sha256
                       AND newer.role_version = other.role_version
                       AND newer.node_id = other.node_id
                       AND newer.device_id = other.device_id
                       AND newer.generation_id = other.active_generation_id
                      WHERE other.bundle_type = manifest.bundle_type
                        AND other.business_id = manifest.business_id
                        AND other.branch_id = manifest.branch_id
                        AND other.user_scope_sha256 =
                            manifest.user_scope_sha256
                        AND other.role_version = manifest.role_version
                        AND other.node_id = manifest.node_id
                        AND other.device_id <> manifest.device_id
                        AND other.active_generation_id IS NOT NULL
                        AND newer.integrity_state = 'verified'
                        AND (newer.issued_at_utc > manifest.issued_at_utc
                             OR (newer.issued_at_utc = manifest.issued_at_utc
                                 AND newer.device_id > manifest.device_id))))
              -- Cash expiry must not erase the last verified ledger seed.
              -- Keep one per node; consumers recheck the original signature
              -- and fold durable movements without treating it as authority.
              AND (manifest.bundle_type <> 'pos-cash-shift-lifecycle-snapshot-v1'
                   OR manifest.integrity_state <> 'verified'
                   OR EXISTS (
                       SELECT 1 FROM edge_cache_manifests newer
                       WHERE newer.bundle_type = manifest.bundle_type
                         AND newer.business_id = manifest.business_id
                         AND newer.node_id = manifest.node_id
                         AND newer.branch_id = manifest.branch_id
                         AND newer.integrity_state = 'verified'
                         AND (newer.issued_at_utc > manifest.issued_at_utc
                              OR (newer.issued_at_utc = manifest.issued_at_utc
                                  AND newer.generation_id > manifest.generation_id))))
              AND NOT EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_bundle_pins AS pin
                  WHERE pin.bundle_type = manifest.bundle_type
                    AND pin.business_id = manifest.business_id
                    AND pin.cache_branch_id = manifest.branch_id
                    AND pin.user_scope_sha256 =
                        manifest.user_scope_sha256
                    AND pin.role_version = manifest.role_version
                    AND pin.node_id = manifest.node_id
                    AND pin.device_id = manifest.device_id
                    AND pin.generation_id = manifest.generation_id)
            ORDER BY
                manifest.stale_until_utc,
                manifest.issued_at_utc,
                manifest.bundle_type,
                manifest.branch_id,
                manifest.user_scope_sha256,
                manifest.role_version,
                manifest.generation_id
            LIMIT $maximumRows;
            """;
        // Only business and node are bound; the rest of each scope comes from the rows.
        command.Parameters.AddWithValue("$businessId", identity.BusinessId);
        command.Parameters.AddWithValue("$nodeId", identity.NodeId);
        command.Parameters.AddWithValue("$cutoffUtc", FormatUtc(cutoffUtc));
        command.Parameters.AddWithValue("$maximumRows", maximumRows);
        // A null staff list makes "$currentStaff IS NOT NULL" false, switching off the whole
        // retention clause so retained types expire like any other.
        command.Parameters.AddWithValue(
            "$currentStaff",
            (object?)currentStaffJson ?? DBNull.Value);
        // "[]" gives json_each no rows, so with no retained types nothing matches the IN test.
        // Staff entries must be JSON strings of user_scope_sha256, a colon, then role_version as
        // text, for example role version 3 ends in ":3". Among devices whose active copies are
        // verified, the latest issue wins and ties go to the greater device_id, so of equal copies
        // on devices "A" and "B" only "B" is kept.
        command.Parameters.AddWithValue(
            "$retainedTypes",
            retainedTypesJson ?? "[]");
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns 0 to 6 are passed straight to the GenerationStoreScope constructor in that
            // order, business and branch ids as 64-bit values and role version as 32-bit.
            candidates.Add(new CleanupCandidate(
                new GenerationStoreScope(
                    reader.GetString(0),
                    reader.GetInt64(1),
                    reader.GetInt64(2),
                    reader.GetString(3),
                    reader.GetInt32(4),
                    reader.GetString(5),
                    reader.GetString(6)),
                reader.GetString(7)));
        }

        return candidates;
    }
}
