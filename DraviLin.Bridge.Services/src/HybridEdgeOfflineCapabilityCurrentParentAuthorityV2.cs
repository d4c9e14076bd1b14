/*
 * Holds a scope (business id, optional branch id, device id) and an authority (id, epoch, SHA-256
 * digest, contract version, expiry) as an immutable record with init-only properties. ToString
 * prints fixed [REDACTED] markers, so logging or interpolating an instance shows none of its
 * values.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineCapabilityCurrentParentAuthorityV2
{
    /// <summary>
    /// Parameter names match the property names, so each assignment needs this. to reach the
    /// property. Nothing is validated, so a null digest is stored as given.
    /// </summary>
    public HybridEdgeOfflineCapabilityCurrentParentAuthorityV2(
        int BusinessId,
        int? BranchId,
        Guid CloudBridgeDeviceId,
        Guid AuthorityId,
        long AuthorityEpoch,
        string AuthorityDigestSha256,
        int AuthorityContractVersion,
        DateTimeOffset ExpiresAtUtc)
    {
        this.BusinessId = BusinessId;
        this.BranchId = BranchId;
        this.CloudBridgeDeviceId = CloudBridgeDeviceId;
        this.AuthorityId = AuthorityId;
        this.AuthorityEpoch = AuthorityEpoch;
        this.AuthorityDigestSha256 = AuthorityDigestSha256;
        this.AuthorityContractVersion = AuthorityContractVersion;
        this.ExpiresAtUtc = ExpiresAtUtc;
    }

    public int BusinessId { get; init; }

    public int? BranchId { get; init; }

    public Guid CloudBridgeDeviceId { get; init; }

    public Guid AuthorityId { get; init; }

    public long AuthorityEpoch { get; init; }

    public string AuthorityDigestSha256 { get; init; }

    public int AuthorityContractVersion { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would list every property. Equality still
    /// compares all eight properties.
    /// </summary>
    public override string ToString()
    {
        return "HybridEdgeOfflineCapabilityCurrentParentAuthorityV2"
            + " { Authority = [REDACTED], Scope = [REDACTED] }";
    }

    /// <summary>
    /// The record is declared with a body rather than positional parameters, so no Deconstruct is
    /// generated. This one is written out, and its out order matches the constructor.
    /// </summary>
    public void Deconstruct(
        out int BusinessId,
        out int? BranchId,
        out Guid CloudBridgeDeviceId,
        out Guid AuthorityId,
        out long AuthorityEpoch,
        out string AuthorityDigestSha256,
        out int AuthorityContractVersion,
        out DateTimeOffset ExpiresAtUtc)
    {
        BusinessId = this.BusinessId;
        BranchId = this.BranchId;
        CloudBridgeDeviceId = this.CloudBridgeDeviceId;
        AuthorityId = this.AuthorityId;
        AuthorityEpoch = this.AuthorityEpoch;
        AuthorityDigestSha256 = this.AuthorityDigestSha256;
        AuthorityContractVersion = this.AuthorityContractVersion;
        ExpiresAtUtc = this.ExpiresAtUtc;
    }
}
