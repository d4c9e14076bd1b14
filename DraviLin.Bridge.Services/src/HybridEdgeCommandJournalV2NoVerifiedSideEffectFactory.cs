/*
 * Supplies a side-effect factory that rejects null inputs, honours cancellation and otherwise
 * always completes with null, so the caller gets no transactional side effect to apply.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCommandJournalV2NoVerifiedSideEffectFactory :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory
{
    /// <summary>
    /// Single shared instance; the private constructor prevents further instances.
    /// </summary>
    internal static readonly HybridEdgeCommandJournalV2NoVerifiedSideEffectFactory Instance = new();

    private HybridEdgeCommandJournalV2NoVerifiedSideEffectFactory()
    {
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        cancellationToken.ThrowIfCancellationRequested();
        // The result type is nullable, so null here stands for no side effect, returned as an
        // already completed ValueTask.
        return ValueTask.FromResult<IHybridEdgeCommandJournalV2TransactionalSideEffect?>(null);
    }
}
