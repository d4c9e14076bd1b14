/*
 * Describes how the Bridge is registered as a Windows service: its name, its executable and
 * arguments, its restart-on-failure schedule, its access control and its environment. `ForLayout`
 * fills the record from an install layout, and `Validate` checks each field before use.
 * `BuildRestartActions` turns the delay list into native restart actions. The account name and
 * SDDL come from `BridgeWindowsServiceAccount`, and the command line is built by
 * `BridgeCommandLine`.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeWindowsServiceDefinition(
    string ServiceName,
    string DisplayName,
    string Description,
    string ExecutablePath,
    IReadOnlyList<TimeSpan> RestartDelays,
    TimeSpan FailureResetPeriod,
    TimeSpan PreshutdownTimeout,
    IReadOnlyList<KeyValuePair<string, string>> Environment)
{
    internal const string DefaultServiceName = "DraviLinBridge";
    internal const string DefaultDisplayName = "DraviLin Bridge";
    internal const string DefaultDescription =
        "RenbeVex işletme köprüsü. Windows'ta kimse oturum açmasa da " +
        "siparişleri, yazdırmayı ve bulut eşitlemesini sürdürür.";
    internal const string BundleExtractionVariableName = "DOTNET_BUNDLE_EXTRACT_BASE_DIR";

    /// <summary>
    /// Restart delays for the first, second and later failures. `Validate` accepts one to three
    /// entries, each between 1 second and 1 hour.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> NormalRestartDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60)
    ];

    /// <summary>
    /// Longer alternative schedule, which stays within the same 1-second-to-1-hour range that
    /// `Validate` allows.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> UpdateHandoffRestartDelays =
    [
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(300)
    ];

    internal static readonly TimeSpan DefaultFailureResetPeriod = TimeSpan.FromDays(1);
    internal static readonly TimeSpan DefaultPreshutdownTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The default delays, reset period and timeout used here all pass `Validate`, but the layout's
    /// executable path is only checked when `Validate` runs.
    /// </summary>
    internal static BridgeWindowsServiceDefinition ForLayout(BridgeMachineInstallLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return new BridgeWindowsServiceDefinition(
            DefaultServiceName,
            DefaultDisplayName,
            DefaultDescription,
            layout.ExecutablePath,
            NormalRestartDelays,
            DefaultFailureResetPeriod,
            DefaultPreshutdownTimeout,
            [new KeyValuePair<string, string>(BundleExtractionVariableName, layout.RuntimeExtractionDirectory)]);
    }

    /// <summary>
    /// A path with spaces such as `C:\Program Files\X\DraviLin.Bridge.exe` becomes `"C:\Program
    /// Files\X\DraviLin.Bridge.exe" --service`, so the service manager does not split it at the
    /// space.
    /// </summary>
    internal string BinaryPathName => BridgeCommandLine.Join([ExecutablePath, "--service"]);
    internal string AccountName => BridgeWindowsServiceAccount.AccountName(ServiceName);

    /// <summary>
    /// DACL in SDDL: LocalSystem and the service's own SID get control rights without WRITE_DAC or
    /// WRITE_OWNER. Builtin administrators also get delete, WRITE_DAC and WRITE_OWNER. Interactive
    /// and service-logon users get narrower query and start-style rights.
    /// </summary>
    internal string SecurityDescriptorSddl =>
        "D:" +
        "(A;;CCDCLCSWRPWPDTLOCRRC;;;SY)" +
        "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
        "(A;;CCLCSWRPLORC;;;IU)" +
        "(A;;CCLCSWLORC;;;SU)" +
        $"(A;;CCDCLCSWRPWPLORC;;;{BridgeWindowsServiceAccount.ServiceSid(ServiceName).Value})";

    internal void Validate()
    {
        // Name must be 1 to 64 ASCII letters or digits, so it can also be embedded safely in the
        // `NT SERVICE` account name and the SID hash.
        if (ServiceName.Length is < 1 or > 64 ||
            !ServiceName.All(static character => char.IsAsciiLetterOrDigit(character)))
        {
            throw new InvalidOperationException("The Bridge service name is invalid.");
        }

        if (string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 128 ||
            string.IsNullOrWhiteSpace(Description) || Description.Length > 512)
        {
            throw new InvalidOperationException("The Bridge service display name or description is invalid.");
        }

        if (!Path.IsPathFullyQualified(ExecutablePath) ||
            !string.Equals(Path.GetFileName(ExecutablePath), "DraviLin.Bridge.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The Bridge service executable path is invalid.");
        }

        if (RestartDelays.Count is < 1 or > 3 ||
            RestartDelays.Any(static delay => delay < TimeSpan.FromSeconds(1) || delay > TimeSpan.FromHours(1)) ||
            FailureResetPeriod < TimeSpan.FromHours(1) ||
            PreshutdownTimeout < TimeSpan.FromSeconds(10) || PreshutdownTimeout > TimeSpan.FromMinutes(3))
        {
            throw new InvalidOperationException("The Bridge service recovery settings are invalid.");
        }

        // Keys must be non-empty and free of `=`, and neither part may hold NUL. Windows
        // environment blocks are NUL-delimited `name=value` entries, so either character would
        // corrupt the entry.
        if (Environment.Any(static variable =>
            variable.Key.Length == 0 || variable.Key.Contains('=') ||
            variable.Key.Contains('\0') || variable.Value.Contains('\0')))
        {
            throw new InvalidOperationException("The Bridge service environment is invalid.");
        }
    }

    internal static BridgeWindowsServiceNative.ScAction[] BuildRestartActions(IReadOnlyList<TimeSpan> delays)
    {
        ArgumentNullException.ThrowIfNull(delays);
        // Type 1 is the restart action. The delay is in milliseconds, so 5 seconds becomes 5000.
        // The checked cast throws `OverflowException` instead of wrapping if a delay exceeds the
        // `uint` range.
        return delays.Select(static delay => new BridgeWindowsServiceNative.ScAction
        {
            Type = 1,
            Delay = checked((uint)delay.TotalMilliseconds)
        }).ToArray();
    }
}

internal static class BridgeWindowsServiceAccount
{
    internal static string AccountName(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        return @"NT SERVICE\" + serviceName;
    }

    /// <summary>
    /// Derives the per-service SID: the SHA-1 of the upper-cased name in UTF-16LE gives 20 bytes,
    /// read as five little-endian 32-bit values after `S-1-5-80`.
    /// </summary>
    internal static SecurityIdentifier ServiceSid(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        var normalized = serviceName.ToUpperInvariant();
        var digest = SHA1.HashData(Encoding.Unicode.GetBytes(normalized));
        var parts = Enumerable.Range(0, digest.Length / sizeof(uint))
            .Select(index => BinaryPrimitives.ReadUInt32LittleEndian(digest.AsSpan(index * sizeof(uint))));
        return new SecurityIdentifier("S-1-5-80-" + string.Join("-", parts));
    }
}

internal static class BridgeCommandLine
{
    internal static string Join(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return string.Join(' ', arguments.Select(Quote));
    }

    /// <summary>
    /// Quotes an argument so that the standard Windows argv parsing recovers it unchanged. Empty
    /// strings and strings containing whitespace or quotes get wrapped, and everything else is
    /// returned as is.
    /// </summary>
    internal static string Quote(string argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        if (argument.Length > 0 &&
            argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
        {
            return argument;
        }

        var quoted = new StringBuilder(argument.Length + 2).Append('"');
        var pendingBackslashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                pendingBackslashes++;
                continue;
            }

            // Backslashes count literally unless a quote follows them. Before an embedded quote
            // they are doubled and one more escapes the quote, so `a\"b` becomes `a\\\"b`.
            quoted.Append('\\', character == '"' ? pendingBackslashes * 2 + 1 : pendingBackslashes);
            quoted.Append(character);
            pendingBackslashes = 0;
        }

        // Trailing backslashes are doubled so that the closing quote stays unescaped, so `C:\a b\`
        // becomes `"C:\a b\\"`.
        return quoted.Append('\\', pendingBackslashes * 2).Append('"').ToString();
    }
}
