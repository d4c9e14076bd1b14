using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Admits a journal append under the runtime policy stored in the configuration: the policy must
/// be bound to this paired node, intact, and enable the exact command contract in its offline
/// write profile. The proof names the command it was issued for and the profile in force.
/// </summary>
internal sealed class HybridEdgeCommandJournalV2RuntimePolicyAdmission : IHybridEdgeCommandJournalV2RuntimePolicyAdmission
{
    private readonly ConfigurationService _configurationService;

    public HybridEdgeCommandJournalV2RuntimePolicyAdmission(ConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        _configurationService = configurationService;
    }

    public ValueTask<HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease> AcquireAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var configuration = _configurationService.GetConfiguration();
        var command = request.Command;
        var admitted = HybridEdgeOperationRuntimePolicyAdmissionV2.Evaluate(
                configuration,
                command.CommandType,
                command.CommandContractVersion,
                command.EngineVersion)
            == HybridEdgeOperationRuntimePolicyDispositionV2.Admitted;
        var hybrid = configuration.HybridEdge;
        var proof = new HybridEdgeCommandJournalV2RuntimePolicyProof(
            command.CommandType,
            command.CommandContractVersion,
            command.EngineVersion,
            command.OperationId,
            command.BusinessId,
            command.NodeId,
            command.DeviceId,
            command.PermissionLeaseId,
            command.FencingEpoch,
            admitted,
            hybrid.OfflineWriteProfileId,
            hybrid.OfflineWriteCommandContractSetSha256,
            ImmutableArray.CreateRange(hybrid.OfflineWriteCommandTypes ?? []));
        return ValueTask.FromResult(new HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease(proof));
    }
}
