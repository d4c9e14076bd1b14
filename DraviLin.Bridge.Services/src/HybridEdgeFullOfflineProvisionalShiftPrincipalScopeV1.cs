namespace DraviLin.Bridge.Services;

/// <summary>
/// The principal a provisional shift activation belongs to: every field of the register-open
/// scope except the register, its reserved epoch and the lifecycle lease, which the activation
/// itself names.
/// </summary>
internal sealed record HybridEdgeFullOfflineProvisionalShiftPrincipalScopeV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256)
{
    /// <summary>
    /// Scope values are hidden from logs.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeFullOfflineProvisionalShiftPrincipalScopeV1)} {{ Scope = [REDACTED] }}";
}
