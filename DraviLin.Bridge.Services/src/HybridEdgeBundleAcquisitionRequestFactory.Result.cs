/*
 * Carries the outcome of building an acquisition request: either a created result holding a
 * binding that pairs the request with its resolved identity, lease expiry and offline-write
 * settings, or a rejection whose reason must be on the factory's allowlist. Both types override
 * ToString so that identities and the request itself are never printed.
 */
using System;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Authority binding for one hybrid-edge bundle acquisition request.
/// </summary>
internal sealed record HybridEdgeBundleAcquisitionAuthorityBinding(
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    DateTimeOffset PrincipalLeaseExpiresAtUtc,
    HybridEdgeBundleAcquisitionRequest AcquisitionRequest,
    string OfflineWriteProfileId = "",
    string OfflineWriteCommandContractSetSha256 = "",
    System.Collections.Immutable.ImmutableArray<string> OfflineWriteCommandTypes = default,
    HybridEdgeManagedLanAuthorizationExpectation? ManagedLanExpectation = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise list every member, including
    /// the node, device and user ids.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeBundleAcquisitionAuthorityBinding)} {{ " +
        $"BusinessId = {BusinessId}, BranchId = {BranchId}, " +
        $"RoleVersion = {RoleVersion}, Authority = [PROTECTED], " +
        $"AcquisitionRequest = [PROTECTED] }}";
}

internal sealed class HybridEdgeBundleAcquisitionRequestFactoryResult
{
    /// <summary>
    /// Private, so results are made only through Created and Rejected: a created result always has
    /// a binding and the factory's CreatedReason, and a rejected one never has a binding.
    /// </summary>
    private HybridEdgeBundleAcquisitionRequestFactoryResult(
        bool isCreated,
        string reason,
        HybridEdgeBundleAcquisitionAuthorityBinding? binding)
    {
        IsCreated = isCreated;
        Reason = reason;
        Binding = binding;
    }

    internal bool IsCreated { get; }

    internal string Reason { get; }

    internal HybridEdgeBundleAcquisitionAuthorityBinding? Binding { get; }

    internal static HybridEdgeBundleAcquisitionRequestFactoryResult Created(
        HybridEdgeBundleAcquisitionAuthorityBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return new HybridEdgeBundleAcquisitionRequestFactoryResult(
            isCreated: true,
            HybridEdgeBundleAcquisitionRequestFactory.CreatedReason,
            binding);
    }

    internal static HybridEdgeBundleAcquisitionRequestFactoryResult Rejected(string reason)
    {
        // An unlisted reason throws ArgumentOutOfRangeException instead of producing a result, so
        // only allowlisted strings can ever appear in Reason.
        if (!HybridEdgeBundleAcquisitionRequestFactory.IsAllowlistedFailureReason(reason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The hybrid-edge bundle acquisition request rejection reason is not allowlisted.");
        }

        return new HybridEdgeBundleAcquisitionRequestFactoryResult(
            isCreated: false,
            reason,
            null);
    }

    /// <summary>
    /// Reason is printed because only allowlisted strings reach it, while the binding is always
    /// masked.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeBundleAcquisitionRequestFactoryResult)} {{ " +
        $"IsCreated = {IsCreated}, Reason = {Reason}, " +
        $"Binding = [PROTECTED] }}";
}
