/*
 * Declares the service control manager entry points, access masks, codes and layout-matched
 * structures used both to install and configure the Bridge service and to run it under the
 * dispatcher. The calls follow the manager's own order: a manager handle is opened first, a
 * service handle is opened or created from it with the access rights later calls need, and
 * configuration, start, stop, status and delete all act on that service handle. A running service
 * instead hands a ServiceTableEntry array to StartServiceCtrlDispatcherW, registers a
 * ServiceControlHandler and reports its state through SetServiceStatus.
 */
using System.Runtime.InteropServices;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The advapi32 service control manager calls, constants and structures the Bridge service uses.
/// </summary>
internal static class BridgeWindowsServiceNative
{
    /// <summary>
    /// Access rights requested from OpenSCManagerW; creating a service needs ScManagerCreateService
    /// on top of a connect.
    /// </summary>
    internal const uint ScManagerConnect = 0x0001;
    internal const uint ScManagerCreateService = 0x0002;

    /// <summary>
    /// Per-service access rights passed to OpenServiceW or CreateServiceW; they combine with
    /// bitwise OR, so ServiceQueryStatus | ServiceStart gives 0x0014, and each later call fails if
    /// its right was not requested.
    /// </summary>
    internal const uint ServiceQueryConfig = 0x0001;
    internal const uint ServiceChangeConfig = 0x0002;
    internal const uint ServiceQueryStatus = 0x0004;
    internal const uint ServiceStart = 0x0010;
    internal const uint ServiceStop = 0x0020;
    internal const uint DeleteAccess = 0x0001_0000;
    internal const uint ReadControl = 0x0002_0000;
    internal const uint WriteDac = 0x0004_0000;

    /// <summary>
    /// Service type, start type and error control values for CreateServiceW and
    /// ChangeServiceConfigW.
    /// </summary>
    internal const uint ServiceWin32OwnProcess = 0x0000_0010;
    internal const uint ServiceAutoStart = 0x0000_0002;
    internal const uint SeverityNormal = 0x0000_0001;
    /// <summary>
    /// Passed to ChangeServiceConfigW for each numeric field that should keep its current value.
    /// </summary>
    internal const uint NoChange = 0xFFFF_FFFF;

    internal const uint ServiceControlStop = 0x0000_0001;
    /// <summary>
    /// Info level that makes QueryServiceStatusEx fill a ServiceStatusProcess.
    /// </summary>
    internal const int ScStatusProcessInfo = 0;

    /// <summary>
    /// Info levels for ChangeServiceConfig2W; each goes with the matching structure declared below,
    /// passed by pointer.
    /// </summary>
    internal const uint ServiceConfigDescription = 1;
    internal const uint ServiceConfigFailureActions = 2;
    internal const uint ServiceConfigFailureActionsFlag = 4;
    internal const uint ServiceConfigServiceSidInfo = 5;
    internal const uint ServiceConfigPreshutdownInfo = 7;
    internal const uint ServiceSidTypeUnrestricted = 1;

    /// <summary>
    /// CurrentState values reported in ServiceStatus and ServiceStatusProcess.
    /// </summary>
    internal const int ServiceStopped = 1;
    internal const int ServiceStartPending = 2;
    internal const int ServiceStopPending = 3;
    internal const int ServiceRunning = 4;
    internal const int ServiceContinuePending = 5;
    internal const int ServicePausePending = 6;
    internal const int ServicePaused = 7;

    /// <summary>
    /// Win32 error codes compared with GetLastWin32Error after a failed call.
    /// </summary>
    internal const int ErrorServiceAlreadyRunning = 1056;
    internal const int ErrorServiceDoesNotExist = 1060;
    internal const int ErrorServiceNotActive = 1062;
    internal const int ErrorServiceMarkedForDeletion = 1072;

