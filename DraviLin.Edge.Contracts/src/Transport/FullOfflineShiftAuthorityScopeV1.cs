/*
 * Immutable value bundling the business, user, device, token, lease, cash-shift, revision and
 * profile identifiers of one full-offline shift authority scope, whose text form never reveals any
 * of them.
 */
namespace DraviLin.Edge.Contracts.Transport;

public sealed record FullOfflineShiftAuthorityScopeV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    int CashShiftId,
    Guid CashShiftSyncId,
    long CashShiftVersion,
    bool CashShiftIsOpen,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256,
    int? BranchId = null)
{
    /// <summary>
    /// Replaces the record's generated member listing with a fixed string, so logging or
    /// interpolating a scope prints no identifiers, token or lease ids, or profile hash.
    /// </summary>
    public override string ToString() => "FullOfflineShiftAuthorityScopeV1 { Scope = [REDACTED] }";
}
