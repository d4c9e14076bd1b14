namespace DraviLin.Bridge.Services;

/// <summary>
/// ListenUnconfirmed sits between Allowed and Closed as a separate verdict.
/// </summary>
enum HybridEdgeManagedLanFirewallVerdict
{
    Allowed,
    ListenUnconfirmed,
    Closed,
}
