/*
 * Two outcomes of sending a single local current payment to the cloud: Verified or Uncertain.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentCloudSendKindV1
{
    Verified,
    Uncertain
}
