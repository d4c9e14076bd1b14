/*
 * Checks one dynamically typed firewall rule against a port and returns its fields through
 * ReadFields only when the rule is relevant; otherwise it returns null.
 */
using System;
using System.Globalization;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    private static HybridEdgeManagedLanFirewallPolicy.FirewallRuleFields? ReadRelevantRule(dynamic rule, int port)
    {
        try
        {
            var direction = Convert.ToInt32(rule.Direction, CultureInfo.InvariantCulture);
            // Rules whose direction is not 1, or which are disabled, are skipped before any other
            // property is read.
            if (direction != 1 || !Convert.ToBoolean(rule.Enabled, CultureInfo.InvariantCulture))
            {
                return null;
            }

            var applicationName = Convert.ToString(rule.ApplicationName, CultureInfo.InvariantCulture);
            var protocol = Convert.ToInt32(rule.Protocol, CultureInfo.InvariantCulture);
            var localPorts = protocol is 6 or 17
                ? Convert.ToString(rule.LocalPorts, CultureInfo.InvariantCulture)
                : null;
            var coversPort = protocol is 6 or 256 && PortListCovers(localPorts, port);

            // A rule is relevant when its port list covers the port or when IsOwnExecutablePath
            // accepts its application name.
            return coversPort || HybridEdgeManagedLanFirewallPolicy.IsOwnExecutablePath(applicationName)
                ? HybridEdgeManagedLanFirewallPolicy.ReadFields(rule)
                : null;
        }
        catch
        {
            // A failed conversion or property access on the dynamic rule skips that rule instead
            // of throwing.
            return null;
        }
    }
}
