/*
 * Names the two outcomes of a cloud status inquiry about a command: Verified or Uncertain.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeCommandStatusInquiryCloudResultKindV2
{
    Verified,
    Uncertain
}
