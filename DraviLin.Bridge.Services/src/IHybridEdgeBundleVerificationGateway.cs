namespace DraviLin.Bridge.Services;

/// <summary>
/// Private deterministic trust boundary consumed by the SignalR client. Its signature carries the server
/// response body and its lease window rather than a Bridge-owned record of those protocol facts.
/// </summary>
internal interface IHybridEdgeBundleVerificationGateway
{
    /// <summary>
    /// trustedNowUtc is supplied by the caller, so lifetime checks stay deterministic and do not
    /// read the clock here.
    /// </summary>
    HybridEdgeBundleVerification VerifyAt(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset trustedNowUtc);

    /// <summary>
    /// Verifies an exact, locally digested cached body. The default delegates to the ordinary verification.
    /// </summary>
    public HybridEdgeBundleVerification VerifyCachedAt(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset trustedNowUtc,
        DateTimeOffset cachedVerifiedAtUtc)
        => VerifyAt(responseBody, context, trustedNowUtc);
}

/// <summary>
/// Valid only after the connector startup path has already opened its writable cache handle, loaded or
/// created the ECDSA key, and probed the sane wall-clock. The gateway never creates WAL/key files by itself.
/// </summary>
internal sealed class HybridEdgeBundleVerificationGateway : IHybridEdgeBundleVerificationGateway
{
    /// <summary>
    /// All trust decisions are delegated to this verifier; the gateway adds no checks of its own.
    /// </summary>
    private readonly HybridEdgeBundleVerifier _verifier;

    public HybridEdgeBundleVerificationGateway(HybridEdgeBundleVerifier verifier)
        => _verifier = verifier;

    public HybridEdgeBundleVerification VerifyAt(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset trustedNowUtc)
        => _verifier.VerifyAt(
            responseBody,
            context,
            trustedNowUtc);

    /// <inheritdoc />
    public HybridEdgeBundleVerification VerifyCachedAt(
        HybridEdgeBundleResponseBody responseBody,
        HybridEdgeBundleVerificationContext context,
        DateTimeOffset trustedNowUtc,
        DateTimeOffset cachedVerifiedAtUtc)
        => _verifier.VerifyCachedAt(
            responseBody,
            context,
            trustedNowUtc,
            cachedVerifiedAtUtc);
}
