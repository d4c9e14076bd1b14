/*
 * Records carrying a local node device pairing: a created session with display code and expiry, a
 * completion request, and the outcome built from an issued lease or a deny reason.
 */
using System;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

public sealed record LocalNodePairingSessionCreateResult(
    string PairingId,
    string DisplayCode,
    DateTimeOffset ExpiresAtUtc);

public sealed record LocalNodePairingCompleteRequest(
    string PairingCode,
    string DeviceId,
    string? DisplayName);

public sealed record LocalNodePairingCompleteResult(
    bool IsSuccess,
    string? DeviceId,
    string? AccessToken,
    DateTimeOffset? LeaseExpiresAtUtc,
    string? DenyReason)
{
    /// <summary>
    /// Copies device id, access token and lease expiry from the issued lease and leaves the deny
    /// reason null.
    /// </summary>
    public static LocalNodePairingCompleteResult Success(LocalNodeDeviceLeaseIssueResult lease) =>
        new LocalNodePairingCompleteResult(true, lease.DeviceId, lease.AccessToken, lease.LeaseExpiresAtUtc, null);

    /// <summary>
    /// Sets IsSuccess false and leaves device id, token and lease expiry null, so only the reason
    /// is populated.
    /// </summary>
    public static LocalNodePairingCompleteResult Denied(string reason) =>
        new LocalNodePairingCompleteResult(false, null, null, null, reason);
}
