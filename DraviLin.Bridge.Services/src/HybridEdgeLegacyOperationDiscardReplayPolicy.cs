/*
 * Maps three receipt flags to the discard replay stage and throws InvalidDataException on
 * combinations that cannot occur in order. The stages run authorization, then artifact discard,
 * then completion, so each later receipt requires the earlier ones.
 */
using System.IO;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeLegacyOperationDiscardReplayPolicy
{
    internal static HybridEdgeLegacyOperationDiscardReplayStage Classify(
        bool hasAuthorization,
        bool hasArtifactsDiscardedReceipt,
        bool hasCompletionReceipt)
    {
        if (!hasAuthorization)
        {
            if (hasArtifactsDiscardedReceipt || hasCompletionReceipt)
            {
                throw new InvalidDataException(
                    "A discard phase receipt exists without authorization.");
            }

            return HybridEdgeLegacyOperationDiscardReplayStage
                .AwaitingAuthorization;
        }

        // This check comes before the completion branch, so a completion receipt without the
        // artifacts receipt throws instead of returning CompletedRestartRequired.
        if (hasCompletionReceipt && !hasArtifactsDiscardedReceipt)
        {
            throw new InvalidDataException(
                "A discard completion receipt exists before artifact discard.");
        }

        if (hasCompletionReceipt)
        {
            return HybridEdgeLegacyOperationDiscardReplayStage
                .CompletedRestartRequired;
        }

        if (!hasArtifactsDiscardedReceipt)
        {
            return HybridEdgeLegacyOperationDiscardReplayStage
                .AuthorizedNeedsArtifactDiscard;
        }

        // This is reached only with authorization and the artifacts receipt but no completion, for
        // example (true, true, false).
        return HybridEdgeLegacyOperationDiscardReplayStage
            .ArtifactsDiscardedNeedsBootstrap;
    }
}
