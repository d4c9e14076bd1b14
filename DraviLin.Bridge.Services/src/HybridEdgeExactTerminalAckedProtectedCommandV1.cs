namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairs a typed command with its verified dispatch response.
/// </summary>
internal sealed record HybridEdgeExactTerminalAckedProtectedCommandV1(
    Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 Command,
    HybridEdgeVerifiedCommandDispatchResponseV2 Response);
