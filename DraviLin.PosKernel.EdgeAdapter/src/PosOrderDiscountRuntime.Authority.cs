/*
 * Immutable records carry the inputs for reversing a discount, for a signed-base step, and for
 * continuing an apply on top of a verified signed base, whose authority record is nested inside
 * the continuation request. Each record overrides ToString with a fixed string, so printing one
 * shows none of its field values.
 */
using System;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountReverseRuntimeRequest(
    PosOrderDiscountRuntimeBinding Binding,
    PosOrderDiscountReverseCommand Command,
    ImmutableArray<PosOrderDiscountRuntimeArtifact> Artifacts,
    PosOrderDiscountRuntimeLease Lease,
    Guid ActiveLeaseId,
    long ActiveFencingEpoch,
    Guid ActivePrincipalLeaseId)
{
    /// <summary>
    /// Not a positional parameter, so it defaults to false and is set only through an object
    /// initializer or with-expression; it still counts in record equality.
    /// </summary>
    public bool SignedWindowsAreEvidence { get; init; }
    public override string ToString() => "PosOrderDiscountReverseRuntimeRequest { Command = [PROTECTED], Authority = [REDACTED], Artifacts = [PROTECTED] }}";
}

public sealed record PosOrderDiscountSignedBaseRuntimeRequest(
    PosOrderDiscountRuntimeBinding Binding,
    ImmutableArray<PosOrderDiscountRuntimeArtifact> Artifacts,
    PosOrderDiscountRuntimeLease Lease,
    Guid ActiveLeaseId,
    long ActiveFencingEpoch,
    Guid ActivePrincipalLeaseId)
{
    public bool SignedWindowsAreEvidence { get; init; }
    public override string ToString() => "PosOrderDiscountSignedBaseRuntimeRequest { Authority = [REDACTED], Artifacts = [PROTECTED] }}";
}

public sealed record PosOrderDiscountSignedBaseRuntimeAuthority(
    PosKernelExecutionContext Context,
    PosOrderDiscountSnapshot Snapshot,
    PosDiscountLedgerOrderV1 PinnedLedgerOrder,
    PosOrderDiscountPriorEvidenceAnchor Anchor,
    string BaseChainSha256)
{
    public override string ToString() => "PosOrderDiscountSignedBaseRuntimeAuthority { Authority = [REDACTED], Evidence = [PROTECTED] }}";
}

/// <summary>
/// Callers that omit the last argument get HasCustomerAccountCharge as false.
/// </summary>
public sealed record PosOrderDiscountApplyContinuationRuntimeRequest(
    PosOrderDiscountSignedBaseRuntimeAuthority SignedBase,
    PosOrderDiscountApplyCommand Command,
    PosDiscountLedgerOrderV1 CanonicalLedgerOrder,
    string VerifiedChainHeadSha256,
    bool HasCustomerAccountCharge = false)
{
    /// <summary>
    /// The nested SignedBase authority is not printed either, since this fixed text replaces the
    /// generated member listing.
    /// </summary>
    public override string ToString() => "PosOrderDiscountApplyContinuationRuntimeRequest { Command = [PROTECTED], Authority = [REDACTED], Evidence = [PROTECTED] }}";
}
