/*
 * Sets the Windows access rules for the control pipe and identifies the process on each end.
 * CreateServerSecurity builds the rules and CreateServerStream applies them when a listening
 * instance is created. ResolveCaller reads a connected client's account, elevation and session on
 * the server side, and VerifyServer checks the serving process's account and session on the client
 * side. Each process-id lookup calls kernel32 or advapi32 directly and throws when the call fails.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DraviLin.Bridge.Services;

/// <summary>Windows access rules and identities of the control pipe's two ends.</summary>
internal static class BridgeControlPipeSecurity
{
    /// <summary>
    /// The owner gets full control and each additional user read/write; unless
    /// <paramref name="ownerOnly"/>, LocalSystem and administrators get full control and
    /// interactive users read/write (the trays of a machine service).
    /// </summary>
    internal static PipeSecurity CreateServerSecurity(
        SecurityIdentifier owner,
        IReadOnlyCollection<SecurityIdentifier>? additionalUsers = null,
        bool ownerOnly = true)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var security = new PipeSecurity();
        // The owner always gets full control, whatever the other settings are.
        security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        foreach (var user in additionalUsers ?? [])
        {
            security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        }

        // The machine-wide rules are added only for a pipe that is not owner-only, letting
        // LocalSystem, administrators and interactive users reach it.
        if (!ownerOnly)
        {
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        }

        return security;
    }

    /// <summary>One listening instance; the first one of a server refuses a name another process holds.</summary>
    internal static NamedPipeServerStream CreateServerStream(string pipeName, PipeSecurity security, int maxInstances, bool firstInstance)
    {
        // FirstPipeInstance makes Windows refuse the creation when the name already exists, so the
        // first instance cannot attach to a pipe another process created.
        var options = PipeOptions.Asynchronous | (firstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        // The access rules apply only on Windows; elsewhere the security argument is ignored.
        return OperatingSystem.IsWindows()
            ? NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, options, 0, 0, security)
            : new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, options);
    }

    /// <summary>The connected client's account, session and elevation, read from its token.</summary>
    [SupportedOSPlatform("windows")]
    internal static BridgeControlCaller ResolveCaller(NamedPipeServerStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        BridgeControlCaller? caller = null;
        // RunAsClient impersonates the connected client, so GetCurrent returns the client's token
        // rather than the server's. The account and elevation are captured inside that callback.
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(System.Security.Principal.TokenAccessLevels.Query);
            caller = new BridgeControlCaller(
                identity.User!,
                0,
                identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator));
        });
        // The session cannot be read from the impersonated token here, so it is taken from the
        // client process instead. Either failing call throws IOException with the last Win32
        // error.
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId) || !ProcessIdToSessionId(processId, out var sessionId))
        {
            throw new IOException("The control pipe client's process could not be read.", Marshal.GetLastWin32Error());
        }

        // Copies the captured caller with the session id read from the client process.
        return caller! with { SessionId = (int)sessionId };
    }

    /// <summary>Throws UnauthorizedAccessException unless the pipe is served by whom the expectation names.</summary>
    [SupportedOSPlatform("windows")]
    internal static void VerifyServer(NamedPipeClientStream pipe, BridgeControlServerExpectation expectation)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(expectation);
        // Reads the serving process id and its session; a failure throws IOException rather than
        // letting the connection continue unverified.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId) || !ProcessIdToSessionId(processId, out var sessionId))
        {
            throw new IOException("The control pipe server's process could not be read.", Marshal.GetLastWin32Error());
        }

        using var process = System.Diagnostics.Process.GetProcessById((int)processId);
        // Failing to open the server's token throws UnauthorizedAccessException, so the client
        // rejects the pipe rather than trusting it.
        if (!OpenProcessToken(process.Handle, 0x0008, out var token))
        {
            throw new UnauthorizedAccessException("The control pipe server's account could not be read.");
        }

        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            // A token without a user, or an account and session pair the expectation does not
            // accept, ends the connection attempt with UnauthorizedAccessException.
            if (identity.User is null || !expectation.Accepts(identity.User, (int)sessionId))
            {
                throw new UnauthorizedAccessException("The control pipe is not served by the expected Bridge.");
            }
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint desiredAccess, out SafeAccessTokenHandle token);
}
