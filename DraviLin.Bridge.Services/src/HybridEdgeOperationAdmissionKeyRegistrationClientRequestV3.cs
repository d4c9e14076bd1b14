/*
 * Holds the inputs for registering a device's operation admission key, and replaces the record's
 * default text so logs show only the app version with identifying fields masked.
 */
using System.Net.Http.Json;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3(
    int BusinessId,
    string DeviceToken,
    string ApiUrl,
    Guid? DeviceId,
    long DeviceSessionRevision,
    bool AllowInsecureLoopbackTransport,
    string DeviceName,
    string MachineName,
    string UserName,
    string AppVersion,
    string NodeId)
{
    public override string ToString()
    {
        // Three parameters are left out entirely, so any new sensitive parameter must be handled
        // here by hand.
        return "HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3 { DeviceToken = [REDACTED], DeviceId = [REDACTED], ApiUrl = [REDACTED], DeviceName = [REDACTED], MachineName = [REDACTED], UserName = [REDACTED], AppVersion = " + AppVersion + ", NodeId = [REDACTED] }";
    }
}
