/*
 * Builds a FirewallSnapshot of the Windows Firewall state for one port through the
 * HNetCfg.FwPolicy2 COM policy object. Third-party firewall data is read first, so every returned
 * snapshot carries it, including the unavailable ones. Profile state, the local modify state and
 * the rules relevant to the port are read in turn. Optional reads sit in their own try blocks, so
 * a failure there leaves a default instead of aborting. COM objects passed to Track share one
 * list, which the finally block hands to ReleaseComObjects.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    private static FirewallSnapshot ReadSnapshot(int port)
    {
        var thirdPartyFirewalls = ThirdPartyFirewalls.Read();
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (type == null)
            {
                // The ProgID is not registered, so the policy is reported as unavailable with
                // zeroed fields.
                return new FirewallSnapshot(
                    false,
                    0,
                    null,
                    0,
                    null,
                    null,
                    false,
                    thirdPartyFirewalls);
            }

            var managedObjects = new List<object>();
            try
            {
                dynamic policy = Track(managedObjects, Activator.CreateInstance(type)!);
                // This read has no local guard, so if it throws, the outer catch makes the whole
                // snapshot unavailable.
                int currentProfileMask = Convert.ToInt32(policy.CurrentProfileTypes, CultureInfo.InvariantCulture);
                bool? firewallEnabled = null;
                var blockAllInboundTraffic = false;
                try
                {
                    var anyProfileEnabled = false;
                    // Bits 1, 2 and 4 are the domain, private and public profiles, and only those
                    // set in the active mask are checked.
                    foreach (var profile in new[] { 1, 2, 4 })
                    {
                        if ((currentProfileMask & profile) == 0)
                        {
                            continue;
                        }

                        // If this read throws, the loop stops and firewallEnabled stays null.
                        if (Convert.ToBoolean(policy.FirewallEnabled[profile], CultureInfo.InvariantCulture))
                        {
                            anyProfileEnabled = true;
                            try
                            {
                                // Blocking is OR'ed across the enabled active profiles, and a
                                // profile whose flag cannot be read adds nothing.
                                blockAllInboundTraffic |= Convert.ToBoolean(policy.BlockAllInboundTraffic[profile], CultureInfo.InvariantCulture);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // A mask of zero means no active profile, so the enabled state is unknown
                    // (null). For example, mask 6 with private off and public on gives true.
                    firewallEnabled = currentProfileMask <= 0 ? null : anyProfileEnabled;
                }
                catch
                {
                }

                var localPolicyModifyState = 0;
                try
                {
                    // If this property cannot be read, the value stays 0.
                    localPolicyModifyState = Convert.ToInt32(policy.LocalPolicyModifyState, CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                FirewallRuleFields? managedRule = null;
                var relevantRules = new List<FirewallRuleFields>();
                dynamic rules = Track(managedObjects, (object)policy.Rules);
                foreach (var firewallRule in (System.Collections.IEnumerable)rules)
                {
                    if (firewallRule == null)
                    {
                        continue;
                    }

                    Track(managedObjects, firewallRule);
                    var fields = ReadRelevantRule(firewallRule, port);
                    if (fields == null)
                    {
                        continue;
                    }

                    // The first relevant rule named RuleName becomes the managed rule, and it is
                    // still kept in the relevant list.
                    if (managedRule == null
                        && string.Equals(fields.Name, RuleName, StringComparison.Ordinal))
                    {
                        managedRule = fields;
                    }

                    relevantRules.Add(fields);
                }

                // The managed rule can exist without matching the port, so it is fetched by name.
                // A missing name throws, which leaves it null.
                if (managedRule == null)
                {
                    try
                    {
                        dynamic namedRule = Track(managedObjects, (object)rules.Item(RuleName));
                        managedRule = ReadFields(namedRule);
                    }
                    catch
                    {
                    }
                }

                return new FirewallSnapshot(
                    true,
                    currentProfileMask,
                    firewallEnabled,
                    localPolicyModifyState,
                    managedRule,
                    relevantRules,
                    blockAllInboundTraffic,
                    thirdPartyFirewalls);
            }
            finally
            {
                ReleaseComObjects(managedObjects);
            }
        }
        catch
        {
            // Any other failure, such as creating the policy object or enumerating the rules,
            // yields the same unavailable snapshot.
            return new FirewallSnapshot(
                false,
                0,
                null,
                0,
                null,
                null,
                false,
                thirdPartyFirewalls);
        }
    }
}
