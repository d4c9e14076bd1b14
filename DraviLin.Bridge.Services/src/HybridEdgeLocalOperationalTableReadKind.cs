/*
 * Result kinds of reading a local operational table. Unlike the order read, it has no Forbidden
 * kind.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationalTableReadKind
{
    Available,
    NotFound,
    Unavailable
}
