namespace DraviLin.Bridge.Services;

/// <summary>
/// Owner-scoped verified-envelope persistence seam. Implementations are responsible for treating every
/// stored byte as untrusted and returning only freshly materialized envelopes that pass the existing
/// canonical-reader, signature, identity, checksum, and monotonic-version validation.
/// </summary>
internal interface IHybridEdgeBundleCacheAccess
{
    /// <summary>
    /// Reads the active six-type authority under one SQLite and device read scope. Implementations must
    /// never merge rows from different read windows or surface damaged bytes/messages to the synchronous
    /// wrapper, which must not depend on thread-pool availability for evaluation.
    /// </summary>
    Task<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>> ReadCoherentPaymentPairAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken);

    /// <summary>
    /// Null is a cache miss. Storage failures surface as HybridEdgeBundleCacheUnavailableException
    /// in the shipped implementation.
    /// </summary>
    Task<LocalNodeEdgeBundleCacheArtifact?> TryGetAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reads a connector-seeded cash-node document during the explicit seeded-verification window.
    /// This seam is only for signed v=0 payloads with a same-scope origin identity; ordinary acquisition
    /// remains strict and never manufactures trust from a persisted class or checksum.
    /// </summary>
    public Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNodeCashSeedAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
        => Task.FromResult<LocalNodeEdgeBundleCacheArtifact?>(null);

    /// <summary>
    /// Same seeded-verification seam for the cash-node print settings. The caller supplies the enumerated
    /// bundle type: ordinary acquisition remains strict and service-specific, while seed recovery can evaluate
    /// exactly one origin-bound v=0 document without weakening that sibling-service binding.
    /// </summary>
    public Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNodePrintSettingsAsync(
        string bundleType,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
        => Task.FromResult<LocalNodeEdgeBundleCacheArtifact?>(null);

    /// <summary>
    /// Reconciliation-only exact-type read.
    /// Null means a genuine cache miss; an exception is durable or verification failure, not a miss.
    /// The default delegates to the ordinary read.
    /// </summary>
    public Task<LocalNodeEdgeBundleCacheArtifact?> TryGetForCanonicalReconciliationAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
        => TryGetAsync(key, cancellationToken);

    /// <summary>
    /// Stale-first source comparison. The default deliberately delegates to the exact read and therefore
    /// cannot report a newer artifact unless an implementation explicitly supports that stronger contract.
    /// </summary>
    public async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNewerForCanonicalReconciliationAsync(
        LocalNodeEdgeBundleCacheKey key,
        DateTimeOffset issuedAfterUtc,
        CancellationToken cancellationToken)
    {
        // The default compares IssuedAtUtc strictly, so an artifact issued at exactly
        // issuedAfterUtc is not reported as newer.
        var artifact = await TryGetForCanonicalReconciliationAsync(key, cancellationToken)
            .ConfigureAwait(false);
        return artifact is not null && artifact.IssuedAtUtc > issuedAfterUtc
            ? artifact
            : null;
    }

    /// <summary>
    /// Loads a retained copy selected by its manifest generation identifier. Every body remains a separate
    /// signed candidate and must pass ordinary lifetime and authority gates before use or replay publication.
    /// </summary>
    public async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetExactAsync(
        LocalNodeEdgeBundleCacheKey key,
        string generationId,
        CancellationToken cancellationToken)
    {
        // The default can only return the active row, and only when its ResponseSha256 equals
        // generationId by exact ordinal match; retained older generations are never found through
        // it.
        var exact = await TryGetAsync(key, cancellationToken).ConfigureAwait(false);
        return exact is not null &&
               string.Equals(exact.ResponseSha256, generationId, StringComparison.Ordinal)
            ? exact
            : null;
    }

    /// <summary>
    /// Reads the retained verified rows without admitting or replaying them, optionally filtered by one
    /// exact payload digest. Candidates still need ordinary signature, freshness, and rollback verification.
    /// The default returns no rows.
    /// </summary>
    public Task<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>> ReadRetainedVerifiedAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken,
        string? payloadSha256 = null)
        => Task.FromResult<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>>(Array.Empty<LocalNodeEdgeBundleCacheArtifact>());

    /// <summary>
    /// Live issuance tiebreaker. Missing cache state yields null and the caller must
    /// fail closed to a full verified fetch rather than trusting an unverified timestamp.
    /// </summary>
    public async Task<DateTimeOffset?> TryReadActiveIssuedAtAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
        => (await TryGetAsync(key, cancellationToken).ConfigureAwait(false))?.IssuedAtUtc;

    /// <summary>
    /// Reads only held, in-window shift-read scopes for deterministic exact-scope candidate
    /// selection. The default returns null.
    /// </summary>
    public Task<IReadOnlySet<string>> ReadHeldReadScopesAsync(
        long businessId,
        IReadOnlyCollection<string> bundleTypes,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlySet<string>>(null!);

    /// <summary>
    /// The disposition reports how the store treated the write; storage failures are raised as
    /// exceptions rather than returned.
    /// </summary>
    Task<LocalNodeEdgeBundleCacheWriteDisposition> SaveVerifiedAsync(
        LocalNodeEdgeBundleCacheArtifact artifact,
        CancellationToken cancellationToken);

    /// <summary>
    /// Stores one of the exact reconciliation types without raising any same-scope serial floor.
    /// </summary>
    Task<LocalNodeEdgeBundleCacheWriteDisposition> SaveVerifiedForReconciliationAsync(
        LocalNodeEdgeBundleCacheArtifact artifact,
        CancellationToken cancellationToken);
}

