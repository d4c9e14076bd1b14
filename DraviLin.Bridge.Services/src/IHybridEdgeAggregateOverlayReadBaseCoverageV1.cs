/*
 * Checks, for a candidate scope, whether the read base covers a list of canonical claims,
 * optionally also given canonical order heads and an inclusion capture time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeAggregateOverlayReadBaseCoverageV1
{
    /// <summary>
    /// The optional heads and capture time come after the cancellation token and default to null
    /// when omitted.
    /// </summary>
    Task<HybridEdgeAggregateOverlayReadBaseCoverageResultV1> CheckAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope, IReadOnlyList<PosAggregateOverlayCanonicalClaimV1> claims, CancellationToken cancellationToken, ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads = null, DateTimeOffset? inclusionCapturedAtUtc = null);
}
