/*
 * Links one category, by its int and Guid ids, to a group.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationBoundCategoryGroupMappingV1(
    int CategoryId,
    Guid CategorySyncId,
    long GroupId);
