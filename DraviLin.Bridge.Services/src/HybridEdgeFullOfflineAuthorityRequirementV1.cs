/*
 * Offline authority that a full-offline action needs: none, an active shift, or an open register.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeFullOfflineAuthorityRequirementV1
{
    None,
    ActiveShift,
    RegisterOpen
}
