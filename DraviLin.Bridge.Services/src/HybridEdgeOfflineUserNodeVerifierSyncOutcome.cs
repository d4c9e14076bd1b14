/*
 * Outcome of syncing offline user verifiers to the node: synced, not paired, or unavailable.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeOfflineUserNodeVerifierSyncOutcome
{
    Synced,
    NotPaired,
    Unavailable
}
