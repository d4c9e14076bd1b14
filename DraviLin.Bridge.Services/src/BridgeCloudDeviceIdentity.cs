/*
 * Carries a device's name, machine name, user name and the IsE2EIsolated flag as one immutable
 * value.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// As a record, two identities with equal fields compare equal.
/// </summary>
public sealed record BridgeCloudDeviceIdentity(
    string DeviceName,
    string MachineName,
    string UserName,
    bool IsE2EIsolated);
