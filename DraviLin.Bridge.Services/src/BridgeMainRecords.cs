/*
 * Gathers the process-level startup hooks as replaceable delegates. The production instance wires
 * them to environment variables, the runtime lease, restart waiting and exit recording. The E2E
 * failure writer saves the exception chain in the data directory and swallows its own errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlNotificationEvent(string Severity, string Title, string Message);

internal sealed record BridgeCoreRuntimeEnvironment(
    Func<IReadOnlyCollection<string>, Task> WaitForPreviousPairingInstanceAsync,
    Func<BridgeE2EPairingBootstrap> TakeE2EPairingBootstrap,
    Func<(IDisposable? Lease, bool AlreadyRunning)> CreateRuntimeLease,
    Func<bool> IsE2E,
    Action<Exception> WriteE2EStartupFailure,
    Action<Exception> LogStartupFailureWithoutServices,
    Action<int> RecordApplicationExit)
{
    internal static BridgeCoreRuntimeEnvironment Production { get; } = new(
        WaitForPreviousPairingInstanceAsync: static arguments =>
            BridgeProcessRestartService.WaitForPreviousPairingInstanceAsync(arguments),
        TakeE2EPairingBootstrap: BridgeRuntimeEnvironment.TakeE2EPairingBootstrapFromEnvironment,
        CreateRuntimeLease: static () =>
        {
            // Converts the out parameter into a tuple so the lease factory fits a Func signature.
            IDisposable? lease = BridgeRuntimeEnvironment.CreateRuntimeLeaseFromEnvironment(out bool alreadyRunning);
            return (lease, alreadyRunning);
        },
        IsE2E: static () => string.Equals(
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")?.Trim(),
            "E2E",
            StringComparison.OrdinalIgnoreCase),
        WriteE2EStartupFailure: TryWriteE2EStartupFailure,
        LogStartupFailureWithoutServices: static exception =>
        {
            using LoggingService logging = new(new ConfigurationService(NullLogger<ConfigurationService>.Instance, null, null));
            // Built by hand with a null logger for configuration, since startup failed before
            // services existed.
            logging.Initialize();
            logging.LogError("Bridge startup failed before service initialization.", exception, true);
        },
        RecordApplicationExit: BridgeMainExitMarker.RecordApplicationExit);

    private static void TryWriteE2EStartupFailure(Exception exception)
    {
        try
        {
            string? root = Environment.GetEnvironmentVariable("RENBEVEX_BRIDGE_DATA_DIR");
            // Writes nothing unless the variable names an existing absolute directory.
            if (string.IsNullOrWhiteSpace(root) ||
                !Path.IsPathFullyQualified(root) ||
                !Directory.Exists(root))
            {
                return;
            }
            List<string> lines = new();
            // Walks InnerException outermost first and keeps at most 8 entries, so a chain of 10
            // yields 8 lines of full type name and message.
            for (Exception? current = exception; current is not null && lines.Count < 8; current = current.InnerException)
            {
                lines.Add(current.GetType().FullName + ": " + current.Message);
            }
            // Overwrites any earlier failure log in that directory.
            File.WriteAllLines(Path.Combine(root, "e2e-startup-failure.log"), lines);
        }
        catch
        {
            // Diagnostics must not replace the original startup failure.
        }
    }
}
