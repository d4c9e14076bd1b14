/*
 * Sends a canonical inclusion request to the cloud as UTF-8 bytes for a candidate scope, returning
 * the cloud result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1
{
    /// <summary>
    /// The body is ReadOnlyMemory rather than a span because async methods cannot take span
    /// parameters.
    /// </summary>
    Task<HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1> SendAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope, ReadOnlyMemory<byte> canonicalRequestUtf8, CancellationToken cancellationToken);
}
