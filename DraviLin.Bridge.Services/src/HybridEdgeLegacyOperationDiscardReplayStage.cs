/*
 * Stages of discarding and replaying legacy operations, numbered 0 to 3 in declaration order. They
 * run from awaiting authorization, through artifact discard and bootstrap, to completion with a
 * restart required.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLegacyOperationDiscardReplayStage
{
    AwaitingAuthorization,
    AuthorizedNeedsArtifactDiscard,
    ArtifactsDiscardedNeedsBootstrap,
    CompletedRestartRequired,
}
