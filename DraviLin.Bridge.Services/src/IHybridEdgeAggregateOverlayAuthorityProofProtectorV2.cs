/*
 * Protects and unprotects aggregate overlay authority proof bytes bound to a proof context, under
 * the key named by KeyId.
 */
using System;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeAggregateOverlayAuthorityProofProtectorV2
{
    string KeyId { get; }
    byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeAggregateOverlayAuthorityProofContextV2 context);
    byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeAggregateOverlayAuthorityProofContextV2 context);
}
