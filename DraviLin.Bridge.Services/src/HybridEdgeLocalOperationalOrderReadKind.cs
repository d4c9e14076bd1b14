/*
 * Result kinds of reading a local operational order: available, forbidden, not found, or
 * unavailable.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationalOrderReadKind
{
    Available,
    Forbidden,
    NotFound,
    Unavailable,
}
