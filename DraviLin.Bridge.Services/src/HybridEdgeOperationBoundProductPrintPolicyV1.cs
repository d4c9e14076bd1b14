/*
 * Says whether a product should print; its category ids may be null.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationBoundProductPrintPolicyV1(
    int ProductId,
    Guid ProductSyncId,
    int? CategoryId,
    Guid? CategorySyncId,
    bool ShouldPrint);
