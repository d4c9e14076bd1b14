/*
 * Holds the configured PEM text of trusted signing keys with its size and key-count limits, and
 * keeps that text out of ToString.
 */
namespace DraviLin.Bridge.Services
{
    internal sealed record HybridEdgeBundleTrustOptions
    {
        internal const int MaximumPemCharacters = 16 * 1024;
        internal const int MaximumTrustedKeys = 3;

        internal string? PublicKeysPem { get; init; }

        public override string ToString()
        {
            return $"{nameof(HybridEdgeBundleTrustOptions)} {{ PublicKeysPem = [REDACTED] }}";
        }
    }
}
