/*
 * Immutable record pairing a bundle pin with its canonical UTF-8 payload, hash, validity window
 * and signature flag.
 */
using System;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountRuntimeArtifact(
    HybridEdgeCommandDispatchBundlePinV2 Pin,
    ImmutableArray<byte> CanonicalPayloadUtf8,
    string VerifiedPayloadSha256,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    bool IsEnvelopeSignatureVerified)
{
    /// <summary>
    /// Overrides the generated ToString to print only the bundle type, or [MISSING] when Pin or
    /// BundleType is null.
    /// </summary>
    public override string ToString()
        => $"{nameof(PosOrderDiscountRuntimeArtifact)} {{ " +
           $"BundleType = {Pin?.BundleType ?? "[MISSING]"}, " +
           "Payload = [PROTECTED], Verification = [REDACTED] }}";
}
