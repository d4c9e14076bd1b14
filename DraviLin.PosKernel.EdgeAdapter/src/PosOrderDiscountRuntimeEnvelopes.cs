/*
 * Defines immutable records for a runtime order-discount apply: a lease holding scope, device,
 * user, token-hash and validity-window data, and a request that bundles binding, command,
 * artifacts and that lease with the currently active lease id, fencing epoch and principal lease
 * id.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Only carries data: nothing here checks that NotBeforeUtc precedes ExpiresAtUtc, and the
/// signature and revocation flags are stored as given.
/// </summary>
public sealed record PosOrderDiscountRuntimeLease(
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
    string TokenSha256,
    bool IsLeaseSignatureVerified,
    bool IsRevoked)
{
    // ToString() hides lease credentials so callers cannot accidentally expose UserScopeSha256 or TokenSha256.
    public override string ToString() => "PosOrderDiscountRuntimeLease { Authority = [REDACTED], Binding = [REDACTED] }";
}

/// <summary>
/// Artifacts is an ImmutableArray, so generated record equality compares it by underlying array
/// reference, not element by element.
/// </summary>
public sealed record PosOrderDiscountApplyRuntimeRequest(
    PosOrderDiscountRuntimeBinding Binding,
    PosOrderDiscountApplyCommand Command,
    ImmutableArray<PosOrderDiscountRuntimeArtifact> Artifacts,
    PosOrderDiscountRuntimeLease Lease,
    Guid ActiveLeaseId,
    long ActiveFencingEpoch,
    Guid ActivePrincipalLeaseId)
{
    /// <summary>
    /// Set only through an object initializer, so it defaults to false; it still takes part in
    /// equality and `with` copies.
    /// </summary>
    public bool SignedWindowsAreEvidence { get; init; }

    // The raw envelope carries command digests and lease authority, so ToString() keeps them out of logs.
    public override string ToString() => "PosOrderDiscountApplyRuntimeRequest { Command = [PROTECTED], Authority = [REDACTED], Artifacts = [PROTECTED] }";
}
