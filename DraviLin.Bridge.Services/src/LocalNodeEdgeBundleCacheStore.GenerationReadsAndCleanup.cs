/*
 * Reads, repairs and prunes encrypted edge bundle cache generations kept in SQLite, scoped to the
 * storage identity that Protector currently resolves. TryGetGenerationAsync is the one read that
 * repairs state: under a background writer turn it tries up to eight candidates, serves the first
 * that decrypts with a matching digest, and moves or clears the runtime's active pointer and
 * quarantines failures in the same transaction. The two read-only variants use deferred
 * transactions with no writer turn and call none of the deactivate, quarantine or purge helpers.
 * CleanupGenerationsAsync first selects candidates in one read transaction, then deletes them one
 * per writer turn. Every commit is preceded by Protector.EnsureCurrentIdentityBinding, and a
 * failed path rolls back with CancellationToken.None.
 */
using System.Buffers;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    /// <summary>
    /// Returns the served artifact, or null when the scope does not resolve, no runtime row exists,
    /// or no candidate survives without any corruption being seen. It throws after committing its
    /// repairs when the master key file is missing or when any corruption was seen.
    /// </summary>
    private async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetGenerationAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
    {
        // A null scope means the key's business differs from the current storage identity, so this
        // is a miss and no connection or writer turn is taken.
        GenerationStoreScope? scope = ResolveOptionalScope(key);
        if (scope is null)
        {
            return null;
        }

        using LocalNodeSqliteWriterTurn _ = await _databaseService.WriterQueue.AcquireBackgroundAsync(cancellationToken).ConfigureAwait(false);
        // The writer turn above is held for the whole method because the repair branches below
        // write to the database.
        await using SqliteConnection connection = await _databaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction takes SQLite's write lock when it begins rather than at the
        // first write, so the repair writes later in this transaction cannot fail while trying to
        // upgrade a read lock.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // Set to true right after each commit, so that exceptions thrown after a commit (the
        // missing-key and corruption throws) skip the rollback in the outer catch.
        bool committed = false;
        try
        {
            GenerationRuntime? runtime = await ReadRuntimeAsync(connection, transaction, scope, cancellationToken)
                .ConfigureAwait(false);
            if (runtime is null)
            {
                // If the binding check throws, committed is still false and the outer catch rolls
                // the transaction back.
                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return null;
            }

            // At most eight rows are read, and the loop below serves the first one that decrypts
            // and verifies; any rows beyond that limit are not considered on this call.
            IReadOnlyList<StoredGeneration> candidates = await ReadVerifiedGenerationsAsync(
                connection,
                transaction,
                scope,
                runtime.ActiveGenerationId,
                maximumRows: 8,
                cancellationToken).ConfigureAwait(false);
            // The finally block disposes every candidate, including ones the loop never reached
            // after an early return or throw; candidates the loop did reach are disposed a second
            // time, so StoredGeneration.Dispose must tolerate repeated calls.
            try
            {
                // sawCorruption decides both the runtime quarantine and the final throw, while
                // firstCorruption keeps the earliest failure so that
                // CreateCacheCorruptionException chooses its exception type from that failure.
                bool sawCorruption = false;
                Exception? firstCorruption = null;
                // Candidates exist but the key file is gone, so none can be decrypted. The whole
                // scope is purged and the purge is committed before throwing, so it persists
                // despite the exception.
                if (candidates.Count > 0 && !Protector.HasProtectedMasterKeyFile())
                {
                    await PurgeScopeAsync(
                        connection,
                        transaction,
                        scope,
                        "protected_master_key_missing",
                        DateTimeOffset.UtcNow,
                        cancellationToken).ConfigureAwait(false);
                    Protector.EnsureCurrentIdentityBinding();
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                    throw new IOException("The encrypted edge bundle cache is unavailable because the protected master key is missing.");
                }

                // An active id that names none of the returned candidates is cleared and counted
                // as corruption, but the loop still tries the remaining candidates as fallbacks.
                if (runtime.ActiveGenerationId is not null
                    && candidates.All(candidate => !string.Equals(
                        candidate.Manifest.GenerationId,
                        runtime.ActiveGenerationId,
                        StringComparison.Ordinal)))
                {
                    runtime = await DeactivateRuntimeAsync(
                        connection,
                        transaction,
                        scope,
                        runtime,
                        "active_generation_unavailable",
                        DateTimeOffset.UtcNow,
                        cancellationToken).ConfigureAwait(false);
                    sawCorruption = true;
                    firstCorruption ??= new IOException("The encrypted edge bundle cache active generation is unavailable.");
                }

                // Candidates are tried in the order the read returned them; the first success
                // commits and returns.
                foreach (StoredGeneration candidate in candidates)
                {
                    using (candidate)
                    {
                        LocalNodeEdgeBundleCacheArtifact resolved;
                        try
                        {
                            resolved = await DecryptGenerationAsync(key, scope, candidate, cancellationToken)
                                .ConfigureAwait(false);
                            // A generation id is the response digest, so a decrypted artifact
                            // whose ResponseSha256 differs from its manifest id is handled as
                            // corrupt by the catch below.
                            if (!string.Equals(resolved.ResponseSha256, candidate.Manifest.GenerationId, StringComparison.Ordinal))
                            {
                                throw new InvalidDataException("The stored edge-cache generation digest does not match its generation.");
                            }
                        }
                        catch (Exception exception) when (
                            exception is ArgumentException or FormatException or InvalidDataException or IOException
                                or CryptographicException)
                        {
                            // ??= keeps the first failure, so for example an IOException followed
                            // by an InvalidDataException still surfaces as IOException.
                            firstCorruption ??= exception;
                            Protector.EnsureCurrentIdentityBinding();
                            // The runtime is deactivated only when the failing candidate was the
                            // active one; failing fallbacks are only quarantined.
                            if (string.Equals(
                                runtime.ActiveGenerationId,
                                candidate.Manifest.GenerationId,
                                StringComparison.Ordinal))
                            {
                                runtime = await DeactivateRuntimeAsync(
                                    connection,
                                    transaction,
                                    scope,
                                    runtime,
                                    "active_generation_corrupt",
                                    DateTimeOffset.UtcNow,
                                    cancellationToken).ConfigureAwait(false);
                            }

                            // The failing manifest is marked with a reason inside this same
                            // transaction, and the loop moves on to the next candidate.
                            await QuarantineManifestAsync(
                                connection,
                                transaction,
                                scope,
                                candidate.Manifest.GenerationId,
                                "stored_generation_verification_failed",
                                DateTimeOffset.UtcNow,
                                cancellationToken).ConfigureAwait(false);
                            sawCorruption = true;
                            continue;
                        }

                        // Serving a candidate that is not the active one switches the runtime to
                        // it by compare-and-swap. A failed swap throws, and the rollback undoes
                        // every repair made earlier in this transaction.
                        if (!string.Equals(runtime.ActiveGenerationId, candidate.Manifest.GenerationId, StringComparison.Ordinal))
                        {
                            if (!await ActivateFallbackAsync(
                                    connection,
                                    transaction,
                                    scope,
                                    runtime,
                                    candidate.Manifest.GenerationId,
                                    DateTimeOffset.UtcNow,
                                    cancellationToken).ConfigureAwait(false))
                            {
                                throw new InvalidDataException("The fallback edge-cache generation compare-and-swap failed.");
                            }

                            // The local copy mirrors the swap just written. checked makes an
                            // overflow of ActiveRevision throw, and therefore roll back, instead
                            // of wrapping; a revision of 4 becomes 5.
                            runtime = runtime with
                            {
                                ActiveGenerationId = candidate.Manifest.GenerationId,
                                ActiveRevision = checked(runtime.ActiveRevision + 1),
                            };
                        }
                        else
                        {
                            // The candidate is already active, so the serve is recorded instead of
                            // swapping.
                            await TouchServedRuntimeAsync(
                                connection,
                                transaction,
                                scope,
                                DateTimeOffset.UtcNow,
                                cancellationToken).ConfigureAwait(false);
                        }

                        // Repairs and the swap or touch commit together with the successful read.
                        Protector.EnsureCurrentIdentityBinding();
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        committed = true;
                        return resolved;
                    }
                }

                // No candidate survived, so any active pointer still set is cleared before commit.
                if (runtime.ActiveGenerationId is not null)
                {
                    runtime = await DeactivateRuntimeAsync(
                        connection,
                        transaction,
                        scope,
                        runtime,
                        "active_generation_unavailable",
                        DateTimeOffset.UtcNow,
                        cancellationToken).ConfigureAwait(false);
                }

                // The runtime is quarantined only when some failure was seen; an empty result with
                // no failures commits without quarantine.
                if (sawCorruption)
                {
                    await MarkRuntimeQuarantinedAsync(
                        connection,
                        transaction,
                        scope,
                        runtime,
                        DateTimeOffset.UtcNow,
                        cancellationToken).ConfigureAwait(false);
                }
                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                // The throw comes after the commit so that the deactivations and quarantines
                // persist.
                if (sawCorruption)
                {
                    throw CreateCacheCorruptionException(firstCorruption);
                }

                // A plain miss, for example zero candidates and no active id.
                return null;
            }
            finally
            {
                // Disposal runs on every exit path from the inner try.
                foreach (StoredGeneration candidate in candidates)
                {
                    candidate.Dispose();
                }
            }
        }
        catch
        {
            if (!committed)
            {
                // CancellationToken.None lets the rollback run even when a cancellation caused the
                // failure.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }

    /// <summary>
    /// Serves only the runtime's active generation, without a writer turn and without repairs.
    /// emptyGeneration is true only when the scope does not resolve or no runtime row exists; every
    /// other miss, including a corrupt generation, returns false.
    /// </summary>
    private async Task<(LocalNodeEdgeBundleCacheArtifact? artifact, bool emptyGeneration)>
        TryGetActiveGenerationReadOnlyAsync(
            LocalNodeEdgeBundleCacheKey key,
            CancellationToken cancellationToken)
    {
        GenerationStoreScope? scope = ResolveOptionalScope(key);
        if (scope is null)
        {
            return (null, EmptyGeneration: true);
        }

        await using SqliteConnection connection = await _databaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction is enough here because this path only reads.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        bool committed = false;
        try
        {
            GenerationRuntime? runtime = await ReadRuntimeAsync(connection, transaction, scope, cancellationToken)
                .ConfigureAwait(false);
            // A null runtime and a blank active id are both misses; the flag separates them, so a
            // null runtime gives true and a blank id gives false.
            if (string.IsNullOrWhiteSpace(runtime?.ActiveGenerationId))
            {
                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return (null, EmptyGeneration: runtime is null);
            }

            StoredGeneration? stored = await ReadExactStoredGenerationAsync(
                connection,
                transaction,
                scope,
                runtime.ActiveGenerationId,
                cancellationToken).ConfigureAwait(false);
            using (stored)
            {
                // A missing row or a missing key file is a quiet miss here, whereas
                // TryGetGenerationAsync purges and throws for the missing key.
                if (stored is null || !Protector.HasProtectedMasterKeyFile())
                {
                    Protector.EnsureCurrentIdentityBinding();
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                    return (null, EmptyGeneration: false);
                }

                try
                {
                    LocalNodeEdgeBundleCacheArtifact resolved = await DecryptGenerationAsync(
                        key,
                        scope,
                        stored,
                        cancellationToken).ConfigureAwait(false);
                    // The decrypted digest must equal the active id; a mismatch goes to the catch
                    // below and becomes a miss.
                    if (!string.Equals(resolved.ResponseSha256, runtime.ActiveGenerationId, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("The active edge-cache generation digest is invalid.");
                    }

                    Protector.EnsureCurrentIdentityBinding();
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                    return (resolved, EmptyGeneration: false);
                }
                catch (Exception exception) when (
                    exception is ArgumentException or FormatException or InvalidDataException or IOException
                        or CryptographicException)
                {
                    // A corrupt active generation is reported as a miss, and the read transaction
                    // commits without quarantining anything.
                    Protector.EnsureCurrentIdentityBinding();
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                    return (null, EmptyGeneration: false);
                }
            }
        }
        catch
        {
            if (!committed)
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns every generation among up to eight candidates that decrypts and whose digest matches
    /// its id. payloadSha256, when given, is passed through to ReadVerifiedGenerationsAsync, and no
    /// runtime row gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>>
        ReadRetainedVerifiedGenerationsReadOnlyAsync(
            LocalNodeEdgeBundleCacheKey key,
            CancellationToken cancellationToken,
            string? payloadSha256 = null)
    {
        GenerationStoreScope? scope = ResolveOptionalScope(key);
        if (scope is null)
        {
            return [];
        }

        await using SqliteConnection connection = await _databaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        bool committed = false;
        try
        {
            GenerationRuntime? runtime = await ReadRuntimeAsync(connection, transaction, scope, cancellationToken)
                .ConfigureAwait(false);
            if (runtime is null)
            {
                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return [];
            }

            IReadOnlyList<StoredGeneration> candidates = await ReadVerifiedGenerationsAsync(
                connection,
                transaction,
                scope,
                runtime.ActiveGenerationId,
                maximumRows: 8,
                cancellationToken,
                payloadSha256).ConfigureAwait(false);
            try
            {
                // The missing-key error is raised only when there is something to decrypt; with no
                // candidates an empty list is returned.
                if (candidates.Count > 0 && !Protector.HasProtectedMasterKeyFile())
                {
                    throw new IOException("The encrypted edge bundle cache is unavailable because the protected master key is missing.");
                }

                List<LocalNodeEdgeBundleCacheArtifact> artifacts = new(candidates.Count);
                foreach (StoredGeneration candidate in candidates)
                {
                    using (candidate)
                    {
                        try
                        {
                            LocalNodeEdgeBundleCacheArtifact resolved = await DecryptGenerationAsync(
                                key,
                                scope,
                                candidate,
                                cancellationToken).ConfigureAwait(false);
                            // A digest mismatch silently drops the artifact here instead of
                            // throwing.
                            if (string.Equals(
                                resolved.ResponseSha256,
                                candidate.Manifest.GenerationId,
                                StringComparison.Ordinal))
                            {
                                artifacts.Add(resolved);
                            }
                        }
                        catch (Exception exception) when (
                            exception is ArgumentException or FormatException or InvalidDataException or IOException
                                or CryptographicException)
                        {
                            // no-miss is not authorized to heal or mutate shared retained state.
                        }
                    }
                }

                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return artifacts;
            }
            finally
            {
                foreach (StoredGeneration candidate in candidates)
                {
                    candidate.Dispose();
                }
            }
        }
        catch
        {
            if (!committed)
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }

    /// <summary>
    /// Reads one generation by id whatever the runtime's active pointer is, recording a timing mark
    /// after each phase. A missing key file or a digest mismatch throws, and the catch rolls back
    /// before rethrowing.
    /// </summary>
    private async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetExactGenerationAsync(
        LocalNodeEdgeBundleCacheKey key,
        string generationId,
        CancellationToken cancellationToken)
    {
        using HybridEdgeLocalOperationTiming timing = new("cache.read-exact-generation");
        // A scope that does not resolve returns before any connection is opened.
        GenerationStoreScope? scope = ResolveOptionalScope(key);
        if (scope is null)
        {
            return null;
        }
        await using SqliteConnection connection = await _databaseService.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        timing.Mark("scope-open");
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        try
        {
            using StoredGeneration? stored = await ReadExactStoredGenerationAsync(
                connection,
                transaction,
                scope,
                generationId,
                cancellationToken).ConfigureAwait(false);
            timing.Mark("sql");
            if (stored is null)
            {
                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
            // Unlike the read-only active path, a missing key with an existing row is an error
            // here rather than a miss.
            if (!Protector.HasProtectedMasterKeyFile())
            {
                throw new IOException("The encrypted edge bundle cache is unavailable because the protected master key is missing.");
            }

            LocalNodeEdgeBundleCacheArtifact resolved = await DecryptGenerationAsync(
                key,
                scope,
                stored,
                cancellationToken).ConfigureAwait(false);
            timing.Mark("decrypt-artifact");
            // The digest must equal the requested id; for example a row decrypting to a different
            // response digest throws InvalidDataException.
            if (!string.Equals(resolved.ResponseSha256, generationId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The exact edge-cache generation digest does not match its requested generation.");
            }

            Protector.EnsureCurrentIdentityBinding();
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            timing.Mark("binding-commit");
            return resolved;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Deletes stale generations and returns how many rows were removed, staying within
    /// maximumRows. A deferred transaction selects the candidates, then each deletion runs in its
    /// own writer turn and immediate transaction so other writers can get in between deletions.
    /// </summary>
    private async Task<int> CleanupGenerationsAsync(
        DateTimeOffset staleBeforeOrAtUtc,
        int maximumRows,
        CancellationToken cancellationToken,
        HybridEdgeCurrentStaffSnapshot? currentStaffScopes = null)
    {
        // Scopes are sorted ordinally before serialization so the JSON is stable; for example
        // {"b","a"} becomes ["a","b"]. A null or empty set gives null, which turns off the
        // current-staff pass.
        IReadOnlySet<string>? requestScopes = currentStaffScopes?.Current;
        string? currentStaffJson = requestScopes is { Count: > 0 }
            ? JsonSerializer.Serialize(requestScopes.OrderBy(static value => value, StringComparer.Ordinal).ToArray())
            : null;
        // Paired scopes are used only when current scopes exist, so pairedStaffJson is non-null
        // only alongside currentStaffJson.
        IReadOnlySet<string>? associationScopes = currentStaffJson is null ? null : currentStaffScopes?.Paired;
        string? pairedStaffJson = associationScopes is null
            ? null
            : JsonSerializer.Serialize(associationScopes.OrderBy(static value => value, StringComparer.Ordinal).ToArray());
        string retainedTypesJson = JsonSerializer.Serialize(HybridEdgeCurrentStaffScopes.RetainedBundleTypes.ToArray());
        // The storage identity is resolved once and applies to the whole cleanup.
        HybridEdgeBundleCacheStorageScope identity = Protector.ResolveCurrentStorageScope();
        // Fifteen minutes before the stale cutoff; for example a 12:00 cutoff gives 11:45. It is
        // used only by the not-current pass and by its deletes.
        DateTimeOffset issuedBeforeUtc = staleBeforeOrAtUtc.AddMinutes(-15);
        using HybridEdgeLocalOperationTiming timing = new("cache.cleanup-expired");
        await using SqliteConnection connection = await _databaseService.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        // Defaults to empty so the count checks and the work list below behave the same when the
        // second pass is skipped.
        IReadOnlyList<CleanupCandidate> notCurrent = Array.Empty<CleanupCandidate>();
        IReadOnlyList<CleanupCandidate> candidates;
        await using (SqliteTransaction transaction = connection.BeginTransaction(deferred: true))
        {
            candidates = await ReadCleanupCandidatesAsync(
                connection,
                transaction,
                identity,
                staleBeforeOrAtUtc,
                maximumRows,
                cancellationToken,
                currentStaffJson,
                retainedTypesJson).ConfigureAwait(false);
            // The second pass runs only when both scope sets exist and budget remains, and its
            // limit is the remainder; for example maximumRows 50 with 30 found leaves 20.
            if (currentStaffJson is not null
                && pairedStaffJson is not null
                && candidates.Count < maximumRows)
            {
                notCurrent = await ReadNotCurrentActiveCandidatesAsync(
                    connection,
                    transaction,
                    identity,
                    staleBeforeOrAtUtc,
                    issuedBeforeUtc,
                    maximumRows - candidates.Count,
                    currentStaffJson,
                    pairedStaffJson,
                    retainedTypesJson,
                    cancellationToken).ConfigureAwait(false);
            }

            Protector.EnsureCurrentIdentityBinding();
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        timing.Mark("candidates");
        // Nothing was selected, so no writer turn is taken.
        if (candidates.Count == 0 && notCurrent.Count == 0)
        {
            return 0;
        }

        // First-pass rows come first and are flagged false; not-current rows are flagged true so
        // they are deleted under the issued-before cutoff.
        List<(CleanupCandidate Candidate, bool OutsideCurrentStaff)> work = new(
            candidates.Count + notCurrent.Count);
        work.AddRange(candidates.Select(candidate => (candidate, OutsideCurrentStaff: false)));
        work.AddRange(notCurrent.Select(candidate => (candidate, OutsideCurrentStaff: true)));
        int deleted = 0;
        int next = 0;
        // Each iteration takes its own writer turn and transaction, so a failure rolls back only
        // the current turn and earlier deletions stay committed.
        while (next < work.Count)
        {
            // Cancellation is checked between turns; rows already deleted remain deleted.
            cancellationToken.ThrowIfCancellationRequested();
            using LocalNodeSqliteWriterTurn writerTurn = await _databaseService.WriterQueue.AcquireBackgroundAsync(
                cancellationToken).ConfigureAwait(false);
            long turnStarted = Stopwatch.GetTimestamp();
            await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
            try
            {
                int deletedInTurn = 0;
                // The bound of 1 means exactly one candidate is handled per turn.
                for (int rowsInTurn = 0; rowsInTurn < 1 && next < work.Count; rowsInTurn++)
                {
                    (CleanupCandidate candidate, bool outsideCurrentStaff) = work[next++];
                    // The helper reports how many rows it removed, and that count can be zero.
                    // issuedBeforeUtc is passed only for not-current rows and null otherwise.
                    deletedInTurn += await DeleteInactiveGenerationAsync(
                        connection,
                        transaction,
                        candidate,
                        staleBeforeOrAtUtc,
                        cancellationToken,
                        outsideCurrentStaff ? issuedBeforeUtc : null,
                        currentStaffJson,
                        retainedTypesJson).ConfigureAwait(false);
                }

                // A negative count, or a running total above maximumRows, throws and rolls back
                // this turn.
                if (deletedInTurn < 0 || deleted + deletedInTurn > maximumRows)
                {
                    throw new InvalidDataException("Edge bundle cleanup exceeded its durable batch bound.");
                }
                Protector.EnsureCurrentIdentityBinding();
                long commitStarted = Stopwatch.GetTimestamp();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // The total grows only after the commit succeeds, so the returned count matches
                // committed deletions.
                deleted += deletedInTurn;
                writerTurn.Rows = deletedInTurn;
                // Whole-turn and commit-only durations are recorded separately.
                HybridEdgeFieldTiming.Record("cache.cleanup.turn", Stopwatch.GetElapsedTime(turnStarted).TotalMilliseconds);
                HybridEdgeFieldTiming.Record("cache.cleanup.turn.commit", Stopwatch.GetElapsedTime(commitStarted).TotalMilliseconds);
            }
            catch
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }

        timing.Mark("delete");
        return deleted;
    }

    /// <summary>
    /// An InvalidDataException cause gives an InvalidDataException; any other cause, including
    /// null, gives an IOException, with the cause kept as the inner exception.
    /// </summary>
    private static Exception CreateCacheCorruptionException(Exception? exception)
    {
        return exception is InvalidDataException
            ? new InvalidDataException("The encrypted edge bundle cache is corrupt and cannot be served.", exception)
            : new IOException("The encrypted edge bundle cache is corrupt and cannot be served.", exception);
    }

    /// <summary>
    /// The same resolution as ResolveOptionalScope, but a business mismatch throws instead of
    /// returning null.
    /// </summary>
    private GenerationStoreScope ResolveRequiredScope(LocalNodeEdgeBundleCacheKey key)
    {
        return ResolveOptionalScope(key)
            ?? throw new HybridEdgeBundleCacheProtectionException(
                "The encrypted edge bundle cache protection boundary is unavailable.");
    }

    /// <summary>
    /// The scope combines key fields with the current identity: a null BranchId becomes 0, NodeId
    /// always comes from the identity, and DeviceId comes from the key unless it is null. A key
    /// with BranchId null and DeviceId 7 gives branch 0 and device 7.
    /// </summary>
    private GenerationStoreScope? ResolveOptionalScope(LocalNodeEdgeBundleCacheKey key)
    {
        HybridEdgeBundleCacheStorageScope identity = Protector.ResolveCurrentStorageScope();
        if (identity.BusinessId != key.BusinessId)
        {
            return null;
        }

        return new GenerationStoreScope(
            key.BundleType,
            key.BusinessId,
            key.BranchId ?? 0,
            key.UserScopeSha256,
            key.RoleVersion,
            identity.NodeId,
            key.DeviceId ?? identity.DeviceId);
    }

    /// <summary>
    /// Returns null when the incoming artifact should be written as new: no current manifest, or
    /// one that is strictly newer. The same digest with different metadata counts as a replacement;
    /// an older issue time is ignored; the same issue time with a different digest counts as a
    /// replacement.
    /// </summary>
    private static LocalNodeEdgeBundleCacheWriteDisposition? ClassifyIncoming(
        LocalNodeEdgeBundleCacheArtifact incoming,
        GenerationManifest? current)
    {
        if (current is null)
        {
            return null;
        }

        // Same digest: if every field matches, the write is already current; otherwise it counts
        // as a replacement.
        if (string.Equals(incoming.ResponseSha256, current.GenerationId, StringComparison.Ordinal))
        {
            return ManifestMatchesArtifact(current, incoming)
                ? LocalNodeEdgeBundleCacheWriteDisposition.AlreadyCurrent
                : LocalNodeEdgeBundleCacheWriteDisposition.Replaced;
        }

        // A different digest issued earlier than the current manifest is ignored.
        if (incoming.IssuedAtUtc < current.IssuedAtUtc)
        {
            return LocalNodeEdgeBundleCacheWriteDisposition.IgnoredOlder;
        }

        // A different digest with the same issue time replaces; a later issue time returns null
        // and is written as new.
        return incoming.IssuedAtUtc == current.IssuedAtUtc
            ? LocalNodeEdgeBundleCacheWriteDisposition.Replaced
            : null;
    }

    /// <summary>
    /// Every field is compared with exact equality, and strings ordinally, so a difference in one
    /// field alone, for example FreshUntilUtc or ResponseETag, makes ClassifyIncoming return
    /// Replaced instead of AlreadyCurrent.
    /// </summary>
    private static bool ManifestMatchesArtifact(
        GenerationManifest manifest,
        LocalNodeEdgeBundleCacheArtifact artifact)
    {
        return string.Equals(manifest.GenerationId, artifact.ResponseSha256, StringComparison.Ordinal)
            && manifest.ContractVersion == artifact.ContractVersion
            && manifest.SnapshotVersion == artifact.SnapshotVersion
            && manifest.IssuedAtUtc == artifact.IssuedAtUtc
            && manifest.FreshUntilUtc == artifact.FreshUntilUtc
            && manifest.StaleUntilUtc == artifact.StaleUntilUtc
            && string.Equals(manifest.PayloadSha256, artifact.PayloadSha256, StringComparison.Ordinal)
            && string.Equals(manifest.SigningKeyId, artifact.SigningKeyId, StringComparison.Ordinal)
            && string.Equals(manifest.ResponseETag, artifact.ResponseETag, StringComparison.Ordinal)
            && string.Equals(manifest.ResponseSha256, artifact.ResponseSha256, StringComparison.Ordinal);
    }

}
