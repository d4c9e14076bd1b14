/*
 * Lets an authorized local operator discard the operation database of a pre-activation attempt in
 * two steps, and also finishes such a discard at startup. IssueChallengeAsync captures evidence
 * from the pinned database file and stores a challenge receipt bound to the operator's lease.
 * DiscardAsync then re-checks the request, the challenge and fresh evidence, and stores an
 * authorization receipt. ResumeAuthorizedDiscardAsync runs the rest as stages, each recorded by a
 * receipt written after its effect: deletion, then reinitialization, attestation and lifecycle
 * acceptance, then completion. One semaphore serializes all three entry points, and on success the
 * caller is told a restart is required.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Explicitly replaces only a verified pre-activation current-UUID operation
/// attempt. It never promotes data, opens activation/sync, or reads payloads.
/// </summary>
internal sealed class HybridEdgeLegacyOperationDiscardService
{
    /// <summary>
    /// Must appear as an exact, case-sensitive string in the "permissions" array of the lease's
    /// validated role snapshot before any challenge or discard is allowed.
    /// </summary>
    private const string RequiredPermission = "CanManageBusinessSettings";
    /// <summary>
    /// Passed to every pinned open and verify call, for both the database file and its key
    /// envelope.
    /// </summary>
    private const string StorageReason = "hybrid_edge_pre_activation_discard_artifact_invalid";
    /// <summary>
    /// Added to the current UTC time when a challenge is issued. IsValidChallengeReceipt requires
    /// the expiry to be strictly later than the request's own now, so a challenge issued at
    /// 10:00:00 is refused at 10:05:00 exactly.
    /// </summary>
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private readonly LocalNodeDatabaseService _operationDatabase;
    private readonly LocalNodeIdentityDatabaseService _identityDatabase;
    private readonly ConfigurationService _configuration;
    private readonly HybridEdgePreActivationRecoveryState _recoveryState;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HybridEdgeLegacyOperationDiscardService> _logger;
    /// <summary>
    /// Normalized absolute path fixed at construction. ValidateExactOperationDatabasePath compares
    /// the database's current path against it, ignoring case, before any evidence read or deletion.
    /// </summary>
    private readonly string _expectedOperationDatabasePath;
    /// <summary>
    /// Single-slot gate shared by challenge issuing, discard and startup resume, so evidence
    /// capture, receipt inserts and file deletion never interleave within one instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// All six dependencies are required. The optional path overrides the configured local-node
    /// database path, and whichever is used is normalized once here.
    /// </summary>
    internal HybridEdgeLegacyOperationDiscardService(
        LocalNodeDatabaseService operationDatabase,
        LocalNodeIdentityDatabaseService identityDatabase,
        ConfigurationService configuration,
        HybridEdgePreActivationRecoveryState recoveryState,
        TimeProvider timeProvider,
        ILogger<HybridEdgeLegacyOperationDiscardService> logger,
        string? expectedOperationDatabasePath = null)
    {
        _operationDatabase = operationDatabase ?? throw new ArgumentNullException(nameof(operationDatabase));
        _identityDatabase = identityDatabase ?? throw new ArgumentNullException(nameof(identityDatabase));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _recoveryState = recoveryState ?? throw new ArgumentNullException(nameof(recoveryState));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _expectedOperationDatabasePath = Path.GetFullPath(
            expectedOperationDatabasePath ?? configuration.GetLocalNodeDatabasePath());
    }

    /// <summary>
    /// Returns false when no incomplete authorization exists for the current projection storage
    /// identity, and true once one has been finished. No lease is checked here, because the stored
    /// authorization already carries the operator's grant. A stored authorization that is
    /// off-scope, or that cannot be completed, throws instead of being skipped.
    /// </summary>
    internal async Task<bool> ResumeIncompleteAuthorizationOnStartupAsync(
        CancellationToken cancellationToken = default)
    {
        // DiscardAsync validates a fresh owner grant. After a crash between its
        // durable authorization commit and externally observed acceptance, the
        // lease may be expired; startup may finish only an already-authorized
        // request against the exact current operation-store scope.
        var binding = _operationDatabase.ResolveCurrentProjectionRuntimeBinding();
        var authorization = await HybridEdgeLegacyOperationDiscardAuditStore
            .ReadIncompleteAuthorizationAsync(
                _identityDatabase,
                _operationDatabase.ProjectionStorageIdentity,
                cancellationToken)
            .ConfigureAwait(false);
        // The usual startup case, with no interrupted discard pending.
        if (authorization is null)
        {
            return false;
        }

        // The receipt must be a plain authorization: the right kind and outcome, a request hash,
        // and neither a lifecycle status nor a fingerprint, since those belong to later receipts.
        // Its evidence must also name the current business, node and storage identity. The storage
        // identity goes through FixedTimeShaEquals, so a value that is not lowercase hex never
        // matches.
        if (authorization is null
            || authorization.ReceiptKind != "authorization"
            || authorization.Outcome != "authorized"
            || authorization.RequestSha256 is null
            || authorization.LifecycleStatus is not null
            || authorization.FreshSchemaFingerprintSha256 is not null
            || authorization.Evidence.BusinessId != binding.BusinessId
            || !string.Equals(
                authorization.Evidence.NodeId,
                binding.NodeId,
                StringComparison.Ordinal)
            || !FixedTimeShaEquals(
                authorization.Evidence.OperationStoreIdentitySha256,
                binding.StorageIdentity))
        {
            throw new InvalidDataException(
                "An incomplete discard authorization does not match the exact current operation-store scope.");
        }

        // Checked before the gate is taken and outside the try, so a failure here never reaches
        // the Release in finally.
        _recoveryState.Require();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await ResumeAuthorizedDiscardAsync(
                authorization,
                cancellationToken)
                .ConfigureAwait(false);
            // Any result short of accepted, completed and restart-required becomes an exception,
            // for example a rejection because the legacy evidence changed since authorization.
            if (!result.Accepted || !result.Completed || !result.RestartRequired)
            {
                throw new InvalidDataException(
                    "The incomplete discard authorization could not be completed safely.");
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Step one of the explicit discard. Refusals carry a reason code. Success returns the receipt
    /// id, a new cutover operation id, the plaintext challenge and its expiry, which the caller
    /// must echo back in a discard request.
    /// </summary>
    internal async Task<HybridEdgeLegacyOperationDiscardChallengeResult> IssueChallengeAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken = default)
    {
        // Challenges are issued only in recovery-only mode and only before completion. Otherwise
        // the call returns without touching the gate or either database.
        if (!_recoveryState.IsRecoveryOnly || _recoveryState.IsCompleted)
        {
            return new HybridEdgeLegacyOperationDiscardChallengeResult(
                false,
                false,
                "pre_activation_recovery_not_required",
                null,
                null,
                null,
                null,
                null);
        }

        var now = RequireUtcNow();
        // Lease and permission checks run before the gate, so a denied operator never waits behind
        // another discard.
        var actor = TryCreateAuthorizedActor(lease, now);
        if (actor is null)
        {
            return new HybridEdgeLegacyOperationDiscardChallengeResult(
                false,
                false,
                "operator_permission_denied",
                null,
                null,
                null,
                null,
                null);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Evidence is captured under the gate. Unsafe evidence is returned with its first
            // unsafe reason and the evidence itself, and unlike the two earlier refusals the first
            // flag is true.
            var evidence = await CaptureEvidenceAsync(cancellationToken).ConfigureAwait(false);
            if (!evidence.SafeToDiscard)
            {
                return new HybridEdgeLegacyOperationDiscardChallengeResult(
                    true,
                    false,
                    evidence.UnsafeReasons[0],
                    evidence,
                    null,
                    null,
                    null,
                    null);
            }

            // "D" format matches the format TryValidateRequest later parses with TryParseExact.
            var cutoverOperationId = Guid.NewGuid().ToString("D");
            // 32 random bytes become 64 lowercase hex characters, so the echoed challenge passes
            // IsSha256 in TryValidateRequest. Only its SHA-256 is stored, and the plaintext leaves
            // this method once, in the result.
            var challenge = CreateRandomHex(32);
            var challengeSha256 = ComputeSha256(challenge);
            // Binds the evidence, the actor's lease fields, the cutover id and the challenge hash.
            // IsValidChallengeReceipt recomputes it with the requesting actor, so a request made
            // under any other lease, even a renewed one for the same user, fails.
            var scopeSha256 = ComputeScopeSha256(evidence, actor, cutoverOperationId, challengeSha256);
            var expiresAtUtc = now.Add(ChallengeLifetime);
            var receipt = await HybridEdgeLegacyOperationDiscardAuditStore.InsertChallengeAsync(
                _identityDatabase,
                evidence,
                actor,
                cutoverOperationId,
                challengeSha256,
                scopeSha256,
                now,
                expiresAtUtc,
                cancellationToken)
                .ConfigureAwait(false);
            return new HybridEdgeLegacyOperationDiscardChallengeResult(
                true,
                true,
                null,
                evidence,
                receipt.ReceiptId,
                cutoverOperationId,
                challenge,
                expiresAtUtc);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Step two. Cheap checks run before the gate: recovery mode, actor, request shape. Under the
    /// gate the order is replay lookup by request hash, completion check, challenge validation,
    /// fresh evidence comparison, authorization insert, then the staged completion. Putting the
    /// replay lookup before the completion check lets an exact retry of a finished request get its
    /// completed result again.
    /// </summary>
    internal async Task<HybridEdgeLegacyOperationDiscardResult> DiscardAsync(
        HybridEdgeLegacyOperationDiscardRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only recovery mode is checked here. IsCompleted is checked later, under the gate and
        // after the replay lookup.
        if (!_recoveryState.IsRecoveryOnly)
        {
            return Rejected("pre_activation_recovery_not_required");
        }

        var now = RequireUtcNow();
        var actor = TryCreateAuthorizedActor(lease, now);
        if (actor is null)
        {
            return Rejected("operator_permission_denied");
        }

        if (!TryValidateRequest(request))
        {
            return Rejected("discard_request_invalid");
        }

        // Idempotency key for the authorization lookup. It covers the receipt id, the cutover id,
        // the challenge hash, every evidence field and the disposition.
        var requestSha256 = ComputeRequestSha256(request);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await HybridEdgeLegacyOperationDiscardAuditStore
                .ReadAuthorizationByRequestAsync(_identityDatabase, requestSha256, cancellationToken)
                .ConfigureAwait(false);
            // A stored authorization for the same request hash is resumed only when the actor,
            // evidence, cutover id and challenge hash all still match. A retry under a different
            // lease therefore gets a mismatch rejection instead of replaying another operator's
            // grant.
            if (existing is not null)
            {
                if (!MatchesActor(existing.Actor, actor)
                    || !MatchesRequest(existing.Evidence, request)
                    || !string.Equals(existing.CutoverOperationId, request.CutoverOperationId, StringComparison.Ordinal)
                    || !FixedTimeShaEquals(existing.ChallengeSha256, ComputeSha256(request.Challenge)))
                {
                    return Rejected("discard_authorization_replay_mismatch");
                }

                return await ResumeAuthorizedDiscardAsync(existing, cancellationToken).ConfigureAwait(false);
            }

            // Reached only when no authorization exists for this request, so a new request after
            // completion is refused.
            if (_recoveryState.IsCompleted)
            {
                return Rejected("pre_activation_discard_already_completed");
            }

            var challenge = await HybridEdgeLegacyOperationDiscardAuditStore
                .ReadByIdAsync(_identityDatabase, request.ChallengeReceiptId, cancellationToken)
                .ConfigureAwait(false);
            // The challenge must exist, be unexpired and carry this exact request's ids, actor,
            // evidence and scope hash.
            if (!IsValidChallengeReceipt(challenge, request, actor, now))
            {
                return Rejected("discard_challenge_invalid_or_expired");
            }

            // Evidence is read again now and must equal both the request and the evidence captured
            // at challenge time. Any change to the legacy file identity or its counts between the
            // two steps rejects the request.
            var currentEvidence = await CaptureEvidenceAsync(cancellationToken).ConfigureAwait(false);
            if (!currentEvidence.SafeToDiscard)
            {
                return Rejected(currentEvidence.UnsafeReasons[0]);
            }

            if (!MatchesRequest(currentEvidence, request)
                || !MatchesEvidence(challenge.Evidence, currentEvidence))
            {
                return Rejected("discard_evidence_changed");
            }

            // The authorization is stored before anything is deleted. A crash after this point is
            // finished by a retry of the same request or by
            // ResumeIncompleteAuthorizationOnStartupAsync.
            var authorization = await HybridEdgeLegacyOperationDiscardAuditStore.InsertAuthorizationAsync(
                _identityDatabase,
                challenge.ReceiptId,
                request.CutoverOperationId,
                currentEvidence,
                actor,
                challenge.ChallengeSha256!,
                requestSha256,
                challenge.ScopeSha256!,
                now,
                cancellationToken)
                .ConfigureAwait(false);

            return await ResumeAuthorizedDiscardAsync(authorization, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            _logger.LogWarning(exception,
                "Pre-activation local operation discard failed closed at its durable receipt boundary.");
            return Rejected("discard_store_unavailable");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Drives one authorization to completion from whichever stage its receipts show. Each stage's
    /// receipt is written only after its effect, so calling this again after a crash repeats at
    /// most the interrupted stage.
    /// </summary>
    private async Task<HybridEdgeLegacyOperationDiscardResult> ResumeAuthorizedDiscardAsync(
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization,
        CancellationToken cancellationToken)
    {
        var completion = await HybridEdgeLegacyOperationDiscardAuditStore
            .ReadCompletionByAuthorizationAsync(
                _identityDatabase,
                authorization.ReceiptId,
                cancellationToken)
            .ConfigureAwait(false);
        var artifactsDiscarded = await HybridEdgeLegacyOperationDiscardAuditStore
            .ReadArtifactsDiscardedByAuthorizationAsync(
                _identityDatabase,
                authorization.ReceiptId,
                cancellationToken)
            .ConfigureAwait(false);
        // Classified from which follow-up receipts exist. The first argument is true because an
        // authorization receipt is always in hand.
        var replayStage = HybridEdgeLegacyOperationDiscardReplayPolicy.Classify(
            true,
            artifactsDiscarded is not null,
            completion is not null);
        if (replayStage is HybridEdgeLegacyOperationDiscardReplayStage.CompletedRestartRequired)
        {
            // Already finished: the stored chain is verified exactly, recovery is marked complete
            // and the stored completion is returned without touching the operation database.
            if (!MatchesArtifactsDiscardedReceipt(artifactsDiscarded, authorization)
                || !MatchesCompletionReceipt(completion, authorization))
            {
                throw new InvalidDataException("The completed discard receipt chain is not exact.");
            }

            _recoveryState.Complete();
            return Completed(authorization, completion);
        }

        if (replayStage is HybridEdgeLegacyOperationDiscardReplayStage.AuthorizedNeedsArtifactDiscard)
        {
            // Crash replay can have already removed the original database. The
            // authorization then serves as the exact remaining deletion grant.
            if (System.IO.File.Exists(_operationDatabase.DatabasePath))
            {
                var currentEvidence = await CaptureEvidenceAsync(cancellationToken).ConfigureAwait(false);
                if (!currentEvidence.SafeToDiscard
                    || !MatchesEvidence(authorization.Evidence, currentEvidence))
                {
                    return Rejected("discard_authorized_evidence_changed");
                }
            }

            // Deletion skips missing artifacts, so repeating it after a partial earlier run is
            // harmless.
            await DeleteExactOperationalArtifactsAsync(cancellationToken).ConfigureAwait(false);
            artifactsDiscarded = await HybridEdgeLegacyOperationDiscardAuditStore
                .InsertArtifactsDiscardedAsync(
                    _identityDatabase,
                    authorization,
                    RequireUtcNow(),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else if (!MatchesArtifactsDiscardedReceipt(artifactsDiscarded, authorization))
        {
            throw new InvalidDataException(
                "The artifact-discard receipt does not match its exact authorization.");
        }

        // Reinitializes the operation database at the discarded path. The next two steps require
        // the resulting store to be either fresh or already accepted for this authorization.
        await _operationDatabase.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Accepts a lifecycle already matching this authorization (crash after acceptance
        // committed) or an exact fresh store, and throws otherwise.
        await AttestFreshOrAcceptedCurrentStoreAsync(authorization, cancellationToken).ConfigureAwait(false);
        // Records acceptance if it is missing and returns the fresh schema fingerprint that the
        // completion receipt stores.
        var fingerprint = await EnsureAcceptedLifecycleAsync(authorization, cancellationToken).ConfigureAwait(false);
        completion = await HybridEdgeLegacyOperationDiscardAuditStore.InsertCompletionAsync(
            _identityDatabase,
            authorization,
            fingerprint,
            RequireUtcNow(),
            cancellationToken)
            .ConfigureAwait(false);
        // Recovery is marked complete only after the completion receipt is durably stored.
        _recoveryState.Complete();
        _logger.LogWarning(
            "Pre-activation legacy operation artifacts were explicitly discarded by an authorized local operator. RestartRequired={RestartRequired}.",
            true);
        return Completed(authorization, completion);
    }

    /// <summary>
    /// A missing database throws instead of producing unsafe evidence. The file stays pinned from
    /// before its identity is hashed until after the evidence is read, and Verify runs while the
    /// pin is still held.
    /// </summary>
    private async Task<HybridEdgeLegacyOperationDiscardEvidence> CaptureEvidenceAsync(
        CancellationToken cancellationToken)
    {
        var databasePath = ValidateExactOperationDatabasePath();
        // Existence is checked after path validation, so a wrong path throws its own message
        // first.
        if (!File.Exists(databasePath))
        {
            throw new InvalidDataException("The legacy operation database artifact is unavailable.");
        }

        using (var pinned = LocalNodeSecureFileSystem.OpenPinnedExisting(databasePath, StorageReason))
        {
            var fileIdentitySha256 =
                HybridEdgeLegacyOperationDiscardEvidenceReader.ComputeFileIdentitySha256(pinned.Identity);
            var binding = _operationDatabase.ResolveCurrentProjectionRuntimeBinding();
            await using var connection = await _operationDatabase.OpenSessionTransitionProbeConnectionAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            var evidence = await HybridEdgeLegacyOperationDiscardEvidenceReader.ReadAsync(
                    connection,
                    binding.BusinessId,
                    binding.NodeId,
                    _operationDatabase.ProjectionStorageIdentity,
                    databasePath,
                    fileIdentitySha256,
                    cancellationToken)
                .ConfigureAwait(false);
            pinned.Verify(StorageReason);
            return evidence;
        }
    }

    /// <summary>
    /// Removes only the database file and its -wal, -shm and -journal companions. It refuses to run
    /// while an encryption-migration marker exists. The key envelope is never deleted, and its
    /// identity is compared before and after.
    /// </summary>
    private async Task DeleteExactOperationalArtifactsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var databasePath = ValidateExactOperationDatabasePath();
        var root = Path.GetDirectoryName(databasePath)
            ?? throw new InvalidDataException("The operation database root is unavailable.");
        var databaseBaseName = Path.GetFileName(databasePath);
        // Recombining root and name must reproduce the validated path. For example, C:\data\ops.db
        // splits into C:\data and ops.db, which combine back to the same string.
        if (string.IsNullOrWhiteSpace(databaseBaseName)
            || !string.Equals(Path.Combine(root, databaseBaseName), databasePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The operation database discard target is not exact.");
        }

        if (File.Exists(databasePath + ".encryption-migration"))
        {
            throw new InvalidDataException(
                "An incomplete operation database encryption migration prevents discard.");
        }

        // The envelope is not in the artifact list. Its identity is captured only when it exists
        // beforehand.
        var envelopePath = databasePath + ".key.dpapi";
        LocalNodeSecureFileIdentity? protectedKeyIdentity = null;
        if (File.Exists(envelopePath))
        {
            using var pinned = LocalNodeSecureFileSystem.OpenPinnedExisting(envelopePath, StorageReason);
            protectedKeyIdentity = pinned.Identity;
            pinned.Verify(StorageReason);
        }

        var artifactPaths = new[]
        {
            databasePath,
            databasePath + "-wal",
            databasePath + "-shm",
            databasePath + "-journal"
        };
        // All four targets are validated before the first delete, so one bad target means nothing
        // is removed.
        foreach (var artifactPath in artifactPaths)
        {
            ValidateExactArtifactTarget(artifactPath, root, databaseBaseName);
        }

        foreach (var artifactPath in artifactPaths)
        {
            if (File.Exists(artifactPath))
            {
                File.Delete(artifactPath);
            }
        }

        // Any surviving artifact throws. The discarded receipt is inserted only after this method
        // returns, so a later run repeats the deletion.
        if (artifactPaths.Any(File.Exists))
        {
            throw new IOException("The exact operation database discard did not remove every admitted artifact.");
        }

        // An envelope present before deletion must still exist afterwards with an unchanged
        // identity. One absent before is not checked.
        if (protectedKeyIdentity is not null)
        {
            // The envelope remains a protected environment input. Revalidate
            // its exact identity after removing only the attempt database.
            using var pinned = LocalNodeSecureFileSystem.OpenPinnedExisting(envelopePath, StorageReason);
            if (pinned.Identity != protectedKeyIdentity.Value)
            {
                throw new InvalidDataException("The protected operation database key envelope changed during discard.");
            }

            pinned.Verify(StorageReason);
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// The current path must equal the constructor's path, ignoring case, and must have a non-blank
    /// directory and file name. The normalized current path is returned for the callers to use.
    /// </summary>
    private string ValidateExactOperationDatabasePath()
    {
        var current = Path.GetFullPath(_operationDatabase.DatabasePath);
        var expected = Path.GetFullPath(_expectedOperationDatabasePath);
        if (!string.Equals(current, expected, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(Path.GetDirectoryName(current))
            || string.IsNullOrWhiteSpace(Path.GetFileName(current)))
        {
            throw new InvalidDataException("The operation database discard target is outside its exact configured path.");
        }

        return current;
    }

    /// <summary>
    /// Each target is normalized first. Its parent must equal the root and its name must be one of
    /// four allowed names, ignoring case. So ops.db-wal passes, while ops.db-wal2 or a name that
    /// resolves into another directory throws.
    /// </summary>
    private static void ValidateExactArtifactTarget(string target, string expectedRoot, string databaseBaseName)
    {
        var full = Path.GetFullPath(target);
        var parent = Path.GetDirectoryName(full);
        var fileName = Path.GetFileName(full);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            databaseBaseName,
            databaseBaseName + "-wal",
            databaseBaseName + "-shm",
            databaseBaseName + "-journal"
        };
        if (!string.Equals(parent, expectedRoot, StringComparison.OrdinalIgnoreCase)
            || !allowed.Contains(fileName))
        {
            throw new InvalidDataException("The operation database discard artifact target is not exact.");
        }
    }

    /// <summary>
    /// Reads only, inside a deferred transaction. An existing lifecycle must match the accepted
    /// authorization. Otherwise the store must look freshly provisioned: exactly three fixed
    /// metadata entries, one active node row matching the authorization and no others, every
    /// non-structural table empty, and the realtime sentinel at floor 0.
    /// </summary>
    private async Task AttestFreshOrAcceptedCurrentStoreAsync(
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization,
        CancellationToken cancellationToken)
    {
        await using var connection = await _operationDatabase.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var lifecycle = await HybridEdgeBridgeOperationLifecycleSchema
                .ReadAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            if (lifecycle is not null)
            {
                if (!MatchesAcceptedLifecycle(lifecycle, authorization))
                {
                    throw new InvalidDataException(
                        "The current operation store has an active or mismatched lifecycle during discard replay.");
                }

                // An already-accepted lifecycle means acceptance committed before a crash, so the
                // freshness checks below are skipped.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Replay after crash-before-promotion is admissible only for a
            // freshly provisioned, origin-empty store with the exact current
            // profile. No sentinel is consumed and no sync/activation opens.
            var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT key, value FROM local_node_metadata ORDER BY key;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Duplicate keys throw instead of letting a later value overwrite an earlier
                    // one.
                    if (!metadata.TryAdd(reader.GetString(0), reader.GetString(1)))
                    {
                        throw new InvalidDataException("The fresh operation metadata is ambiguous.");
                    }
                }
            }

            // Exactly three entries, so any extra key rejects the store even when the three
            // required values are right.
            if (metadata.Count != 3
                || !metadata.TryGetValue("schema_version", out var schemaVersion)
                || !string.Equals(schemaVersion, "1", StringComparison.Ordinal)
                || !metadata.TryGetValue("hybrid_edge_current_operational_profile_v1", out var profile)
                || !string.Equals(profile, "hybrid-edge-current-operational-db-v3", StringComparison.Ordinal)
                || !metadata.TryGetValue("hybrid_edge_current_operational_schema_fingerprint_v1", out var fingerprint)
                || !IsSha256(fingerprint))
            {
                throw new InvalidDataException("The replay target is not an exact fresh current operation store.");
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    """
SELECT COUNT(*)
FROM local_nodes
WHERE node_id = $nodeId
  AND business_id = $businessId
  AND status = 'active';
""";
                command.Parameters.AddWithValue("$nodeId", authorization.Evidence.NodeId);
                command.Parameters.AddWithValue("$businessId", authorization.Evidence.BusinessId);
                var exactTenantCount = Convert.ToInt32(
                    await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
                command.CommandText = "SELECT COUNT(*) FROM local_nodes;";
                command.Parameters.Clear();
                var totalNodeCount = Convert.ToInt32(
                    await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
                // Both counts must be one. A matching active row plus any other node row gives a
                // total of 2 and is rejected.
                if (exactTenantCount != 1 || totalNodeCount != 1)
                {
                    throw new InvalidDataException("The fresh operation store tenant binding is not exact.");
                }
            }

            // Tables skipped by the emptiness check below. Names matching sqlite_% are already
            // filtered out by the schema query.
            var structuralTables = new HashSet<string>(StringComparer.Ordinal)
            {
                "local_node_metadata",
                "local_nodes",
                "realtime_event_stream_state",
                "schema_migrations",
                "sqlite_sequence",
                "hybrid_edge_branch_operation_lifecycle"
            };
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    """
SELECT name
FROM sqlite_schema
WHERE type = 'table'
  AND name NOT LIKE 'sqlite_%'
ORDER BY name;
""";
                // Names are collected and the reader is closed before the per-table count commands
                // run on the same connection.
                var tableNames = new List<string>();
                await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        tableNames.Add(reader.GetString(0));
                    }
                }

                foreach (var table in tableNames)
                {
                    if (structuralTables.Contains(table))
                    {
                        continue;
                    }

                    // Only names that pass IsSafeSqliteIdentifier are interpolated into the count
                    // query. Any other non-structural name throws.
                    if (!IsSafeSqliteIdentifier(table))
                    {
                        throw new InvalidDataException("The fresh operation store has an unsafe table name.");
                    }

                    await using var count = connection.CreateCommand();
                    count.Transaction = transaction;
                    count.CommandText = $"SELECT COUNT(*) FROM \"{table}\";";
                    if (Convert.ToInt64(
                        await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                        CultureInfo.InvariantCulture) != 0)
                    {
                        throw new InvalidDataException("The current operation store is populated and cannot be admitted as discard crash replay.");
                    }
                }
            }

            // The realtime state must hold exactly one singleton row with retention floor 0.
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    """
SELECT COUNT(*)
FROM realtime_event_stream_state
WHERE singleton_id = 1
  AND retention_floor_event_id = 0;
""";
                if (Convert.ToInt32(
                    await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture) != 1)
                {
                    throw new InvalidDataException("The fresh operation realtime sentinel is not exact.");
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The transaction is disposed on every path. An exception reaches the caller before
            // the commit, so nothing read here is committed.
            await transaction.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A discarded receipt must be the direct child of this authorization, have status
    /// artifacts_absent and no fingerprint, and copy every hash, the evidence and the actor
    /// unchanged.
    /// </summary>
    private static bool MatchesArtifactsDiscardedReceipt(
        HybridEdgeLegacyOperationDiscardAuditReceipt? discarded,
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization)
    {
        return discarded!.ReceiptKind == "discarded"
            && discarded.Outcome == "discarded"
            && discarded.LifecycleStatus == "artifacts_absent"
            && discarded.FreshSchemaFingerprintSha256 is null
            && string.Equals(discarded.ParentReceiptId, authorization.ReceiptId, StringComparison.Ordinal)
            && string.Equals(discarded.CutoverOperationId, authorization.CutoverOperationId, StringComparison.Ordinal)
            && FixedTimeShaEquals(discarded.ChallengeSha256, authorization.ChallengeSha256)
            && FixedTimeShaEquals(discarded.RequestSha256, authorization.RequestSha256)
            && FixedTimeShaEquals(discarded.ScopeSha256, authorization.ScopeSha256)
            && MatchesEvidence(discarded.Evidence, authorization.Evidence)
            && MatchesActor(discarded.Actor, authorization.Actor);
    }

    /// <summary>
    /// A completion receipt must be the direct child of the authorization, have status
    /// bootstrap_ready and a valid fingerprint, and copy every hash, the evidence and the actor
    /// unchanged.
    /// </summary>
    private static bool MatchesCompletionReceipt(
        HybridEdgeLegacyOperationDiscardAuditReceipt? completion,
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization)
    {
        return completion!.ReceiptKind == "completion"
            && completion.Outcome == "completed"
            && completion.LifecycleStatus == "bootstrap_ready"
            && IsSha256(completion.FreshSchemaFingerprintSha256)
            && string.Equals(completion.ParentReceiptId, authorization.ReceiptId, StringComparison.Ordinal)
            && string.Equals(completion.CutoverOperationId, authorization.CutoverOperationId, StringComparison.Ordinal)
            && FixedTimeShaEquals(completion.ChallengeSha256, authorization.ChallengeSha256)
            && FixedTimeShaEquals(completion.RequestSha256, authorization.RequestSha256)
            && FixedTimeShaEquals(completion.ScopeSha256, authorization.ScopeSha256)
            && MatchesEvidence(completion.Evidence, authorization.Evidence)
            && MatchesActor(completion.Actor, authorization.Actor);
    }

    /// <summary>
    /// 1 to 128 characters, starting with an ASCII letter or underscore and followed only by ASCII
    /// letters, digits or underscores. So orders_2 passes, while 2orders and order-items fail.
    /// </summary>
    private static bool IsSafeSqliteIdentifier(string value)
    {
        return value.Length is > 0 and <= 128
            && (value[0] == '_' || char.IsAsciiLetter(value[0]))
            && value.All(character => character == '_' || char.IsAsciiLetterOrDigit(character));
    }

    /// <summary>
    /// Uses a non-deferred transaction. If no lifecycle exists, an inactive snapshot built from the
    /// authorized evidence is inserted with the flag false and the challenge hash, then promoted in
    /// the same transaction, so both commit together. An existing lifecycle must already match. The
    /// schema fingerprint is read afterwards, outside the transaction.
    /// </summary>
    private async Task<string> EnsureAcceptedLifecycleAsync(
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization,
        CancellationToken cancellationToken)
    {
        await using var connection = await _operationDatabase.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var lifecycle = await HybridEdgeBridgeOperationLifecycleSchema
                .ReadAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            if (lifecycle is null)
            {
                var evidence = authorization.Evidence;
                await HybridEdgeBridgeOperationLifecycleSchema.InsertAsync(
                        connection,
                        transaction,
                        new HybridEdgeBridgeOperationLifecycleSnapshot(
                            evidence.BusinessId,
                            evidence.NodeId,
                            evidence.OperationStoreIdentitySha256,
                            evidence.LegacyDatabasePathSha256,
                            evidence.LegacyFileIdentitySha256,
                            evidence.LegacyEvidenceSha256,
                            evidence.LegacySyncCount,
                            evidence.LegacyCommandCount,
                            evidence.CurrentCommandCount,
                            evidence.PrintCount,
                            evidence.ConflictCount,
                            evidence.QuarantineCount,
                            false,
                            authorization.ChallengeSha256!,
                            "inactive",
                            RequireUtcNow()),
                        cancellationToken)
                    .ConfigureAwait(false);
                await HybridEdgeBridgeOperationLifecycleSchema.PromoteAcceptedAsync(
                        connection,
                        transaction,
                        authorization.ChallengeSha256!,
                        RequireUtcNow(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (!MatchesAcceptedLifecycle(lifecycle, authorization))
            {
                throw new InvalidDataException("The fresh operation lifecycle conflicts with its discard authorization.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Read after the commit. A missing or non-hex fingerprint throws, so a completion receipt
        // never stores an invalid value.
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = 'hybrid_edge_current_operational_schema_fingerprint_v1';";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        if (!IsSha256(value))
        {
            throw new InvalidDataException("The fresh operation schema fingerprint is unavailable.");
        }

        return value;
    }

    /// <summary>
    /// Compares every evidence field the snapshot holds; the snapshot has no legacy schema
    /// fingerprint, so that field is not compared. It also requires the accepted flag, the
    /// authorization's challenge hash and status bootstrap_ready.
    /// </summary>
    private static bool MatchesAcceptedLifecycle(
        HybridEdgeBridgeOperationLifecycleSnapshot lifecycle,
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization)
    {
        var evidence = authorization.Evidence;
        return lifecycle.BusinessId == evidence.BusinessId
            && string.Equals(lifecycle.NodeId, evidence.NodeId, StringComparison.Ordinal)
            && FixedTimeShaEquals(lifecycle.OperationStoreIdentitySha256, evidence.OperationStoreIdentitySha256)
            && FixedTimeShaEquals(lifecycle.LegacyDatabasePathSha256, evidence.LegacyDatabasePathSha256)
            && FixedTimeShaEquals(lifecycle.LegacyFileIdentitySha256, evidence.LegacyFileIdentitySha256)
            && FixedTimeShaEquals(lifecycle.LegacyEvidenceSha256, evidence.LegacyEvidenceSha256)
            && lifecycle.LegacySyncCount == evidence.LegacySyncCount
            && lifecycle.LegacyCommandCount == evidence.LegacyCommandCount
            && lifecycle.CurrentCommandCount == evidence.CurrentCommandCount
            && lifecycle.PrintCount == evidence.PrintCount
            && lifecycle.ConflictCount == evidence.ConflictCount
            && lifecycle.QuarantineCount == evidence.QuarantineCount
            && lifecycle.DiscardAccepted
            && FixedTimeShaEquals(lifecycle.AcceptanceChallengeSha256, authorization.ChallengeSha256)
            && string.Equals(lifecycle.Status, "bootstrap_ready", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null on any failure instead of throwing. The lease must be valid and unexpired at
    /// now, have positive business id and role version, be issued before it expires, have no deny
    /// reason, name non-blank node, device and user ids, and carry a role snapshot that passes
    /// integrity validation. Then the permission must be present and the configured business and
    /// node must equal the lease's.
    /// </summary>
    private HybridEdgeLegacyOperationDiscardActor? TryCreateAuthorizedActor(
        LocalNodeDeviceLeaseValidationResult lease,
        DateTimeOffset now)
    {
        if (lease is not { IsValid: true, BusinessId: > 0, RoleVersion: > 0 }
            || lease.LeaseIssuedAtUtc is not { } leaseIssuedAtUtc
            || lease.LeaseExpiresAtUtc is not { } leaseExpiresAtUtc
            || lease.PrincipalLeaseDenyReason is not null
            || leaseExpiresAtUtc <= now
            || leaseIssuedAtUtc >= leaseExpiresAtUtc
            || string.IsNullOrWhiteSpace(lease.NodeId)
            || string.IsNullOrWhiteSpace(lease.DeviceId)
            || string.IsNullOrWhiteSpace(lease.UserId)
            || !LocalNodeRoleSnapshotIntegrity.TryValidate(
                lease.RoleSnapshotJson,
                lease.PermissionsHash,
                lease.BusinessId,
                lease.UserId,
                lease.RoleVersion,
                out var snapshot))
        {
            return null;
        }

        // Non-string entries in the array are ignored. A missing or non-array "permissions" value
        // denies.
        if (snapshot?["permissions"] is not JsonArray permissions
            || !permissions.Any(node => node is JsonValue value
                && value.TryGetValue<string>(out var permission)
                && string.Equals(permission, RequiredPermission, StringComparison.Ordinal)))
        {
            return null;
        }

        var configuration = _configuration.GetConfiguration();
        if (configuration.BusinessId != lease.BusinessId
            || !string.Equals(configuration.LocalNode.NodeId, lease.NodeId, StringComparison.Ordinal))
        {
            return null;
        }

        // Lease times are converted to UTC, so their "O" strings inside the scope hash do not
        // depend on the offset the lease arrived with.
        return new HybridEdgeLegacyOperationDiscardActor(
            lease.BusinessId.Value,
            lease.NodeId,
            lease.DeviceId,
            lease.UserId,
            lease.RoleVersion.Value,
            lease.PermissionsHash,
            leaseIssuedAtUtc.ToUniversalTime(),
            leaseExpiresAtUtc.ToUniversalTime());
    }

    /// <summary>
    /// Besides ids, kind, outcome and expiry, the scope hash is recomputed from the stored
    /// evidence, the current actor, the requested cutover id and the stored challenge hash. This
    /// ties the request to the exact lease and evidence the challenge was issued for.
    /// </summary>
    private static bool IsValidChallengeReceipt(
        HybridEdgeLegacyOperationDiscardAuditReceipt? receipt,
        HybridEdgeLegacyOperationDiscardRequest request,
        HybridEdgeLegacyOperationDiscardActor actor,
        DateTimeOffset now)
    {
        return receipt is not null
            && receipt.ReceiptKind == "challenge"
            && receipt.Outcome == "issued"
            && receipt.ExpiresAtUtc is { } expiresAtUtc
            && expiresAtUtc > now
            && string.Equals(receipt.ReceiptId, request.ChallengeReceiptId, StringComparison.Ordinal)
            && string.Equals(receipt.CutoverOperationId, request.CutoverOperationId, StringComparison.Ordinal)
            && MatchesActor(receipt.Actor, actor)
            && MatchesRequest(receipt.Evidence, request)
            && FixedTimeShaEquals(receipt.ChallengeSha256, ComputeSha256(request.Challenge))
            && FixedTimeShaEquals(
                receipt.ScopeSha256,
                ComputeScopeSha256(
                    receipt.Evidence,
                    actor,
                    request.CutoverOperationId,
                    receipt.ChallengeSha256!));
    }

    /// <summary>
    /// Shape checks only. The receipt id must be exactly 38 characters, the cutover id a non-empty
    /// "D" format GUID, every hash and the challenge 64 lowercase hex characters, every count zero
    /// or more, and the disposition exactly "discard accepted".
    /// </summary>
    private static bool TryValidateRequest(HybridEdgeLegacyOperationDiscardRequest request)
    {
        return request.ContractVersion == 1
            && (request.ChallengeReceiptId?.Length ?? 0) == 38
            && Guid.TryParseExact(request.CutoverOperationId, "D", out var cutoverOperationId)
            && cutoverOperationId != Guid.Empty
            && IsSha256(request.Challenge)
            && request.BusinessId > 0
            && IsBoundedIdentity(request.NodeId)
            && IsSha256(request.OperationStoreIdentitySha256)
            && IsSha256(request.LegacyDatabasePathSha256)
            && IsSha256(request.LegacyFileIdentitySha256)
            && IsSha256(request.LegacySchemaFingerprintSha256)
            && IsSha256(request.LegacyEvidenceSha256)
            && request.LegacySyncCount >= 0
            && request.LegacyCommandCount >= 0
            && request.CurrentCommandCount >= 0
            && request.PrintCount >= 0
            && request.ConflictCount >= 0
            && request.QuarantineCount >= 0
            && string.Equals(
                request.ExplicitDisposition,
                "discard accepted",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares every evidence field the request echoes. Hash fields go through FixedTimeShaEquals,
    /// so an invalid hash on either side is a mismatch.
    /// </summary>
    private static bool MatchesRequest(
        HybridEdgeLegacyOperationDiscardEvidence evidence,
        HybridEdgeLegacyOperationDiscardRequest request)
    {
        return evidence.BusinessId == request.BusinessId
            && string.Equals(evidence.NodeId, request.NodeId, StringComparison.Ordinal)
            && FixedTimeShaEquals(evidence.OperationStoreIdentitySha256, request.OperationStoreIdentitySha256)
            && FixedTimeShaEquals(evidence.LegacyDatabasePathSha256, request.LegacyDatabasePathSha256)
            && FixedTimeShaEquals(evidence.LegacyFileIdentitySha256, request.LegacyFileIdentitySha256)
            && FixedTimeShaEquals(evidence.LegacySchemaFingerprintSha256, request.LegacySchemaFingerprintSha256)
            && FixedTimeShaEquals(evidence.LegacyEvidenceSha256, request.LegacyEvidenceSha256)
            && evidence.LegacySyncCount == request.LegacySyncCount
            && evidence.LegacyCommandCount == request.LegacyCommandCount
            && evidence.CurrentCommandCount == request.CurrentCommandCount
            && evidence.PrintCount == request.PrintCount
            && evidence.ConflictCount == request.ConflictCount
            && evidence.QuarantineCount == request.QuarantineCount;
    }

    /// <summary>
    /// Same fields as MatchesRequest, used between two evidence captures or two stored receipts.
    /// </summary>
    private static bool MatchesEvidence(
        HybridEdgeLegacyOperationDiscardEvidence left,
        HybridEdgeLegacyOperationDiscardEvidence right)
    {
        return left.BusinessId == right.BusinessId
            && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
            && FixedTimeShaEquals(left.OperationStoreIdentitySha256, right.OperationStoreIdentitySha256)
            && FixedTimeShaEquals(left.LegacyDatabasePathSha256, right.LegacyDatabasePathSha256)
            && FixedTimeShaEquals(left.LegacyFileIdentitySha256, right.LegacyFileIdentitySha256)
            && FixedTimeShaEquals(left.LegacySchemaFingerprintSha256, right.LegacySchemaFingerprintSha256)
            && FixedTimeShaEquals(left.LegacyEvidenceSha256, right.LegacyEvidenceSha256)
            && left.LegacySyncCount == right.LegacySyncCount
            && left.LegacyCommandCount == right.LegacyCommandCount
            && left.CurrentCommandCount == right.CurrentCommandCount
            && left.PrintCount == right.PrintCount
            && left.ConflictCount == right.ConflictCount
            && left.QuarantineCount == right.QuarantineCount;
    }

    /// <summary>
    /// Lease issue and expiry times are part of identity, so a renewed lease for the same user and
    /// device is a different actor.
    /// </summary>
    private static bool MatchesActor(
        HybridEdgeLegacyOperationDiscardActor left,
        HybridEdgeLegacyOperationDiscardActor right)
    {
        return left.BusinessId == right.BusinessId
            && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
            && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal)
            && string.Equals(left.UserId, right.UserId, StringComparison.Ordinal)
            && left.RoleVersion == right.RoleVersion
            && FixedTimeShaEquals(left.PermissionsSha256, right.PermissionsSha256)
            && left.LeaseIssuedAtUtc == right.LeaseIssuedAtUtc
            && left.LeaseExpiresAtUtc == right.LeaseExpiresAtUtc;
    }

    /// <summary>
    /// The domain label and version come first, so scope and request hashes of identical values
    /// differ. The actor's business and node ids are not hashed here; IsValidChallengeReceipt
    /// compares them separately through MatchesActor.
    /// </summary>
    private static string ComputeScopeSha256(
        HybridEdgeLegacyOperationDiscardEvidence evidence,
        HybridEdgeLegacyOperationDiscardActor actor,
        string cutoverOperationId,
        string challengeSha256)
    {
        return ComputeFieldsSha256(
            "hybrid-edge-pre-activation-discard-scope",
            "1",
            cutoverOperationId,
            evidence.BusinessId.ToString(CultureInfo.InvariantCulture),
            evidence.NodeId,
            evidence.OperationStoreIdentitySha256,
            evidence.LegacyDatabasePathSha256,
            evidence.LegacyFileIdentitySha256,
            evidence.LegacySchemaFingerprintSha256,
            evidence.LegacyEvidenceSha256,
            actor.DeviceId,
            actor.UserId,
            actor.RoleVersion.ToString(CultureInfo.InvariantCulture),
            actor.PermissionsSha256,
            actor.LeaseIssuedAtUtc.ToString("O"),
            actor.LeaseExpiresAtUtc.ToString("O"),
            challengeSha256);
    }

    /// <summary>
    /// The challenge enters only as its hash. Unlike the scope hash, all six counts and the
    /// disposition are included, so any changed count gives a different idempotency key.
    /// </summary>
    private static string ComputeRequestSha256(HybridEdgeLegacyOperationDiscardRequest request)
    {
        return ComputeFieldsSha256(
            "hybrid-edge-pre-activation-discard-request",
            "1",
            request.ChallengeReceiptId,
            request.CutoverOperationId,
            ComputeSha256(request.Challenge),
            request.BusinessId.ToString(CultureInfo.InvariantCulture),
            request.NodeId,
            request.OperationStoreIdentitySha256,
            request.LegacyDatabasePathSha256,
            request.LegacyFileIdentitySha256,
            request.LegacySchemaFingerprintSha256,
            request.LegacyEvidenceSha256,
            request.LegacySyncCount.ToString(CultureInfo.InvariantCulture),
            request.LegacyCommandCount.ToString(CultureInfo.InvariantCulture),
            request.CurrentCommandCount.ToString(CultureInfo.InvariantCulture),
            request.PrintCount.ToString(CultureInfo.InvariantCulture),
            request.ConflictCount.ToString(CultureInfo.InvariantCulture),
            request.QuarantineCount.ToString(CultureInfo.InvariantCulture),
            request.ExplicitDisposition);
    }

    /// <summary>
    /// Returns the provider's time with a zero offset, converting only when the offset is not zero
    /// already.
    /// </summary>
    private DateTimeOffset RequireUtcNow()
    {
        var value = _timeProvider.GetUtcNow();
        return value.Offset == TimeSpan.Zero ? value : value.ToUniversalTime();
    }

    /// <summary>
    /// All three flags are false, and only the reason code is set.
    /// </summary>
    private static HybridEdgeLegacyOperationDiscardResult Rejected(string reason) =>
        new(false, false, false, reason, null, null, null);

    /// <summary>
    /// Fixed reason and lifecycle label, plus the authorization and completion receipt ids.
    /// </summary>
    private static HybridEdgeLegacyOperationDiscardResult Completed(
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization,
        HybridEdgeLegacyOperationDiscardAuditReceipt completion) =>
        new(true, true, true, "discard_completed_restart_required",
            authorization.ReceiptId, completion.ReceiptId, "bootstrap_ready");

    /// <summary>
    /// 1 to 128 characters, with no leading or trailing whitespace and no control characters.
    /// </summary>
    private static bool IsBoundedIdentity(string? value)
    {
        return value is { Length: > 0 and <= 128 }
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Exactly 64 characters of lowercase hex. Uppercase digits fail, which is why every hex
    /// producer here lowercases its output.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return value is { Length: 64 }
            && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// False whenever either side is not a valid hash, including when both are null. Valid values
    /// are compared byte by byte in constant time.
    /// </summary>
    private static bool FixedTimeShaEquals(string? left, string? right)
    {
        return IsSha256(left)
            && IsSha256(right)
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(left!),
                Encoding.ASCII.GetBytes(right!));
    }

    /// <summary>
    /// Each byte becomes two lowercase hex characters, so 32 bytes give 64 characters.
    /// </summary>
    private static string CreateRandomHex(int byteCount)
    {
        Span<byte> bytes = stackalloc byte[byteCount];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// UTF-8 bytes are hashed and returned as 64 lowercase hex characters.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Each field is prefixed with its UTF-8 byte length as a 4-byte big-endian integer, so field
    /// boundaries cannot shift. For example, ("ab","c") hashes 00000002 61 62 00000001 63, while
    /// ("a","bc") hashes 00000001 61 00000002 62 63.
    /// </summary>
    private static string ComputeFieldsSha256(params string[] fields)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> lengthBytes = stackalloc byte[sizeof(int)];
        foreach (var field in fields)
        {
            var encoded = Encoding.UTF8.GetBytes(field);
            BinaryPrimitives.WriteInt32BigEndian(lengthBytes, encoded.Length);
            hash.AppendData(lengthBytes);
            hash.AppendData(encoded);
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
