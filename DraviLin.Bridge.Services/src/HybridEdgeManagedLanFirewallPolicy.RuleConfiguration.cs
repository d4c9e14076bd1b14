/*
 * Builds and checks the inbound rule that opens the managed LAN HTTPS port to the local subnet,
 * and defines records holding firewall state read back for comparison. Configure sets a rule
 * object's fields, and CoversProfiles and HasExactLanInterfaceTypes test read-back values against
 * those same settings. Static intervals, lazily resolved install roots and a third-party firewall
 * cache are shared across the class.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    private static readonly TimeSpan MachineRepairInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan UnconfirmedRecheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AllowedRecheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Lazy defers reading the install root and profiles directory until first use, then reuses the
    /// result.
    /// </summary>
    private static readonly Lazy<OwnRoots> OwnInstallRoots = new(() => new OwnRoots(
        BridgeMachineInstallLayout.Default.InstallRoot,
        ReadProfilesDirectory()));
    private static readonly ThirdPartyFirewallCache ThirdPartyFirewalls = new(ReadThirdPartyFirewalls);

    /// <summary>
    /// The rule is late-bound, so a misspelled property fails at runtime rather than at compile
    /// time.
    /// </summary>
    private static void Configure(dynamic rule, int port)
    {
        rule.Name = RuleName;
        rule.Description = "Allows DraviLin managed LAN HTTPS on the local subnet only.";
        // Protocol 6 is TCP.
        rule.Protocol = 6;
        // The invariant culture keeps the port as plain digits, so 8443 becomes "8443" under any
        // locale.
        rule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
        rule.Direction = 1;
        rule.Enabled = true;
        // Profiles is a bitmask; AllProfiles sets all three profile bits so the rule stays active
        // whichever profile Windows applies to the current network.
        rule.Profiles = AllProfiles;
        rule.Action = 1;
        rule.InterfaceTypes = "Lan,Wireless";
        rule.RemoteAddresses = "LocalSubnet";
        rule.EdgeTraversal = false;
    }

    /// <summary>
    /// Every required bit must be set, and zero required profiles returns false; for example, rule
    /// 3 with required 2 is true, but with required 6 it is false.
    /// </summary>
    internal static bool CoversProfiles(int ruleProfiles, int requiredProfiles) =>
        requiredProfiles > 0 && (ruleProfiles & requiredProfiles) == requiredProfiles;
    private static bool HasExactLanInterfaceTypes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Entries are trimmed and compared ignoring case, so " lan , WIRELESS " passes and
        // "Lan,Lan,Wireless" collapses to two tokens and passes, while "Lan" or
        // "Lan,Wireless,Remote" fail.
        var tokens = value.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        return tokens.Count == 2 && tokens.Contains("Lan") && tokens.Contains("Wireless");
    }

    internal sealed record FirewallSnapshot(
        bool Readable,
        int ActiveProfiles,
        bool? EnabledOnAnyActiveProfile,
        int LocalPolicyModifyState,
        FirewallRuleFields PortRule,
        IReadOnlyList<FirewallRuleFields>? Rules = null,
        bool BlockAllInboundOnActiveProfile = false,
        IReadOnlyList<string>? ThirdPartyFirewalls = null);

    internal sealed partial record FirewallRuleFields(
        bool Enabled,
        int Protocol,
        int Direction,
        int Action,
        int Profiles,
        bool EdgeTraversal,
        string ApplicationName,
        string LocalPorts,
        string RemoteAddresses,
        string InterfaceTypes,
        string? Name = null,
        string? ServiceName = null);
}
