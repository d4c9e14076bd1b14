/*
 * Stores encrypted bundle generations in SQLite and controls access with two semaphores. A
 * one-slot operation gate serializes saves, cleanup, trims and the fallback read path. A four-slot
 * read gate lets read-only lookups run side by side. Each entry point validates its input, waits
 * on its gate, checks again for shutdown once admitted, and then hands off to a generation-level
 * helper. The protector is built on first use. Dispose takes the operation gate and all four read
 * slots before it detaches and disposes the protector, so teardown never overlaps a command.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Stores encrypted verified Edge artifacts under immutable staff generations.
/// Exact/raw reads are operator-bounded by manifest stale_until_utc.
/// </summary>
internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    private static readonly TimeSpan HistoricalMaximumBundleLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Pairs a storage scope with one generation id so cleanup can judge that generation, for
    /// example against the newest coherent payment pair.
    /// </summary>
    private sealed record CleanupCandidate(
        GenerationStoreScope Scope,
        string GenerationId);

    /// <summary>
    /// Owns the nonce, tag and ciphertext of one stored generation. Dispose zeroes those arrays and
    /// drops them, and the byte accessors then throw ObjectDisposedException instead of returning
    /// wiped buffers. The manifest, encryption version and ciphertext digest stay readable after
    /// disposal.
    /// </summary>
    private sealed class StoredGeneration : IDisposable
    {
        private byte[]? _nonce;
        private byte[]? _tag;
        private byte[]? _ciphertext;

        /// <summary>
        /// Keeps the given arrays without copying them, so any caller still holding them will see
        /// them zeroed once this instance is disposed.
        /// </summary>
        internal StoredGeneration(
            GenerationManifest manifest,
            int encryptionVersion,
            byte[] nonce,
            byte[] tag,
            byte[] ciphertext,
            string ciphertextSha256)
        {
            Manifest = manifest;
            EncryptionVersion = encryptionVersion;
            _nonce = nonce;
            _tag = tag;
            _ciphertext = ciphertext;
            CiphertextSha256 = ciphertextSha256;
        }

        internal GenerationManifest Manifest { get; }

        internal int EncryptionVersion { get; }

        internal string CiphertextSha256 { get; }

        /// <summary>
        /// Each accessor returns the live array rather than a copy, so a caller that writes to it
        /// changes the stored generation.
        /// </summary>
        internal byte[] Nonce => Read(_nonce);

        internal byte[] Tag => Read(_tag);

        internal byte[] Ciphertext => Read(_ciphertext);

        public void Dispose()
        {
            Zero(ref _nonce);
            Zero(ref _tag);
            Zero(ref _ciphertext);
        }

        private static byte[] Read(byte[]? value)
            => value ?? throw new ObjectDisposedException(nameof(StoredGeneration));

        /// <summary>
        /// Takes the field by ref so that setting it to null clears the field itself; a second
        /// Dispose then finds null and does nothing.
        /// </summary>
        private static void Zero(ref byte[]? value)
        {
            if (value is null) return;
            CryptographicOperations.ZeroMemory(value);
            value = null;
        }
    }

    /// <summary>
    /// Guards lazy creation of _protector and its handoff during Dispose, so a new protector cannot
    /// appear after disposal.
    /// </summary>
    private readonly object _protectorLock = new();
    /// <summary>
    /// One slot: saves, cleanup, trims, the fallback read and Dispose run strictly one at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Four slots for read-only lookups; Dispose must take all four, which drains every reader in
    /// progress.
    /// </summary>
    private readonly SemaphoreSlim _immutableReadGate = new(4, 4);
    private readonly object _tableAdmissionVersionGate = new();
    private readonly Dictionary<string, IReadOnlyDictionary<string, PosFloorTableV3>>
        _tableAdmissionVersionGenerations = new();
    private readonly object _tableDisplayGate = new();
    private readonly Dictionary<string, IReadOnlyDictionary<string, NodeTableLabel>>
        _tableDisplayGenerations = new();

    /// <summary>
    /// Defers the protector: the factory captures both services and runs only on first access to
    /// Protector, so building the store does no protector work.
    /// </summary>
    internal LocalNodeEdgeBundleCacheStore(
        LocalNodeDatabaseService databaseService,
        ConfigurationService configurationService)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        ArgumentNullException.ThrowIfNull(configurationService);
        _protectorFactory = () => new HybridEdgeBundleCacheProtector(
            databaseService,
            configurationService);
    }

    /// <summary>
    /// Injects a ready protector; the field and the factory both point at it, so lazy creation
    /// never builds another one, and Dispose still disposes this injected instance.
    /// </summary>
    internal LocalNodeEdgeBundleCacheStore(
        LocalNodeDatabaseService databaseService,
        HybridEdgeBundleCacheProtector protector)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _protectorFactory = () => protector;
    }

    /// <summary>
    /// True only for a payment policy or open-orders candidate whose generation matches its half of
    /// the latest coherent pair: Item1 for policy, Item2 for open orders. For example, with pair
    /// (A, B), a policy candidate A gives true and an open-orders candidate A gives false. Any
    /// other bundle type, or no pair, gives false.
    /// </summary>
    private static async Task<bool> IsLatestCoherentPaymentPairMemberAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CleanupCandidate candidate,
        CancellationToken cancellationToken)
    {
        if (candidate.Scope.BundleType
            is not "pos-payment-policy-v1"
            and not "pos-payment-open-orders-v1")
            return false;
        var latestPair = await ReadLatestCoherentPaymentPairAsync(
                connection,
                transaction,
                candidate.Scope,
                cancellationToken)
            .ConfigureAwait(false);
        return latestPair is { } pair
            && candidate.GenerationId == (candidate.Scope.BundleType == "pos-payment-policy-v1"
                ? pair.Item1
                : pair.Item2);
    }

    /// <summary>
    /// Checks for shutdown before queuing so it fails fast, then again after admission, because
    /// Dispose may have started while this call waited. Older generations are refused here.
    /// </summary>
    internal async Task<LocalNodeEdgeBundleCacheWriteDisposition> SaveVerifiedAsync(
        LocalNodeEdgeBundleCacheArtifact artifact,
        CancellationToken cancellationToken = default)
    {
        ThrowIfClosingOrDisposed();
        ArgumentNullException.ThrowIfNull(artifact);
        artifact.Key.Validate();
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfClosingOrDisposed();
            return await SaveGenerationAsync(
                    artifact,
                    allowOlderGeneration: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Same as SaveVerifiedAsync except that allowOlderGeneration is true, so reconciliation may
    /// store a generation that is not newer.
    /// </summary>
    internal async Task<LocalNodeEdgeBundleCacheWriteDisposition>
        SaveVerifiedForReconciliationAsync(
            LocalNodeEdgeBundleCacheArtifact artifact,
            CancellationToken cancellationToken = default)
    {
        ThrowIfClosingOrDisposed();
        ArgumentNullException.ThrowIfNull(artifact);
        artifact.Key.Validate();
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfClosingOrDisposed();
            return await SaveGenerationAsync(
                    artifact,
                    allowOlderGeneration: true,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Tries the shared read gate first and falls back to the serialized path only when the active
    /// read missed and the active binding did not change. The timing fields record which stages
    /// were reached for the rate-limited log.
    /// </summary>
    internal async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken = default)
    {
        ThrowIfClosingOrDisposed();
        ArgumentNullException.ThrowIfNull(key);
        key.Validate();
        var timingStartedAt = HybridEdgeReadDiagnostics.Start();
        // -1 means the stage was never timed. For example, cancellation during the gate wait
        // leaves both durations at -1 while ImmutableGateWaitReached is true.
        var immutableGateWaitMs = -1d;
        var protectedActiveReadMs = -1d;
        var immutableGateWaitReached = false;
        var protectedActiveReadReached = false;
        var activeReadHit = false;
        var mutableFallbackRead = false;
        try
        {
            // Normal home/startup/staff bootstrap reads are side-effect free
            // after their narrow runtime/current-staff admission checks. Do
            // not serialize all of them behind lifecycle/save/cleanup/local
            // bridge operations: those operations remain mutually exclusive,
            // and this bounded shared gate lets at most four typed reads share
            // one serialized SQLite command at a time.
            var immutableGateWaitStartedAt = HybridEdgeReadDiagnostics.Start();
            immutableGateWaitReached = true;
            await _immutableReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            immutableGateWaitMs = HybridEdgeReadDiagnostics.ElapsedMs(immutableGateWaitStartedAt);
            try
            {
                ThrowIfClosingOrDisposed();
                var protectedActiveReadStartedAt = HybridEdgeReadDiagnostics.Start();
                protectedActiveReadReached = true;
                LocalNodeEdgeBundleCacheArtifact? activeArtifact;
                bool activeBindingChanged;
                try
                {
                    (activeArtifact, activeBindingChanged) =
                        await TryGetActiveGenerationReadOnlyAsync(key, cancellationToken)
                            .ConfigureAwait(false);
                }
                finally
                {
                    // Measured in finally so the duration is recorded even when the protected read
                    // throws.
                    protectedActiveReadMs = HybridEdgeReadDiagnostics
                        .ElapsedMs(protectedActiveReadStartedAt);
                }
                if (activeArtifact is not null)
                {
                    activeReadHit = true;
                    return activeArtifact;
                }

                // A missing/replaced active manifest or changed protected
                // identity/mode loses ownership of its prior generation, even
                // when that generation still opens correctly. Do not fall
                // back to a stale generation permitted by the older key;
                // ordinary bootstrap then remains fail-closed.
                if (activeBindingChanged)
                {
                    return null;
                }
            }
            finally
            {
                _immutableReadGate.Release();
            }

            // Missing rows, exact-generation requests, digest disputes, and
            // incoherent pairs take the historical serialized path so its
            // diagnostics and exact repair semantics remain unchanged.
            mutableFallbackRead = true;
            // The read slot has already been released here, so this path never holds both gates at
            // once, and it cannot block Dispose while Dispose holds the operation gate and waits
            // for read slots.
            await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ThrowIfClosingOrDisposed();
                return await TryGetGenerationAsync(key, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _operationGate.Release();
            }
        }
        finally
        {
            // Runs on a hit, a miss and an exception alike. The ref field rate-limits the log, so
            // most reads write nothing.
            if (HybridEdgeReadDiagnostics.ShouldLog(
                    ref _tryGetReadTimingNextLogAt,
                    timingStartedAt))
            {
                HybridEdgeReadDiagnostics.TryWrite(() =>
                    Serilog.Log.Information(
                        "Hybrid edge finite cache read timing. ProcessId={ProcessId}, " +
                        "BundleType={BundleType}, TotalMs={TotalMs}, ImmutableGateWaitMs={ImmutableGateWaitMs}, " +
                        "ImmutableGateWaitReached={ImmutableGateWaitReached}, " +
                        "ProtectedActiveReadMs={ProtectedActiveReadMs}, " +
                        "ProtectedActiveReadReached={ProtectedActiveReadReached}, " +
                        "ActiveReadHit={ActiveReadHit}, " +
                        "MutableFallbackRead={MutableFallbackRead}",
                        Environment.ProcessId,
                        key.BundleType,
                        HybridEdgeReadDiagnostics.ElapsedMs(timingStartedAt),
                        immutableGateWaitMs,
                        immutableGateWaitReached,
                        protectedActiveReadMs,
                        protectedActiveReadReached,
                        activeReadHit,
                        mutableFallbackRead));
            }
        }
    }

    /// <summary>
    /// Rejects a malformed generation id before waiting on any gate. Uses only the shared read
    /// gate, so exact reads do not queue behind saves or cleanup.
    /// </summary>
    internal async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetExactAsync(
        LocalNodeEdgeBundleCacheKey key,
        string generationId,
        CancellationToken cancellationToken = default)
    {
        using var timing = new HybridEdgeLocalOperationTiming("cache.read-exact");
        ThrowIfClosingOrDisposed();
        ArgumentNullException.ThrowIfNull(key);
        key.Validate();
        if (!IsCanonicalGenerationId(generationId))
            throw new ArgumentException(
                "Generation id is not a canonical lowercase SHA-256 value.",
                nameof(generationId));

        // Explicit lineage repair needs a verifier-supplied content generation,
        // but it must still use the same protected active-binding and immutable
        // generation checks as ordinary cache reads. Do not reintroduce a raw
        // SELECT followed by caller-side verification.
        await _immutableReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Marks the end of the gate wait so the timing splits waiting from reading.
        timing.Mark("read-gate");
        try
        {
            ThrowIfClosingOrDisposed();
            return await TryGetExactGenerationAsync(key, generationId, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _immutableReadGate.Release();
        }
    }

    /// <summary>
    /// The optional payload digest narrows the result and must follow the same 64-character
    /// lowercase hex rule as generation ids; null means no filter.
    /// </summary>
    internal async Task<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>> ReadRetainedVerifiedAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken = default,
        string? payloadSha256 = null)
    {
        ThrowIfClosingOrDisposed();
        ArgumentNullException.ThrowIfNull(key);
        key.Validate();
        if (payloadSha256 is not null && !IsCanonicalGenerationId(payloadSha256))
            throw new ArgumentException("Payload digest is not canonical.", nameof(payloadSha256));

        // Retained verified rows are a read-only enumeration/proof path.
        // Lifecycle, stage, save, cleanup, and backup commands remain
        // serialized, while generation-local local-bridge/candidate reads can
        // share this bounded immutable-read gate.
        await _immutableReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfClosingOrDisposed();
            return await ReadRetainedVerifiedGenerationsReadOnlyAsync(
                    key,
                    cancellationToken,
                    payloadSha256)
                .ConfigureAwait(false);
        }
        finally
        {
            _immutableReadGate.Release();
        }
    }

    /// <summary>
    /// Cleanup without a current-staff snapshot: passes null for the scopes.
    /// </summary>
    internal Task<int> CleanupExpiredAsync(
        DateTimeOffset staleBeforeOrAtUtc,
        int maximumRows = 64,
        CancellationToken cancellationToken = default)
        => CleanupExpiredAsync(staleBeforeOrAtUtc, null, maximumRows, cancellationToken);

    internal async Task<int> CleanupExpiredAsync(
        DateTimeOffset staleBeforeOrAtUtc,
        HybridEdgeCurrentStaffSnapshot? currentStaffScopes,
        int maximumRows,
        CancellationToken cancellationToken)
    {
        ThrowIfClosingOrDisposed();
        // Bounds the batch to 1..64 before taking the gate; for example 0 or 65 throws at once
        // without queuing.
        if (maximumRows is < 1 or > 64)
            throw new ArgumentOutOfRangeException(
                nameof(maximumRows),
                $"Cleanup batch must be between 1 and {64} rows.");

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfClosingOrDisposed();
            return await CleanupGenerationsAsync(
                    staleBeforeOrAtUtc,
                    maximumRows,
                    cancellationToken,
                    currentStaffScopes)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Same 1..64 bound as cleanup, checked before the operation gate is awaited.
    /// </summary>
    internal async Task<int> TrimRetainedAsync(
        int maximumRows = 64,
        CancellationToken cancellationToken = default)
    {
        ThrowIfClosingOrDisposed();
        if (maximumRows is < 1 or > 64)
            throw new ArgumentOutOfRangeException(
                nameof(maximumRows),
                $"Retention trim batch must be between 1 and {64} rows.");
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfClosingOrDisposed();
            return await TrimRetainedGenerationsAsync(maximumRows, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// _disposeRequested is set at the start of Dispose and _disposed only later, so checking both
    /// turns away new work as soon as teardown begins, not only after it completes.
    /// </summary>
    private void ThrowIfClosingOrDisposed()
    {
        ObjectDisposedException.ThrowIf(
            Volatile.Read(ref _disposeRequested) != 0 || Volatile.Read(ref _disposed),
            this);
    }

    /// <summary>
    /// Double-checked lazy creation. The fast path is a volatile read. The slow path checks
    /// disposal and the field again under the lock that Dispose also takes, so a protector is never
    /// created or handed out after Dispose has cleared it.
    /// </summary>
    private HybridEdgeBundleCacheProtector Protector
    {
        get
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed), this);
            var protector = Volatile.Read(ref _protector);
            if (protector is not null) return protector;
            lock (_protectorLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                protector = _protector;
                if (protector is null)
                {
                    protector = _protectorFactory();
                    Volatile.Write(ref _protector, protector);
                }
                return protector;
            }
        }
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first call tear down. Later calls return at once, even
    /// while the first is still draining. All waits here block the calling thread.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0) return;
        // Wait for the operation already admitted by the operation gate (if
        // any), then drain every shared reader before closing the protector.
        // No terminal close can overlap a read/save/cleanup command.
        _operationGate.Wait();
        // Counts the read slots actually taken, so the finally releases exactly that many even if
        // a wait throws partway through the loop.
        var acquiredReads = 0;
        try
        {
            try
            {
                for (; acquiredReads < 4; acquiredReads++)
                    _immutableReadGate.Wait();
                HybridEdgeBundleCacheProtector? protector;
                lock (_protectorLock)
                {
                    _disposed = true;
                    protector = _protector;
                    _protector = null;
                }
                // Disposed outside the lock, after _protector is cleared, so Protector cannot
                // return it to a later caller.
                protector?.Dispose();
            }
            finally
            {
                // Releasing the slots lets queued readers wake, but each then fails
                // ThrowIfClosingOrDisposed instead of using the closed protector.
                for (var index = 0; index < acquiredReads; index++)
                    _immutableReadGate.Release();
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Optional policy for retained copies. When null, stale checks use the system clock and no
    /// copy past its stale end is allowed.
    /// </summary>
    internal HybridEdgeRetainedCopyFallback? RetainedCopyFallback { get; init; }

    internal DateTimeOffset StaleCheckUtcNow()
        => RetainedCopyFallback?.StaleCheckUtcNow() ?? DateTimeOffset.UtcNow;

    internal bool IsPastStaleEndPrintSettingsAllowed(long businessId, string bundleType)
        => RetainedCopyFallback?.AllowsBundleType(businessId, bundleType) == true;

    /// <summary>
    /// Usable if the copy is not yet stale or its bundle type is not a retained type. Past the
    /// stale end, the two print-settings types follow the per-business allowance and any other type
    /// needs the fallback to allow the exact key. For example, a stale retained non-print key with
    /// no fallback gives false.
    /// </summary>
    internal bool IsRawCopyUsableNow(LocalNodeEdgeBundleCacheArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var key = artifact.Key;
        if (artifact.StaleUntilUtc > StaleCheckUtcNow()
            || !HybridEdgeCurrentStaffScopes.IsRetainedBundleType(key.BundleType))
            return true;
        if (key.BundleType
            is not "pos-identity-settings-read-v1"
            and not "pos-printer-settings-read-v1")
            return RetainedCopyFallback?.AllowsKey(key) == true;
        return IsPastStaleEndPrintSettingsAllowed(key.BusinessId, key.BundleType);
    }

    /// <summary>
    /// Returns null unless the protector's current scope matches the business and node. Otherwise
    /// it reads up to 16 active, verified, branch-0 manifests, newest first, and returns the first
    /// one that opens through TryGetExactAsync.
    /// </summary>
    internal async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNodePrintSettingsAsync(
        string bundleType,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        DateTimeOffset? nowUtc = null)
    {
        if (bundleType
            is not "pos-identity-settings-read-v1"
            and not "pos-printer-settings-read-v1")
            throw new ArgumentOutOfRangeException(nameof(bundleType));
        ThrowIfClosingOrDisposed();
        var current = Protector.ResolveCurrentStorageScope();
        if (current.BusinessId != businessId || current.NodeId != nodeId)
            return null;
        // nowUtc overrides the stale clock, mainly so a caller can evaluate at a fixed instant.
        var now = nowUtc ?? StaleCheckUtcNow();
        var pastStaleEndAllowed = IsPastStaleEndPrintSettingsAllowed(
            businessId,
            bundleType);
        var candidates = new List<(LocalNodeEdgeBundleCacheKey Key, string Generation)>();
        await _immutableReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await _databaseService
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT m.user_scope_sha256,m.role_version,m.device_id,m.generation_id,m.stale_until_utc
                FROM edge_runtime_state r
                JOIN edge_cache_manifests m
                  ON m.bundle_type=r.bundle_type AND m.business_id=r.business_id
                 AND m.branch_id=r.branch_id AND m.user_scope_sha256=r.user_scope_sha256
                 AND m.role_version=r.role_version AND m.node_id=r.node_id
                 AND m.device_id=r.device_id AND m.generation_id=r.active_generation_id
                WHERE r.bundle_type=$type AND r.business_id=$business AND r.branch_id=0
                  AND r.node_id=$node AND m.integrity_state='verified'
                ORDER BY m.issued_at_utc DESC,m.generation_id DESC LIMIT 16;
                """;
            command.Parameters.AddWithValue("$type", bundleType);
            command.Parameters.AddWithValue("$business", businessId);
            command.Parameters.AddWithValue("$node", nodeId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The comparison is <=, so a manifest whose stale_until_utc equals now is already
                // skipped unless past-stale reads are allowed.
                if (!pastStaleEndAllowed && ParseUtc(reader.GetString(4)) <= now)
                    continue;
                // Builds the key from the row's user scope, role version and device, with null in
                // the third position, and keeps its active generation id for an exact read.
                candidates.Add((
                    new(bundleType, businessId, null, reader.GetString(0),
                        reader.GetInt32(1), reader.GetString(2)),
                    reader.GetString(3)));
            }
        }
        finally { _immutableReadGate.Release(); }
        // Candidates are collected before the read slot is released because TryGetExactAsync takes
        // a read slot itself; holding both would use two of the four slots per call.
        foreach (var (key, generation) in candidates)
        {
            var artifact = await TryGetExactAsync(key, generation, cancellationToken)
                .ConfigureAwait(false);
            if (artifact is not null)
            {
                // The identity binding is checked again after the artifact opens, and only then
                // returned.
                Protector.EnsureCurrentIdentityBinding();
                return artifact;
            }
        }
        return null;
    }

    /// <summary>
    /// Writes UTC in TimestampFormat with the invariant culture so ParseUtc can read the text back
    /// exactly.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value)
        => value.UtcDateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only TimestampFormat exactly. Text without an offset is taken as UTC, and any other
    /// shape throws FormatException rather than guessing.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value)
    {
        if (!DateTimeOffset.TryParseExact(value, TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
            throw new FormatException("Stored edge bundle timestamp is not in canonical UTC format.");
        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// Exactly 64 characters of 0-9 or a-f. Uppercase hex, null or length 63 all fail.
    /// </summary>
    private static bool IsCanonicalGenerationId(string? value)
        => value is { Length: 64 } && value.All(static value =>
            value is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Projects the newest table snapshots to their occupancy versions, keyed by table id with
    /// ordinal comparison.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, long>> ReadNodeTableAdmissionVersionsAsync(
        int businessId,
        string nodeId,
        IReadOnlySet<string> tableIds,
        CancellationToken cancellationToken)
        => (await ReadNodeNewestTablesAsync(businessId, nodeId, tableIds, cancellationToken)
                .ConfigureAwait(false))
            .ToDictionary(static pair => pair.Key,
                static pair => pair.Value.OccupancyVersion,
                StringComparer.Ordinal);

    /// <summary>
    /// Projects the committed display labels to their names, keyed by table id with ordinal
    /// comparison.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, string>> ReadNodeTableNamesAsync(
        int businessId,
        string nodeId,
        IReadOnlySet<string> tableIds,
        CancellationToken cancellationToken)
        => (await TryGetCommittedTableDisplayNamesAsync(tableIds, businessId, nodeId, cancellationToken)
                .ConfigureAwait(false))
            .ToDictionary(static pair => pair.Key, static pair => pair.Value.Name, StringComparer.Ordinal);
}
