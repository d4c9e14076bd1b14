/*
 * Carries the outcome of one cloud bundle request. It is built only through the four static
 * factories, so each kind gets a fixed pairing of reason, body and lease rotation. Ok and
 * NotModified use fixed reason codes and may carry a principal lease the cloud rotated.
 * Unavailable and AuthorizationDenied carry the caller's reason code and have neither a body nor a
 * rotation.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// What one cloud bundle request returned. An Ok result carries the raw, still unverified body;
/// only the acquisition service's verifier decides whether it may be used or cached.
/// </summary>
internal sealed class HybridEdgeBundleCloudFetchResult
{
    /// <summary>
    /// Private, so callers must use the factories. Ok checks the body for null; this constructor
    /// itself checks nothing.
    /// </summary>
    private HybridEdgeBundleCloudFetchResult(
        HybridEdgeBundleCloudFetchKind kind,
        string reason,
        HybridEdgeBundleResponseBody? body,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        Kind = kind;
        Reason = reason;
        Body = body;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    internal HybridEdgeBundleCloudFetchKind Kind { get; }

    internal string Reason { get; }

    internal HybridEdgeBundleResponseBody? Body { get; }

    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    internal static HybridEdgeBundleCloudFetchResult Ok(
        HybridEdgeBundleResponseBody body,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        // An Ok result must carry a body for the verifier to check, so a null body throws here
        // instead of building an Ok result with nothing in it.
        ArgumentNullException.ThrowIfNull(body);
        return new(HybridEdgeBundleCloudFetchKind.Ok, "edge_bundle_cloud_ok", body, principalLeaseRotation);
    }

    internal static HybridEdgeBundleCloudFetchResult NotModified(
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
        => new(HybridEdgeBundleCloudFetchKind.NotModified, "edge_bundle_cloud_not_modified", null, principalLeaseRotation);

    internal static HybridEdgeBundleCloudFetchResult Unavailable(string reason)
        => new(HybridEdgeBundleCloudFetchKind.Unavailable, reason, null, null);

    internal static HybridEdgeBundleCloudFetchResult AuthorizationDenied(string reason)
        => new(HybridEdgeBundleCloudFetchKind.AuthorizationDenied, reason, null, null);

    /// <summary>
    /// Body and rotation always print as [REDACTED], so logging a result shows only Kind and Reason
    /// and never the bundle bytes or a lease token.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeBundleCloudFetchResult)} {{ Kind = {Kind}, Reason = {Reason}, " +
           "Body = [REDACTED], PrincipalLeaseRotation = [REDACTED] }";
}
