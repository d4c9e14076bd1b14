using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Records compare by value; LocalOrderClosed can hold true, false or null.
/// </summary>
internal sealed record HybridEdgeBridgeReconciledOrderV1(
    string OperationId,
    string AggregateId,
    bool? LocalOrderClosed);

/// <summary>
/// Pairs the order list with a string-keyed map of nullable flags.
/// </summary>
internal sealed record HybridEdgeBridgeReconciledOrdersV1(
    IReadOnlyList<HybridEdgeBridgeReconciledOrderV1> Orders,
    IReadOnlyDictionary<string, bool?> LocalOrderClosed);
