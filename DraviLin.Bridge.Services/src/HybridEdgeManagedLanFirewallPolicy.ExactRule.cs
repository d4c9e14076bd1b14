/*
 * Checks through the Windows Firewall COM API that the rule named RuleName matches the expected
 * fields for a port. When mutation is allowed, it replaces a mismatched, unreadable or missing
 * rule, re-reads it to confirm, then removes LegacyRuleName. Every COM object obtained is tracked
 * in one list and released in a finally block, and any exception yields false.
 */
using System.Runtime.InteropServices;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    private static bool TryEnsureExactRule(int port, bool allowMutation)
    {
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: false);
            // With throwOnError false, unregistered ProgIDs come back null, so the check reports
            // false instead of throwing.
            if (policyType is null || ruleType is null)
            {
                return false;
            }

            var comObjects = new List<object>();
            try
            {
                dynamic policy = Track(comObjects, Activator.CreateInstance(policyType)!);
                dynamic rules = Track(comObjects, (object)policy.Rules);
                try
                {
                    // An empty ExactFields result counts as a match; a missing or unreadable rule
                    // throws here and lands in the catch below.
                    dynamic matchingRule = Track(comObjects, (object)rules.Item(RuleName));
                    if (ExactFields(ReadFields(matchingRule), port).Count == 0)
                    {
                        return true;
                    }

                    // In check-only mode a mismatched rule is reported as false and left as it is.
                    if (!allowMutation)
                    {
                        return false;
                    }

                    rules.Remove(RuleName);
                }
                catch
                {
                    if (!allowMutation)
                        return false;
                    // A malformed exact-name rule must be replaced, but failure is non-fatal.
                    try
                    {
                        rules.Remove(RuleName);
                    }
                    catch
                    {
                        // A missing rule leaves nothing to remove.
                    }
                }

                dynamic replacement = Track(comObjects, Activator.CreateInstance(ruleType)!);
                Configure(replacement, port);
                rules.Add(replacement);

                // Verifies the rule as the firewall stored it rather than the configured object,
                // so a rejected field still yields false.
                dynamic configured = Track(comObjects, (object)rules.Item(RuleName));
                if (ExactFields(ReadFields(configured), port).Count != 0)
                {
                    return false;
                }

                try
                {
                    // The legacy rule is removed only after the replacement has been verified.
                    rules.Remove(LegacyRuleName);
                }
                catch
                {
                    // Legacy cleanup is best-effort; proven current rule remains installed.
                }

                return true;
            }
            finally
            {
                ReleaseComObjects(comObjects);
            }
        }
        catch
        {
            return false;
        }
    }

    private static object Track(List<object> objects, object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Deduplicating by reference keeps FinalReleaseComObject from running twice on one
        // wrapper.
        if (!objects.Any(existing => ReferenceEquals(existing, value)))
        {
            objects.Add(value);
        }
        return value;
    }

    private static void ReleaseComObjects(List<object> objects)
    {
        // Releases in reverse order of acquisition, so later objects such as rules go before the
        // policy.
        for (var index = objects.Count - 1; index >= 0; index--)
        {
            try
            {
                if (OperatingSystem.IsWindows() && Marshal.IsComObject(objects[index]))
                {
                    Marshal.FinalReleaseComObject(objects[index]);
                }
            }
            catch
            {
                // Cleanup must not replace the rule-health result.
            }
        }
        objects.Clear();
    }
}
