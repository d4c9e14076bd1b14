/*
 * Defines the request and response records for conditional register-open permits. HasBoundedShape
 * gates the request: version 2, a well-shaped source request that supports the business-wide cash
 * shift guard, a non-empty nonce and authority id, a count from 1 to 8, a matching epoch, and two
 * canonical SHA-256 digest strings. The batch returns envelope strings under a nonce. Both records
 * override ToString so bound values stay out of the text.
 */
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Conditional-open request envelope.</summary>
public sealed record FullOfflineRegisterOpenPermitRequestV2(
    FullOfflineRegisterOpenAuthorityRequestV1 SourceRequest,
    Guid IssuanceNonce,
    int RequestedCount,
    long ExpectedBranchAuthorityEpoch,
    string ObservedBranchStateDigestSha256,
    Guid ExpectedBranchAuthorityId,
    string ExpectedBranchAuthorityDigestSha256)
{
    /// <summary>
    /// The version defaults to 2 but can be changed with init, so HasBoundedShape rejects any other
    /// value.
    /// </summary>
    public int ContractVersion { get; init; } = 2;
    public bool SupportsPermitRecovery { get; init; }

    public bool HasBoundedShape()
    {
        return ContractVersion == 2
            && SourceRequest is not null
            && SourceRequest.HasBoundedShape()
            && SourceRequest.SupportsBusinessWideCashShiftOpenGuard
            && IssuanceNonce != Guid.Empty
            && RequestedCount is > 0 and <= 8
            && ExpectedBranchAuthorityEpoch == SourceRequest.ReservedRegisterEpoch
            && ExpectedBranchAuthorityId != Guid.Empty
            && HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(ExpectedBranchAuthorityDigestSha256)
            && HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(ObservedBranchStateDigestSha256);
    }

    public override string ToString() => nameof(FullOfflineRegisterOpenPermitRequestV2) + " { Binding = [PROTECTED] }";
}

/// <summary>Signed-envelope-only response.</summary>
public sealed record FullOfflineRegisterOpenPermitBatchV2(
    Guid IssuanceNonce,
    ImmutableArray<string> Envelopes)
{
    /// <summary>
    /// The version and capability are fixed getters with no init, so every batch reports these
    /// values.
    /// </summary>
    public int ContractVersion => 2;
    public string Capability => "conditional-register-open-v2";
    public bool IsRecovered { get; init; }
    public override string ToString() => nameof(FullOfflineRegisterOpenPermitBatchV2) + " { Envelopes = [PROTECTED] }";
}
