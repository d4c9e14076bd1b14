/*
 * Outcomes of claiming a cloud print for an operation-bound local print: claimed, already claimed
 * exactly, local plan exists, or conflict.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintCloudClaimOutcomeV1
{
    Claimed,
    AlreadyClaimedExact,
    LocalPlanExists,
    Conflict
}
