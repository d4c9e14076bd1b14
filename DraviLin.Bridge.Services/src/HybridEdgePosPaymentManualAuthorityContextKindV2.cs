/*
 * Kind of a manual payment authority context: ready, invalid, forbidden, conflict, or unavailable,
 * numbered from 1.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosPaymentManualAuthorityContextKindV2
{
    Ready = 1,
    Invalid,
    Forbidden,
    Conflict,
    Unavailable,
}
