/*
 * Two outcomes of sending a batch of local current payments to the cloud: Verified or Uncertain.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentCloudBatchSendKindV1
{
    Verified,
    Uncertain
}
