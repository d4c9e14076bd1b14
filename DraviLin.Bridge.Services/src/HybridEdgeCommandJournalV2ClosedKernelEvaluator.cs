/*
 * Supplies a kernel evidence evaluator that never yields evidence: after checking its inputs and
 * cancellation, every call ends in a faulted task carrying an InvalidOperationException.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCommandJournalV2ClosedKernelEvaluator :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Single shared instance; the private constructor below keeps others from being created.
    /// </summary>
    internal static readonly HybridEdgeCommandJournalV2ClosedKernelEvaluator Instance = new();

    private HybridEdgeCommandJournalV2ClosedKernelEvaluator()
    {
    }

    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Null arguments and cancellation throw at the call itself, but this error is returned as
        // a faulted ValueTask and surfaces only when awaited.
        return ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
            new InvalidOperationException(
                "No release-active shared kernel evaluator is registered for this Hybrid Edge V2 command."));
    }
}
