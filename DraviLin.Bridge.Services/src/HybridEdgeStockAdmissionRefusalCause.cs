/*
 * Cause of a refused stock admission: no usable base, or new entries need internet.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeStockAdmissionRefusalCause
{
    NoUsableBase,
    NewEntriesNeedInternet,
}
