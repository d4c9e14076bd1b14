/*
 * Bundles identifiers, hashes, timestamps and lease data for a prepared-authority claim into one
 * record whose text form shows none of them.
 */
using System;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Equality compares all fourteen components, so two requests match only when every value agrees.
/// </summary>
internal sealed record HybridEdgePosPaymentPreparedAuthorityClaimRequestV2(string PreparedAuthorityContextId, string OperationId, string IdempotencyKey, string PaymentTypeStableSyncId, string IntentSha256, DateTimeOffset CommandCreatedAtUtc, string OperationalEnvelopeSha256, HybridEdgePosCommandDescriptorV2 Descriptor, HybridEdgeBundleAcquisitionAuthorityBinding CurrentAuthority, Guid CurrentParentPrincipalLeaseId, HybridEdgeManagedLanAuthorizationExpectation ManagedLanExpectation, string LocalLeaseRevisionSha256, DateTimeOffset LocalLeaseIssuedAtUtc, DateTimeOffset LocalLeaseExpiresAtUtc)
{
    /// <summary>
    /// Overrides the default record text, which would list each value, so logging prints only fixed
    /// text.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePosPaymentPreparedAuthorityClaimRequestV2 { PreparedAuthority = [REDACTED], Operation = [REDACTED], Intent = [REDACTED], Authority = [PROTECTED] }";
}
