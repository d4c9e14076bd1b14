using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The machine verbs of DraviLin.Bridge.exe, run by an administrator on Windows.
/// <c>--machine-install --fresh</c> or <c>--machine-install --handover PACKAGE</c> copies this
/// Velopack install to <see cref="BridgeMachineInstallLayout"/>, stages the desktop Bridge's
/// handover package for the service, records the install stage and runs the installed program's
/// <c>--machine-setup-done</c>, which registers the Windows service, its update task and the LAN
/// firewall rule and starts the service. <c>--machine-uninstall</c> takes all of that away again;
/// the data folder stays. Without <c>--elevated</c> a verb asks Windows for an administrator first;
/// with <c>--silent</c> it shows nothing. Its log is <c>logs\machine-install.log</c> in the
/// machine data folder.
/// </summary>
internal static class BridgeMachineInstallRunner
{
    internal const int SucceededExitCode = 0;
    internal const int FailedExitCode = 1;

    /// <summary>The command line is not one this runner takes.</summary>
    internal const int UsageExitCode = 2;

    /// <summary>The administrator prompt was declined; the desktop switch reads 3 so.</summary>
    internal const int DeclinedExitCode = 3;

    internal const string FreshArgument = "--fresh";
    internal const string HandoverArgument = "--handover";
    internal const string SilentArgument = "--silent";
    internal const string ElevatedArgument = "--elevated";
    internal const string SetupDoneArgument = "--machine-setup-done";

    /// <summary>The LAN port the machine's firewall rule opens, as the service start provisions it.</summary>
    private const int LocalNodePort = 17443;

    private const int ErrorCancelled = 1223;

    /// <summary>Runs <paramref name="route"/>; <paramref name="show"/> tells the outcome (message, failed) unless silent.</summary>
    internal static int Run(BridgeHostRoute route, IReadOnlyList<string> arguments, Action<string, bool>? show = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var verb = route switch
        {
            BridgeHostRoute.MachineInstall => "--machine-install",
            BridgeHostRoute.MachineSetupDone => SetupDoneArgument,
            BridgeHostRoute.MachineUninstall => "--machine-uninstall",
            _ => throw new ArgumentOutOfRangeException(nameof(route)),
        };
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine($"{verb} runs only on Windows, as DraviLin.Bridge.exe run by an administrator; nothing was changed here.");
            return FailedExitCode;
        }

        if (route == BridgeHostRoute.MachineInstall && ReadHandover(arguments) is null)
        {
            Console.Error.WriteLine($"{verb} takes {FreshArgument} or {HandoverArgument} PACKAGE.");
            return UsageExitCode;
        }

        if (!arguments.Contains(ElevatedArgument, StringComparer.OrdinalIgnoreCase))
        {
            return RunElevated([.. arguments, ElevatedArgument]);
        }

