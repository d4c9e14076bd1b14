/*
 * Holds the binding fields a device sends when it asks for register-open authority, and checks
 * them with HasBoundedShape instead of throwing. ToString hides the binding values and the lease
 * token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record FullOfflineRegisterOpenAuthorityRequestV1(
    int ContractVersion,
    Guid CloudBridgeDeviceId,
    string NodeId,
    string LocalDeviceId,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    Guid SourceLifecycleLeaseId,
    Guid RegisterStableSyncId,
    long ReservedRegisterEpoch,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256,
    string PrincipalLeaseToken,
    Guid? ManagedLanSessionId = null)
{
    public const int CurrentContractVersion = 1;
    public const int MaximumPrincipalLeaseLength = 8 * 1024;

    /// <summary>
    /// Init-only and outside the positional parameters; HasBoundedShape does not check it.
    /// </summary>
    public bool SupportsBusinessWideCashShiftOpenGuard { get; init; }

    /// <summary>
    /// ReservedRegisterEpoch must lie in 1 to long.MaxValue - 1, DeviceSessionRevision may be 0 but
    /// RuntimePolicyRevision must be at least 1, and ManagedLanSessionId may be absent but, if
    /// present, not empty.
    /// </summary>
    public bool HasBoundedShape()
        => ContractVersion == CurrentContractVersion &&
           CloudBridgeDeviceId != Guid.Empty &&
           SourceLifecycleLeaseId != Guid.Empty &&
           RegisterStableSyncId != Guid.Empty &&
           ReservedRegisterEpoch > 0 &&
           ReservedRegisterEpoch < long.MaxValue &&
           DeviceSessionRevision >= 0 &&
           RuntimePolicyRevision > 0 &&
           IsIdentity(NodeId) &&
           IsIdentity(LocalDeviceId) &&
           IsIdentity(FullOfflineProfileId) &&
           IsSha256(FullOfflineProfileTupleSha256) &&
           PrincipalLeaseToken is not null &&
           PrincipalLeaseToken.Length is > 0 and <= MaximumPrincipalLeaseLength &&
           string.Equals(
               PrincipalLeaseToken,
               PrincipalLeaseToken.Trim(),
               StringComparison.Ordinal) &&
           !PrincipalLeaseToken.Any(char.IsControl) &&
           (!ManagedLanSessionId.HasValue || ManagedLanSessionId.Value != Guid.Empty);

    /// <summary>
    /// Identities are 1 to 128 characters with no whitespace or control characters anywhere, so
    /// "node 1" fails.
    /// </summary>
    private static bool IsIdentity(string value)
        => value is { Length: > 0 and <= 128 } &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           !value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character));

    /// <summary>
    /// Exactly 64 lowercase hex digits; a hash written with 'A' to 'F' fails.
    /// </summary>
    private static bool IsSha256(string value)
        => value is { Length: 64 } &&
           value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    public override string ToString()
        => $"{nameof(FullOfflineRegisterOpenAuthorityRequestV1)} {{ " +
           $"ContractVersion = {ContractVersion}, Binding = [REDACTED], " +
           $"ManagedLanSession = {(ManagedLanSessionId.HasValue ? "Present" : "Absent")}, " +
           "PrincipalLeaseToken = [REDACTED] }";
}
