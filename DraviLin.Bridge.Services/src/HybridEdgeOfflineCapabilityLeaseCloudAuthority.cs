/*
 * Data records carry cloud connection details for offline capability leases: a raw form with a
 * string API URL, a prepared form holding the endpoint as a Uri, and a result reporting whether
 * preparation succeeded. JSON serialization of either authority emits only LocalDeviceId, and each
 * ToString override masks the connection details so instances can be logged.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineCapabilityLeaseCloudAuthority(
    [property: JsonIgnore] string ApiUrl,
    [property: JsonIgnore] string DeviceToken,
    string LocalDeviceId,
    [property: JsonIgnore] string PrincipalLease,
    [property: JsonIgnore] Guid? ManagedLanSessionId = null)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every property, including
    /// LocalDeviceId that JSON still emits.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeOfflineCapabilityLeaseCloudAuthority { "
        + "Endpoint = [REDACTED], Credentials = [REDACTED], Device = [REDACTED]"
        + " }";
}

internal sealed record HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority(
    [property: JsonIgnore] Uri Endpoint,
    [property: JsonIgnore] string DeviceToken,
    string LocalDeviceId,
    [property: JsonIgnore] string PrincipalLease,
    [property: JsonIgnore] Guid? ManagedLanSessionId = null)
{
    public override string ToString() =>
        "HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority { "
        + "Endpoint = [REDACTED], Credentials = [REDACTED], Device = [REDACTED]"
        + " }";
}

internal sealed record HybridEdgeOfflineCapabilityLeaseCloudPreparation(
    bool IsPrepared,
    string Reason,
    HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority? Authority)
{
    internal static HybridEdgeOfflineCapabilityLeaseCloudPreparation Prepared(
        HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority) =>
        new(
            true,
            "offline_capability_cloud_prepared",
            authority);

    /// <summary>
    /// Rejected pairs false with a null Authority, while Prepared pairs true with one, so
    /// factory-built results carry an authority only when prepared.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseCloudPreparation Rejected(string reason) =>
        new(false, reason, null);

    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineCapabilityLeaseCloudPreparation)} {{ "
        + $"IsPrepared = {IsPrepared}, Reason = {Reason}, "
        + "Authority = [REDACTED] }";
}
