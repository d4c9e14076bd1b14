/*
 * The cloud's answer to an offline capability lease request. It has the same members and numbers
 * as the acquisition result, with Issued in place of Acquired.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeOfflineCapabilityLeaseCloudResultKind
{
    Issued = 1,
    Rejected,
    AuthorizationDenied,
    RateLimited,
    Unavailable
}
