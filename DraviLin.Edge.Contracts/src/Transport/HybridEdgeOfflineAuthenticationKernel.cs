/*
 * Constants for offline user authentication: the contract version, the local node routes for
 * provisioning, login, suspending and renewing, the reasons an offline verifier can be revoked,
 * and the bridge route and size limits for offline roster leases.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeOfflineUserAuthenticationV1
{
    public const int ContractVersion = 1;
    public const string ProvisionPath = "/local-node/hybrid-edge/offline-auth/provision";
    public const string LoginPath = "/local-node/hybrid-edge/offline-auth/login";
    public const string SuspendPath = "/local-node/hybrid-edge/offline-auth/suspend";
    public const string RenewPath = "/local-node/hybrid-edge/offline-auth/renew";
}

public static class HybridEdgeOfflineUserVerifierRevocationReasonsV1
{
    public const string UserNotInBusiness = "user_not_in_business";
    public const string UserInactive = "user_inactive";
    public const string PasswordNotSet = "password_not_set";
    public const string RoleVersionChanged = "role_version_changed";
}

public static class HybridEdgeOfflineRosterLeaseV1
{
    public const string Path = "/api/bridge/hybrid-edge/offline-roster-leases";
    /// <summary>
    /// Limits of 4 devices and 64 users for a roster lease.
    /// </summary>
    public const int MaximumDeviceCount = 4;
    public const int MaximumUserCount = 64;
}
