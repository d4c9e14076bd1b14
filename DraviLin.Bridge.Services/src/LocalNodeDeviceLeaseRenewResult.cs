/*
 * Carries the outcome of renewing a device lease: a success copies device, token and expiry from
 * an issue result, while a denial sets only the reason.
 */
namespace DraviLin.Bridge.Services;

public sealed record LocalNodeDeviceLeaseRenewResult(
    bool IsSuccess,
    string? DeviceId,
    string? AccessToken,
    DateTimeOffset? LeaseExpiresAtUtc,
    string? DenyReason)
{
    /// <summary>
    /// DenyReason stays null on success.
    /// </summary>
    public static LocalNodeDeviceLeaseRenewResult Success(LocalNodeDeviceLeaseIssueResult lease)
    {
        return new LocalNodeDeviceLeaseRenewResult(true, lease.DeviceId, lease.AccessToken, lease.LeaseExpiresAtUtc, null);
    }

    public static LocalNodeDeviceLeaseRenewResult Denied(string reason)
    {
        return new LocalNodeDeviceLeaseRenewResult(false, null, null, null, reason);
    }
}
