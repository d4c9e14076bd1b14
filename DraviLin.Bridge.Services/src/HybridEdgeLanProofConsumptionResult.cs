/*
 * Result of consuming a LAN proof: consumed, replayed, or capacity exceeded.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLanProofConsumptionResult
{
    Consumed,
    Replayed,
    CapacityExceeded
}
