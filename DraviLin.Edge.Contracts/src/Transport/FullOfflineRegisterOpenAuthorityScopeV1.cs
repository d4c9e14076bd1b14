/*
 * Defines an authority scope record for a full-offline register Open and a static profile that
 * decides whether a signed binding matches that Open. The record only carries identifiers,
 * revisions and a profile tuple hash, and it hides all of them from its string form. The profile's
 * checks compare each binding field by ordinal equality against fixed literals. The tuple hash
 * must match either the current shift command tuple or a historical one that is still compatible.
 * Release admission must also report the offline write contract as enabled.
 */
using System.Security.Cryptography;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The record does not validate any field, so callers must run the profile checks below on the
/// binding fields that accompany it.
/// </summary>
public sealed record FullOfflineRegisterOpenAuthorityScopeV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    Guid SourceLifecycleLeaseId,
    Guid RegisterStableSyncId,
    long ReservedRegisterEpoch,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256)
{
    /// <summary>
    /// Overriding ToString replaces the record's default member-printing output, so logging or
    /// interpolating a scope shows only this fixed text and none of its ids, revisions or hash.
    /// </summary>
    public override string ToString() => "FullOfflineRegisterOpenAuthorityScopeV1 { Scope = [REDACTED] }";
}

/// <summary>
/// Closed fail-closed authority profile for hybrid Edge POS full-offline
/// branch-operations Open state-mutation execution.
/// </summary>
public static class FullOfflineRegisterOpenAuthorityProfileV1
{
    public const string RequiredPermission = "CanManageExpenses";
    public const string CommandType = "cash-shift.lifecycle";
    public const int CommandContractVersion = 2;
    public const string EngineVersion = "pos-cash-shift-lifecycle-kernel-v1";
    public const string Operation = "Open";
    /// <summary>
    /// Both binding checks require the active shift state to be exactly this string, so Open is
    /// accepted only for the state "absent".
    /// </summary>
    public const string ActiveShiftState = "absent";

    /// <summary>
    /// Every string comparison is ordinal and case-sensitive, and a null for any string argument
    /// fails its equality, so the result is false. Because &amp;&amp; short-circuits, release
    /// admission is consulted only after all the literal checks have passed.
    /// </summary>
    public static bool IsExact(
        string? fullOfflineProfileId,
        string? fullOfflineProfileTupleSha256,
        string? requiredPermission,
        string? commandType,
        int commandContractVersion,
        string? engineVersion,
        string? operation,
        string? activeShiftState)
    {
        return string.Equals(
                fullOfflineProfileId,
                "HybridEdgePosBranchOperationsCurrent",
                StringComparison.Ordinal)
            && fullOfflineProfileTupleSha256 is not null
            && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256,
                fullOfflineProfileTupleSha256)
            && string.Equals(requiredPermission, RequiredPermission, StringComparison.Ordinal)
            && string.Equals(commandType, CommandType, StringComparison.Ordinal)
            && commandContractVersion == CommandContractVersion
            && string.Equals(engineVersion, EngineVersion, StringComparison.Ordinal)
            && string.Equals(operation, Operation, StringComparison.Ordinal)
            && string.Equals(activeShiftState, ActiveShiftState, StringComparison.Ordinal)
            && HybridEdgePosFullOfflineReleaseAdmissionV1.IsOfflineWriteCommandContractEnabled(
                commandType,
                commandContractVersion,
                engineVersion);
    }

    /// <summary>
    /// This applies the same literal and release-admission checks as IsExact, but accepts any tuple
    /// hash that the shift profile reports as historically compatible.
    /// </summary>
    public static bool IsCompatibleHistoricalSignedBinding(
        string? fullOfflineProfileId,
        string? fullOfflineProfileTupleSha256,
        string? requiredPermission,
        string? commandType,
        int commandContractVersion,
        string? engineVersion,
        string? operation,
        string? activeShiftState)
    {
        return string.Equals(
                fullOfflineProfileId,
                "HybridEdgePosBranchOperationsCurrent",
                StringComparison.Ordinal)
            && FullOfflineShiftAuthorityProfileV1.IsCompatibleHistoricalCommandTupleSha256(
                fullOfflineProfileTupleSha256)
            && string.Equals(requiredPermission, RequiredPermission, StringComparison.Ordinal)
            && string.Equals(commandType, CommandType, StringComparison.Ordinal)
            && commandContractVersion == CommandContractVersion
            && string.Equals(engineVersion, EngineVersion, StringComparison.Ordinal)
            && string.Equals(operation, Operation, StringComparison.Ordinal)
            && string.Equals(activeShiftState, ActiveShiftState, StringComparison.Ordinal)
            && HybridEdgePosFullOfflineReleaseAdmissionV1.IsOfflineWriteCommandContractEnabled(
                commandType,
                commandContractVersion,
                engineVersion);
    }

    public static bool IsRecognizedSignedBinding(
        string? fullOfflineProfileId,
        string? fullOfflineProfileTupleSha256,
        string? requiredPermission,
        string? commandType,
        int commandContractVersion,
        string? engineVersion,
        string? operation,
        string? activeShiftState)
    {
        // IsExact runs first, and the historical check is evaluated only when it fails. For
        // example, an "open" operation fails both checks because comparison is ordinal, and so
        // does a contract version of 3.
        return IsExact(
                fullOfflineProfileId,
                fullOfflineProfileTupleSha256,
                requiredPermission,
                commandType,
                commandContractVersion,
                engineVersion,
                operation,
                activeShiftState)
            || IsCompatibleHistoricalSignedBinding(
                fullOfflineProfileId,
                fullOfflineProfileTupleSha256,
                requiredPermission,
                commandType,
                commandContractVersion,
                engineVersion,
                operation,
                activeShiftState);
    }
}
