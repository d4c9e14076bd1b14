using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Management = System.Management;
using Microsoft.Extensions.Logging;
using Diagnostics = System.Diagnostics;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    /// <summary>
    /// Reads Windows Security Center over WMI and lists up to three enabled
    /// third-party firewall products as short codes. Empty off Windows or when the
    /// query fails.
    /// </summary>
    internal static IReadOnlyList<string> ReadThirdPartyFirewalls()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        try
        {
            using var searcher = new Management.ManagementObjectSearcher(
                "root\\SecurityCenter2",
                "SELECT displayName, productState FROM FirewallProduct");
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);
            var names = new List<string>();
            foreach (Management.ManagementObject product in searcher.Get())
            {
                using (product)
                {
                    var displayName = Convert.ToString(product["displayName"], CultureInfo.InvariantCulture);
                    var state = Convert.ToInt64(product["productState"] ?? 0L, CultureInfo.InvariantCulture);
                    // Bits 12 to 15 of productState hold the on/off nibble; only the value 1
                    // counts as enabled, so a state of 0x41000 gives 1 and is listed, while
                    // 0x40000 gives 0 and is skipped.
                    var enabled = (state >> 12) & 0xF;
                    if (string.IsNullOrWhiteSpace(displayName)
                        || enabled != 1
                        || displayName.Contains("Windows", StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // Windows Defender / built-ins always have *a* firewall on.
                    }

                    var code = ProductCode(displayName);
                    // Names are still read after three codes are stored, but only the first three
                    // kept codes are returned.
                    if (code is not null && names.Count < 3)
                    {
                        names.Add(code);
                    }
                }
            }

            return names;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return [];
        }
    }

    /// <summary>
    /// A lowercase code for a product's display name: letters, digits and dots stay,
    /// everything else folds into single hyphens, at most 32 characters. Null when
    /// the code does not start with a letter.
    /// </summary>
    internal static string? ProductCode(string displayName)
    {
        var letters = string.Concat(displayName.Trim().ToLowerInvariant().Select(character =>
            character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' ? character : '-'))
            .Trim('-');
        // Replacing doubled hyphens repeatedly folds any run into one, so "a   b" gives "a-b".
        while (letters.Contains("--", StringComparison.Ordinal))
        {
            letters = letters.Replace("--", "-", StringComparison.Ordinal);
        }

        // Cutting to 32 characters can leave a trailing hyphen, so it is trimmed again after the
        // cut.
        if (letters.Length > 32)
        {
            letters = letters[..32].TrimEnd('-');
        }

        // A code that starts with a digit or a dot gives null, so "3com" yields no entry.
        return letters.Length > 0 && letters[0] is >= 'a' and <= 'z' ? letters : null;
    }

    internal static bool TryProvisionMachineRule(int port, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // Ports below 1024 are rejected here and by the provisioning command alike.
        if (!OperatingSystem.IsWindows() || port is < 1024 or > 65535)
        {
            return false;
        }

        var result = RepairElevated(port, (level, message) => logger.Log(level, "{Message}", message), BridgeMachineInstallLayout.Default.DataRoot);
        if (result.RuleInPlace)
        {
            logger.LogInformation("Managed LAN firewall rule for port {Port} covers every network profile.", port);
        }
        else
        {
            logger.LogWarning("Managed LAN firewall rule for port {Port} could not be added; the Bridge works over Cloud without it.", port);
        }

        return result.RuleInPlace;
    }

    /// <summary>
    /// Ensures the exact rule for the port and removes the firewall block rules that
    /// stop this LAN traffic (a block rule for the DraviLin Bridge program or for
    /// exactly this port). Rules that cannot be changed are kept and counted. The
    /// result is written to the given folder when one is supplied.
    /// </summary>
    internal static RepairResult RepairElevated(int port, Action<LogLevel, string> log, string? resultDirectory)
    {
        ArgumentNullException.ThrowIfNull(log);
        // The allow rule is ensured before block rules are touched, so a failure while reading
        // block rules still leaves ruleInPlace reported from this step.
        var ruleInPlace = TryEnsureExactRule(port, allowMutation: true);
        var removedBlockRules = 0;
        var keptBlockRules = 0;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (policyType is not null)
            {
                var issued = new List<object>();
                try
                {
                    // Every COM object obtained here goes into the issued list so the finally
                    // block can release all of them, including when a later call throws.
                    var firewall = Track(issued, Activator.CreateInstance(policyType)!);
                    var rules = Track(issued, ((dynamic)firewall).Rules);
                    var blockRules = new List<(object Rule, FirewallRuleFields Fields)>();
                    foreach (var rule in (IEnumerable)rules)
                    {
                        if (rule is null)
                        {
                            continue;
                        }

                        // Every COM object a rule hands out is ours to release even when
                        // it is left standing.
                        Track(issued, rule);
                        // Fields are read while enumerating, but removal waits for a second pass
                        // so the collection is not changed during enumeration.
                        var fields = ReadRelevantRule(rule, port);
                        if (fields is not null && IsOwnBlockRule(fields, port))
                        {
                            blockRules.Add((rule, fields));
                        }
                    }

                    foreach (var (rule, fields) in blockRules)
                    {
                        var reason = string.IsNullOrWhiteSpace(fields.ApplicationName)
                            ? "a block rule for exactly port " + port.ToString(CultureInfo.InvariantCulture)
                            : "a block rule for the DraviLin Bridge program " + fields.ApplicationName;
                        // The rule is renamed to a fresh unique name before removal because Remove
                        // works by name, and a shared name would also take out other rules with
                        // the same name.
                        var removedName = "DraviLin Bridge - removed block " + Guid.NewGuid().ToString("N");
                        try
                        {
                            ((dynamic)rule).Name = removedName;
                            ((dynamic)rules).Remove(removedName);
                            // The counter only grows after Remove returns without throwing; a rule
                            // that refuses the rename or removal is counted as kept instead.
                            removedBlockRules++;
                            log(LogLevel.Warning, $"Removed the Windows firewall rule \"{fields.Name}\": {reason}, which kept phones from reaching the Bridge (TG#2416).");
                        }
                        catch (Exception exception) when (exception is not OutOfMemoryException)
                        {
                            keptBlockRules++;
                            log(LogLevel.Warning, $"Kept the Windows firewall rule \"{fields.Name}\" ({reason}): it cannot be changed here, likely a policy rule ({exception.GetType().Name}).");
                        }
                    }
                }
                finally
                {
                    ReleaseComObjects(issued);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            log(LogLevel.Warning, "The Windows firewall block rules could not be read (" + exception.GetType().Name + ").");
        }

        var result = new RepairResult(ruleInPlace, removedBlockRules, keptBlockRules, DateTimeOffset.UtcNow);
        // A null or blank folder skips the write entirely, and a failed write is only logged, so
        // the returned result is the same either way.
        if (!string.IsNullOrWhiteSpace(resultDirectory)
            && !BridgeDataFolderFile.TryReplace(
                resultDirectory,
                RepairResultFileName,
                System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))))
        {
            log(LogLevel.Information, "The firewall repair result could not be kept (missing folder, a link, or a write error).");
        }

        return result;
    }

    /// <summary>
    /// The last repair's result as a short code; null when it is missing, unreadable
    /// or clean.
    /// </summary>
    internal static string? ReadRepairCode(string? resultDirectory)
    {
        if (string.IsNullOrWhiteSpace(resultDirectory))
        {
            return null;
        }

        try
        {
            var path = Path.Combine(resultDirectory, RepairResultFileName);
            var file = new FileInfo(path);
            // Reparse points and files over 4096 bytes are not read, which keeps a link or an
            // oversized file from being parsed.
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length > 4_096)
            {
                return null;
            }

            var result = System.Text.Json.JsonSerializer.Deserialize<RepairResult>(
                File.ReadAllText(path),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            // A clean result means the rule is in place with no removed and no kept block rules;
            // it yields null, the same as a missing file.
            return result is null || (result.RuleInPlace && result.RemovedBlockRules == 0 && result.KeptBlockRules == 0)
                ? null
                : string.Create(CultureInfo.InvariantCulture, $"removed:{result.RemovedBlockRules},kept:{result.KeptBlockRules},rule:{(result.RuleInPlace ? "yes" : "no")}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            // a malformed or locked repair result is a missing code, nothing more.
            return null;
        }
    }

    /// <summary>
    /// Runs the elevated repair when the process was started with the provisioning
    /// argument and a port, from the Bridge's own executable. Exit codes: 0 when the
    /// rule is in place, 2 for bad arguments, 3 for an unexpected executable, 4 when
    /// the rule is missing.
    /// </summary>
    internal static bool TryRunProvisioningCommand(IReadOnlyList<string> args, out int exitCode, string? resultDirectory = null)
    {
        exitCode = 0;
        // Returning false means the arguments are not a provisioning command; true means they are,
        // and exitCode holds the outcome.
        if (args.Count == 0 || !string.Equals(args[0], ProvisionArgument, StringComparison.Ordinal))
        {
            return false;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "+5000" or " 5000" give exit
        // code 2.
        if (args.Count != 2
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1024 or > 65535)
        {
            exitCode = 2;
            return true;
        }

        var path = Environment.ProcessPath;
        // The repair only runs from an executable whose file name is DraviLin.Bridge, compared
        // without case, at a fully qualified path.
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path)
            || !string.Equals(Path.GetFileNameWithoutExtension(path), "DraviLin.Bridge", StringComparison.OrdinalIgnoreCase))
        {
            exitCode = 3;
            return true;
        }

        // The log callback discards messages here, so only the exit code and the written result
        // file report the outcome.
        var result = RepairElevated(port, (_, _) => { }, resultDirectory);
        exitCode = result.RuleInPlace ? 0 : 4;
        return true;
    }

    internal static bool TryRemoveRule()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
            if (policyType is null)
            {
                return false;
            }

            var issued = new List<object>();
            try
            {
                var firewall = Track(issued, Activator.CreateInstance(policyType)!);
                var rules = Track(issued, ((dynamic)firewall).Rules);
                var removed = false;
                // The current and legacy rules are removed independently, so a failure on one does
                // not stop the other; the result is true when either removal succeeded.
                try
                {
                    ((dynamic)rules).Remove(RuleName);
                    removed = true;
                }
                catch
                {
                    // A missing rule is already the desired uninstalled state.
                }

                try
                {
                    ((dynamic)rules).Remove(LegacyRuleName);
                    removed = true;
                }
                catch
                {
                    // The legacy rule from older builds; a missing one is fine too.
                }

                return removed;
            }
            finally
            {
                ReleaseComObjects(issued);
            }
        }
        catch
        {
            return false;
        }
    }

    private void RequestMachineRepair()
    {
        var now = Environment.TickCount64;
        var next = Interlocked.Read(ref _nextMachineRepairTick);
        // The check and the compare-exchange together let only one caller per interval start a
        // repair; a caller that loses the exchange to another thread returns without logging or
        // starting anything.
        if (next != 0 && now < next || Interlocked.CompareExchange(ref _nextMachineRepairTick, now + (long)MachineRepairInterval.TotalMilliseconds, next) != next)
        {
            return;
        }

        _logger.LogInformation("Managed LAN firewall does not confirm the port; the Bridge's SYSTEM update task repairs it (our rule, our own block rules).");
        BridgeServiceUpdateApplier.TryStartRepair(_logger);
    }
}
