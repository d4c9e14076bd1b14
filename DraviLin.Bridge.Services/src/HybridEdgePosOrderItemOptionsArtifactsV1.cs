/*
 * Carries the dispatch bundle pins and the exact generation set for an order-item options command,
 * and owns the generation set, so disposing this object disposes it.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemOptionsArtifactsV1 :
    IDisposable
{
    public HybridEdgePosOrderItemOptionsArtifactsV1(
        ImmutableArray<
            HybridEdgeCommandDispatchBundlePinV2
        > pins,
        HybridEdgeCommandJournalV2ExactGenerationSet generations)
    {
        Pins = pins;
        // Generations is required, while the pins are stored as given without any check.
        Generations = generations
            ?? throw new ArgumentNullException(
                nameof(generations));
    }

    internal ImmutableArray<
        HybridEdgeCommandDispatchBundlePinV2
    > Pins { get; }

    internal HybridEdgeCommandJournalV2ExactGenerationSet Generations
    {
        get;
    }

    public void Dispose()
    {
        Generations.Dispose();
    }
}
