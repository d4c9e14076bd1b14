namespace DraviLin.Bridge.Services;

/// <summary>
/// A created request, or the reason none could be built.
/// </summary>
internal sealed record HybridEdgeAuthorityFutureRequestFactoryResultV1(
    bool IsCreated,
    string Reason,
    HybridEdgeAuthorityFutureRequestV1? Request);
