/*
 * Recovery state of a receipt admission: none, ready to dispatch, or ack uncertain.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeReceiptAdmissionRecoveryStateV1
{
    None,
    ReadyToDispatch,
    AckUncertain
}
