/*
 * Outcomes of a local closed-orders read. TooMany is the one kind not shared with the local
 * operational order read.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalClosedOrdersReadKind
{
    Available,
    Forbidden,
    NotFound,
    TooMany,
    Unavailable
}
