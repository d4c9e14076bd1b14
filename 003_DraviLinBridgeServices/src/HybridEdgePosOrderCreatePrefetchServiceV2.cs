using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Rules the order-create preparation shares with the host: which leases can prepare, which signed
/// bundles an order needs, and how long prepared inputs stay usable.
/// </summary>
internal static class HybridEdgePosOrderCreatePrefetchServiceV2
{
    /// <summary>
    /// A local-first command must still have this much capability time left when it starts.
    /// </summary>
    internal static readonly TimeSpan LocalFirstCommandStartSafetyWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The signed bundles an order is built from: the bootstrap, the menu, the floor and the stock
    /// list.
    /// </summary>
    internal static readonly IReadOnlyList<string> OrderCreateInputBundleTypes =
    [
        "pos-bootstrap-v1",
        "pos-catalog-v1",
        "pos-floor-v3",
        "pos-inventory-authority-v1",
    ];

    /// <summary>
    /// Only a valid, undenied lease with a business, node, device and user can prepare orders.
    /// </summary>
    internal static bool CanPrepareOrderCreate(LocalNodeDeviceLeaseValidationResult? lease)
        => lease is { IsValid: true, BusinessId: > 0, PrincipalLeaseDenyReason: null }
           && !string.IsNullOrWhiteSpace(lease.NodeId)
           && !string.IsNullOrWhiteSpace(lease.DeviceId)
           && !string.IsNullOrWhiteSpace(lease.UserId);

    internal static bool CanPrepareInventoryStock(LocalNodeDeviceLeaseValidationResult? lease)
        => CanPrepareOrderCreate(lease) && HasRolePermission(lease!, "CanAdjustInventory");

    /// <summary>
    /// A courier sees deliveries without managing them.
    /// </summary>
    internal static bool UsesDeliveryCourierLease(LocalNodeDeviceLeaseValidationResult? lease)
        => lease is { IsValid: true }
           && HasRolePermission(lease, "CanViewDelivery")
           && !HasRolePermission(lease, "CanManageDelivery");

    /// <summary>
    /// Succeeds only when every bundle type has an available, verified copy valid for the request;
    /// the result is the earliest stale-until time among them.
    /// </summary>
    internal static bool TryResolveOfflineReadyBundleExpiry(
        IReadOnlyList<string> bundleTypes,
        IReadOnlyList<HybridEdgeBundleAcquisitionResult> results,
        HybridEdgeBundleAcquisitionRequest request,
        out DateTimeOffset expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(bundleTypes);
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(request);
        expiresAtUtc = default;
        if (bundleTypes.Count == 0 || bundleTypes.Count != results.Count)
        {
            return false;
        }

        DateTimeOffset? earliest = null;
        for (var index = 0; index < bundleTypes.Count; index++)
        {
            var result = results[index];
            if (!request.IsValidForBundleType(bundleTypes[index]) ||
                result is not { IsAvailable: true } ||
                result.VerifiedEnvelope?.Manifest is not { } manifest)
            {
                return false;
            }

            if (earliest is null || manifest.StaleUntilUtc < earliest)
            {
                earliest = manifest.StaleUntilUtc;
            }
        }

        expiresAtUtc = earliest!.Value;
        return true;
    }

    private static bool HasRolePermission(LocalNodeDeviceLeaseValidationResult lease, string permission)
    {
        if (lease.RoleSnapshotJson is null ||
            lease.PermissionsHash is null ||
            lease.UserId is null ||
            !LocalNodeRoleSnapshotIntegrity.TryValidate(
                lease.RoleSnapshotJson,
                lease.PermissionsHash,
                lease.BusinessId,
                lease.UserId,
                lease.RoleVersion,
                out var snapshot) ||
            snapshot is null)
        {
            return false;
        }

        if (IsTrue(snapshot["isBusinessOwner"]) || IsTrue(snapshot["IsBusinessOwner"]))
        {
            return true;
        }

        return snapshot["permissions"] switch
        {
            JsonArray names => names.Any(node =>
                node is JsonValue value && value.TryGetValue<string>(out var name) &&
                string.Equals(name, permission, StringComparison.Ordinal)),
            JsonObject flags => flags.TryGetPropertyValue(permission, out var flag) && IsTrue(flag),
            _ => false,
        };
    }

    private static bool IsTrue(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}
