using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Picks the journal's next due command, an ack_uncertain one included, and hands it on with the
/// lease it was journaled under and the paired cloud authority of this Bridge. An unpaired Bridge
/// still resolves the row; preparing the empty authority then reports it unavailable.
/// </summary>
internal sealed class HybridEdgeCommandDispatchAuthorityResolverV2 : IHybridEdgeCommandDispatchAuthorityResolverV2
{
    private const string AckUncertainState = "ack_uncertain";

    private readonly HybridEdgeCommandJournalV2Store _journal;
    private readonly ConfigurationService _configurationService;
    private readonly TimeProvider _timeProvider;

    public HybridEdgeCommandDispatchAuthorityResolverV2(
        HybridEdgeCommandJournalV2Store journal,
        ConfigurationService configurationService,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _journal = journal;
        _configurationService = configurationService;
        _timeProvider = timeProvider;
    }

    public async Task<HybridEdgeResolvedCommandDispatchAuthorityV2?> ResolveNextAsync(CancellationToken cancellationToken)
    {
        // The same clock the journal claims with, so the row chosen here is the one it claims.
        var entry = await _journal
            .FindNextDispatchCandidateAsync(_timeProvider.GetUtcNow().ToUniversalTime(), includeAckUncertain: true, cancellationToken)
            .ConfigureAwait(false);
        if (entry is null) return null;

        var configuration = _configurationService.GetConfiguration();
        return new HybridEdgeResolvedCommandDispatchAuthorityV2(
            entry.OperationId,
            string.Equals(entry.TransportState, AckUncertainState, StringComparison.Ordinal),
            new HybridEdgeCommandDispatchLeaseBindingV2(
                entry.PermissionLeaseId,
                entry.FencingEpoch,
                entry.TokenSha256,
                entry.RequiredUserPermissionsSha256),
            new HybridEdgeCommandCloudAuthority(
                configuration.ApiUrl ?? string.Empty,
                configuration.DeviceToken ?? string.Empty,
                entry.DeviceId,
                BridgeDeviceSessionEvidence.Capture(configuration)));
    }
}
