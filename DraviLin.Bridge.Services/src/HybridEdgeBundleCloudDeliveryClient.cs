namespace DraviLin.Bridge.Services;

/// <summary>
/// Names the HTTP client that carries Hybrid Edge bundle exchanges with Cloud.
/// </summary>
internal static class HybridEdgeBundleCloudDeliveryClient
{
    internal const string HttpClientName = "RenbeVexHybridEdgeBundles";
}
