/*
 * Result kinds of bootstrapping local current state: empty, applied, rejected, or deferred.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentStateBootstrapResultKindV1
{
    Empty,
    Applied,
    Rejected,
    Deferred
}
