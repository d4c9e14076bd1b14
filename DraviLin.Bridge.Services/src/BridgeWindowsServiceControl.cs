/*
 * Installs, reconfigures, starts, stops, queries and deletes a Windows service through the Service
 * Control Manager. Each public entry point opens its own manager handle and then a service handle
 * with only the rights its calls need, and disposes both before returning. InstallOrUpdate either
 * reconfigures an existing service or creates it, then applies the description, failure actions,
 * preshutdown timeout, service SID type, account, DACL and registry environment in turn. Start and
 * stop requests share one polling loop that reports the last state observed, while
 * SafeServiceHandle closes every handle.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Every native call that reports failure through a false result or an invalid handle is turned
/// into a Win32Exception carrying the thread's last Win32 error, except for the few error codes
/// each method tolerates explicitly.
/// </summary>
internal static class BridgeWindowsServiceControl
{
    /// <summary>
    /// Delay between status queries in WaitForStateAsync; with a 60 second timeout the loop queries
    /// about 240 times at most.
    /// </summary>
    private static readonly TimeSpan StatePollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>How long a service start may take before it counts as failed.</summary>
    internal static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Ends with a backslash so that the service name can be appended directly to form the
    /// service's own key under HKEY_LOCAL_MACHINE.
    /// </summary>
    private const string ServicesRegistryKey =
        @"SYSTEM\CurrentControlSet\Services\";

    /// <summary>
    /// Reports NotInstalled instead of throwing when the service does not exist; any other failure
    /// to open the service is rethrown as a Win32Exception.
    /// </summary>
    internal static BridgeWindowsServiceState QueryState(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        using var manager = OpenManager(BridgeWindowsServiceNative.ScManagerConnect);
        using var service = BridgeWindowsServiceNative.OpenServiceW(
            manager, serviceName, BridgeWindowsServiceNative.ServiceQueryStatus);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            if (error == BridgeWindowsServiceNative.ErrorServiceDoesNotExist)
                return BridgeWindowsServiceState.NotInstalled;
            throw new Win32Exception(error);
        }
        return QueryState(service);
    }

    /// <summary>
    /// Leaves the service with the definition's settings whether or not it existed. The same access
    /// rights are requested on both the open and create paths, because the later steps need
    /// change-config rights for ChangeServiceConfig2W and write-DAC rights for
    /// SetServiceObjectSecurity.
    /// </summary>
    internal static void InstallOrUpdate(BridgeWindowsServiceDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();
        using var manager = OpenManager(
            BridgeWindowsServiceNative.ScManagerConnect |
            BridgeWindowsServiceNative.ScManagerCreateService);
        using var existing = BridgeWindowsServiceNative.OpenServiceW(
            manager,
            definition.ServiceName,
            BridgeWindowsServiceNative.ServiceQueryConfig |
            BridgeWindowsServiceNative.ServiceChangeConfig |
            BridgeWindowsServiceNative.ServiceQueryStatus |
            BridgeWindowsServiceNative.ServiceStart |
            BridgeWindowsServiceNative.ReadControl |
            BridgeWindowsServiceNative.WriteDac);
        SafeServiceHandle service;
        if (!existing.IsInvalid)
        {
            Check(BridgeWindowsServiceNative.ChangeServiceConfigW(
                existing,
                BridgeWindowsServiceNative.ServiceWin32OwnProcess,
                BridgeWindowsServiceNative.ServiceAutoStart,
                BridgeWindowsServiceNative.SeverityNormal,
                definition.BinaryPathName,
                null,
                nint.Zero,
                null,
                null,
                null,
                definition.DisplayName));
            service = existing;
        }
        else
        {
            // An invalid handle for any reason other than a missing service, such as denied
            // access, stops the install instead of attempting a create.
            int error = Marshal.GetLastWin32Error();
            if (error != BridgeWindowsServiceNative.ErrorServiceDoesNotExist)
                throw new Win32Exception(error);
            service = BridgeWindowsServiceNative.CreateServiceW(
                manager,
                definition.ServiceName,
                definition.DisplayName,
                BridgeWindowsServiceNative.ServiceQueryConfig |
                    BridgeWindowsServiceNative.ServiceChangeConfig |
                    BridgeWindowsServiceNative.ServiceQueryStatus |
                    BridgeWindowsServiceNative.ServiceStart |
                    BridgeWindowsServiceNative.ReadControl |
                    BridgeWindowsServiceNative.WriteDac,
                BridgeWindowsServiceNative.ServiceWin32OwnProcess,
                BridgeWindowsServiceNative.ServiceAutoStart,
                BridgeWindowsServiceNative.SeverityNormal,
                definition.BinaryPathName,
                null,
                nint.Zero,
                null,
                null,
                null);
            if (service.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Once the create or open branch has run, service holds a valid handle. This block closes
        // it whichever branch produced it and before the registry is written.
        using (service)
        {
            ChangeDescription(service, definition.Description);
            ChangeRestartDelays(
                service,
                definition.RestartDelays,
                definition.FailureResetPeriod);
            ChangePreshutdownTimeout(service, definition.PreshutdownTimeout);
            // The unrestricted SID type gives the service its own service SID in its process
            // token.
            var sidInfo = new BridgeWindowsServiceNative.ServiceSidInfo
            {
                ServiceSidType =
                    BridgeWindowsServiceNative.ServiceSidTypeUnrestricted
            };
            WithStructure(sidInfo, pointer => Check(
                BridgeWindowsServiceNative.ChangeServiceConfig2W(
                    service,
                    BridgeWindowsServiceNative.ServiceConfigServiceSidInfo,
                    pointer)));
            // All string arguments other than the account name are null, which
            // ChangeServiceConfigW treats as leaving those settings unchanged; the three numeric
            // fields receive the NoChange constant.
            Check(BridgeWindowsServiceNative.ChangeServiceConfigW(
                service,
                BridgeWindowsServiceNative.NoChange,
                BridgeWindowsServiceNative.NoChange,
                BridgeWindowsServiceNative.NoChange,
                null,
                null,
                nint.Zero,
                null,
                definition.AccountName,
                null,
                null));
            // The SDDL string is parsed and converted to its self-relative binary form, but only
            // its discretionary ACL is applied to the service object, so owner, group and audit
            // entries in the string have no effect here.
            var securityDescriptor = new RawSecurityDescriptor(
                definition.SecurityDescriptorSddl);
            var rawDescriptor = new byte[securityDescriptor.BinaryLength];
            securityDescriptor.GetBinaryForm(rawDescriptor, 0);
            Check(BridgeWindowsServiceNative.SetServiceObjectSecurity(
                service,
                (uint)SecurityInfos.DiscretionaryAcl,
                rawDescriptor));
        }
        // Runs after the handle is closed and relies on the service's registry key existing, which
        // the create or open above has ensured.
        WriteEnvironment(definition.ServiceName, definition.Environment);
    }

    /// <summary>
    /// Replaces only the failure actions of an installed service; a missing service throws from
    /// OpenExisting instead of being ignored.
    /// </summary>
    internal static void SetRestartDelays(
        string serviceName,
        IReadOnlyList<TimeSpan> delays,
        TimeSpan resetPeriod)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        using var manager = OpenManager(BridgeWindowsServiceNative.ScManagerConnect);
        using var service = OpenExisting(
            manager,
            serviceName,
            BridgeWindowsServiceNative.ServiceChangeConfig |
                BridgeWindowsServiceNative.ServiceStart);
        ChangeRestartDelays(service, delays, resetPeriod);
    }

    /// <summary>
    /// A service that is already running is not an error. The returned state is the last one seen,
    /// so on timeout it may still be StartPending or Stopped, and the caller must compare it with
    /// Running.
    /// </summary>
    internal static async Task<BridgeWindowsServiceState> StartAndWaitAsync(
        string serviceName,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        using var manager = OpenManager(BridgeWindowsServiceNative.ScManagerConnect);
        using var service = OpenExisting(
            manager,
            serviceName,
            BridgeWindowsServiceNative.ServiceQueryStatus |
                BridgeWindowsServiceNative.ServiceStart);
        if (!BridgeWindowsServiceNative.StartServiceW(service, 0, nint.Zero))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != BridgeWindowsServiceNative.ErrorServiceAlreadyRunning)
                throw new Win32Exception(error);
        }
        return await WaitForStateAsync(
            service,
            BridgeWindowsServiceState.Running,
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a stop control and treats a service that is not active as already stopping. As with
    /// starting, a timeout returns the last observed state instead of throwing.
    /// </summary>
    internal static async Task<BridgeWindowsServiceState> StopAndWaitAsync(
        string serviceName,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        using var manager = OpenManager(BridgeWindowsServiceNative.ScManagerConnect);
        using var service = OpenExisting(
            manager,
            serviceName,
            BridgeWindowsServiceNative.ServiceQueryStatus |
                BridgeWindowsServiceNative.ServiceStop);
        if (!BridgeWindowsServiceNative.ControlService(
                service,
                BridgeWindowsServiceNative.ServiceControlStop,
                out _))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != BridgeWindowsServiceNative.ErrorServiceNotActive)
                throw new Win32Exception(error);
        }
        return await WaitForStateAsync(
            service,
            BridgeWindowsServiceState.Stopped,
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only queries status, so it waits for a stop that was requested elsewhere and never sends a
    /// control itself.
    /// </summary>
    internal static async Task<BridgeWindowsServiceState> WaitForStopAsync(
        string serviceName,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        using var manager = OpenManager(BridgeWindowsServiceNative.ScManagerConnect);
        using var service = OpenExisting(
            manager,
            serviceName,
            BridgeWindowsServiceNative.ServiceQueryStatus);
        return await WaitForStateAsync(
            service,
            BridgeWindowsServiceState.Stopped,
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent: a missing service, or one already marked for deletion, returns quietly. The SCM
    /// removes the service only after every open handle to it is closed.
    /// </summary>
    internal static void Delete(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        using var manager = OpenManager(BridgeWindowsServiceNative.ScManagerConnect);
        using var service = BridgeWindowsServiceNative.OpenServiceW(
            manager, serviceName, BridgeWindowsServiceNative.DeleteAccess);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            if (error == BridgeWindowsServiceNative.ErrorServiceDoesNotExist)
                return;
            throw new Win32Exception(error);
        }
        if (!BridgeWindowsServiceNative.DeleteService(service))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != BridgeWindowsServiceNative.ErrorServiceMarkedForDeletion)
                throw new Win32Exception(error);
        }
    }

    /// <summary>
    /// Maps the native current-state value onto the managed enum; any value outside the seven known
    /// states throws InvalidDataException rather than being guessed.
    /// </summary>
    internal static BridgeWindowsServiceState ToState(int currentState) =>
        currentState switch
        {
            BridgeWindowsServiceNative.ServiceStopped =>
                BridgeWindowsServiceState.Stopped,
            BridgeWindowsServiceNative.ServiceStartPending =>
                BridgeWindowsServiceState.StartPending,
            BridgeWindowsServiceNative.ServiceStopPending =>
                BridgeWindowsServiceState.StopPending,
            BridgeWindowsServiceNative.ServiceRunning =>
                BridgeWindowsServiceState.Running,
            BridgeWindowsServiceNative.ServiceContinuePending =>
                BridgeWindowsServiceState.ContinuePending,
            BridgeWindowsServiceNative.ServicePausePending =>
                BridgeWindowsServiceState.PausePending,
            BridgeWindowsServiceNative.ServicePaused =>
                BridgeWindowsServiceState.Paused,
            _ => throw new InvalidDataException(
                $"Unknown service state {currentState}.")
        };

    /// <summary>
    /// Polls until the wanted state appears or the linked token fires. A timeout breaks out of the
    /// loop and returns the last state, while cancellation by the caller propagates as
    /// OperationCanceledException. A zero timeout still performs one query, and CancelAfter rejects
    /// negative timeouts other than infinite.
    /// </summary>
    private static async Task<BridgeWindowsServiceState> WaitForStateAsync(
        SafeServiceHandle service,
        BridgeWindowsServiceState wanted,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        deadline.CancelAfter(timeout);
        var state = QueryState(service);
        while (state != wanted && !deadline.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(
                    StatePollInterval,
                    deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                break;
            }
            state = QueryState(service);
        }
        // Also throws when the caller cancelled after the wanted state was already reached, so
        // cancellation always wins over a successful result.
        cancellationToken.ThrowIfCancellationRequested();
        return state;
    }

    /// <summary>
    /// Requests the process-info status level, passing the managed size of the status structure as
    /// the buffer length, and converts the reported current state through ToState.
    /// </summary>
    private static BridgeWindowsServiceState QueryState(
        SafeServiceHandle service)
    {
        BridgeWindowsServiceNative.ServiceStatusProcess status;
        Check(BridgeWindowsServiceNative.QueryServiceStatusEx(
            service,
            BridgeWindowsServiceNative.ScStatusProcessInfo,
            out status,
            Marshal.SizeOf<BridgeWindowsServiceNative.ServiceStatusProcess>(),
            out _));
        return ToState(status.CurrentState);
    }

    private static SafeServiceHandle OpenManager(uint access)
    {
        // Null machine and database names select the local machine's active services database.
        var manager = BridgeWindowsServiceNative.OpenSCManagerW(null, null, access);
        if (!manager.IsInvalid)
            return manager;
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Unlike the name-based QueryState and Delete, a missing service is an error here, because
    /// callers need a handle to act on.
    /// </summary>
    private static SafeServiceHandle OpenExisting(
        SafeServiceHandle manager,
        string serviceName,
        uint access)
    {
        var service = BridgeWindowsServiceNative.OpenServiceW(
            manager, serviceName, access);
        if (!service.IsInvalid)
            return service;
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static void ChangeDescription(
        SafeServiceHandle service,
        string description)
    {
        // The description structure stores only a pointer, so the Unicode string is copied to
        // unmanaged memory first and freed after ChangeServiceConfig2W has returned.
        nint pointer = Marshal.StringToHGlobalUni(description);
        try
        {
            WithStructure(new BridgeWindowsServiceNative.ServiceDescription
            {
                Description = pointer
            }, value => Check(BridgeWindowsServiceNative.ChangeServiceConfig2W(
                service,
                BridgeWindowsServiceNative.ServiceConfigDescription,
                value)));
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Lays the restart actions out contiguously in one unmanaged block, because the
    /// failure-actions structure refers to them through a single pointer plus a count.
    /// </summary>
    private static void ChangeRestartDelays(
        SafeServiceHandle service,
        IReadOnlyList<TimeSpan> delays,
        TimeSpan resetPeriod)
    {
        BridgeWindowsServiceNative.ScAction[] actions =
            BridgeWindowsServiceDefinition.BuildRestartActions(delays);
        // Each element is written at index times this size; for example, the third action starts
        // at 2 * actionSize bytes.
        int actionSize = Marshal.SizeOf<
            BridgeWindowsServiceNative.ScAction>();
        nint actionsPointer = Marshal.AllocHGlobal(
            actionSize * actions.Length);
        try
        {
            for (int index = 0; index < actions.Length; index++)
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(
                    actions[index],
                    actionsPointer + (index * actionSize),
                    fDeleteOld: false);
            }
            WithStructure(new BridgeWindowsServiceNative.ServiceFailureActions
            {
                ResetPeriod = checked((uint)resetPeriod.TotalSeconds),
                ActionCount = (uint)actions.Length,
                Actions = actionsPointer
            }, value => Check(BridgeWindowsServiceNative.ChangeServiceConfig2W(
                service,
                BridgeWindowsServiceNative.ServiceConfigFailureActions,
                value)));
        }
        finally
        {
            Marshal.FreeHGlobal(actionsPointer);
        }
        // Setting this flag makes the configured actions also apply when the service stops with an
        // error exit code, not only when its process crashes.
        WithStructure(new BridgeWindowsServiceNative.ServiceFailureActionsFlag
        {
            FailureActionsOnNonCrashFailures = 1
        }, value => Check(BridgeWindowsServiceNative.ChangeServiceConfig2W(
            service,
            BridgeWindowsServiceNative.ServiceConfigFailureActionsFlag,
            value)));
    }

    private static void ChangePreshutdownTimeout(
        SafeServiceHandle service,
        TimeSpan timeout)
    {
        // Stored in milliseconds: a three-minute timeout becomes 180000, and negative or oversized
        // values throw OverflowException.
        WithStructure(new BridgeWindowsServiceNative.ServicePreshutdownInfo
        {
            PreshutdownTimeout = checked(
                (uint)timeout.TotalMilliseconds)
        }, value => Check(BridgeWindowsServiceNative.ChangeServiceConfig2W(
            service,
            BridgeWindowsServiceNative.ServiceConfigPreshutdownInfo,
            value)));
    }

    /// <summary>
    /// Stores variables as the service key's Environment multi-string value, one entry per pair in
    /// the form Key=Value, for example PORT and 8080 becoming PORT=8080. Pairs are written in list
    /// order without checking for duplicate keys.
    /// </summary>
    private static void WriteEnvironment(
        string serviceName,
        IReadOnlyList<KeyValuePair<string, string>> environment)
    {
        using RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(
            ServicesRegistryKey + serviceName,
            writable: true)
            ?? throw new InvalidOperationException(
                "The Bridge service registry key is missing.");
        // An empty list removes any earlier value instead of writing an empty one; a value that is
        // already absent is not an error.
        if (environment.Count == 0)
        {
            serviceKey.DeleteValue("Environment", throwOnMissingValue: false);
            return;
        }
        serviceKey.SetValue(
            "Environment",
            environment.Select(variable => variable.Key + "=" + variable.Value)
                .ToArray(),
            RegistryValueKind.MultiString);
    }

    /// <summary>
    /// Copies the structure into freshly allocated unmanaged memory that stays valid only while the
    /// callback runs, then frees it even if the callback throws.
    /// </summary>
    private static void WithStructure<T>(
        T value,
        Action<nint> use) where T : struct
    {
        nint pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            Marshal.StructureToPtr(value, pointer, fDeleteOld: false);
            use(pointer);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Must be called directly on the native call's result, before anything else can overwrite the
    /// thread's last Win32 error.
    /// </summary>
    private static void Check(bool succeeded)
    {
        if (!succeeded)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}

/// <summary>
/// Treats zero and minus one as invalid, which is how IsInvalid detects a failed open or create
/// call, and closes valid handles through CloseServiceHandle. The public parameterless constructor
/// lets the interop marshaller create instances for returned handles.
/// </summary>
internal sealed class SafeServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeServiceHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() =>
        BridgeWindowsServiceNative.CloseServiceHandle(handle);
}