    /// <summary>
    /// Status block filled by ControlService and sent to SetServiceStatus.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatus
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }

    /// <summary>
    /// Extended status with the hosting process id; QueryServiceStatusEx needs the marshalled size
    /// of this struct as its buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatusProcess
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
        public int ProcessId;
        public int ServiceFlags;
    }

    /// <summary>
    /// One failure action; ServiceFailureActions.Actions points to an unmanaged array of
    /// ActionCount of these.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ScAction
    {
        public uint Type;
        public uint Delay;
    }

    /// <summary>
    /// RebootMessage, Command and Actions are raw pointers, so the caller allocates the strings and
    /// the array and frees them after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceFailureActions
    {
        public uint ResetPeriod;
        public nint RebootMessage;
        public nint Command;
        public uint ActionCount;
        public nint Actions;
    }

    /// <summary>
    /// Nonzero makes the failure actions apply also when the service stops with a nonzero exit
    /// code, not only when its process crashes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceFailureActionsFlag
    {
        public int FailureActionsOnNonCrashFailures;
    }

    /// <summary>
    /// Description points to a Unicode string the caller allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceDescription
    {
        public nint Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceSidInfo
    {
        public uint ServiceSidType;
    }

    /// <summary>
    /// Preshutdown time, in milliseconds, the manager waits before shutdown goes on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServicePreshutdownInfo
    {
        public uint PreshutdownTimeout;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeServiceHandle OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeServiceHandle OpenServiceW(SafeServiceHandle manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeServiceHandle CreateServiceW(
        SafeServiceHandle manager,
        string serviceName,
        string displayName,
        uint desiredAccess,
        uint serviceType,
        uint startType,
        uint errorControl,
        string binaryPathName,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeServiceConfigW(
        SafeServiceHandle service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPathName,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeServiceConfig2W(SafeServiceHandle service, uint infoLevel, nint info);

    /// <summary>
    /// Replacing the service's access rules needs a handle opened with WriteDac.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetServiceObjectSecurity(SafeServiceHandle service, uint securityInformation, byte[] securityDescriptor);

    /// <summary>
    /// An argument count of zero with a zero pointer starts the service without arguments.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool StartServiceW(SafeServiceHandle service, int argumentCount, nint arguments);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ControlService(SafeServiceHandle service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteService(SafeServiceHandle service);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceStatusEx(
        SafeServiceHandle service,
        int infoLevel,
        out ServiceStatusProcess status,
        int bufferSize,
        out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Control codes a ServiceControlHandler receives; the stop code equals ServiceControlStop but
    /// is typed int to compare with the handler's argument.
    /// </summary>
    internal const int ServiceControlStopCode = 0x1;
    internal const int ServiceControlInterrogate = 0x4;
    internal const int ServiceControlShutdown = 0x5;
    internal const int ServiceControlPowerEvent = 0xD;
    internal const int ServiceControlSessionChange = 0xE;
    internal const int ServiceControlPreshutdown = 0xF;
    /// <summary>
    /// Returned by StartServiceCtrlDispatcherW when the process was not started by the service
    /// control manager, such as a run from a console.
    /// </summary>
    internal const int ErrorFailedServiceControllerConnect = 1063;
    /// <summary>
    /// Returned from the handler for a control the service does not handle.
    /// </summary>
    internal const int ErrorCallNotImplemented = 120;

    /// <summary>
    /// The unmanaged side keeps pointers to these delegates, so the caller must keep the delegate
    /// objects alive while the service runs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate void ServiceMainFunction(int argumentCount, nint arguments);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int ServiceControlHandler(int control, int eventType, nint eventData, nint context);

    /// <summary>
    /// The dispatcher table must end with an entry whose name and procedure are both null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ServiceTableEntry
    {
        public string? ServiceName;
        public ServiceMainFunction? ServiceProc;
    }

    /// <summary>
    /// Blocks the calling thread until every service in the table has stopped.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool StartServiceCtrlDispatcherW(ServiceTableEntry[] serviceTable);

    /// <summary>
    /// Returns the status handle that SetServiceStatus needs, or zero on failure.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint RegisterServiceCtrlHandlerExW(string serviceName, ServiceControlHandler handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetServiceStatus(nint statusHandle, ref ServiceStatus status);
}
