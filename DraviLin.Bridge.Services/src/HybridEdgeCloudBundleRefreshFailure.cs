/*
 * Describes one failed bundle refresh: its type, start time and reason.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCloudBundleRefreshFailure(
    string BundleType,
    DateTimeOffset SinceUtc,
    string Reason);
