using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runtime-local input for the bounded single-store registration window. Neither
/// this record nor the registry result is a daemon, payment, self-service, or
/// managed-LAN enablement contract.
/// </summary>
internal sealed record HybridEdgePosPaymentPreparedAuthorityRegistrationV2(
    string OperationId,
    string IdempotencyKey,
    string PaymentTypeStableSyncId,
    string IntentSha256,
    HybridEdgePosCommandDescriptorV2 Descriptor,
    HybridEdgeBundleAcquisitionAuthorityBinding Authority,
    HybridEdgeOfflineCapabilityLeaseStateIdentityV2 LeaseIdentity,
    HybridEdgeOfflineCapabilityLeaseStateV2 Lease,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    HybridEdgeManagedLanAuthorizationExpectation ManagedLanExpectation,
    string LocalLeaseRevisionSha256,
    DateTimeOffset LocalLeaseIssuedAtUtc,
    DateTimeOffset LocalLeaseExpiresAtUtc,
    DateTimeOffset ReadyAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Records synthesize a ToString that prints every member, including the operation id,
    /// idempotency key, intent hash and lease. This override replaces it, so logging or
    /// interpolating a registration emits only fixed placeholder text.
    /// </summary>
    public override string ToString()
        => "HybridEdgePosPaymentPreparedAuthorityRegistrationV2 { Operation = [REDACTED], Intent = [REDACTED], Authority = [PROTECTED] }";
}

/// <summary>
/// Internal operation authority. The managed LAN expectation is a live,
/// registration-private, non-serializable resource: checkpoint-only operations
/// cannot obtain it through <see cref="HybridEdgePosPaymentPreparedAuthorityV2"/>.
/// This helper never authenticates LAN material, derives a route family, learns
/// a public key identity, self-acquires a distribution root, starts composition,
/// or feeds any module/core slice.
/// </summary>
internal sealed record HybridEdgePosPaymentPreparedAuthorityV2(
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    HybridEdgeOfflineCapabilityLeaseStateV2 Lease)
{
    /// <summary>
    /// Replaces the synthesized ToString so bundle pins and lease state never reach logs through
    /// string formatting.
    /// </summary>
    public override string ToString()
        => "HybridEdgePosPaymentPreparedAuthorityV2 { BundlePins = [PROTECTED], Lease = [PROTECTED] }";
}

/// <summary>
/// Acquired is the only success kind. Every other member is returned through Rejected and comes
/// without an authority.
/// </summary>
internal enum HybridEdgePosPaymentPreparedAuthorityClaimKindV2
{
    Acquired,
    DescriptorSubstitution,
    IntentSubstitution,
    OperationConflict,
    Missing, Rejected, Unavailable
}

/// <summary>
/// Claim result with the registration secret kept off ordinary publication.
/// </summary>
internal sealed record HybridEdgePosPaymentPreparedAuthorityClaimResultV2(
    HybridEdgePosPaymentPreparedAuthorityClaimKindV2 Kind,
    HybridEdgePosPaymentPreparedAuthorityV2? Authority)
{
    /// <summary>
    /// The only factory that pairs the Acquired kind with an authority instance.
    /// </summary>
    internal static HybridEdgePosPaymentPreparedAuthorityClaimResultV2 Acquired(
        HybridEdgePosPaymentPreparedAuthorityV2 authority)
        => new(HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Acquired, authority);

    /// <summary>
    /// Rejected results always carry a null Authority. Callers must check Kind for Acquired before
    /// reading Authority, and passing Acquired here would yield an acquired result with no
    /// authority.
    /// </summary>
    internal static HybridEdgePosPaymentPreparedAuthorityClaimResultV2 Rejected(
        HybridEdgePosPaymentPreparedAuthorityClaimKindV2 kind)
        => new(kind, null);
}
