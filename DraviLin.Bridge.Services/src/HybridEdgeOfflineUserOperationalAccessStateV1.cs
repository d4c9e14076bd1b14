/*
 * Operational access state of an offline user: allowed, suspended, or unavailable.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeOfflineUserOperationalAccessStateV1
{
    Allowed,
    Suspended,
    Unavailable
}
