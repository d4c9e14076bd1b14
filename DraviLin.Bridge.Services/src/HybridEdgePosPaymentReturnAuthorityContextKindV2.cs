/*
 * Kind of a payment return authority context. It has the same members and numbers as the manual
 * authority context.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosPaymentReturnAuthorityContextKindV2
{
    Ready = 1,
    Invalid,
    Forbidden,
    Conflict,
    Unavailable,
}
