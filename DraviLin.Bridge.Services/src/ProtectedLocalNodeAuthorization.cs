namespace DraviLin.Bridge.Services;

/// <summary>
/// Korumali bridge/API catisi tarafindan uretilen kisa omurlu yetki kaniti.
/// </summary>
internal readonly record struct ProtectedLocalNodeAuthorization(
    bool IsAuthorized,
    LocalNodeDeviceLeaseValidationResult? Lease)
{
    /// <summary>
    /// The lease is optional, so an authorized result may carry none.
    /// </summary>
    internal static ProtectedLocalNodeAuthorization Authorized(
        LocalNodeDeviceLeaseValidationResult? lease = null) =>
        new(true, lease);

    /// <summary>
    /// A denial never carries a lease.
    /// </summary>
    internal static ProtectedLocalNodeAuthorization Denied() => new(false, null);
}
