/*
 * Result of claiming prepared payment authority. It has the same names and numbers as the prepared
 * generation claim.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosPaymentPreparedAuthorityClaimKindV2
{
    Acquired = 1,
    Missing,
    Rejected,
    Unavailable,
}
