/*
 * Holds a request made of device, node, revision and fencing values plus a principal lease token.
 * HasBoundedShape accepts only contract version 2 with every field in range and free of padding or
 * control characters.
 */
namespace DraviLin.Edge.Contracts.Transport;

public sealed record FullOfflineShiftAuthorityRequestV1(
    int ContractVersion,
    Guid CloudBridgeDeviceId,
    string NodeId,
    string LocalDeviceId,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    long ExpectedLeaderFencingEpoch,
    string PrincipalLeaseToken,
    Guid? ManagedLanSessionId = null)
{
    public const int LegacyContractVersion = 1;

    public const int CurrentContractVersion = 2;

    public const int MaximumPrincipalLeaseLength = 8192;

    /// <summary>
    /// HasBoundedShape does not check this value, and ToString leaves it out.
    /// </summary>
    public string? FullOfflineProfileTupleSha256 { get; init; }

    /// <summary>
    /// The epoch cap is 2^53−1, the largest integer a double holds exactly. LocalDeviceId must
    /// already equal its normalized form. A null ManagedLanSessionId passes; only an explicit
    /// Guid.Empty fails.
    /// </summary>
    public bool HasBoundedShape() =>
        ContractVersion is CurrentContractVersion &&
        CloudBridgeDeviceId != Guid.Empty &&
        DeviceSessionRevision >= 0 &&
        RuntimePolicyRevision > 0 &&
        ExpectedLeaderFencingEpoch > 0 &&
        ExpectedLeaderFencingEpoch <= 9_007_199_254_740_991L &&
        IsIdentity(NodeId) &&
        HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
            LocalDeviceId,
            out var localDeviceId) &&
        string.Equals(LocalDeviceId, localDeviceId, StringComparison.Ordinal) &&
        PrincipalLeaseToken is { Length: > 0 } leaseToken &&
        leaseToken.Length <= MaximumPrincipalLeaseLength &&
        string.Equals(
            PrincipalLeaseToken,
            PrincipalLeaseToken.Trim(),
            StringComparison.Ordinal) &&
        !PrincipalLeaseToken.Any(char.IsControl) &&
        ManagedLanSessionId != Guid.Empty;

    /// <summary>
    /// Replaces the record's generated ToString, so ids and the lease token are never printed.
    /// </summary>
    public override string ToString()
    {
        return
            "FullOfflineShiftAuthorityRequestV1 { " +
            $"ContractVersion = {ContractVersion}, " +
            $"ExpectedLeaderFencingEpoch = {ExpectedLeaderFencingEpoch}, " +
            $"ManagedLanSession = {(ManagedLanSessionId.HasValue ? "Present" : "Absent")}, " +
            "Scope = [REDACTED], " +
            "PrincipalLeaseToken = [REDACTED] }";
    }

    /// <summary>
    /// Accepts 1 to 128 characters with no whitespace or control character anywhere.
    /// </summary>
    private static bool IsIdentity(string? value)
    {
        return value is { Length: > 0 and <= 128 } &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               !value.Any(static character =>
                   char.IsWhiteSpace(character) || char.IsControl(character));
    }
}
