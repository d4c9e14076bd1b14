/*
 * Result of acquiring an offline capability lease. Numbering starts at 1, so the value 0 names no
 * kind.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind
{
    Acquired = 1,
    Rejected,
    AuthorizationDenied,
    RateLimited,
    Unavailable
}