        var layout = BridgeMachineInstallLayout.Default;
        using var logging = CreateLogging(layout);
        var logger = logging.CreateLogger("DraviLin.Bridge.MachineInstall");
        int exitCode;
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    throw new UnauthorizedAccessException(verb + " needs an administrator.");
                }
            }

            exitCode = route switch
            {
                BridgeHostRoute.MachineInstall => Install(layout, arguments, logger),
                BridgeHostRoute.MachineSetupDone => FinishSetup(layout, logger),
                _ => Uninstall(layout, logger),
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            logger.LogError(exception, "{Verb} failed.", verb);
            exitCode = FailedExitCode;
        }

        logger.LogInformation("{Verb} ended with {ExitCode}.", verb, exitCode);
        if (show is not null && !arguments.Contains(SilentArgument, StringComparer.OrdinalIgnoreCase))
        {
            show(exitCode == SucceededExitCode
                ? "Bridge hizmeti işlemi tamamlandı."
                : $"Bridge hizmeti işlemi tamamlanamadı (kod {exitCode}); ayrıntılar {Path.Combine(layout.DataRoot, "logs", "machine-install.log")} içinde.",
                exitCode != SucceededExitCode);
        }

        return exitCode;
    }

    /// <summary>
    /// The handover package of a machine install's command line: empty for <c>--fresh</c>, the
    /// folder after <c>--handover</c>; null when neither or both are given.
    /// </summary>
    internal static string? ReadHandover(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var fresh = arguments.Contains(FreshArgument, StringComparer.OrdinalIgnoreCase);
        var index = arguments.ToList().FindIndex(argument => string.Equals(argument, HandoverArgument, StringComparison.OrdinalIgnoreCase));
        if (fresh == (index >= 0))
        {
            return null;
        }

        if (fresh)
        {
            return string.Empty;
        }

        return index + 1 < arguments.Count && !arguments[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? arguments[index + 1]
            : null;
    }

    /// <summary>
    /// The stage a machine install records for <paramref name="handover"/>: a fresh install has
    /// nothing to hand over, so the machine service is this PC's Bridge at once; a handover waits
    /// for the desktop Bridge's commit, which marks the install committed.
    /// </summary>
    internal static string StageValue(string handover)
    {
        ArgumentNullException.ThrowIfNull(handover);
        return handover.Length == 0 ? BridgeMachineInstall.CommittedValue : BridgeMachineInstall.HandoverPendingValue;
    }

    /// <summary>
    /// Puts the desktop Bridge's handover package where the service reads it, as the one staged
    /// package, and checks it is whole; its manifest.
    /// </summary>
    internal static BridgeHandoverManifest StageHandover(BridgeMachineInstallLayout layout, string package)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(package);
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(package));
        var handoverId = Path.GetFileName(source);
        if (Directory.Exists(layout.StagedHandoverDirectory))
        {
            Directory.Delete(layout.StagedHandoverDirectory, recursive: true);
        }

        CopyDirectory(source, Path.Combine(layout.StagedHandoverDirectory, handoverId), skip: null);
        var prepared = BridgeServiceHandoverPackage.Prepare(layout, handoverId);
        if (!prepared.Ready)
        {
            throw new InvalidOperationException(prepared.BlockingReason);
        }

        return BridgeServiceHandoverPackage.ReadStagedManifest(layout)!;
    }

    private static int Install(BridgeMachineInstallLayout layout, IReadOnlyList<string> arguments, Microsoft.Extensions.Logging.ILogger logger)
    {
        var package = ReadHandover(arguments)!;
        var stageValue = StageValue(package);
        var serviceName = BridgeWindowsServiceDefinition.DefaultServiceName;
        if (BridgeWindowsServiceControl.QueryState(serviceName) != BridgeWindowsServiceState.NotInstalled)
        {
            logger.LogInformation("The Bridge service is stopped for the machine install.");
            BridgeWindowsServiceControl.StopAndWaitAsync(serviceName, BridgeWindowsServiceControl.ServiceStartTimeout, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        var running = Environment.ProcessPath ?? throw new InvalidOperationException("The Bridge executable path is unknown.");
        if (!BridgeMachineInstallLayout.IsMachineExecutable(running))
        {
            // This program's Velopack root: Update.exe beside the current\ folder it runs from.
            var root = Path.GetDirectoryName(Path.GetDirectoryName(running))!;
            if (!File.Exists(Path.Combine(root, "Update.exe")))
            {
                throw new InvalidOperationException("This Bridge does not run from a Velopack install; there is nothing to copy.");
            }

            logger.LogInformation("The Bridge is copied from {Source} to {InstallRoot}.", root, layout.InstallRoot);
            CopyDirectory(root, layout.InstallRoot, skip: "packages");
        }

        string? receiptPrinter = null;
        if (package.Length != 0)
        {
            var manifest = StageHandover(layout, package);
            receiptPrinter = manifest.ReceiptPrinter;
            logger.LogInformation("Handover {HandoverId} of business {BusinessId} is staged for the service.", manifest.HandoverId, manifest.BusinessId);
        }

        BridgeMachineInstall.WriteRecord(stageValue, receiptPrinter);
        logger.LogInformation("The machine install stage is {Stage}.", stageValue);

        // The installed program registers and starts the service it is.
        using var setup = Process.Start(new ProcessStartInfo
        {
            FileName = layout.ExecutablePath,
            Arguments = BridgeCommandLine.Join([SetupDoneArgument, SilentArgument, ElevatedArgument]),
            WorkingDirectory = Path.GetDirectoryName(layout.ExecutablePath),
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("The installed Bridge could not be started.");
        setup.WaitForExit();
        return setup.ExitCode;
    }

    private static int FinishSetup(BridgeMachineInstallLayout layout, Microsoft.Extensions.Logging.ILogger logger)
    {
        if (!File.Exists(layout.ExecutablePath))
        {
            throw new InvalidOperationException("The machine install has no " + layout.ExecutablePath + ".");
        }

        var definition = BridgeWindowsServiceDefinition.ForLayout(layout);
        BridgeWindowsServiceControl.InstallOrUpdate(definition);
        logger.LogInformation("The Bridge service {ServiceName} runs {BinaryPath}.", definition.ServiceName, definition.BinaryPathName);
        RegisterUpdateTask(layout, definition.ServiceName);
        HybridEdgeManagedLanFirewallPolicy.TryProvisionMachineRule(LocalNodePort, logger);
        var state = BridgeWindowsServiceControl
            .StartAndWaitAsync(definition.ServiceName, BridgeWindowsServiceControl.ServiceStartTimeout, CancellationToken.None)
            .GetAwaiter().GetResult();
        if (state != BridgeWindowsServiceState.Running)
        {
            logger.LogWarning("The Bridge service did not reach RUNNING ({State}).", state);
            return FailedExitCode;
        }

        return SucceededExitCode;
    }

    private static int Uninstall(BridgeMachineInstallLayout layout, Microsoft.Extensions.Logging.ILogger logger)
    {
        var serviceName = BridgeWindowsServiceDefinition.DefaultServiceName;
        if (BridgeWindowsServiceControl.QueryState(serviceName) != BridgeWindowsServiceState.NotInstalled)
        {
            BridgeWindowsServiceControl.StopAndWaitAsync(serviceName, BridgeWindowsServiceControl.ServiceStartTimeout, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        BridgeWindowsServiceControl.Delete(serviceName);
        DeleteUpdateTask();
        BridgeMachineInstall.DeleteRecord();
        BridgeUninstallCleanup.Run(WindowsBridgeUninstallCleanupActions.Instance);
        logger.LogInformation("The Bridge service, its update task and the machine install record are removed; the data in {DataRoot} stays.", layout.DataRoot);

        var updater = Path.Combine(layout.InstallRoot, "Update.exe");
        if (File.Exists(updater))
        {
            // ping waits this process's exit out, since it may run from the install it removes.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/d /c ping -n 6 127.0.0.1 >nul & " + BridgeCommandLine.Join([updater, "--uninstall", "--silent"]),
                WorkingDirectory = Environment.SystemDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            })?.Dispose();
        }

        return SucceededExitCode;
    }

    /// <summary>
    /// The task <see cref="BridgeServiceUpdateApplier"/> starts: the installed program's
    /// <c>--service-update</c> as SYSTEM, for at most an hour, which the service may read and run.
    /// </summary>
    private static void RegisterUpdateTask(BridgeMachineInstallLayout layout, string serviceName)
    {
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!)!;
        scheduler.Connect();
        dynamic definition = scheduler.NewTask(0);
        definition.RegistrationInfo.Description = "Installs DraviLin Bridge releases for the Bridge service.";
        definition.Settings.ExecutionTimeLimit = "PT1H";
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        dynamic action = definition.Actions.Create(0);
        action.Path = layout.ExecutablePath;
        action.Arguments = BridgeServiceProgram.UpdateTaskArgument;
        action.WorkingDirectory = Path.GetDirectoryName(layout.ExecutablePath);
        var sddl = "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;" + BridgeWindowsServiceAccount.ServiceSid(serviceName).Value + ")";
        // 6 creates or updates the task; 5 runs it as the service account SYSTEM.
        scheduler.GetFolder("\\").RegisterTaskDefinition(BridgeServiceUpdateApplier.TaskName, definition, 6, "SYSTEM", null, 5, sddl);
    }

    private static void DeleteUpdateTask()
    {
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!)!;
        scheduler.Connect();
        try
        {
            scheduler.GetFolder("\\").DeleteTask(BridgeServiceUpdateApplier.TaskName, 0);
        }
        catch (System.Runtime.InteropServices.COMException exception) when (exception.HResult == unchecked((int)0x80070002))
        {
            // No task was registered.
        }
    }

    private static int RunElevated(IReadOnlyList<string> arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? throw new InvalidOperationException("The Bridge executable path is unknown."),
                Arguments = BridgeCommandLine.Join(arguments),
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null)
            {
                return FailedExitCode;
            }

            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return DeclinedExitCode;
        }
    }

    private static void CopyDirectory(string source, string target, string? skip)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            var name = Path.GetFileName(directory);
            if (!string.Equals(name, skip, StringComparison.OrdinalIgnoreCase))
            {
                CopyDirectory(directory, Path.Combine(target, name), skip: null);
            }
        }
    }

    private static ILoggerFactory CreateLogging(BridgeMachineInstallLayout layout)
    {
        var directory = Path.Combine(layout.DataRoot, "logs");
        Directory.CreateDirectory(directory);
        var file = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(directory, "machine-install.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_048_576,
                shared: true)
            .CreateLogger();
        return new SerilogLoggerFactory(file, dispose: true);
    }
}
