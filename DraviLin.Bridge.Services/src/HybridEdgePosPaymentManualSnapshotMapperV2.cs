/*
 * Turns each exact journal generation, in enumeration order, into a runtime artifact that pairs
 * its pin with an immutable array of its canonical UTF-8 payload bytes; an empty generation set
 * yields an empty array.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosPaymentManualSnapshotMapperV2
{
    internal static ImmutableArray<PosPaymentManualRuntimeArtifact> Map(
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        ArgumentNullException.ThrowIfNull(exactGenerations);
        return ImmutableArray.ToImmutableArray(
            exactGenerations.Generations.Select(generation =>
                new PosPaymentManualRuntimeArtifact(
                    generation.Pin,
                    ImmutableArray.CreateRange(
                        generation.CanonicalPayloadUtf8.ToArray()))));
    }
}
