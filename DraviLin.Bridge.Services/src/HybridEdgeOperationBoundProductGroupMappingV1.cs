/*
 * Links one product, by its int and Guid ids, to a group.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationBoundProductGroupMappingV1(
    int ProductId,
    Guid ProductSyncId,
    long GroupId);
