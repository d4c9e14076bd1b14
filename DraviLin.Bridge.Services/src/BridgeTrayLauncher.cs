/*
 * Starts a minimized tray process in each active Windows session from a process running as
 * LocalSystem. StartInUserSessions lists the sessions through the Terminal Services API, reads
 * each native record by pointer offset, and passes the active ones to StartInSession.
 * StartInSession takes that session user's token, builds the user's environment and launches the
 * executable with the tray flags as that user. Each failure is logged and skipped, so one session
 * that cannot get a tray does not stop the others; on other operating systems no session is
 * touched.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Starts the tray in every signed-in Windows session, from a process that runs as LocalSystem
/// (the service start after an install or update).
/// </summary>
internal static class BridgeTrayLauncher
{
    private const int WtsActive = 0;
    private const uint CreateUnicodeEnvironment = 0x0000_0400;

    /// <summary>
    /// True only when the current Windows identity is the LocalSystem account; on any other
    /// operating system it is false without querying an identity.
    /// </summary>
    internal static bool RunsAsSystem()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // The identity wraps a token handle, so it is disposed once IsSystem has been read.
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }

    internal static void StartInUserSessions(string executablePath, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(logger);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // A zero server handle means the local machine, and version 1 is the only version this
        // call accepts; the call returns one native array that must be freed with WTSFreeMemory.
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var sessions, out var count))
        {
            // The error is read right after the failed call; SetLastError on the import keeps it
            // from being overwritten first.
            logger.LogWarning(new Win32Exception(Marshal.GetLastWin32Error()), "The signed-in Windows sessions could not be listed; no tray was started.");
            return;
        }

        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var index = 0; index < count; index++)
            {
                // Records sit back to back in the native buffer, so record N starts at N times the
                // marshalled size; on a 64-bit process the size is 24, so index 2 is read at
                // offset 48.
                var session = Marshal.PtrToStructure<WtsSessionInfo>(sessions + (index * size));
                // Only active sessions get a tray; disconnected and idle sessions are skipped.
                if (session.State == WtsActive)
                {
                    StartInSession(session.SessionId, executablePath, logger);
                }
            }
        }
        finally
        {
            // Frees the session array even when starting a tray throws part way through the loop.
            WTSFreeMemory(sessions);
        }
    }

    private static void StartInSession(uint sessionId, string executablePath, ILogger logger)
    {
        // Any failure to get a token is treated as a session with no signed-in user and only
        // logged at debug level.
        if (!WTSQueryUserToken(sessionId, out var token))
        {
            logger.LogDebug("Session {SessionId} has no signed-in user; no tray there.", sessionId);
            return;
        }

        var environment = nint.Zero;
        try
        {
            // Builds the signed-in user's own environment; inherit is false, so none of this
            // service process's variables are merged in.
            CreateEnvironmentBlock(out environment, token, false);
            // The desktop name puts the tray's window on the session's interactive desktop instead
            // of the service's hidden one.
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            var commandLine = BridgeCommandLine.Join([executablePath, "--tray", "--minimized"]);
            // Handles are not inherited, the block is flagged as Unicode to match what
            // CreateEnvironmentBlock returns, and the working directory is the executable's
            // folder.
            if (!CreateProcessAsUserW(token, null, commandLine, nint.Zero, nint.Zero, false, CreateUnicodeEnvironment, environment,
                    System.IO.Path.GetDirectoryName(executablePath), ref startup, out var process))
            {
                logger.LogWarning(new Win32Exception(Marshal.GetLastWin32Error()), "The tray could not be started in session {SessionId}.", sessionId);
                return;
            }

            // The tray keeps running on its own; its process and thread handles are closed only so
            // this service does not hold them.
            CloseHandle(process.Process);
            CloseHandle(process.Thread);
            logger.LogInformation("The tray was started in session {SessionId}.", sessionId);
        }
        finally
        {
            // The environment stays zero when no block was built, and only a built block is
            // destroyed.
            if (environment != nint.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            // The token came from a successful query, so it is closed on every path past that
            // point, including a failed start.
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Layout of one native session record; WinStationName points to a string inside the same
    /// buffer and is never read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public uint SessionId;
        public nint WinStationName;
        public int State;
    }

    /// <summary>
    /// Native startup layout; Size must hold the marshalled size before the call, and fields left
    /// unset stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved2Pointer, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Filled by CreateProcessAsUserW; only the two handles are used, to close them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, [MarshalAs(UnmanagedType.Bool)] bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcessAsUserW(
        nint token,
        string? applicationName,
        string commandLine,
        nint processAttributes,
        nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles,
        uint creationFlags,
        nint environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);
}
