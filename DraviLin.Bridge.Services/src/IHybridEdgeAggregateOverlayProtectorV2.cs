/*
 * Protects and unprotects aggregate overlay bytes bound to a protection context, under the key
 * named by KeyId. It has the same shape as the authority proof protector, with a different context
 * type.
 */
using System;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeAggregateOverlayProtectorV2
{
    string KeyId { get; }
    byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeAggregateOverlayProtectionContextV2 context);
    byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeAggregateOverlayProtectionContextV2 context);
}
