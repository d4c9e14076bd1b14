/*
 * Immutable record pairing local operational provenance with the aggregate version it produced.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeRetainedLocalOrderProvenanceV1(
    HybridEdgeLocalOperationalOrderProvenance LocalOperational,
    long ResultingAggregateVersion);
