/*
 * Chooses the named pipe a control client connects to and the server identity it expects there:
 * either the fixed service pipe or a per-directory development pipe whose name is derived from a
 * data directory. ForClientFromEnvironment reads the process account, session and environment
 * variables and hands them to ForClient.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DraviLin.Bridge.Services;

/// <summary>The control pipe a client connects to and the server identity it expects there.</summary>
internal sealed record BridgeControlEndpoint(
    string PipeName,
    BridgeControlServerExpectation Expectation)
{
    /// <summary>Selects the Windows Service pipe unless a console run is allowed, then the per-user development pipe.</summary>
    internal static BridgeControlEndpoint ForClient(
        string environmentName,
        string? dataDirectoryOverride,
        SecurityIdentifier currentUser,
        int currentSessionId)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        // A non-null explanation from ExplainConsoleRefusal selects the service endpoint;
        // otherwise the client expects a server running as the current user in the current
        // session.
        return BridgeServiceProgram.ExplainConsoleRefusal(environmentName, dataDirectoryOverride) is not null
            ? WindowsService
            : new BridgeControlEndpoint(
                DevelopmentPipeName(dataDirectoryOverride!),
                new BridgeControlServerExpectation([currentUser], currentSessionId));
    }

    /// <summary>
    /// Reads the current process account and session.
    /// </summary>
    internal static BridgeControlEndpoint ForClientFromEnvironment()
    {
        using var identity = WindowsIdentity.GetCurrent();
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return ForClient(
            BridgeRuntimeEnvironment.GetEnvironmentName(),
            Environment.GetEnvironmentVariable("RENBEVEX_BRIDGE_DATA_DIR"),
            identity.User!,
            process.SessionId);
    }

    internal static string DevelopmentPipeName(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Spellings of one directory map to one pipe: "C:\data\" and "c:\Data" both normalize to
        // "C:\DATA".
        var normalized = Path.GetFullPath(dataDirectory.Trim())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        // The first 12 bytes of the SHA-256 digest become 24 lowercase hex characters after the
        // prefix.
        return $"DraviLin.Bridge.Control.v1.dev-{Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant()}";
    }

    internal static PipeSecurity CreateServerSecurityForCurrentAccount()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The SID is passed on before the using declaration disposes the identity at return.
        return BridgeControlPipeSecurity.CreateServerSecurity(identity.User!, null, true);
    }

    /// <summary>The supported Windows Service identity for this build.</summary>
    internal static BridgeControlEndpoint WindowsService { get; } = new(
        "DraviLin.Bridge.Control.v1",
        BridgeControlServerExpectation.WindowsService);
}
