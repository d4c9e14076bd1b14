/*
 * Holds the scope, credentials and optional read targets for one hybrid-edge bundle request as a
 * read-only value, and decides for each bundle type whether the request may be used. Every
 * constructor ends in the first one, which trims and normalizes inputs but rejects only a bad
 * timestamp; everything else is judged later by IsValidForBundleType. The rebuilding With methods
 * choose the constructor that matches the request's shape, either a branch-or-none request or a
 * managed-LAN session request. Because constructors start SuppressesTerminalLeaseSignal at false,
 * CarryTerminalLeaseSignal copies it onto rebuilt copies, while MemberwiseClone-based copies keep
 * it as is.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bounded request for a hybrid-edge bundle. Only bundle types in the request's
/// allowlist are valid for acquisition.
/// </summary>
/// <remarks>
/// <see cref="ManagedLanSessionId"/> is only set through the dedicated
/// managed-LAN constructor, which leaves the branch unset.
/// </remarks>
internal sealed class HybridEdgeBundleAcquisitionRequest
{
    /// <summary>
    /// Upper bounds passed to HasSafeCredentialFormat: 256 characters for DeviceToken and 8192 for
    /// PrincipalLease, checked in IsValidForBundleType and, for a rotated lease, in
    /// WithPrincipalLease.
    /// </summary>
    internal const int MaximumDeviceTokenLength = 256;
    internal const int MaximumPrincipalLeaseLength = 8192;

    /// <summary>
    /// Matches exactly 64 lowercase hexadecimal characters, the text form of a SHA-256 digest, so
    /// an uppercase digest fails; NonBacktracking keeps matching time linear in the input length.
    /// </summary>
    private static readonly Regex UserScopePattern = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <param name="trustedRequestUtc">
    /// Optional request timestamp. A default value or one with a non-zero
    /// offset is rejected.
    /// </param>
    internal HybridEdgeBundleAcquisitionRequest(
        long businessId,
        long? branchId,
        string userScopeSha256,
        int roleVersion,
        string localDeviceId,
        string deviceToken,
        string principalLease,
        IReadOnlySet<string> allowedBundleTypes,
        string? nodeId,
        Guid? userId,
        HybridEdgeBundleShiftReadAuthorizationV1? shiftReadAuthorization,
        DateTimeOffset? trustedRequestUtc = null,
        HybridEdgePosFloorV3TargetedOrderReadRequest? posFloorV3TargetedOrder = null,
        string? inventoryReconciliationOperationId = null)
    {
        // Malformed values are stored rather than rejected and show up only as false from
        // IsValidForBundleType; ManagedLanSessionId is null here, and the managed-LAN constructor
        // assigns it after this body returns.
        BusinessId = businessId;
        BranchId = branchId;
        // Null becomes empty and surrounding whitespace is dropped, so " abc " is stored as "abc";
        // DeviceToken and PrincipalLease are handled the same way.
        UserScopeSha256 = userScopeSha256?.Trim() ?? string.Empty;
        RoleVersion = roleVersion;
        // LocalDeviceId is not trimmed: IsValidForBundleType requires it to equal its own
        // normalized form, so any value that normalization would change makes the request invalid
        // instead of being rewritten here.
        LocalDeviceId = localDeviceId ?? string.Empty;
        DeviceToken = deviceToken?.Trim() ?? string.Empty;
        PrincipalLease = principalLease?.Trim() ?? string.Empty;
        ManagedLanSessionId = null;
        // Blank node ids collapse to null, so readers only need to test NodeId for null.
        NodeId = string.IsNullOrWhiteSpace(nodeId) ? null : nodeId.Trim();
        // Guid.Empty is treated as no user and stored as null.
        UserId = userId is { } userIdentity && userIdentity != Guid.Empty ? userIdentity : null;
        TrustedRequestUtc = NormalizeTrustedRequestUtc(trustedRequestUtc);
        ShiftReadAuthorization = shiftReadAuthorization;
        PosFloorV3TargetedOrder = posFloorV3TargetedOrder;
        InventoryReconciliationOperationId = inventoryReconciliationOperationId;
        // The set is copied with ordinal comparison whatever the caller's comparer was, so later
        // changes to the caller's set do not reach this request and "POS-FLOOR-V3" does not match
        // "pos-floor-v3"; a null set becomes empty, which makes every bundle type invalid.
        AllowedBundleTypes = allowedBundleTypes is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(allowedBundleTypes, StringComparer.Ordinal);
    }

    /// <summary>
    /// The chained constructor runs first, so its timestamp check can throw before the session id
    /// is checked; the branch is always passed as null.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest(
        long businessId,
        string userScopeSha256,
        int roleVersion,
        string localDeviceId,
        string deviceToken,
        string principalLease,
        Guid managedLanSessionId,
        IReadOnlySet<string> allowedBundleTypes,
        string? nodeId,
        Guid? userId,
        HybridEdgeBundleShiftReadAuthorizationV1? shiftReadAuthorization,
        DateTimeOffset? trustedRequestUtc = null,
        HybridEdgePosFloorV3TargetedOrderReadRequest? posFloorV3TargetedOrder = null,
        string? inventoryReconciliationOperationId = null)
        : this(
            businessId,
            branchId: null,
            userScopeSha256,
            roleVersion,
            localDeviceId,
            deviceToken,
            principalLease,
            allowedBundleTypes,
            nodeId,
            userId,
            shiftReadAuthorization,
            trustedRequestUtc,
            posFloorV3TargetedOrder,
            inventoryReconciliationOperationId)
    {
        if (managedLanSessionId == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(managedLanSessionId));
        }

        ManagedLanSessionId = managedLanSessionId;
    }

    /// <summary>
    /// Returns a copy that carries the given shift read authority and leaves this request
    /// unchanged; the copy must pass IsValidForBundleType for the authority's own bundle type, a
    /// check that also calls the authority's MatchesRequest with the copy.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest WithShiftReadAuthorization(
        HybridEdgeBundleShiftReadAuthorizationV1 authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // Choosing the constructor by ManagedLanSessionId keeps the copy's shape: a managed-LAN
        // request stays bound to its session with no branch, and any other request keeps its
        // BranchId.
        var copy = ManagedLanSessionId is { } managedLanSessionId
            ? new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                PrincipalLease,
                managedLanSessionId,
                AllowedBundleTypes,
                NodeId,
                UserId,
                authorization,
                TrustedRequestUtc,
                PosFloorV3TargetedOrder,
                InventoryReconciliationOperationId)
            : new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                BranchId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                PrincipalLease,
                AllowedBundleTypes,
                NodeId,
                UserId,
                authorization,
                TrustedRequestUtc,
                PosFloorV3TargetedOrder,
                InventoryReconciliationOperationId);
        if (!copy.IsValidForBundleType(authorization.BundleType))
        {
            throw new ArgumentException(
                "The shift read authority does not match this acquisition request.",
                nameof(authorization));
        }

        // The constructor reset SuppressesTerminalLeaseSignal to false, so the source's flag is
        // copied onto the result.
        return CarryTerminalLeaseSignal(copy);
    }

    /// <summary>
    /// The raw argument is checked before the constructor trims it, so a lease with leading or
    /// trailing spaces fails here because a space is not an allowed character.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest WithPrincipalLease(string principalLease)
    {
        if (!HasSafeCredentialFormat(principalLease, MaximumPrincipalLeaseLength))
        {
            throw new ArgumentException("The rotated principal lease is invalid.", nameof(principalLease));
        }

        var copy = ManagedLanSessionId is { } managedLanSessionId
            ? new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                principalLease,
                managedLanSessionId,
                AllowedBundleTypes,
                NodeId,
                UserId,
                ShiftReadAuthorization,
                TrustedRequestUtc,
                PosFloorV3TargetedOrder,
                InventoryReconciliationOperationId)
            : new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                BranchId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                principalLease,
                AllowedBundleTypes,
                NodeId,
                UserId,
                ShiftReadAuthorization,
                TrustedRequestUtc,
                PosFloorV3TargetedOrder,
                InventoryReconciliationOperationId);
        return CarryTerminalLeaseSignal(copy);
    }

    /// <summary>
    /// NormalizeTrustedRequestUtc runs inside the constructor, so a default value or a non-zero
    /// offset such as +02:00 throws ArgumentOutOfRangeException from this call.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest WithTrustedRequestUtc(DateTimeOffset trustedRequestUtc)
    {
        var copy = ManagedLanSessionId is { } managedLanSessionId
            ? new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                PrincipalLease,
                managedLanSessionId,
                AllowedBundleTypes,
                NodeId,
                UserId,
                ShiftReadAuthorization,
                trustedRequestUtc,
                PosFloorV3TargetedOrder,
                InventoryReconciliationOperationId)
            : new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                BranchId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                PrincipalLease,
                AllowedBundleTypes,
                NodeId,
                UserId,
                ShiftReadAuthorization,
                trustedRequestUtc,
                PosFloorV3TargetedOrder,
                InventoryReconciliationOperationId);
        return CarryTerminalLeaseSignal(copy);
    }

    internal HybridEdgeBundleAcquisitionRequest WithPosFloorV3TargetedOrder(
        string orderStableSyncId,
        long expectedOrderVersion)
    {
        // The targeted read is built before any copy exists, so an exception from Create leaves
        // this request untouched; whether the target suits a bundle type is decided later by
        // IsValidForBundleType, which requires pos-floor-v3 and IsCanonical.
        var targeted = HybridEdgePosFloorV3TargetedOrderReadRequest.Create(
            orderStableSyncId,
            expectedOrderVersion);

        return ManagedLanSessionId is { } managedLanSessionId
            ? new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                PrincipalLease,
                managedLanSessionId,
                AllowedBundleTypes,
                NodeId,
                UserId,
                ShiftReadAuthorization,
                TrustedRequestUtc,
                targeted)
            : new HybridEdgeBundleAcquisitionRequest(
                BusinessId,
                BranchId,
                UserScopeSha256,
                RoleVersion,
                LocalDeviceId,
                DeviceToken,
                PrincipalLease,
                AllowedBundleTypes,
                NodeId,
                UserId,
                ShiftReadAuthorization,
                TrustedRequestUtc,
                targeted);
    }

    /// <summary>
    /// Null means no timestamp. A value is kept only with a zero offset and a non-default instant:
    /// 12:00+00:00 is accepted, while the same instant written as 14:00+02:00 is rejected even
    /// though both describe the same moment.
    /// </summary>
    private static DateTimeOffset? NormalizeTrustedRequestUtc(DateTimeOffset? trustedRequestUtc)
    {
        if (trustedRequestUtc is null)
        {
            return null;
        }

        if (trustedRequestUtc.Value == default ||
            trustedRequestUtc.Value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(trustedRequestUtc));
        }

        return trustedRequestUtc.Value;
    }

    /// <summary>
    /// Overload for a plain request with no node, user or shift read authority; the other optional
    /// values take their defaults.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest(
        long businessId,
        long? branchId,
        string userScopeSha256,
        int roleVersion,
        string localDeviceId,
        string deviceToken,
        string principalLease,
        IReadOnlySet<string> allowedBundleTypes)
        : this(
            businessId,
            branchId,
            userScopeSha256,
            roleVersion,
            localDeviceId,
            deviceToken,
            principalLease,
            allowedBundleTypes,
            nodeId: null,
            userId: null,
            shiftReadAuthorization: null)
    {
    }

    /// <summary>
    /// Managed-LAN counterpart of the overload above, routed through the constructor that checks
    /// the session id.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest(
        long businessId,
        string userScopeSha256,
        int roleVersion,
        string localDeviceId,
        string deviceToken,
        string principalLease,
        Guid managedLanSessionId,
        IReadOnlySet<string> allowedBundleTypes)
        : this(
            businessId,
            userScopeSha256,
            roleVersion,
            localDeviceId,
            deviceToken,
            principalLease,
            managedLanSessionId,
            allowedBundleTypes,
            nodeId: null,
            userId: null,
            shiftReadAuthorization: null)
    {
    }

    internal long BusinessId { get; }

    internal long? BranchId { get; }

    internal string UserScopeSha256 { get; }

    internal int RoleVersion { get; }

    internal string LocalDeviceId { get; }

    internal string DeviceToken { get; }

    internal string PrincipalLease { get; }

    /// <summary>
    /// Null for requests built without a session; IsValidForBundleType still rejects Guid.Empty
    /// here, although the managed-LAN constructor already throws on it.
    /// </summary>
    internal Guid? ManagedLanSessionId { get; }

    internal string? NodeId { get; }

    internal Guid? UserId { get; }

    internal DateTimeOffset? TrustedRequestUtc { get; }

    internal HybridEdgeBundleShiftReadAuthorizationV1? ShiftReadAuthorization { get; }

    internal HybridEdgePosFloorV3TargetedOrderReadRequest? PosFloorV3TargetedOrder { get; }

    internal IReadOnlySet<string> AllowedBundleTypes { get; }

    /// <summary>
    /// The private setter exists so WithInventoryReconciliationOperation can set it on a clone; the
    /// constructor stores whatever value it is given.
    /// </summary>
    internal string? InventoryReconciliationOperationId { get; private set; }

    /// <summary>
    /// False after every constructor; only WithoutTerminalLeaseSignal sets it to true, and
    /// CarryTerminalLeaseSignal or a memberwise clone passes it on to copies.
    /// </summary>
    internal bool SuppressesTerminalLeaseSignal { get; private set; }

    internal HybridEdgeBundleAcquisitionRequest WithoutTerminalLeaseSignal()
    {
        // MemberwiseClone copies every property value, including the AllowedBundleTypes reference,
        // so the clone shares that set with the original and differs only in this flag.
        var copy = (HybridEdgeBundleAcquisitionRequest)MemberwiseClone();
        copy.SuppressesTerminalLeaseSignal = true;
        return copy;
    }

    private HybridEdgeBundleAcquisitionRequest CarryTerminalLeaseSignal(
        HybridEdgeBundleAcquisitionRequest copy)
    {
        copy.SuppressesTerminalLeaseSignal = SuppressesTerminalLeaseSignal;
        return copy;
    }

    /// <summary>
    /// Accepts only the hyphenated 36-character GUID form and rejects the all-zero GUID, so braces
    /// or 32 digits without hyphens throw ArgumentException; the stored id is the parsed value
    /// written out again in lowercase D form, so an uppercase input is stored in lowercase.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequest WithInventoryReconciliationOperation(
        string operationId)
    {
        if (!Guid.TryParseExact(operationId, "D", out var parsed) ||
            parsed == Guid.Empty)
        {
            throw new ArgumentException(
                "Inventory reconciliation operation is invalid.",
                nameof(operationId));
        }

        var copy = (HybridEdgeBundleAcquisitionRequest)MemberwiseClone();
        copy.InventoryReconciliationOperationId = parsed.ToString("D");
        return copy;
    }

    /// <summary>
    /// Returns true only when every structural check passes for this bundle type and, if a shift
    /// read authority is attached, that authority also accepts this request.
    /// </summary>
    internal bool IsValidForBundleType(string bundleType)
    {
        // Any request with a BranchId fails here, as does a bundle type with no size-limit entry
        // or one outside the allowlist; an inventory reconciliation operation restricts the
        // request to pos-inventory-order-lifecycle-catalog-v2, and a targeted order restricts it
        // to pos-floor-v3 with a canonical target.
        if (BusinessId <= 0 ||
            BranchId is not null ||
            !HybridEdgeBundleSizeLimits.TryGetMaximumEnvelopeBytes(bundleType, out _) ||
            !AllowedBundleTypes.Contains(bundleType) ||
            (InventoryReconciliationOperationId is not null &&
             bundleType != "pos-inventory-order-lifecycle-catalog-v2") ||
            RoleVersion <= 0 ||
            !UserScopePattern.IsMatch(UserScopeSha256) ||
            !DraviLin.Edge.Contracts.Transport.HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                LocalDeviceId,
                out var normalized) ||
            !string.Equals(LocalDeviceId, normalized, StringComparison.Ordinal) ||
            !HasSafeCredentialFormat(DeviceToken, MaximumDeviceTokenLength) ||
            !HasSafeCredentialFormat(PrincipalLease, MaximumPrincipalLeaseLength) ||
            ManagedLanSessionId == Guid.Empty ||
            (PosFloorV3TargetedOrder is not null &&
             (!string.Equals(
                 bundleType,
                 "pos-floor-v3",
                 StringComparison.Ordinal) ||
              !PosFloorV3TargetedOrder.IsCanonical)))
        {
            return false;
        }

        // Checked last, once the request itself is known to be well formed for this bundle type.
        return ShiftReadAuthorization is null ||
               ShiftReadAuthorization.MatchesRequest(this, bundleType);
    }

    /// <summary>
    /// Allows 1 to maximumLength characters drawn only from A-Z, a-z, 0-9 and the four marks - _ .
    /// ~ (the URI unreserved set); for example "lease_01.A~" passes, while "a b", "a=b" or a
    /// 257-character device token fails.
    /// </summary>
    internal static bool HasSafeCredentialFormat(string? value, int maximumLength)
    {
        // Null, empty or whitespace-only input fails before the length is checked.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            var isSafe = character is ((>= 'A' and <= 'Z') or
                                       (>= 'a' and <= 'z') or
                                       (>= '0' and <= '9') or
                                       '-' or '_' or '.' or '~');
            if (!isSafe)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Device id, token and lease are printed as [REDACTED] and the session and shift authority
    /// only as [BOUND] or [NONE]; NodeId, UserId, the timestamp and the read targets are left out
    /// entirely.
    /// </summary>
    public override string ToString()
    {
        return
            $"{nameof(HybridEdgeBundleAcquisitionRequest)} {{ " +
            $"BusinessId = {BusinessId}, BranchId = {BranchId}, " +
            $"UserScopeSha256 = {UserScopeSha256}, " +
            $"RoleVersion = {RoleVersion}, LocalDeviceId = [REDACTED], " +
            $"DeviceToken = [REDACTED], PrincipalLease = [REDACTED], " +
            $"ManagedLanSessionId = {(ManagedLanSessionId is not null ? "[BOUND]" : "[NONE]")}, " +
            $"ShiftReadAuthorization = {(ShiftReadAuthorization is null ? "[NONE]" : "[BOUND]")} }}";
    }
}
