/*
 * Fixed bundle request timeouts: ten seconds for admission wait, thirty-eight for refresh flight,
 * forty-five in total.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBundleRequestExecutionPolicy
{
    internal static readonly TimeSpan AdmissionWaitTimeout = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan RefreshFlightTimeout = TimeSpan.FromSeconds(38);
    internal static readonly TimeSpan TotalRequestTimeout = TimeSpan.FromSeconds(45);
}
