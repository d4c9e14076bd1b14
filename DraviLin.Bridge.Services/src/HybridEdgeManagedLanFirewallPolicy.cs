/*
 * Decides whether the Windows inbound firewall lets local-subnet clients reach the bridge's TLS
 * port, and publishes why. EnsureInboundRule checks the OS, the port range and the process file
 * name, then reuses a cached verdict until its tick deadline passes. Otherwise it passes a
 * firewall snapshot to Decide, stores the diagnosis and blockers in static fields read through
 * LastDiagnosis and LastBlockers, and maps the decision to Open, AwaitingRepair (service host) or
 * AwaitingApproval. Decide checks global firewall states in a fixed order before matching
 * individual rules through helpers that parse port, remote-address, interface and executable-path
 * lists. NoteBindAddresses sets a process-wide flag that LastBlockers turns into a phone hotspot
 * tag when it is read.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Windows mobil TLS portunu özel ağdan erişilebilir kılan güvenlik politikası.
/// </summary>
internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    private readonly ILogger<HybridEdgeManagedLanFirewallPolicy> _logger;
    internal const string ProvisionArgument = "--provision-managed-lan-firewall";

    /// <summary>
    /// The name ExpectedRule gives the exact rule and ExactRuleName exposes.
    /// </summary>
    private const string RuleName = "DraviLin Bridge - Managed LAN HTTPS Port";
    private const string LegacyRuleName = "DraviLin Bridge - Managed LAN HTTPS";
    /// <summary>
    /// The profile mask an exact rule must cover, and the mask AllowRuleCoversPort uses when the
    /// active profiles are unknown.
    /// </summary>
    internal const int AllProfiles = 7;
    internal const string RepairResultFileName = "lan-firewall-repair.json";

    private long _nextMachineRepairTick;
    // The verdict the inbound listener gets answered with, cached on its own clock.
    private int _decidedPort;
    /// <summary>
    /// Environment.TickCount64 deadline for the cached verdict; it only applies while the requested
    /// port equals _decidedPort.
    /// </summary>
    private long _nextReadTick;
    private HybridEdgeManagedLanFirewallVerdict _lastVerdict;

    // Diagnosis tags for the last decision reached on the managed LAN port.
    internal const string DiagnosisExact = "rule_exact";
    internal const string DiagnosisAbsent = "rule_absent";
    internal const string DiagnosisFirewallOff = "firewall_off";
    internal const string DiagnosisPolicyIgnoresLocalRules = "local_rules_ignored_by_policy";
    internal const string DiagnosisPolicyBlocksInbound = "inbound_blocked_by_policy";
    internal const string DiagnosisBlockAllInbound = "block_all_inbound";
    internal const string DiagnosisBlockedByOwnRule = "blocked_by_own_rule";
    internal const string DiagnosisBlockedByOtherRule = "blocked_by_other_rule";
    internal const string DiagnosisAllowedByOtherRule = "allowed_by_other_rule";
    internal const string DiagnosisUnreadable = "firewall_unreadable";
    // What the panel calls the blockers that still keep the port shut.
    internal const string BlockerGpoIgnoresLocalRules = "gpo_ignores_local_rules";
    internal const string BlockerGpoBlocksInbound = "gpo_blocks_inbound";
    internal const string BlockerBlockAllInbound = "block_all_inbound";
    internal const string BlockerOtherBlockRule = "other_block_rule";
    // The host's own block rules — counted, not named.
    internal const string BlockerOwnBlockRules = "own_block_rules";
    internal const string BlockerThirdParty = "third_party";
    // Reported while every bound IPv4 address lies on a phone hotspot network.
    internal const string BlockerPhoneHotspot = "other_network:phone_hotspot";
    /// <summary>
    /// Static, so every instance shares the latest decision; PublishDecision writes these with
    /// Interlocked and Volatile so readers on other threads see the newest values.
    /// </summary>
    private static string? _lastDiagnosis;
    private static string? _lastBlockers;
    /// <summary>
    /// Null either before any decision or when the exact rule was found, because PublishDecision
    /// stores null for rule_exact.
    /// </summary>
    internal static string? LastDiagnosis => Volatile.Read(in _lastDiagnosis);

    internal static string? LastBlockers
    {
        get
        {
            // The hotspot tag is appended at read time and never stored, so it follows the latest
            // NoteBindAddresses call even without a new decision.
            var blockers = Volatile.Read(in _lastBlockers);
            if (Volatile.Read(in _onPhoneHotspot) == 0)
                return blockers;

            // Example: stored "other_block_rule" plus the hotspot flag gives
            // "other_block_rule,other_network:phone_hotspot"; null blockers give the hotspot tag
            // alone.
            return string.IsNullOrEmpty(blockers)
                ? BlockerPhoneHotspot
                : blockers + "," + BlockerPhoneHotspot;
        }
    }

    // 1 while the listener's bind addresses are all on a phone hotspot network, otherwise 0.
    private static int _onPhoneHotspot;

    /// <summary>
    /// Raised by EnsureInboundRule only outside service mode, for a denied decision that is
    /// repairable; any handler exception other than OutOfMemoryException is caught and logged at
    /// debug level.
    /// </summary>
    internal static event Action? ApprovalNeeded;

    /// <summary>Mobil TLS portunu gelen kuralı doğrulayan politikayı oluşturur.</summary>
    /// <param name="logger">Güvenlik kararı günlüğü.</param>
    public HybridEdgeManagedLanFirewallPolicy(
        ILogger<HybridEdgeManagedLanFirewallPolicy> logger)
    {
        _logger = logger;
        // _decidedPort starts at 0, which no accepted port (1024 or above) equals, so the first
        // call always reads the firewall.
        _lastVerdict = HybridEdgeManagedLanFirewallVerdict.Closed;
    }

    internal static string ExactRuleName => RuleName;

    internal static void NoteBindAddresses(IReadOnlyCollection<IPAddress> addresses)
    {
        Volatile.Write(ref _onPhoneHotspot, IsPhoneHotspotNetwork(addresses) ? 1 : 0);
    }

    internal static bool IsPhoneHotspotNetwork(IReadOnlyCollection<IPAddress> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        // IPv6 addresses are ignored; an empty or IPv6-only collection never counts as a hotspot.
        var ipv4 = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
        if (ipv4.Length == 0)
            return false;

        // A single IPv4 address outside the ranges below makes the whole set false.
        return ipv4.All(address =>
        {
            var bytes = address.GetAddressBytes();
            return (bytes[0] == 172 && bytes[1] == 20 && bytes[2] == 10 && bytes[3] < 16)
                || (bytes[0] == 192 && bytes[1] == 168 && bytes[2] is 42 or 43);
        });
    }

    internal HybridEdgeManagedLanFirewallVerdict EnsureInboundRule(int port)
    {
        // These early returns skip the cache and PublishDecision, so the published diagnosis stays
        // whatever the last full decision set.
        if (!OperatingSystem.IsWindows() || port is < 1024 or > 65535)
            return HybridEdgeManagedLanFirewallVerdict.Closed;

        var executablePath = Environment.ProcessPath;
        // Only a fully qualified process path whose file name is DraviLin.Bridge gets a verdict;
        // any other host, including a renamed copy, always sees Closed.
        if (string.IsNullOrWhiteSpace(executablePath)
            || !Path.IsPathFullyQualified(executablePath)
            || !string.Equals(Path.GetFileNameWithoutExtension(executablePath), "DraviLin.Bridge", StringComparison.OrdinalIgnoreCase))
        {
            return HybridEdgeManagedLanFirewallVerdict.Closed;
        }

        var now = Environment.TickCount64;
        // A cache hit returns the stored verdict without repeating repair or approval requests, so
        // frequent polling only triggers them after the deadline passes or the port changes.
        if (_decidedPort == port && now < _nextReadTick)
            return _lastVerdict;

        var decision = Decide(ReadSnapshot(port), port, executablePath);
        PublishDecision(port, decision);
        var asService = BridgeRuntimeEnvironment.HostMode == BridgeHostMode.WindowsService;
        // Every denied decision becomes AwaitingRepair on a service host and AwaitingApproval
        // otherwise, even when it is not repairable.
        var verdict = decision.Allowed
            ? HybridEdgeManagedLanFirewallVerdict.Open
            : asService
                ? HybridEdgeManagedLanFirewallVerdict.AwaitingRepair
                : HybridEdgeManagedLanFirewallVerdict.AwaitingApproval;

        _decidedPort = port;
        _lastVerdict = verdict;
        // Allowed and denied verdicts are rechecked on separate intervals, AllowedRecheckInterval
        // and UnconfirmedRecheckInterval.
        _nextReadTick = now + (long)(decision.Allowed ? AllowedRecheckInterval : UnconfirmedRecheckInterval).TotalMilliseconds;

        // Policy-level denials, such as group policy or block-all-inbound, come back
        // non-repairable, so they wait without asking for repair or approval.
        if (!decision.Allowed && decision.Repairable)
        {
            if (asService)
            {
                RequestMachineRepair();
            }
            else
            {
                try
                {
                    ApprovalNeeded?.Invoke();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.LogDebug(ex, "The tray could not take the LAN approval offer.");
                }
            }
        }

        return verdict;
    }

    private void PublishDecision(int port, FirewallDecision decision)
    {
        // Mapping rule_exact to null makes a null LastDiagnosis mean the exact rule is in place.
        var diagnosis = decision.Diagnosis == DiagnosisExact ? null : decision.Diagnosis;
        // The exchanged previous value gates logging, so only a change of diagnosis is logged; a
        // change in blockers alone is not.
        var previous = Interlocked.Exchange(ref _lastDiagnosis, diagnosis);
        Volatile.Write(ref _lastBlockers, decision.Blockers.Count == 0 ? null : string.Join(',', decision.Blockers));
        if (!string.Equals(previous, diagnosis, StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "Managed LAN firewall state for port {Port}: {Diagnosis}; still blocking: {Blockers}.",
                port,
                diagnosis ?? DiagnosisExact,
                decision.Blockers.Count == 0 ? "nothing" : string.Join(',', decision.Blockers));
        }
    }

    internal static FirewallRuleFields ExpectedRule(int port)
    {
        // Values are positional; ExactFields reads only Protocol, Direction, Action, LocalPorts
        // and RemoteAddresses from this template and checks the other fields against literals or
        // helpers. The port is formatted with the invariant culture, so 8443 becomes "8443".
        return new FirewallRuleFields(
            true,
            6,
            1,
            1,
            AllProfiles,
            false,
            null,
            port.ToString(CultureInfo.InvariantCulture),
            "LocalSubnet",
            "Lan,Wireless",
            RuleName,
            null);
    }

    /// <summary>
    /// Pure and static; the first matching state wins, so a snapshot with modify state 2 and
    /// block-all-inbound reports only gpo_blocks_inbound.
    /// </summary>
    internal static FirewallDecision Decide(FirewallSnapshot snapshot, int port, string executablePath)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var blockers = new List<string>();
        // Third-party tags are collected before any return, so every result carries them, and
        // later inserts at index 0 put the specific blocker first.
        foreach (var firewall in snapshot.ThirdPartyFirewalls ?? Array.Empty<string>())
            blockers.Add(BlockerThirdParty + ":" + firewall);

        // An unreadable firewall is denied but repairable, so it still leads to a repair or
        // approval request.
        if (!snapshot.Readable)
            return new FirewallDecision(false, DiagnosisUnreadable, true, blockers, []);

        // Compared with false so an unknown (null) state falls through to the rule checks; a
        // firewall known to be off allows the port.
        if (snapshot.EnabledOnAnyActiveProfile == false)
            return new FirewallDecision(true, DiagnosisFirewallOff, false, blockers, []);

        if (snapshot.LocalPolicyModifyState == 2)
        {
            blockers.Insert(0, BlockerGpoBlocksInbound);
            return new FirewallDecision(false, DiagnosisPolicyBlocksInbound, false, blockers, []);
        }

        if (snapshot.BlockAllInboundOnActiveProfile)
        {
            blockers.Insert(0, BlockerBlockAllInbound);
            return new FirewallDecision(false, DiagnosisBlockAllInbound, false, blockers, []);
        }

        if (snapshot.LocalPolicyModifyState == 1)
        {
            blockers.Insert(0, BlockerGpoIgnoresLocalRules);
            return new FirewallDecision(false, DiagnosisPolicyIgnoresLocalRules, false, blockers, []);
        }

        // Without a full rule list only the port rule is judged; if both are null the list is
        // empty and the result is rule_absent.
        var rules = snapshot.Rules;
        if (rules is null)
        {
            var fallbackRule = snapshot.PortRule;
            rules = fallbackRule is null ? [] : [fallbackRule];
        }

        // Own block rules are kept out of otherBlocks so a rule is never counted twice.
        var ownBlocks = rules.Where(rule => IsOwnBlockRule(rule, port)).ToArray();
        var otherBlocks = rules
            .Where(rule => !IsOwnBlockRule(rule, port) && BlockRuleHitsPort(rule, port, executablePath, snapshot.ActiveProfiles))
            .ToArray();
        // With both kinds present the list reads other_block_rule, own_block_rules:N, then the
        // third-party tags.
        if (ownBlocks.Length != 0)
            blockers.Insert(0, BlockerOwnBlockRules + ":" + ownBlocks.Length.ToString(CultureInfo.InvariantCulture));
        if (otherBlocks.Length != 0)
            blockers.Insert(0, BlockerOtherBlockRule);

        // Computed before the block check because repairability depends on it: own blocks are
        // always repairable, other blocks only while the exact rule is missing or differs.
        var exact = snapshot.PortRule is { } exactRule && ExactFields(exactRule, port).Count == 0;
        if (ownBlocks.Length != 0 || otherBlocks.Length != 0)
        {
            return new FirewallDecision(
                false,
                ownBlocks.Length != 0 ? DiagnosisBlockedByOwnRule : DiagnosisBlockedByOtherRule,
                ownBlocks.Length != 0 || !exact,
                blockers,
                ownBlocks);
        }

        // With no blocking rule, the exact rule wins over any other allow rule.
        if (exact)
            return new FirewallDecision(true, DiagnosisExact, false, blockers, []);

        if (rules.Any(rule => AllowRuleCoversPort(rule, port, executablePath, snapshot.ActiveProfiles)))
            return new FirewallDecision(true, DiagnosisAllowedByOtherRule, false, blockers, []);

        // Example: a disabled rule on the wrong port gives "rule_differs:enabled,port".
        var diagnosis = snapshot.PortRule is { } differingRule
            ? "rule_differs:" + string.Join(',', ExactFields(differingRule, port))
            : DiagnosisAbsent;
        return new FirewallDecision(false, diagnosis, true, blockers, []);
    }

    /// <summary>
    /// Differences are listed in the fixed order of the checks below, which sets the order inside
    /// the rule_differs diagnosis.
    /// </summary>
    private static List<string> ExactFields(FirewallRuleFields rule, int port)
    {
        var expected = ExpectedRule(port);
        var differences = new List<string>();
        if (!rule.Enabled)
            differences.Add("enabled");
        if (rule.Protocol != expected.Protocol)
            differences.Add("protocol");
        if (rule.Direction != expected.Direction)
            differences.Add("direction");
        if (rule.Action != expected.Action)
            differences.Add("action");
        // Profiles are tested with CoversProfiles against AllProfiles, not against the active
        // profiles.
        if (!CoversProfiles(rule.Profiles, AllProfiles))
            differences.Add("profiles");
        if (rule.EdgeTraversal)
            differences.Add("edge");
        // Any application path marks the rule as differing, because the template has none.
        if (!string.IsNullOrWhiteSpace(rule.ApplicationName))
            differences.Add("application");
        // Ordinal string equality: "8443,9000" or a range differs even though it covers the port.
        if (!string.Equals(rule.LocalPorts, expected.LocalPorts, StringComparison.Ordinal))
            differences.Add("port");
        if (!string.Equals(rule.RemoteAddresses, expected.RemoteAddresses, StringComparison.OrdinalIgnoreCase))
            differences.Add("remote");
        if (!HasExactLanInterfaceTypes(rule.InterfaceTypes))
            differences.Add("interfaces");
        return differences;
    }

    internal static bool AllowRuleCoversPort(FirewallRuleFields rule, int port, string executablePath, int activeProfiles)
    {
        // Protocol 6 or 256 is accepted here, whereas ExactFields requires exactly the template's
        // 6.
        if (!rule.Enabled || rule.Direction != 1 || rule.Action != 1 || rule.Protocol is not (6 or 256))
            return false;
        if (!PortListCovers(rule.LocalPorts, port) || !RemoteCoversLocalSubnet(rule.RemoteAddresses))
            return false;

        // An active-profile mask of zero or less is treated as unknown, so the rule must cover
        // AllProfiles.
        var profilesCovered = activeProfiles <= 0
            ? CoversProfiles(rule.Profiles, AllProfiles)
            : CoversProfiles(rule.Profiles, activeProfiles);
        // Rules scoped to a service never count as covering the port.
        if (!profilesCovered || !InterfacesCoverLan(rule.InterfaceTypes) || !string.IsNullOrWhiteSpace(rule.ServiceName))
            return false;

        // No application means the rule applies to any program; otherwise it must resolve to the
        // running executable's full path, compared case-insensitively.
        return string.IsNullOrWhiteSpace(rule.ApplicationName)
            || (executablePath is not null && SamePath(rule.ApplicationName, executablePath));
    }

    /// <summary>
    /// Looser than the allow match: remote addresses and interfaces are ignored, one shared profile
    /// bit is enough, and unknown profiles count as a hit. Example: profiles 4 with active profiles
    /// 1 gives 4 &amp; 1 = 0, so no hit.
    /// </summary>
    private static bool BlockRuleHitsPort(FirewallRuleFields rule, int port, string executablePath, int activeProfiles)
    {
        if (!rule.Enabled || rule.Direction != 1 || rule.Action != 0 || rule.Protocol is not (6 or 256))
            return false;
        if (!PortListCovers(rule.LocalPorts, port))
            return false;
        if (activeProfiles > 0 && (rule.Profiles & activeProfiles) == 0)
            return false;
        if (!string.IsNullOrWhiteSpace(rule.ServiceName))
            return false;

        return string.IsNullOrWhiteSpace(rule.ApplicationName)
            || (executablePath is not null && SamePath(rule.ApplicationName, executablePath));
    }

    internal static bool IsOwnBlockRule(FirewallRuleFields rule, int port)
    {
        return IsOwnBlockRule(rule, port, OwnInstallRoots.Value);
    }

    internal static bool IsOwnBlockRule(FirewallRuleFields rule, int port, OwnRoots roots)
    {
        // Protocol and profiles are not checked for ownership.
        if (!rule.Enabled || rule.Direction != 1 || rule.Action != 0)
            return false;
        // With an application set, ownership rests on the path alone and the port is ignored.
        if (!string.IsNullOrWhiteSpace(rule.ApplicationName))
            return IsOwnExecutablePath(rule.ApplicationName, roots);

        // Example: LocalPorts "8443 " is owned for port 8443, but "8443,8444" is not.
        return string.IsNullOrWhiteSpace(rule.ServiceName)
            && string.Equals(rule.LocalPorts?.Trim(), port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            && RemoteIsAnyOrLocalSubnet(rule.RemoteAddresses);
    }

    private static bool RemoteIsAnyOrLocalSubnet(string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote) || remote.Trim() == "*")
            return true;

        return remote
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(part => string.Equals(part, "LocalSubnet", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads ProfilesDirectory from the registry and expands environment variables; only a
    /// security, access or IO failure is swallowed, and it or a blank value falls back.
    /// </summary>
    private static string ReadProfilesDirectory()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (key?.GetValue("ProfilesDirectory") is string directory && !string.IsNullOrWhiteSpace(directory))
                return Environment.ExpandEnvironmentVariables(directory);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
        }

        // Example: a system directory of C:\Windows\system32 gives C:\Users.
        return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");
    }

    internal static bool IsOwnExecutablePath(string? path)
    {
        return IsOwnExecutablePath(path, OwnInstallRoots.Value);
    }

    internal static bool IsOwnExecutablePath(string? path, OwnRoots roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        if (string.IsNullOrWhiteSpace(path))
            return false;

        string fullPath;
        try
        {
            // Slashes are normalized and variables expanded, so
            // "%ProgramFiles%/X/DraviLin.Bridge.exe" resolves; a malformed path counts as not
            // owned.
            fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Replace('/', '\\')));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // The exact file name including .exe is required, stricter than the extension-free name
        // check in EnsureInboundRule.
        if (!string.Equals(Path.GetFileName(fullPath), "DraviLin.Bridge.exe", StringComparison.OrdinalIgnoreCase))
            return false;

        // At least a folder plus the file: root\1.0\DraviLin.Bridge.exe splits into two segments,
        // while the exe placed directly in the root gives one and fails.
        if (Below(fullPath, roots.MachineInstallRoot) is { Length: >= 2 })
            return true;

        var underProfiles = Below(fullPath, roots.ProfilesDirectory);
        // Under the profiles directory the path must be
        // <user>\AppData\Local\RenbeVexBridge\<folder>\DraviLin.Bridge.exe or deeper, six
        // segments at least.
        return underProfiles is { Length: >= 6 }
            && string.Equals(underProfiles[1], "AppData", StringComparison.OrdinalIgnoreCase)
            && string.Equals(underProfiles[2], "Local", StringComparison.OrdinalIgnoreCase)
            && string.Equals(underProfiles[3], "RenbeVexBridge", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the path segments below root, or null when root is blank or the path lies outside
    /// it.
    /// </summary>
    private static string[]? Below(string fullPath, string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return null;

        // The trailing backslash stops C:\App from matching C:\Apple\....
        var prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // Empty entries are dropped, so doubled separators add no segments.
        return fullPath[prefix.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Only the configured path gets trimmed and expanded; a malformed path on either side gives
    /// false.
    /// </summary>
    private static bool SamePath(string configured, string actual)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured.Trim())),
                Path.GetFullPath(actual),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    internal static bool PortListCovers(string? localPorts, int port)
    {
        // A blank or "*" list covers every port.
        if (string.IsNullOrWhiteSpace(localPorts) || localPorts.Trim() == "*")
            return true;

        foreach (var part in localPorts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-', StringComparison.Ordinal);
            if (dash < 0)
            {
                // NumberStyles.None rejects signs and inner spaces, and non-numeric keywords
                // simply fail to parse and are skipped.
                if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var single) && single == port)
                    return true;
            }
            else if (int.TryParse(part[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out var low)
                && int.TryParse(part[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var high)
                && low <= port && port <= high)
            {
                return true;
            }
        }

        return false;
    }

    private static bool RemoteCoversLocalSubnet(string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote) || remote.Trim() == "*")
            return true;

        // One LocalSubnet entry is enough; blank or "*" already covers everything.
        return remote
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => string.Equals(part, "LocalSubnet", StringComparison.OrdinalIgnoreCase));
    }

    private static bool InterfacesCoverLan(string? interfaces)
    {
        // A blank list applies to all interfaces.
        if (string.IsNullOrWhiteSpace(interfaces))
            return true;

        // Any single match suffices, so "Wireless" alone covers the LAN here, although ExactFields
        // passes its interfaces only through HasExactLanInterfaceTypes.
        return interfaces
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => part.Equals("All", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Lan", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Wireless", StringComparison.OrdinalIgnoreCase));
    }
}
