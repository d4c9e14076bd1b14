using System.Globalization;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The associated data a saga payload is protected under: the saga's scope and which stored value
/// it is, so a protected value cannot be moved to another scope or column.
/// </summary>
internal sealed record HybridEdgeOperationAdmissionRegistrationSagaProtectionContextV3(
    HybridEdgeOperationAdmissionRegistrationSagaScopeV3 Scope,
    string Purpose)
{
    internal byte[] ToAssociatedDataUtf8() => Encoding.UTF8.GetBytes(string.Join('\n',
        "DraviLin.HybridEdge.OperationAdmissionRegistrationSaga.v3",
        Purpose,
        Scope.BusinessId.ToString(CultureInfo.InvariantCulture),
        Scope.NodeId,
        Scope.CloudBridgeDeviceId.ToString("D"),
        Scope.DeviceSessionRevision.ToString(CultureInfo.InvariantCulture),
        Scope.DeviceTokenSha256,
        Scope.ApiUrlSha256));
}
