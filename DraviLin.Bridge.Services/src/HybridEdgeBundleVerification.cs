using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The outcome of verifying one signed edge bundle response. A valid result carries the envelope,
/// the exact response body, its ETag, the verification time and how the bundle was authorized.
/// </summary>
internal sealed record HybridEdgeBundleVerification(
    bool IsValid,
    string? Reason,
    EdgeBundleEnvelopeV1? Envelope,
    HybridEdgeBundleResponseBody? ResponseBody,
    string? ETag,
    DateTimeOffset? VerifiedAtUtc,
    HybridEdgeBundleFreshness? Freshness,
    HybridEdgeBundleAuthorizationBasis? AuthorizationBasis)
{
    internal ReadOnlyMemory<byte> CanonicalResponseBodyUtf8 =>
        ResponseBody?.Memory ?? ReadOnlyMemory<byte>.Empty;

    internal static HybridEdgeBundleVerification Invalid(string reason) =>
        new(false, reason, null, null, null, null, null, null);

    internal static HybridEdgeBundleVerification Valid(
        EdgeBundleEnvelopeV1 envelope,
        HybridEdgeBundleResponseBody responseBody,
        string eTag,
        DateTimeOffset verifiedAtUtc,
        HybridEdgeBundleFreshness freshness,
        HybridEdgeBundleAuthorizationBasis authorizationBasis) =>
        new(true, null, envelope, responseBody, eTag, verifiedAtUtc, freshness, authorizationBasis);
}
