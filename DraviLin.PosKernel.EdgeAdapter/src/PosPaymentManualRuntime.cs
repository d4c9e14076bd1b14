/*
 * Records carry a manual-payment command through the edge adapter: the request bundles the typed
 * command, pinned payload artifacts, its lease and optional order and cash-shift state.
 */
using System.Collections.Immutable;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Pairs a dispatch bundle pin with canonical UTF-8 payload bytes.
/// </summary>
public sealed record PosPaymentManualRuntimeArtifact(HybridEdgeCommandDispatchBundlePinV2 Pin, ImmutableArray<byte> CanonicalPayloadUtf8);

public sealed record PosPaymentManualRuntimeLease(
    string ScopeKey,
    string Capability,
    string Permission,
    string CommandType,
    int CommandContractVersion,
    Guid LeaseId,
    long FencingEpoch,
    int BusinessId,
    long? BranchId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid UserId,
    string UserScopeSha256,
    int RoleVersion,
    string EngineVersion,
    Guid ParentPrincipalLeaseId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string TokenSha256)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print every member, token hash included,
    /// with fixed text.
    /// </summary>
    public override string ToString() =>
        "PosPaymentManualRuntimeLease { Authority = [REDACTED], Binding = [REDACTED] }";
}

/// <summary>
/// Both state parameters default to null, so callers may omit them.
/// </summary>
public sealed record PosPaymentManualRuntimeRequest(
    HybridEdgeTypedPosCommandV2 Command,
    ImmutableArray<PosPaymentManualRuntimeArtifact> Artifacts,
    PosPaymentManualRuntimeLease Lease,
    Guid ActiveLeaseId,
    long ActiveFencingEpoch,
    PosPaymentManualRuntimeOrderState CurrentOrderState = null,
    PosPaymentManualRuntimeCashShiftState CurrentCashShiftState = null)
{
    /// <summary>
    /// Fixed text keeps command, artifacts and lease out of string output.
    /// </summary>
    public override string ToString() =>
        "PosPaymentManualRuntimeRequest { Command = [PROTECTED], Artifacts = [PROTECTED], Lease = [REDACTED] }";
}
