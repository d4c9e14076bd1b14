/*
 * Outcome of canonicalizing an order discount: no acknowledged active overlay, canonicalized, or
 * incomplete evidence.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderDiscountCanonicalizationOutcomeV2
{
    NoAckedActiveOverlay,
    Canonicalized,
    EvidenceIncomplete,
}
