/*
 * Holds the rules for restarting a dead Bridge Main. It covers how a restart attempt is carried on
 * the command line, which host mode and environment allow restarts, and how long to wait before
 * each attempt. It also packs a Main's process id, start ticks and attempt number into one
 * colon-separated string and reads it back. A value written by FormatSupervisedMain parses back
 * through TryParseSupervisedMain to the same identity and attempt.
 */
using System.Globalization;

namespace DraviLin.Bridge.Services;

internal static class BridgeSupervisorRestart
{
    internal const string ArgumentPrefix = "--supervisor-restart=";
    internal const string SupervisedMainVariableName = "RENBEVEX_BRIDGE_SUPERVISED_MAIN";

    internal static bool IsSupervisorRestart(IEnumerable<string> arguments) =>
        arguments.Any(argument => argument?.StartsWith(ArgumentPrefix, StringComparison.Ordinal) == true);

    /// <summary>
    /// Takes the last matching argument, so a later prefix wins over earlier ones. Anything after
    /// the prefix that is not plain digits reads as 0, since NumberStyles.None rejects signs,
    /// spaces and separators; so does a value of zero. For example --supervisor-restart=3 gives 3,
    /// while --supervisor-restart=-1 gives 0.
    /// </summary>
    internal static int ReadAttempt(IEnumerable<string> arguments)
    {
        var value = arguments.LastOrDefault(
            candidate => candidate?.StartsWith(ArgumentPrefix, StringComparison.Ordinal) == true);
        return value is null
               || !int.TryParse(
                   value.AsSpan(ArgumentPrefix.Length),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var attempt)
               || attempt <= 0
                   ? 0
                   : attempt;
    }

    /// <summary>
    /// Restarts apply only in Desktop mode, and only when the environment name is blank or
    /// Production, compared after trimming and ignoring case; " production " qualifies, Staging
    /// does not.
    /// </summary>
    internal static bool RestartsDeadMain(string environmentName, BridgeHostMode hostMode = BridgeHostMode.Desktop)
    {
        return hostMode == BridgeHostMode.Desktop
            && (string.IsNullOrWhiteSpace(environmentName)
                || string.Equals(
                    environmentName.Trim(),
                    "Production",
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Back-off grows with the attempt: 1 or less waits 5 seconds, 2 waits 30 seconds, 3 waits 2
    /// minutes and any later attempt 5 minutes.
    /// </summary>
    internal static TimeSpan RestartDelay(int attempt) => attempt switch
    {
        <= 1 => TimeSpan.FromSeconds(5),
        2 => TimeSpan.FromSeconds(30),
        3 => TimeSpan.FromMinutes(2),
        _ => TimeSpan.FromMinutes(5),
    };

    internal static string FormatSupervisedMain(BridgeMainProcessIdentity main, int restartAttempt) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{main.ProcessId}:{main.StartTimeUtcTicks}:{restartAttempt}");

    /// <summary>
    /// Succeeds only for exactly three unsigned decimal fields with a positive process id and
    /// positive start ticks; the attempt may be 0. The last clause assigns main inside the
    /// expression and is always true, so main is set only when every earlier check passed.
    /// </summary>
    internal static bool TryParseSupervisedMain(
        string? value,
        out BridgeMainProcessIdentity? main,
        out int restartAttempt)
    {
        main = null;
        restartAttempt = 0;
        var parts = value?.Split(':');
        return parts is not null
               && parts.Length == 3
               && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var processId)
               && processId > 0
               && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var startTicks)
               && startTicks > 0
               && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out restartAttempt)
               && (main = new BridgeMainProcessIdentity(processId, startTicks)) is not null;
    }
}
