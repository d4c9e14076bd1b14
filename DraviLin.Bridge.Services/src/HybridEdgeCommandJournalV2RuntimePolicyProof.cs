using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// What the runtime policy decided for one append: the command and authority it was issued for,
/// whether the policy admits it, and the offline write profile in force.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2RuntimePolicyProof(
    string CommandType,
    int CommandContractVersion,
    string EngineVersion,
    string OperationId,
    int BusinessId,
    string NodeId,
    string DeviceId,
    string PermissionLeaseId,
    long FencingEpoch,
    bool IsAdmitted,
    string? OfflineWriteProfileId,
    string? OfflineWriteCommandContractSetSha256,
    ImmutableArray<string> OfflineWriteCommandTypes)
{
    /// <summary>
    /// The proof belongs to the request only when it names the same command contract, operation,
    /// tenant, device and lease.
    /// </summary>
    internal bool HasExactBinding(HybridEdgeCommandJournalV2AppendRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var command = request.Command;
        return string.Equals(CommandType, command.CommandType, StringComparison.Ordinal)
            && CommandContractVersion == command.CommandContractVersion
            && string.Equals(EngineVersion, command.EngineVersion, StringComparison.Ordinal)
            && string.Equals(OperationId, command.OperationId, StringComparison.Ordinal)
            && BusinessId == command.BusinessId
            && string.Equals(NodeId, command.NodeId, StringComparison.Ordinal)
            && string.Equals(DeviceId, command.DeviceId, StringComparison.Ordinal)
            && string.Equals(PermissionLeaseId, command.PermissionLeaseId, StringComparison.Ordinal)
            && string.Equals(PermissionLeaseId, request.OfflineLeaseBinding.LeaseId, StringComparison.Ordinal)
            && FencingEpoch == command.FencingEpoch;
    }

    public override string ToString() =>
        $"{nameof(HybridEdgeCommandJournalV2RuntimePolicyProof)} {{ IsAdmitted = {IsAdmitted}, Authority = [REDACTED] }}";
}
