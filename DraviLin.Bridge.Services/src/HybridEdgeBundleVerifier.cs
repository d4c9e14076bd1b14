/*
 * Checks signed edge bundle responses and decides whether each may still authorize a read. Every
 * public entry point funnels into VerifyAtCore, which checks the context and size limits, hashes
 * the body, and reuses a previously verified envelope or runs the parse, canonical-form and
 * signature checks under a lock striped by that hash. Verified envelopes go into a shared LRU
 * cache bounded by entry count and estimated bytes, guarded by one gate object. Scope and
 * freshness are then checked on every call, cached or not, so the cache skips only the signature
 * work.
 */
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBundleVerifier
{
    /// <summary>
    /// Tolerance for an issuer clock running ahead. A manifest issued up to 30 seconds after the
    /// verification time is still accepted.
    /// </summary>
    private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound on a context's MaximumStaleLifetime for every bundle type except the one singled
    /// out in AbsoluteMaximumStaleLifetimeFor.
    /// </summary>
    private static readonly TimeSpan AbsoluteMaximumStaleLifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// A bundle type is lowercase alphanumeric segments joined by single hyphens and starting with
    /// a letter. For example "a-b2" matches, while "a--b", "-a" and "A" do not. NonBacktracking
    /// keeps matching time linear in the input length.
    /// </summary>
    private static readonly Regex BundleTypePattern = new(
        "^[a-z][a-z0-9]*(?:-[a-z0-9]+)*$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Web defaults give camelCase names. Disallowing unmapped members makes any extra JSON
    /// property a JsonException, so unknown fields are rejected rather than silently dropped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Byte budget for the verified-envelope cache, measured with the per-entry estimate in
    /// RememberVerifiedEnvelope rather than by actual memory use.
    /// </summary>
    private const int MaximumVerifiedEnvelopeCacheBytes = 32 * 1024 * 1024;
    private const int MaximumVerifiedEnvelopeEntries = 64;
    private readonly HybridEdgeBundleTrustKeyRing _keyRing;
    private readonly TimeProvider _timeProvider;
    private readonly object _verifiedEnvelopeGate = new();
    /// <summary>
    /// Keyed by lowercase hex SHA-256 of the response body. Each value holds the node in
    /// _verifiedEnvelopeOrder, so a hit can move it to the tail without searching the list. The
    /// dictionary, the list and _verifiedEnvelopeBytes must change together under
    /// _verifiedEnvelopeGate.
    /// </summary>
    private readonly Dictionary<
        string,
        (EdgeBundleEnvelopeV1 Envelope, int ResponseBytes, LinkedListNode<string> Order)> _verifiedEnvelopes = new(StringComparer.Ordinal);
    /// <summary>
    /// Recency order, with the least recently used hash first. Eviction takes from the head.
    /// </summary>
    private readonly LinkedList<string> _verifiedEnvelopeOrder = new();
    /// <summary>
    /// 64 lock objects that serialize verification of identical bodies while letting different
    /// bodies verify in parallel.
    /// </summary>
    private readonly object[] _verificationStripes = Enumerable.Range(0, 64).Select(_ => new object()).ToArray();
    /// <summary>
    /// Running sum of the estimated sizes of cached entries. It is compared against
    /// MaximumVerifiedEnvelopeCacheBytes.
    /// </summary>
    private int _verifiedEnvelopeBytes;

    public HybridEdgeBundleVerifier(HybridEdgeBundleTrustKeyRing keyRing, TimeProvider timeProvider)
    {
        _keyRing = keyRing;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Span overloads wrap the bytes with HybridEdgeBundleResponseBody.CopyFrom, and the overloads
    /// without a time use the injected TimeProvider's current UTC time.
    /// </summary>
    internal HybridEdgeBundleVerification Verify(
        ReadOnlySpan<byte> responseBodyUtf8,
        HybridEdgeBundleVerificationContext context)
    {
        return VerifyAt(
            HybridEdgeBundleResponseBody.CopyFrom(responseBodyUtf8),
            context,
            _timeProvider.GetUtcNow());
    }

    internal HybridEdgeBundleVerification VerifyAt(
        ReadOnlySpan<byte> responseBodyUtf8,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset authorizationTimeUtc)
    {
        return VerifyAt(
            HybridEdgeBundleResponseBody.CopyFrom(responseBodyUtf8),
            context,
            authorizationTimeUtc);
    }

    internal HybridEdgeBundleVerification Verify(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context)
    {
        return VerifyAt(responseBody, context, _timeProvider.GetUtcNow());
    }

    internal HybridEdgeBundleVerification VerifyAt(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset authorizationTimeUtc)
    {
        return VerifyAtCore(responseBody, context, authorizationTimeUtc, null);
    }

    /// <summary>
    /// Passes the time the caller last verified this bundle, which lets TryGetFreshness accept it
    /// after its manifest stale window through paired-local or full-offline-shift rules.
    /// </summary>
    internal HybridEdgeBundleVerification VerifyCachedAt(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset authorizationTimeUtc,
        DateTimeOffset cachedVerifiedAtUtc)
    {
        return VerifyAtCore(responseBody, context, authorizationTimeUtc, cachedVerifiedAtUtc);
    }

    private HybridEdgeBundleVerification VerifyAtCore(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset authorizationTimeUtc,
        DateTimeOffset? cachedVerifiedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(responseBody);
        // A context that demands complete shift-read authorization but carries none is rejected
        // before any hashing or parsing.
        if (!IsValidContext(context)
            || (context.RequireCompleteShiftReadAuthorization && context.ShiftReadAuthorization is null))
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_verification_context_invalid");
        }
        // The size limit depends on the bundle type, and an unknown type fails the lookup. An
        // empty body is rejected outright.
        if (!HybridEdgeBundleSizeLimits.TryGetMaximumVerificationEnvelopeBytes(context.BundleType, out int maximumBytes)
            || responseBody.Length == 0
            || responseBody.Length > maximumBytes)
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_response_size_invalid");
        }

        ReadOnlySpan<byte> body = responseBody.Memory.Span;
        // The lowercase hex digest is the cache key, selects the lock stripe, and, wrapped in
        // double quotes, is returned with the valid result.
        string responseSha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        if (!TryReadVerifiedEnvelope(responseSha, out EdgeBundleEnvelopeV1? envelope))
        {
            // One stripe per response hash keeps two threads from verifying the same body at once.
            lock (_verificationStripes[(int)(Convert.ToUInt32(responseSha[..8], 16) % (uint)_verificationStripes.Length)])
            {
                // Checked again inside the lock because another thread holding this stripe may
                // have verified and cached the same body while this one waited.
                if (!TryReadVerifiedEnvelope(responseSha, out envelope))
                {
                    var rejection = VerifySignedEnvelope(body, out envelope);
                    if (rejection is not null)
                    {
                        return rejection;
                    }
                    RememberVerifiedEnvelope(responseSha, envelope!, responseBody.Length);
                }
            }
        }

        // Scope and freshness depend on the caller's context and time, so they run on every call,
        // including cache hits.
        EdgeBundleManifestV1 manifest = envelope!.Manifest;
        if (!MatchesExpectedScope(manifest, context))
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_scope_mismatch");
        }
        // Normalized to UTC so comparisons with manifest timestamps and the result use one offset.
        DateTimeOffset verifiedAtUtc = authorizationTimeUtc.ToUniversalTime();
        if (!TryGetFreshness(envelope, context, verifiedAtUtc, cachedVerifiedAtUtc, out var freshness, out var basis))
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_expired");
        }
        return HybridEdgeBundleVerification.Valid(
            envelope,
            responseBody,
            "\"" + responseSha + "\"",
            verifiedAtUtc,
            freshness,
            basis);
    }

    /// <summary>
    /// Parses the canonical wire envelope and checks its signature against the trusted key ring.
    /// Returns null with the envelope set when the bundle is authentic.
    /// </summary>
    private HybridEdgeBundleVerification? VerifySignedEnvelope(
        ReadOnlySpan<byte> body,
        out EdgeBundleEnvelopeV1? envelope)
    {
        // Stays null on every rejection path and is set only after the signature check passes.
        envelope = null;
        EnvelopeWire? wire;
        try
        {
            wire = JsonSerializer.Deserialize<EnvelopeWire>(body, JsonOptions);
        }
        catch (JsonException)
        {
            // Malformed JSON, missing required members and unknown members all land here.
            // RejectWireResponse then reports non-canonical bytes in preference to this reason.
            return RejectWireResponse(body, "edge_bundle_response_invalid");
        }
        // Only manifest contract version 1 is accepted.
        if (wire is null || wire.Manifest.ContractVersion != 1)
        {
            return RejectWireResponse(body, "edge_bundle_contract_unsupported");
        }

        EdgeBundleEnvelopeV1 candidate;
        try
        {
            // EdgeBundleManifestV1.Create and the signature and envelope constructors reject
            // invalid field values by throwing. Only the three listed exception types are mapped
            // to a rejection.
            candidate = CreateEnvelope(wire);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException
            or FormatException)
        {
            return RejectWireResponse(body, "edge_bundle_manifest_invalid");
        }
        // The served body must be byte for byte its own canonical JSON form.
        byte[] canonical = [];
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(body);
            // A constant-time byte comparison requires the body to equal its canonical re-encoding
            // exactly, so whitespace, key order or escaping differences fail. The top-level
            // PayloadSha256 must also match the envelope's own PayloadSha256 exactly.
            if (!CryptographicOperations.FixedTimeEquals(body, canonical)
                || !string.Equals(wire.PayloadSha256, candidate.PayloadSha256, StringComparison.Ordinal))
            {
                return HybridEdgeBundleVerification.Invalid("edge_bundle_response_not_canonical");
            }
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or JsonException
            or FormatException)
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_response_invalid");
        }
        finally
        {
            // Starts as an empty array, so zeroing is harmless when canonicalization threw before
            // assigning it.
            CryptographicOperations.ZeroMemory(canonical);
        }

        // The key ID is taken from the manifest, and a key ring that declines the ID or yields no
        // key counts as untrusted.
        if (!_keyRing.TryCreateVerificationKey(candidate.Manifest.SigningKeyId, out ECDsa? key) || key is null)
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_signing_key_untrusted");
        }
        // The ECDsa instance is disposed once the single signature check finishes, whatever its
        // outcome.
        using (key)
        {
            if (!EdgeBundleSignatureProtocolV1.Verify(key, candidate))
            {
                return HybridEdgeBundleVerification.Invalid("edge_bundle_signature_invalid");
            }
        }
        envelope = candidate;
        return null;
    }

    /// <summary>
    /// Picks the rejection reason for a body that failed wire parsing. Canonical input gets the
    /// supplied reason, non-canonical input gets "edge_bundle_response_not_canonical", and input
    /// that cannot be canonicalized gets "edge_bundle_response_invalid".
    /// </summary>
    private static HybridEdgeBundleVerification RejectWireResponse(
        ReadOnlySpan<byte> responseBodyUtf8,
        string reason)
    {
        byte[] canonical = [];
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(responseBodyUtf8);
            return HybridEdgeBundleVerification.Invalid(
                CryptographicOperations.FixedTimeEquals(responseBodyUtf8, canonical)
                    ? reason
                    : "edge_bundle_response_not_canonical");
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or JsonException
            or NotSupportedException
            or FormatException)
        {
            return HybridEdgeBundleVerification.Invalid("edge_bundle_response_invalid");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// A hit counts only while the envelope's signing key is still trusted, so removing a key from
    /// the ring stops cached envelopes signed with it from being served. A hit also moves the entry
    /// to the tail of the recency list.
    /// </summary>
    private bool TryReadVerifiedEnvelope(
        string responseSha,
        out EdgeBundleEnvelopeV1? envelope)
    {
        lock (_verifiedEnvelopeGate)
        {
            if (_verifiedEnvelopes.TryGetValue(responseSha, out var cached)
                && _keyRing.IsTrustedKey(cached.Envelope.Manifest.SigningKeyId))
            {
                envelope = cached.Envelope;
                _verifiedEnvelopeOrder.Remove(cached.Order);
                _verifiedEnvelopeOrder.AddLast(cached.Order);
                return true;
            }
        }

        envelope = null;
        return false;
    }

    private void RememberVerifiedEnvelope(
        string responseSha,
        EdgeBundleEnvelopeV1 envelope,
        int responseBytes)
    {
        // Estimated cost is 512 bytes plus twice the body length. For example, a 100,000-byte body
        // costs 200,512. Bodies over 16,776,960 bytes exceed the whole budget and are never
        // cached.
        long entryBytes = 512L + (2L * responseBytes);
        if (entryBytes > MaximumVerifiedEnvelopeCacheBytes)
        {
            return;
        }

        lock (_verifiedEnvelopeGate)
        {
            // An entry already present is left as it is, along with its recency position.
            if (_verifiedEnvelopes.ContainsKey(responseSha))
            {
                return;
            }

            // Evicts least recently used entries until both the count limit of 64 and the byte
            // budget leave room. The early size check above guarantees the loop ends before the
            // list empties.
            while (_verifiedEnvelopes.Count >= MaximumVerifiedEnvelopeEntries
                || _verifiedEnvelopeBytes + entryBytes > MaximumVerifiedEnvelopeCacheBytes)
            {
                string oldest = _verifiedEnvelopeOrder.First!.Value;
                _verifiedEnvelopeOrder.RemoveFirst();
                // The value stored under ResponseBytes is the estimated entry size, so this
                // subtraction mirrors the addition below.
                _verifiedEnvelopeBytes -= _verifiedEnvelopes[oldest].ResponseBytes;
                _verifiedEnvelopes.Remove(oldest);
            }

            var order = _verifiedEnvelopeOrder.AddLast(responseSha);
            _verifiedEnvelopes.Add(
                responseSha,
                (envelope, (int)entryBytes, order));
            _verifiedEnvelopeBytes += (int)entryBytes;
        }
    }

    /// <summary>
    /// Maps the deserialized wire records onto the contract types. Any validation is done by those
    /// types' factories and constructors.
    /// </summary>
    private static EdgeBundleEnvelopeV1 CreateEnvelope(EnvelopeWire wire)
    {
        ManifestWire manifestWire = wire.Manifest;
        SignatureWire signatureWire = wire.Signature;
        EdgeBundleManifestV1 manifest = EdgeBundleManifestV1.Create(
            manifestWire.BundleType,
            manifestWire.BusinessId,
            manifestWire.BranchId,
            manifestWire.UserScopeSha256,
            manifestWire.RoleVersion,
            manifestWire.SnapshotVersion,
            manifestWire.IssuedAtUtc,
            manifestWire.FreshUntilUtc,
            manifestWire.StaleUntilUtc,
            manifestWire.PayloadSha256,
            manifestWire.SigningKeyId);
        var signature = new EdgeBundleSignatureV1(
            signatureWire.Version,
            signatureWire.Algorithm,
            signatureWire.KeyId,
            signatureWire.SignatureBase64Url);
        return new EdgeBundleEnvelopeV1(manifest, wire.PayloadCanonicalJsonBase64, signature);
    }

    /// <summary>
    /// Only the offline user-node verifier bundle type gets its cap from that verifier's maximum
    /// delivery lifetime. Every other type gets the seven-day cap.
    /// </summary>
    private static TimeSpan AbsoluteMaximumStaleLifetimeFor(string bundleType)
    {
        return string.Equals(bundleType, "hybrid-edge-offline-user-node-verifier-v1", StringComparison.Ordinal)
            ? HybridEdgeOfflineUserNodeVerifierV1.MaximumDeliveryLifetime
            : AbsoluteMaximumStaleLifetime;
    }

    /// <summary>
    /// The context must name a well-formed bundle type of at most 128 characters, a positive
    /// business ID and role version, a branch that is absent or positive, and a lowercase SHA-256
    /// user scope. It must also have a positive fresh lifetime and a stale lifetime between that
    /// fresh lifetime and the type's absolute cap.
    /// </summary>
    private static bool IsValidContext(HybridEdgeBundleVerificationContext context)
    {
        return context is not null
            && !string.IsNullOrWhiteSpace(context.BundleType)
            && context.BundleType.Length <= 128
            && BundleTypePattern.IsMatch(context.BundleType)
            && context.BusinessId > 0
            && (context.BranchId is null || context.BranchId > 0)
            && context.RoleVersion > 0
            && IsLowerSha256(context.UserScopeSha256)
            && context.MaximumFreshLifetime > TimeSpan.Zero
            && context.MaximumStaleLifetime >= context.MaximumFreshLifetime
            && context.MaximumStaleLifetime <= AbsoluteMaximumStaleLifetimeFor(context.BundleType);
    }

    /// <summary>
    /// Every field must match exactly. A null branch matches only a null branch, and the user scope
    /// hash is compared in constant time.
    /// </summary>
    private static bool MatchesExpectedScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleVerificationContext context)
    {
        return string.Equals(manifest.BundleType, context.BundleType, StringComparison.Ordinal)
            && manifest.BusinessId == context.BusinessId
            && manifest.BranchId == context.BranchId
            && manifest.RoleVersion == context.RoleVersion
            && FixedTimeSha256Equals(manifest.UserScopeSha256, context.UserScopeSha256);
    }

    /// <summary>
    /// The manifest window is tried first, then paired local continuation, then a full offline
    /// shift. The first that applies sets the freshness and basis.
    /// </summary>
    private static bool TryGetFreshness(
        EdgeBundleEnvelopeV1 envelope,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset verifiedAtUtc,
        DateTimeOffset? cachedVerifiedAtUtc,
        out HybridEdgeBundleFreshness freshness,
        out HybridEdgeBundleAuthorizationBasis authorizationBasis)
    {
        freshness = default;
        authorizationBasis = default;
        EdgeBundleManifestV1 manifest = envelope.Manifest;
        TimeSpan freshLifetime = manifest.FreshUntilUtc - manifest.IssuedAtUtc;
        TimeSpan staleLifetime = manifest.StaleUntilUtc - manifest.IssuedAtUtc;
        // Rejects manifests issued more than 30 seconds in the future, or whose windows are longer
        // than the context allows. For example, one issued at 10:00:40 and checked at 10:00:00 is
        // 40 seconds ahead and fails.
        if (manifest.IssuedAtUtc - verifiedAtUtc > MaximumClockSkew
            || freshLifetime > context.MaximumFreshLifetime
            || staleLifetime > context.MaximumStaleLifetime)
        {
            return false;
        }

        // With issue at 10:00, fresh until 10:05 and stale until 11:00, a check at 10:03 is Fresh,
        // at 10:30 is Stale, and at 11:30 falls through to the cached-verification rules.
        if (verifiedAtUtc < manifest.StaleUntilUtc)
        {
            freshness = verifiedAtUtc < manifest.FreshUntilUtc
                ? HybridEdgeBundleFreshness.Fresh
                : HybridEdgeBundleFreshness.Stale;
            authorizationBasis = HybridEdgeBundleAuthorizationBasis.ManifestLifetime;
            return true;
        }

        if (context.AllowPairedLocalContinuation && cachedVerifiedAtUtc is { } pairedCachedAt)
        {
            // The earlier verification must not lie in the future, must fall within skew of issue,
            // and must predate the stale deadline, meaning it happened while the manifest itself
            // still allowed use.
            if (pairedCachedAt <= verifiedAtUtc
                && pairedCachedAt >= manifest.IssuedAtUtc - MaximumClockSkew
                && pairedCachedAt < manifest.StaleUntilUtc)
            {
                freshness = HybridEdgeBundleFreshness.Stale;
                authorizationBasis = HybridEdgeBundleAuthorizationBasis.PairedLocalData;
                return true;
            }
        }

        // The shift authorization decides whether the cached bundle is acceptable. The payload's
        // own contractVersion must also equal the version that authorization expects.
        if (cachedVerifiedAtUtc is { } shiftCachedAt
            && context.ShiftReadAuthorization is { } shiftRead
            && shiftRead.AllowsCachedBundle(context, manifest, shiftCachedAt, verifiedAtUtc, MaximumClockSkew)
            && TryReadSemanticContractVersion(envelope, out int semanticVersion)
            && semanticVersion == shiftRead.SemanticContractVersion)
        {
            freshness = HybridEdgeBundleFreshness.Stale;
            authorizationBasis = HybridEdgeBundleAuthorizationBasis.FullOfflineShift;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads a positive 32-bit "contractVersion" from the decoded payload's root object. A payload
    /// that is missing it, has a non-integer or non-positive value, or fails to decode or parse
    /// yields false and 0. The decoded bytes are zeroed afterwards.
    /// </summary>
    private static bool TryReadSemanticContractVersion(
        EdgeBundleEnvelopeV1 envelope,
        out int contractVersion)
    {
        contractVersion = 0;
        byte[] payload = [];
        try
        {
            payload = envelope.DecodeCanonicalPayloadUtf8();
            using JsonDocument document = JsonDocument.Parse(payload.AsMemory());
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("contractVersion", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out contractVersion))
            {
                return false;
            }

            return contractVersion > 0;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException
            or JsonException
            or FormatException
            or InvalidOperationException)
        {
            contractVersion = 0;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Both inputs must be 64 lowercase hex characters, which decode to 32 bytes each, so the
    /// constant-time comparison always sees equal lengths.
    /// </summary>
    private static bool FixedTimeSha256Equals(string first, string second)
    {
        if (!IsLowerSha256(first) || !IsLowerSha256(second))
        {
            return false;
        }

        byte[] firstBytes = Convert.FromHexString(first);
        byte[] secondBytes = Convert.FromHexString(second);
        try
        {
            return CryptographicOperations.FixedTimeEquals(firstBytes, secondBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(firstBytes);
            CryptographicOperations.ZeroMemory(secondBytes);
        }
    }

    /// <summary>
    /// Accepts only digits and lowercase a–f. Uppercase hex, null and any length other than 64 are
    /// rejected.
    /// </summary>
    private static bool IsLowerSha256(string value)
    {
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (char character in value)
        {
            bool isLowerHex = (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f');
            if (!isLowerHex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Wire shapes for deserialization. Because every member is required, a missing property fails
    /// deserialization instead of defaulting.
    /// </summary>
    private sealed record EnvelopeWire
    {
        public required ManifestWire Manifest { get; init; }

        public required string PayloadCanonicalJsonBase64 { get; init; }

        public required string PayloadSha256 { get; init; }

        public required SignatureWire Signature { get; init; }
    }

    private sealed record ManifestWire
    {
        public required int ContractVersion { get; init; }

        public required string BundleType { get; init; }

        public required long BusinessId { get; init; }

        public required long? BranchId { get; init; }

        public required string UserScopeSha256 { get; init; }

        public required int RoleVersion { get; init; }

        public required string SnapshotVersion { get; init; }

        public required DateTimeOffset IssuedAtUtc { get; init; }

        public required DateTimeOffset FreshUntilUtc { get; init; }

        public required DateTimeOffset StaleUntilUtc { get; init; }

        public required string PayloadSha256 { get; init; }

        public required string SigningKeyId { get; init; }
    }

    private sealed record SignatureWire
    {
        public required int Version { get; init; }

        public required string Algorithm { get; init; }

        public required string KeyId { get; init; }

        public required string SignatureBase64Url { get; init; }
    }
}
