namespace DraviLin.Bridge.Services;

/// <summary>
/// States of the managed LAN gateway, as reported in <see cref="HybridEdgeManagedLanGatewayDecision.State"/>.
/// </summary>
public enum HybridEdgeManagedLanGatewayState
{
    LoopbackFallback,
    WaitingForPairing,
    WaitingForLeaderLease,
    DisabledByServer,
    WaitingForPrivateNetwork,
    WaitingForCertificate,
    WaitingForDeviceBoundSession,
    WaitingForFirewall,
    WaitingForRuntimeIntegrity,
    Operational,
}
