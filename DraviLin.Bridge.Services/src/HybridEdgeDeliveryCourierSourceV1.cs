/*
 * Names where a delivery courier comes from: Local, Floor or History.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeDeliveryCourierSourceV1
{
    Local,
    Floor,
    History
}
