/*
 * Checks and holds one cached edge-bundle response together with the metadata authenticated
 * alongside it. Instances come only from the Create overloads. The byte overload wraps its input
 * and forwards to the body overload. That overload checks the key, versions, timestamps and size,
 * confirms the bytes are valid UTF-8, and requires the ETag to equal the quoted SHA-256 of those
 * exact bytes before calling the private constructor. HasSameAuthenticatedArtifact then compares
 * two instances field by field and byte by byte.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A retained copy of the exact authenticated bundle representation.
/// </summary>
internal sealed class LocalNodeEdgeBundleCacheArtifact
{
    /// <summary>
    /// Snapshot versions are 1 to 128 characters long, start with a letter or digit, and may then
    /// use dots, underscores, colons and hyphens.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Key ids are narrower than versions: lowercase only, no colon, and at most 80 characters.
    /// </summary>
    private static readonly Regex KeyIdPattern = new(
        "^[a-z0-9][a-z0-9._-]{0,79}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Exactly 64 lowercase hex characters, so an uppercase digest is rejected rather than folded.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(
        "^[0-9a-f]{64}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Used only for validation: throwOnInvalidBytes makes GetCharCount raise
    /// DecoderFallbackException on malformed bytes instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// 16 * 1024 * 1024 is 16,777,216 bytes; Create takes its limit from HybridEdgeBundleSizeLimits
    /// for the bundle type instead.
    /// </summary>
    internal const int MaximumResponseBytes = 16 * 1024 * 1024;

    private readonly HybridEdgeBundleResponseBody _responseBody;

    /// <summary>
    /// Assigns without checking; inside this class it is reached only from Create, after every
    /// check has passed.
    /// </summary>
    private LocalNodeEdgeBundleCacheArtifact(
        LocalNodeEdgeBundleCacheKey key,
        int contractVersion,
        string snapshotVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset freshUntilUtc,
        DateTimeOffset staleUntilUtc,
        string payloadSha256,
        string signingKeyId,
        string responseETag,
        string responseSha256,
        HybridEdgeBundleResponseBody responseBody,
        DateTimeOffset verifiedAtUtc)
    {
        Key = key;
        ContractVersion = contractVersion;
        SnapshotVersion = snapshotVersion;
        IssuedAtUtc = issuedAtUtc;
        FreshUntilUtc = freshUntilUtc;
        StaleUntilUtc = staleUntilUtc;
        PayloadSha256 = payloadSha256;
        SigningKeyId = signingKeyId;
        ResponseETag = responseETag;
        ResponseSha256 = responseSha256;
        _responseBody = responseBody;
        VerifiedAtUtc = verifiedAtUtc;
    }

    internal LocalNodeEdgeBundleCacheKey Key { get; }

    internal int ContractVersion { get; }

    internal string SnapshotVersion { get; }

    internal DateTimeOffset IssuedAtUtc { get; }

    internal DateTimeOffset FreshUntilUtc { get; }

    internal DateTimeOffset StaleUntilUtc { get; }

    internal string PayloadSha256 { get; }

    internal string SigningKeyId { get; }

    internal string ResponseETag { get; }

    internal string ResponseSha256 { get; }

    internal HybridEdgeBundleResponseBody ResponseBody => _responseBody;

    internal ReadOnlyMemory<byte> ResponseBodyUtf8 => _responseBody.Memory;

    internal DateTimeOffset VerifiedAtUtc { get; }

    internal static LocalNodeEdgeBundleCacheArtifact Create(
        LocalNodeEdgeBundleCacheKey key,
        int contractVersion,
        string snapshotVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset freshUntilUtc,
        DateTimeOffset staleUntilUtc,
        string payloadSha256,
        string signingKeyId,
        string responseETag,
        ReadOnlyMemory<byte> responseBodyUtf8,
        DateTimeOffset verifiedAtUtc)
    {
        // Wraps the raw bytes through HybridEdgeBundleResponseBody.CopyFrom and leaves all
        // validation to the overload below.
        return Create(key, contractVersion, snapshotVersion, issuedAtUtc, freshUntilUtc,
            staleUntilUtc, payloadSha256, signingKeyId, responseETag,
            HybridEdgeBundleResponseBody.CopyFrom(responseBodyUtf8), verifiedAtUtc);
    }

    internal static LocalNodeEdgeBundleCacheArtifact Create(
        LocalNodeEdgeBundleCacheKey key,
        int contractVersion,
        string snapshotVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset freshUntilUtc,
        DateTimeOffset staleUntilUtc,
        string payloadSha256,
        string signingKeyId,
        string responseETag,
        HybridEdgeBundleResponseBody responseBody,
        DateTimeOffset verifiedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(responseBody);

        key.Validate();

        if (contractVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "Contract version must be positive.");
        }

        // Values are trimmed before matching and the trimmed form is stored, so " v1 " is accepted
        // and kept as "v1".
        var version = RequireMatch(snapshotVersion, VersionPattern, nameof(snapshotVersion));
        var digest = RequireMatch(payloadSha256, Sha256Pattern, nameof(payloadSha256));
        var keyId = RequireMatch(signingKeyId, KeyIdPattern, nameof(signingKeyId));
        // Stored times carry a zero offset; DateTimeOffset comparisons use the instant, so the
        // ordering checks below do not depend on this step.
        var issued = issuedAtUtc.ToUniversalTime();
        var fresh = freshUntilUtc.ToUniversalTime();
        var stale = staleUntilUtc.ToUniversalTime();

        // Fresh-until must be strictly after issue time, so issued 10:00 with fresh 10:00 throws.
        // Fresh 10:05 with stale 10:05 passes the next check and gives a zero-length stale window.
        if (fresh <= issued)
        {
            throw new ArgumentException(
                "Fresh-until must be after issue time.",
                nameof(freshUntilUtc));
        }

        if (stale < fresh)
        {
            throw new ArgumentException(
                "Stale-until must not precede fresh-until.",
                nameof(staleUntilUtc));
        }

        var maximumResponseBytes = HybridEdgeBundleSizeLimits.GetMaximumEnvelopeBytes(key.BundleType);

        // Empty bodies are rejected as well as oversized ones; the upper bound is inclusive.
        if (responseBody.Length < 1 || responseBody.Length > maximumResponseBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(responseBody),
                $"Bundle response must be between 1 and {maximumResponseBytes} bytes.");
        }

        string responseHash;

        try
        {
            // The count is discarded; the call exists so malformed bytes throw before any hash is
            // computed.
            StrictUtf8.GetCharCount(responseBody.Memory.Span);
            // ToHexString yields uppercase, so lowering it matches Sha256Pattern's form and the
            // ETag built below.
            responseHash = Convert.ToHexString(SHA256.HashData(responseBody.Memory.Span))
                .ToLowerInvariant();
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException(
                "Bundle response is not valid UTF-8.",
                exception);
        }

        // The expected ETag is the 64-character hash in double quotes, 66 characters in all. A W/
        // prefix, uppercase hex or missing quotes fails the ordinal comparison.
        var expectedETag = "\"" + responseHash + "\"";

        if (!string.Equals(responseETag, expectedETag, StringComparison.Ordinal))
        {
            // Never repair or canonicalise an ETag.
            throw new InvalidDataException(
                "Bundle response ETag does not match its exact response hash.");
        }

        // Stores the computed ETag and hash for later reads; verifiedAtUtc is normalised but not
        // compared with the other timestamps.
        return new LocalNodeEdgeBundleCacheArtifact(
            key,
            contractVersion,
            version,
            issued,
            fresh,
            stale,
            digest,
            keyId,
            expectedETag,
            responseHash,
            responseBody,
            verifiedAtUtc.ToUniversalTime());
    }

    /// <summary>
    /// Returns a byte array from the body's Copy method, whereas ResponseBodyUtf8 exposes the held
    /// memory itself.
    /// </summary>
    internal byte[] CopyResponseBodyUtf8()
    {
        return _responseBody.Copy();
    }

    /// <summary>
    /// Compares every stored field and the exact body bytes but not VerifiedAtUtc, so one response
    /// verified at two different times counts as the same artifact.
    /// </summary>
    internal bool HasSameAuthenticatedArtifact(LocalNodeEdgeBundleCacheArtifact other)
    {
        ArgumentNullException.ThrowIfNull(other);

        return Key == other.Key
            && ContractVersion == other.ContractVersion
            && string.Equals(
                SnapshotVersion,
                other.SnapshotVersion,
                StringComparison.Ordinal)
            && IssuedAtUtc == other.IssuedAtUtc
            && FreshUntilUtc == other.FreshUntilUtc
            && StaleUntilUtc == other.StaleUntilUtc
            && string.Equals(
                PayloadSha256,
                other.PayloadSha256,
                StringComparison.Ordinal)
            && string.Equals(
                SigningKeyId,
                other.SigningKeyId,
                StringComparison.Ordinal)
            && string.Equals(
                ResponseETag,
                other.ResponseETag,
                StringComparison.Ordinal)
            && string.Equals(
                ResponseSha256,
                other.ResponseSha256,
                StringComparison.Ordinal)
            && ResponseBody.Memory.Span.SequenceEqual(other.ResponseBody.Memory.Span);
    }

    /// <summary>
    /// Null, empty or whitespace-only input throws before trimming; otherwise the trimmed value
    /// must match the whole anchored pattern and is returned for storage.
    /// </summary>
    private static string RequireMatch(string value, Regex pattern, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);

        var normalized = value.Trim();

        if (!pattern.IsMatch(normalized))
        {
            throw new ArgumentException(
                parameterName + " is not in the canonical contract format.",
                parameterName);
        }

        return normalized;
    }
}
