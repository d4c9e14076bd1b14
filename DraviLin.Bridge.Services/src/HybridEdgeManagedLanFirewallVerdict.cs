namespace DraviLin.Bridge.Services;

/// <summary>
/// Between Open and Closed, an unconfirmed port waits either for the service's repair or for the
/// operator's approval in the tray.
/// </summary>
enum HybridEdgeManagedLanFirewallVerdict
{
    Open,
    AwaitingRepair,
    AwaitingApproval,
    Closed,
}
