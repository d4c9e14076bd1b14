using System;
using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries the already-delivered CloudBridge device/private-binding
/// identifiers the Cash Drawer Edge offline trust path needs to locate the
/// client-held Parent Principal Lease token for a logical device. The
/// reader must not fabricate a device id, request a replacement token, or
/// use a staff PIN.
/// </summary>
internal sealed record HybridEdgePrincipalLeaseLocatorExpectation(
    Guid CloudBridgeDeviceId,
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    Guid UserId,
    int RoleVersion,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Verified, LAN-safe Principal Lease locator metadata. It intentionally
/// carries no raw token, token hash, bearer key, signing key, MAC, or profile
/// material from the edge trust metadata id. It also intentionally does not
/// carry apiBaseUrl or any remote cloud endpoint.
/// </summary>
internal sealed record HybridEdgePrincipalLeaseLocator(
    Guid ParentPrincipalLeaseId,
    Guid BridgeTokenId,
    Guid CloudBridgeDeviceId,
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    Guid UserId,
    int RoleVersion,
    IReadOnlySet<string> AllowedBundleTypes,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Record's synthesized ToString would print every positional member, including ids, node and
    /// device names and user id; this override keeps only BusinessId and RoleVersion so the locator
    /// can be logged.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePrincipalLeaseLocator)} {{ " +
           $"BusinessId = {BusinessId}, RoleVersion = {RoleVersion}, " +
           "Identity = [REDACTED] }";
}

/// <summary>
/// Result of Principal Lease locator verification. Rejections always carry
/// no locator.
/// </summary>
internal sealed class HybridEdgePrincipalLeaseLocatorResult
{
    /// <summary>
    /// Reason codes are stable strings compared by callers and written to logs, so renaming one
    /// changes observable output.
    /// </summary>
    internal const string LocatedReason = "edge_principal_lease_locator_read";
    internal const string InvalidRequestReason = "edge_principal_lease_locator_request_invalid";
    internal const string MalformedReason = "edge_principal_lease_locator_malformed";
    internal const string BindingMismatchReason = "edge_principal_lease_locator_binding_mismatch";
    internal const string ScopeDeniedReason = "edge_principal_lease_locator_scope_denied";

    /// <summary>
    /// Private so only Located and Rejected can build a result, which keeps IsLocated true exactly
    /// when a locator is present.
    /// </summary>
    private HybridEdgePrincipalLeaseLocatorResult(bool isLocated, string reason, HybridEdgePrincipalLeaseLocator? locator)
    {
        IsLocated = isLocated;
        Reason = reason;
        Locator = locator;
    }

    internal bool IsLocated { get; }
    internal string Reason { get; }
    internal HybridEdgePrincipalLeaseLocator? Locator { get; }

    internal static HybridEdgePrincipalLeaseLocatorResult Located(HybridEdgePrincipalLeaseLocator locator)
        => new(true, LocatedReason, locator);
    /// <summary>
    /// Any reason string is accepted, including LocatedReason; callers are expected to pass one of
    /// the rejection constants.
    /// </summary>
    internal static HybridEdgePrincipalLeaseLocatorResult Rejected(string reason)
        => new(false, reason, null);

    /// <summary>
    /// Overridden so logging a result never prints the locator's identity fields; the placeholder
    /// is printed even when Locator is null.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePrincipalLeaseLocatorResult)} {{ " +
           $"IsLocated = {IsLocated}, Reason = {Reason}, " +
           "Locator = [REDACTED] }";
}
