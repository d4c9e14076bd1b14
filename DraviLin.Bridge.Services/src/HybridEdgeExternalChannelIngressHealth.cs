/*
 * Immutable snapshot of marketplace ingress disposition; unlike the other records here, its
 * observation time cannot be null.
 */
namespace DraviLin.Bridge.Services;

public sealed record HybridEdgeExternalChannelIngressHealth(
    string MarketplaceDisposition,
    string Reason,
    DateTimeOffset ObservedAtUtc);
