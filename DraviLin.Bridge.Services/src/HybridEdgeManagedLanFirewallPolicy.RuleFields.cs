/*
 * Copies the properties of a late-bound firewall rule object into a FirewallRuleFields value,
 * converting each with the invariant culture.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Net.NetworkInformation;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    /// <summary>
    /// Members are bound at run time, so apart from serviceName, any failure to read or convert one
    /// propagates to the caller.
    /// </summary>
    private static FirewallRuleFields ReadFields(dynamic rule)
    {
        var protocol = Convert.ToInt32(rule.Protocol, CultureInfo.InvariantCulture);
        // Local ports are read only for protocol numbers 6 (TCP) and 17 (UDP); for any other
        // protocol, such as 1 (ICMP), the field stays null.
        string? localPorts = (protocol == 6 || protocol == 17)
            ? Convert.ToString(rule.LocalPorts, CultureInfo.InvariantCulture)
            : null;
        string? serviceName = null;
        // Any exception while reading serviceName is swallowed, so a rule object lacking that
        // member still yields fields, with serviceName left null.
        try
        {
            serviceName = Convert.ToString(rule.serviceName, CultureInfo.InvariantCulture);
        }
        catch
        {
        }
        // Arguments are positional and several share a type, so swapping two of them would still
        // compile but fill the wrong fields.
        return new FirewallRuleFields(
            Convert.ToBoolean(rule.Enabled, CultureInfo.InvariantCulture),
            protocol,
            Convert.ToInt32(rule.Direction, CultureInfo.InvariantCulture),
            Convert.ToInt32(rule.Action, CultureInfo.InvariantCulture),
            Convert.ToInt32(rule.Profiles, CultureInfo.InvariantCulture),
            Convert.ToBoolean(rule.EdgeTraversal, CultureInfo.InvariantCulture),
            Convert.ToString(rule.ApplicationName, CultureInfo.InvariantCulture),
            localPorts,
            Convert.ToString(rule.RemoteAddresses, CultureInfo.InvariantCulture),
            Convert.ToString(rule.InterfaceTypes, CultureInfo.InvariantCulture),
            Convert.ToString(rule.Name, CultureInfo.InvariantCulture),
            serviceName);
    }
}
