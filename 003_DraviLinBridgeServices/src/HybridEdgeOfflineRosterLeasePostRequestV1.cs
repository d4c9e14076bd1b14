namespace DraviLin.Bridge.Services;

/// <summary>
/// The body of an offline roster lease request: the paired terminal device ids whose staff leases
/// the cloud is asked to renew.
/// </summary>
internal sealed record HybridEdgeOfflineRosterLeasePostRequestV1(string[] DeviceIds);
