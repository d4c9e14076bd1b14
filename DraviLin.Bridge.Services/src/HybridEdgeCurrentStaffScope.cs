using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The staff members that are CURRENT, in the key space of Contracts
/// <c>EdgeUserScopeV1</c>: <c>UserScopeSha256</c> + <c>RoleVersion</c>, built with
/// <c>EdgeUserScopeV1.ComputeSha256</c>.
/// </summary>
internal sealed record HybridEdgeCurrentStaffSnapshot(
    IReadOnlySet<string> Current,
    // Null = no paired-lease source available this time.
    IReadOnlySet<string>? Paired);

internal static class HybridEdgeCurrentStaffScopes
{
    // A bundle type is retained for a stale-but-present staff set ONLY while it is
    // one of these; an unknown type is not retained.
    internal static readonly IReadOnlyList<string> RetainedBundleTypes =
    [
        "pos-bootstrap-v1",
        "pos-catalog-v1",
        "pos-identity-settings-read-v1",
        "pos-floor-screen-read-v1",
        "pos-customer-read-v1",
        "pos-payments-read-v1",
        "pos-payment-state-read-v1",
        "pos-cash-read-v1",
        "pos-printer-settings-read-v1",
        "pos-stock-recipe-read-v1",
        "pos-floor-v3",
        "pos-floor-v2",
    ];
    /// <summary>
    /// Ordinal comparison, so matching is exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> RetainedBundleTypeSet = new(RetainedBundleTypes, StringComparer.Ordinal);

    /// <summary>
    /// A null type returns false rather than reaching the set lookup.
    /// </summary>
    internal static bool IsRetainedBundleType(string bundleType)
        => bundleType is not null && RetainedBundleTypeSet.Contains(bundleType);

    /// <summary>
    /// Invariant culture keeps the number's digits the same on every machine, e.g. "&lt;sha&gt;:3".
    /// </summary>
    internal static string ScopeKey(string userScopeSha256, int roleVersion)
        => userScopeSha256 + ":" + roleVersion.ToString(CultureInfo.InvariantCulture);

    // (userId, roleVersion) pairs -> <EdgeUserScopeV1.ComputeSha256>:<roleVersion>.
    // Any malformed user id drops ONLY that member, never the whole snapshot.
    internal static IReadOnlySet<string>? ToScopeKeys(IReadOnlyCollection<(string UserId, int RoleVersion)>? staff)
    {
        if (staff is null || staff.Count == 0)
        {
            // Null, not an empty set, so callers can tell "no staff data" apart from a known empty
            // list. ReadSnapshotAsync depends on this to give up.
            return null;
        }

        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in staff)
        {
            // Role versions must be positive and ids must be non-empty GUIDs, which matches the
            // lease filter in ReadSnapshotAsync.
            if (member.RoleVersion <= 0 || !Guid.TryParse(member.UserId, out var userId) || userId == Guid.Empty)
            {
                continue; // a malformed member is its own bug — never a snapshot-wide verdict
            }

            keys.Add(ScopeKey(EdgeUserScopeV1.ComputeSha256(userId), member.RoleVersion));
        }

        // If every member was malformed, the result is null, the same as empty input.
        return keys.Count == 0 ? null : keys;
    }

    /// <summary>
    /// <c>null</c> when the current staff set is unavailable (no store, an unconfigured
    /// business or node, or no usable staff member). An unreadable store throws here.
    /// </summary>
    internal static async Task<HybridEdgeCurrentStaffSnapshot?> ReadSnapshotAsync(
        HybridEdgeOfflineUserVerifierStore? store,
        ConfigurationService configurationService,
        Func<CancellationToken, Task<IReadOnlyList<LocalNodeDeviceLeaseValidationResult>>>? readPairedLeases,
        CancellationToken cancellationToken)
    {
        // Passes true so an unreadable store throws here rather than reading as unavailable.
        var current = await ReadAsync(store, configurationService, cancellationToken, true)
            .ConfigureAwait(false);
        if (current is null)
        {
            // Without a current set there is no snapshot, and paired leases are never read.
            return null;
        }

        IReadOnlySet<string>? paired = null;
        if (readPairedLeases is not null)
        {
            // Only the valid leases with a user and a positive role version count.
            var leases = await readPairedLeases(cancellationToken).ConfigureAwait(false);
            var pairedStaff = leases
                .Where(lease => lease.IsValid && lease.UserId is not null && lease.RoleVersion is > 0)
                .Select(lease => (UserId: lease.UserId!, RoleVersion: lease.RoleVersion!.Value))
                .ToArray();
            // An available source with no paired staff yields an empty set, not a
            // missing source.
            paired = ToScopeKeys(pairedStaff) ?? new HashSet<string>(StringComparer.Ordinal);
        }

        return new HybridEdgeCurrentStaffSnapshot(current, paired);
    }

    internal static async Task<IReadOnlySet<string>?> ReadAsync(
        HybridEdgeOfflineUserVerifierStore? store,
        ConfigurationService configurationService,
        CancellationToken cancellationToken,
        bool throwWhenUnavailable = false)
    {
        if (store is null)
        {
            return null;
        }

        var configuration = configurationService.GetConfiguration();
        var businessId = configuration.BusinessId ?? 0;
        var nodeId = configuration.LocalNode?.NodeId ?? string.Empty;
        // A missing BusinessId becomes 0 and a missing node becomes an empty string, and either
        // one reads as unconfigured.
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId))
        {
            return null;
        }

        try
        {
            // A store with no usable staff also yields null here, the same as an unconfigured
            // business or node.
            return ToScopeKeys(await store
                .ReadCurrentStaffRoleVersionsAsync(businessId, nodeId, cancellationToken)
                .ConfigureAwait(false));
        }
        catch (HybridEdgeOfflineUserStoreUnavailableException) when (!throwWhenUnavailable)
        {
            // Unless the caller asked to know, an unreadable store reads as unavailable.
            return null;
        }
    }
}
