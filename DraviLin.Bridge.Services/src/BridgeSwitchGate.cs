using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The service switch's precondition: open when nothing blocks it, otherwise the blocking item, how many there are,
/// and the message to show.
/// </summary>
internal sealed record BridgeSwitchGate(string? BlockingItem, int Count, string Message)
{
    /// <summary>
    /// Only a gate with no blocking item is open, and then Message is null despite its non-null
    /// type.
    /// </summary>
    internal static BridgeSwitchGate Open { get; } = new(null, 0, null!);
    internal bool IsOpen => BlockingItem is null;

    internal static BridgeSwitchGate Blocked(string item, int count, string message) => new(item, count, message);
}

/// <summary>
/// The desktop Bridge answering <c>--switch-to-service</c>.
///
/// The desktop Bridge hosts a second pipe on the same control protocol and lets the console *ask* it to switch.
/// Only callers running as the same user as this Bridge are accepted.
/// </summary>
internal sealed class BridgeDesktopSwitchEndpoint : IBridgeControlRequestHandler, IAsyncDisposable
{
    private readonly BridgeServiceSwitch _switch;
    private BridgeControlPipeServer? _server;

    private BridgeDesktopSwitchEndpoint(BridgeServiceSwitch serviceSwitch)
    {
        _switch = serviceSwitch;
    }

    public string ServiceState => "running";

    /// <summary>
    /// The pipe name is keyed by the account's SID, or by the normalized explicit data directory when the console
    /// would accept that environment, so a development host can run beside the real one.
    /// </summary>
    internal static string PipeName(SecurityIdentifier user, string environmentName, string? dataDirectoryOverride)
    {
        ArgumentNullException.ThrowIfNull(user);
        // A null refusal means the console accepts this environment and override, and only then is
        // the override used as the key. In every other case the account's SID is the key.
        var key = BridgeServiceProgram.ExplainConsoleRefusal(environmentName, dataDirectoryOverride) is null
            ? Path.GetFullPath(dataDirectoryOverride!.Trim()).TrimEnd('\\').ToUpperInvariant()
            : user.Value;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // Only the first 12 bytes of the hash go into the name, as 24 lowercase hex characters.
        // The same account, or the same data directory in any casing and with or without a
        // trailing backslash, always gives the same name.
        return $"DraviLin.Bridge.Control.v1.desktop-{Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant()}";
    }

    /// <summary>
    /// The name this Bridge serves on, from the current account, the environment name and the data-directory
    /// override in the environment.
    /// </summary>
    internal static string PipeNameFromEnvironment()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return PipeName(identity.User!, BridgeRuntimeEnvironment.GetEnvironmentName(), Environment.GetEnvironmentVariable("RENBEVEX_BRIDGE_DATA_DIR"));
    }

    internal static BridgeDesktopSwitchEndpoint? Start(BridgeServiceSwitch serviceSwitch, ILogger logger)
    {
        BridgeControlPipeServer? server = null;
        try
        {
            ArgumentNullException.ThrowIfNull(serviceSwitch);

            using var identity = WindowsIdentity.GetCurrent();
            var user = identity.User!;
            var endpoint = new BridgeDesktopSwitchEndpoint(serviceSwitch);
            server = new BridgeControlPipeServer(new BridgeControlPipeServerOptions(PipeNameFromEnvironment(), BridgeControlPipeSecurity.CreateServerSecurity(user), BridgeRuntimeVersion.Value, 2),
                endpoint,
                new BridgeControlAuthorizationPolicy(new[] { user }),
                logger);
            server.Start();
            endpoint._server = server;
            return endpoint;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The switch then has nobody to hand its request to. The command reports that in Turkish instead of
            // failing with a name the operator has never seen.
            logger.LogWarning(ex, "The desktop Bridge's switch pipe did not open; --switch-to-service cannot reach this Bridge.");
            // Disposal is started but not awaited. A server that never opened is cleaned up in the
            // background, and a synchronous throw only gets logged.
            try { _ = server?.DisposeAsync().AsTask(); } catch (Exception clean) when (clean is not OutOfMemoryException) { logger.LogDebug(clean, "The desktop Bridge's unopened switch pipe did not close cleanly."); }
            return null;
        }
    }

    public Task<BridgeControlEnvelope> HandleAsync(BridgeControlCaller caller, BridgeControlEnvelope request, CancellationToken cancellationToken)
    {
        // Only "switch.status" and "switch.run" are answered. Any other type fails with
        // "unavailable".
        BridgeControlEnvelope reply = request.Type switch
        {
            "switch.status" => request.Success(_switch.Status),
            "switch.run" => request.Success(_switch.Start(request.ReadPayload<BridgeControlSwitchRunRequest>().SetupPath)),
            _ => request.Failure("unavailable", "Masaüstü Bridge bu isteği karşılamaz."),
        };
        return Task.FromResult(reply);
    }

    public ValueTask DisposeAsync() => _server?.DisposeAsync() ?? ValueTask.CompletedTask;
}
