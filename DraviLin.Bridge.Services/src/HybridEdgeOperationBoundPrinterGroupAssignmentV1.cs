/*
 * Ties a printer to a group under its own assignment id.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationBoundPrinterGroupAssignmentV1(
    long AssignmentId,
    long PrinterId,
    long GroupId);
