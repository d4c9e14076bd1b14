/*
 * Decides whether an acquisition binding can authorize a branch reconciliation: the binding must
 * be well formed, and its carried request must repeat the same business, branch, role version,
 * user, node, device and user scope digest.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The authority a branch reconciliation may run under: an acquisition binding whose principal,
/// node, device and user scope agree exactly with the request it carries.
/// </summary>
internal static class HybridEdgeBranchReconciliationAuthorizationBinding
{
    internal static bool IsExact(HybridEdgeBundleAcquisitionAuthorityBinding? binding)
    {
        // A null binding or request, a non-positive id, a blank node or device, or a user id that
        // is not hyphenated D form or is all zero each give false.
        if (binding?.AcquisitionRequest is not { } request
            || binding.BusinessId <= 0
            || binding.RoleVersion <= 0
            || string.IsNullOrWhiteSpace(binding.NodeId)
            || string.IsNullOrWhiteSpace(binding.DeviceId)
            || !Guid.TryParseExact(binding.UserId, "D", out var userId)
            || userId == Guid.Empty)
        {
            return false;
        }
        // Text compares ordinally, and a null BranchId matches only null. The scope digest is
        // recomputed from the parsed user id, and a LAN session id, when present, must not be
        // empty.
        return request.BusinessId == binding.BusinessId
            && request.BranchId == binding.BranchId
            && request.RoleVersion == binding.RoleVersion
            && request.UserId == userId
            && string.Equals(request.NodeId, binding.NodeId, StringComparison.Ordinal)
            && string.Equals(request.LocalDeviceId, binding.DeviceId, StringComparison.Ordinal)
            && string.Equals(binding.UserScopeSha256, EdgeUserScopeV1.ComputeSha256(userId), StringComparison.Ordinal)
            && string.Equals(request.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(request.PrincipalLease)
            && (request.ManagedLanSessionId is null || request.ManagedLanSessionId != Guid.Empty);
    }
}
