/*
 * Builds a validated cache key for an edge bundle from its type, business id, optional branch,
 * user-scope hash, role version and optional device id. The constructor trims the two required
 * strings, turns null into empty, and runs Validate, which throws at the first field out of
 * format. Record equality then compares every property, device id included, so keys differing only
 * in device are distinct.
 */
using System.Text.RegularExpressions;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

// Immutable cache identity. The same bundle type in a different
// business/branch/auth scope is not coalesced or reused.
internal sealed record LocalNodeEdgeBundleCacheKey
{
    /// <summary>
    /// Lowercase hyphen-separated words starting with a letter: pos-floor-v2 passes, while
    /// Pos-floor, pos--floor or a trailing hyphen fail.
    /// </summary>
    private static readonly Regex BundleTypePattern = new(
        "^[a-z][a-z0-9]*(?:-[a-z0-9]+)*$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, so an uppercase digest is rejected.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(
        "^[0-9a-f]{64}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal LocalNodeEdgeBundleCacheKey(
        string bundleType,
        long businessId,
        long? branchId,
        string userScopeSha256,
        int roleVersion,
        string? deviceId = null)
    {
        // A null or blank type becomes empty and then fails the pattern, so null input surfaces as
        // ArgumentException rather than NullReferenceException.
        BundleType = bundleType?.Trim() ?? string.Empty;
        BusinessId = businessId;
        BranchId = branchId;
        UserScopeSha256 = userScopeSha256?.Trim() ?? string.Empty;
        RoleVersion = roleVersion;
        // Not trimmed, so a device id with surrounding spaces stays as given and is later rejected
        // unless it already equals its normalized form.
        DeviceId = deviceId;
        Validate();
    }

    internal string BundleType { get; init; }
    internal long BusinessId { get; init; }
    internal long? BranchId { get; init; }
    internal string UserScopeSha256 { get; init; }
    internal int RoleVersion { get; init; }
    // Local POS device identity is part of exact proof/route equivalence. It stays
    // unavailable until the hub has authenticated that device for this request.
    internal string? DeviceId { get; init; }

    /// <summary>
    /// Internal rather than private, so a copy made with a with-expression, which skips this
    /// constructor, can be checked again by calling it.
    /// </summary>
    internal void Validate()
    {
        if (!BundleTypePattern.IsMatch(BundleType))
        {
            throw new ArgumentException(
                "Bundle type is not in the canonical contract format.",
                nameof(BundleType));
        }

        if (BusinessId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(BusinessId),
                "Business scope must be positive.");
        }

        // A null branch passes because the relational pattern does not match null; only 0 or a
        // negative value throws.
        if (BranchId is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(BranchId),
                "Branch scope must be positive when present.");
        }

        if (!Sha256Pattern.IsMatch(UserScopeSha256))
        {
            throw new ArgumentException(
                "User scope must be a lowercase SHA-256 value.",
                nameof(UserScopeSha256));
        }

        if (RoleVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(RoleVersion),
                "Role version must be positive.");
        }

        // Normalization must both succeed and leave the value unchanged under ordinal comparison,
        // so only already-canonical ids are kept.
        if (DeviceId is not null)
        {
            if (!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                    DeviceId,
                    out var normalized) ||
                !string.Equals(DeviceId, normalized, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Device scope must be a canonical local device identifier.",
                    nameof(DeviceId));
            }
        }
    }
}
