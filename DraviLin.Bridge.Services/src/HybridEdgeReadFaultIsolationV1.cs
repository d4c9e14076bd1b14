/*
 * How far read faults are isolated: none, acknowledged only, or all.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeReadFaultIsolationV1
{
    None,
    AcknowledgedOnly,
    All,
}
