/*
 * Two-way result of reading POS inventory availability: available or unavailable.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosInventoryAvailabilityReadKind
{
    Available,
    Unavailable
}
