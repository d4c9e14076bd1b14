/*
 * Lookup result for an exact retry of an order discount: not found, exact match, or conflict.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderDiscountExactRetryLookupKindV2
{
    NotFound,
    Exact,
    Conflict,
}
