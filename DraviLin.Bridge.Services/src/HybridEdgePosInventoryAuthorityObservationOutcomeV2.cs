/*
 * Outcome of observing inventory authority: no match, canonicalized, already canonicalized, or an
 * unsupported claim bundle.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosInventoryAuthorityObservationOutcomeV2
{
    NoMatch,
    Canonicalized,
    AlreadyCanonicalized,
    UnsupportedClaimBundle,
}
