/*
 * Result of claiming a prepared order generation. Numbering starts at 1, so 0 names no kind.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderPreparedGenerationClaimKindV2
{
    Acquired = 1,
    Missing,
    Rejected,
    Unavailable,
}