/// <summary>
/// Store-backed access. Each wrapped call turns InvalidDataException, IOException and
/// SqliteException into HybridEdgeBundleCacheUnavailableException, so callers handle one failure
/// type and never see raw storage messages. Other exceptions, including cancellation, pass through
/// unchanged.
/// </summary>
internal sealed class HybridEdgeBundleCacheAccess : IHybridEdgeBundleCacheAccess
{
    private readonly LocalNodeEdgeBundleCacheStore _store;

    public HybridEdgeBundleCacheAccess(LocalNodeEdgeBundleCacheStore store)
        => _store = store;

    /// <inheritdoc />
    public async Task<DateTimeOffset?> TryReadActiveIssuedAtAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryReadActiveIssuedAtAsync(key, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The inner exception is kept for diagnostics, while the message stays generic.
            throw new HybridEdgeBundleCacheUnavailableException(
                "The active copy's signing time could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> ReadHeldReadScopesAsync(
        long businessId,
        IReadOnlyCollection<string> bundleTypes,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.ReadHeldReadScopesAsync(
                businessId,
                bundleTypes,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The held read scopes could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>> ReadCoherentPaymentPairAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.ReadCoherentPaymentPairAsync(key, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The coherent payment pair could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNodeCashSeedAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
        => _store.TryGetNodeCashSeedAsync(businessId, nodeId, cancellationToken);

    /// <inheritdoc />
    public Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNodePrintSettingsAsync(
        string bundleType,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
        => _store.TryGetNodePrintSettingsAsync(bundleType, businessId, nodeId, cancellationToken);

    /// <inheritdoc />
    public async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryGetAsync(key, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The hybrid edge bundle cache could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetForCanonicalReconciliationAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryGetForCanonicalReconciliationAsync(key, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The hybrid edge canonical-reconciliation bundle cache could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetNewerForCanonicalReconciliationAsync(
        LocalNodeEdgeBundleCacheKey key,
        DateTimeOffset issuedAfterUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryGetNewerForCanonicalReconciliationAsync(
                key,
                issuedAfterUtc,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The hybrid edge newer canonical-reconciliation bundle cache could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<LocalNodeEdgeBundleCacheArtifact?> TryGetExactAsync(
        LocalNodeEdgeBundleCacheKey key,
        string generationId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.TryGetExactAsync(key, generationId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The exact hybrid edge bundle generation could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LocalNodeEdgeBundleCacheArtifact>> ReadRetainedVerifiedAsync(
        LocalNodeEdgeBundleCacheKey key,
        CancellationToken cancellationToken,
        string? payloadSha256 = null)
    {
        try
        {
            return await _store.ReadRetainedVerifiedAsync(
                key,
                cancellationToken,
                payloadSha256).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The retained hybrid edge bundle generations could not be read safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<LocalNodeEdgeBundleCacheWriteDisposition> SaveVerifiedAsync(
        LocalNodeEdgeBundleCacheArtifact artifact,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.SaveVerifiedAsync(artifact, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The hybrid edge bundle cache could not be updated safely.",
                exception);
        }
    }

    /// <inheritdoc />
    public async Task<LocalNodeEdgeBundleCacheWriteDisposition> SaveVerifiedForReconciliationAsync(
        LocalNodeEdgeBundleCacheArtifact artifact,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.SaveVerifiedForReconciliationAsync(artifact, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            InvalidDataException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            throw new HybridEdgeBundleCacheUnavailableException(
                "The hybrid edge reconciliation bundle could not be stored safely.",
                exception);
        }
    }
}

/// <summary>
/// Signals that the local cache could not be read or written safely. Callers must treat it as a
/// failure, not as a cache miss.
/// </summary>
internal sealed class HybridEdgeBundleCacheUnavailableException : Exception
{
    internal HybridEdgeBundleCacheUnavailableException(string message) : base(message)
    {
    }

    internal HybridEdgeBundleCacheUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
