/*
 * Carries the outcome of fetching an edge bundle as an immutable value. An available result holds
 * the response bytes along with the source, freshness, ETag and authorization basis. An
 * unavailable result holds only a reason and a cache hydration outcome. Instances come only from
 * the static factories, because the constructor is private. The verified factory compares the
 * body's SHA-256 with a digest of the envelope's canonical JSON, cached per envelope instance, and
 * requires the ETag to be that digest in quotes; any mismatch yields an unavailable result with
 * the fixed integrity reason.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeBundleAcquisitionResult
{
    /// <summary>Integrity-safe audit reason; rejected bytes and headers are never copied.</summary>
    internal const string IntegrityInvalidReason = "edge_bundle_integrity_invalid";

    private readonly HybridEdgeBundleResponseBody? _responseBody;
    private readonly EdgeBundleEnvelopeV1? _verifiedEnvelope;

    /// <summary>
    /// Private, so every instance comes from a factory. The hydration outcome defaults to
    /// NotApplicable, so every available result carries that value.
    /// </summary>
    private HybridEdgeBundleAcquisitionResult(
        bool isAvailable,
        HybridEdgeBundleAcquisitionSource? source,
        HybridEdgeBundleFreshness? freshness,
        string reason,
        string? eTag,
        string? generationId,
        HybridEdgeBundleAuthorizationBasis? authorizationBasis,
        HybridEdgeBundleResponseBody? responseBody,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        EdgeBundleEnvelopeV1? verifiedEnvelope,
        HybridEdgeBundleCacheHydrationOutcome cacheHydrationOutcome = HybridEdgeBundleCacheHydrationOutcome.NotApplicable)
    {
        IsAvailable = isAvailable;
        Source = source;
        Freshness = freshness;
        Reason = reason;
        ETag = eTag;
        GenerationId = generationId;
        AuthorizationBasis = authorizationBasis;
        _responseBody = responseBody;
        PrincipalLeaseRotation = principalLeaseRotation;
        _verifiedEnvelope = verifiedEnvelope;
        CacheHydrationOutcome = cacheHydrationOutcome;
    }

    internal bool IsAvailable { get; }

    internal HybridEdgeBundleAcquisitionSource? Source { get; }

    internal HybridEdgeBundleFreshness? Freshness { get; }

    internal string Reason { get; }

    /// <summary>
    /// For verified results this is the generation ID wrapped in double quotes. Plain Available
    /// results keep the ETag as given and leave GenerationId null.
    /// </summary>
    internal string? ETag { get; }
    internal string? GenerationId { get; }
    internal HybridEdgeBundleAuthorizationBasis? AuthorizationBasis { get; }

    internal HybridEdgeBundleResponseBody? ResponseBody => _responseBody;
    internal ReadOnlyMemory<byte> CanonicalResponseBodyUtf8
        => _responseBody?.Memory ?? ReadOnlyMemory<byte>.Empty;

    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    /// <summary>
    /// In-memory verifier output. Deliberately absent from redacted diagnostics.
    /// </summary>
    internal EdgeBundleEnvelopeV1? VerifiedEnvelope => _verifiedEnvelope;
    internal HybridEdgeBundleCacheHydrationOutcome CacheHydrationOutcome { get; }
    /// <summary>
    /// An unavailable result maps to Missing. An available result is Stale only when Freshness is
    /// Stale, and Fresh for any other value.
    /// </summary>
    internal HybridEdgeLocalCacheRefreshnessState RefreshnessState => !IsAvailable ? HybridEdgeLocalCacheRefreshnessState.Missing : Freshness == HybridEdgeBundleFreshness.Stale ? HybridEdgeLocalCacheRefreshnessState.Stale : HybridEdgeLocalCacheRefreshnessState.Fresh;
    /// <summary>
    /// True only for results built by CleanCacheHydrationMiss; FailedClosed and NotApplicable
    /// outcomes return false.
    /// </summary>
    internal bool IsCleanCacheHydrationMiss
        => !IsAvailable &&
           CacheHydrationOutcome == HybridEdgeBundleCacheHydrationOutcome.CleanMiss;

    /// <summary>
    /// Wraps the raw bytes via HybridEdgeBundleResponseBody.CopyFrom and defers to the body
    /// overload, so both paths share its null check.
    /// </summary>
    internal static HybridEdgeBundleAcquisitionResult Available(
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string reason,
        string eTag,
        ReadOnlyMemory<byte> canonicalResponseBodyUtf8,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null,
        HybridEdgeBundleAuthorizationBasis authorizationBasis = HybridEdgeBundleAuthorizationBasis.ManifestLifetime)
    {
        return Available(
            source, freshness, reason, eTag,
            HybridEdgeBundleResponseBody.CopyFrom(canonicalResponseBodyUtf8),
            principalLeaseRotation,
            authorizationBasis);
    }

    /// <summary>
    /// Builds an available result with no generation ID and no verified envelope; nothing here
    /// checks the bytes against the ETag.
    /// </summary>
    internal static HybridEdgeBundleAcquisitionResult Available(
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string reason,
        string eTag,
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null,
        HybridEdgeBundleAuthorizationBasis authorizationBasis = HybridEdgeBundleAuthorizationBasis.ManifestLifetime)
    {
        ArgumentNullException.ThrowIfNull(responseBody);
        return new HybridEdgeBundleAcquisitionResult(
            true, source, freshness, reason, eTag, generationId: null, authorizationBasis, responseBody,
            principalLeaseRotation, verifiedEnvelope: null);
    }

    internal static HybridEdgeBundleAcquisitionResult AvailableVerified(
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string reason,
        string eTag,
        ReadOnlyMemory<byte> canonicalResponseBodyUtf8,
        EdgeBundleEnvelopeV1 verifiedEnvelope,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null,
        HybridEdgeBundleAuthorizationBasis authorizationBasis = HybridEdgeBundleAuthorizationBasis.ManifestLifetime)
    {
        return AvailableVerified(
            source, freshness, reason, eTag,
            HybridEdgeBundleResponseBody.CopyFrom(canonicalResponseBodyUtf8),
            verifiedEnvelope, principalLeaseRotation, authorizationBasis);
    }

    internal static HybridEdgeBundleAcquisitionResult AvailableVerified(
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string reason,
        string eTag,
        HybridEdgeBundleResponseBody responseBody,
        EdgeBundleEnvelopeV1 verifiedEnvelope,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null,
        HybridEdgeBundleAuthorizationBasis authorizationBasis = HybridEdgeBundleAuthorizationBasis.ManifestLifetime)
    {
        ArgumentNullException.ThrowIfNull(responseBody);
        ArgumentNullException.ThrowIfNull(verifiedEnvelope);
        // Both checks must pass: the body digest must equal the envelope digest, and the ETag must
        // equal that digest wrapped in double quotes, compared ordinally. For a 64-character
        // lower-case hex digest h, an ETag of h inside double quotes passes, while h without
        // quotes, or h in upper case, yields the integrity failure.
        if (!TryCreateGenerationId(responseBody, verifiedEnvelope, out var generationId) ||
            !string.Equals(eTag, "\"" + generationId + "\"", StringComparison.Ordinal))
        {
            // On failure the source, freshness, ETag, body and envelope are all dropped; the
            // result carries only the fixed reason and none of the rejected data.
            return Unavailable(IntegrityInvalidReason);
        }

        return new HybridEdgeBundleAcquisitionResult(
            true, source, freshness, reason, eTag, generationId, authorizationBasis, responseBody,
            principalLeaseRotation, verifiedEnvelope);
    }

    internal static HybridEdgeBundleAcquisitionResult Unavailable(string reason)
        => Unavailable(reason, HybridEdgeBundleCacheHydrationOutcome.NotApplicable);

    /// <summary>
    /// The only factory that sets CleanMiss, which IsCleanCacheHydrationMiss looks for, and it
    /// always uses a fixed reason.
    /// </summary>
    internal static HybridEdgeBundleAcquisitionResult CleanCacheHydrationMiss()
        => Unavailable("edge_bundle_verified_cache_miss",
            HybridEdgeBundleCacheHydrationOutcome.CleanMiss);

    /// <summary>
    /// Uses the FailedClosed outcome, which keeps a failed cache hydration apart from a clean miss.
    /// </summary>
    internal static HybridEdgeBundleAcquisitionResult CacheHydrationFailedClosed(string reason)
        => Unavailable(reason, HybridEdgeBundleCacheHydrationOutcome.FailedClosed);

    /// <summary>
    /// Every unavailable result has null source, freshness, ETag, generation ID, basis, body,
    /// rotation and envelope.
    /// </summary>
    private static HybridEdgeBundleAcquisitionResult Unavailable(
        string reason,
        HybridEdgeBundleCacheHydrationOutcome cacheHydrationOutcome)
        => new(false, null, null, reason, null, null, null, null, null, null, cacheHydrationOutcome);

    /// <summary>
    /// Returns a new owning copy for generated SignalR bytes.
    /// </summary>
    internal byte[] CopyCanonicalResponseBodyUtf8() => _responseBody?.Copy() ?? Array.Empty<byte>();

    /// <summary>
    /// Creates a startup-cacheable copy without the response-scoped rotated lease.
    /// </summary>
    internal HybridEdgeBundleAcquisitionResult WithoutPrincipalLeaseRotation()
        => PrincipalLeaseRotation is null
            ? this
            : new(
                IsAvailable,
                Source,
                Freshness,
                Reason,
                ETag,
                GenerationId,
                AuthorizationBasis,
                _responseBody,
                principalLeaseRotation: null,
                _verifiedEnvelope,
                CacheHydrationOutcome);

    /// <summary>
    /// Keyed by envelope object identity, so a digest is computed once per envelope instance, and
    /// the entry goes away when that envelope is collected. Two envelopes with equal content are
    /// each hashed separately.
    /// </summary>
    private static readonly ConditionalWeakTable<EdgeBundleEnvelopeV1, EnvelopeDigest>
        EnvelopeDigests = new();

    private sealed record EnvelopeDigest(string Sha256);

    /// <summary>
    /// Hashes the body to lower-case hex SHA-256 and compares it with the envelope's digest; on a
    /// match, the body digest becomes the generation ID.
    /// </summary>
    internal static bool TryCreateGenerationId(
        HybridEdgeBundleResponseBody responseBody,
        EdgeBundleEnvelopeV1 verifiedEnvelope,
        out string generationId)
    {
        // Set before any work, so every false return leaves the out value null.
        generationId = null!;
        try
        {
            var actual = Convert.ToHexStringLower(SHA256.HashData(responseBody.Memory.Span));
            var expected = EnvelopeDigests.GetValue(verifiedEnvelope, envelope =>
            {
                var canonical = envelope.GetCanonicalResponseJsonUtf8();
                try
                {
                    return new EnvelopeDigest(
                        Convert.ToHexStringLower(SHA256.HashData(canonical)));
                }
                finally
                {
                    // Wipes the canonical JSON buffer in the finally block, even when hashing
                    // throws; only the hex digest is kept.
                    CryptographicOperations.ZeroMemory(canonical);
                }
            });
            if (!string.Equals(actual, expected.Sha256, StringComparison.Ordinal))
            {
                return false;
            }

            generationId = actual;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException or NotSupportedException or
                CryptographicException)
        {
            // The listed exception types from reading or hashing count as a mismatch; any other
            // exception type propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Source, freshness, reason and basis print as values. ETag and generation ID are masked, and
    /// the body, envelope and lease rotation never appear.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeBundleAcquisitionResult)} {{ " +
           $"IsAvailable = {IsAvailable}, Source = {Source}, " +
           $"Freshness = {Freshness}, Reason = {Reason}, " +
           $"AuthorizationBasis = {AuthorizationBasis}, " +
           "ETag = [PROTECTED], GenerationId = [PROTECTED], CanonicalResponseBodyUtf8 = [REDACTED], " +
           "VerifiedEnvelope = [REDACTED], PrincipalLeaseRotation = [REDACTED] }";
}
