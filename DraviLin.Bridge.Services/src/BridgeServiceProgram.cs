/*
 * Picks one host route from the command line and runs it: the machine service under the Service
 * Control Manager, a console service for Development or E2E, the service's update task, the
 * authority supervisor, or the machine install runner; every other route is refused with exit code
 * 2. The service and console paths both create a HostLogging first, then build a
 * BridgeServiceSession from control-pipe options, an optional handover target and
 * ConfigureServices as the registration callback. The console path checks ExplainConsoleRefusal
 * before it changes anything, and it wires Ctrl+C and process exit to stop the session before
 * starting it and blocking on its completion.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The machine service's entry: run by the Service Control Manager (<c>--service</c>), or in a
/// console (<c>--service-console</c>) for a Development or E2E Bridge with its own data folder.
/// The other verbs belong to DraviLin.Bridge.exe on Windows.
/// </summary>
internal static class BridgeServiceProgram
{
    /// <summary>
    /// These three constants serve as keys in Verbs and also appear in the error messages, so
    /// renaming a verb changes both.
    /// </summary>
    internal const string ServiceArgument = "--service";
    internal const string ConsoleArgument = "--service-console";
    internal const string UpdateTaskArgument = "--service-update";

    /// <summary>
    /// Keys compare case-insensitively, so "--SERVICE" routes the same as "--service".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BridgeHostRoute> Verbs =
        new Dictionary<string, BridgeHostRoute>(StringComparer.OrdinalIgnoreCase)
        {
            [ServiceArgument] = BridgeHostRoute.WindowsService,
            [ConsoleArgument] = BridgeHostRoute.WindowsServiceConsole,
            ["--tray"] = BridgeHostRoute.Tray,
            ["--service-start"] = BridgeHostRoute.ServiceStart,
            ["--service-manage"] = BridgeHostRoute.ServiceManage,
            ["--switch-to-service"] = BridgeHostRoute.SwitchToService,
            ["--machine-install"] = BridgeHostRoute.MachineInstall,
            ["--machine-uninstall"] = BridgeHostRoute.MachineUninstall,
            [UpdateTaskArgument] = BridgeHostRoute.ServiceUpdate,
            ["--machine-setup-done"] = BridgeHostRoute.MachineSetupDone,
            [HybridEdgeBranchAuthoritySupervisorProcess.Argument] = BridgeHostRoute.AuthoritySupervisor,
        };

    internal static int Main(string[] args)
    {
        // Runs on every start, before any route is chosen, including routes that end up refused.
        BridgeVelopackStartup.Run(args);
        // Any route without its own arm here, such as Desktop, Tray or ServiceStart, falls through
        // to Refuse. The "and var route" pattern keeps the matched value so the install runner
        // learns which of its three verbs was given, and its error callback ignores the second
        // argument.
        return Route(args) switch
        {
            BridgeHostRoute.WindowsService => RunWindowsService(args),
            BridgeHostRoute.WindowsServiceConsole => RunConsole(args),
            BridgeHostRoute.ServiceUpdate => RunUpdateTask(),
            BridgeHostRoute.AuthoritySupervisor => HybridEdgeBranchAuthoritySupervisorProcess.RunSupervisor(),
            (BridgeHostRoute.MachineInstall or BridgeHostRoute.MachineSetupDone or BridgeHostRoute.MachineUninstall) and var route
                => BridgeMachineInstallRunner.Run(route, args, (message, _) => Console.Error.WriteLine(message)),
            var route => Refuse(route),
        };
    }

    /// <summary>The route of a whole command line: no verb is the desktop Bridge, two verbs are refused.</summary>
    internal static BridgeHostRoute Route(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Arguments that are null or not verbs are skipped, and Distinct merges repeats. For
        // example "--service foo --SERVICE" yields one route, WindowsService, while "--service
        // --tray" yields two and is Refused.
        var routes = arguments
            .Where(argument => argument is not null && Verbs.ContainsKey(argument))
            .Select(argument => Verbs[argument])
            .Distinct()
            .ToArray();
        return routes.Length switch
        {
            0 => BridgeHostRoute.Desktop,
            1 => routes[0],
            _ => BridgeHostRoute.Refused,
        };
    }

    /// <summary>
    /// Why the service may not run in a console here; null when it may. Only a Development or E2E
    /// Bridge with its own absolute data folder runs there, so a console never takes over the
    /// machine service's data or pipe.
    /// </summary>
    internal static string? ExplainConsoleRefusal(string? environmentName, string? dataDirectoryOverride)
    {
        // A null name stays null and matches neither string, so an unset variable is refused.
        var environment = environmentName?.Trim();
        if (!string.Equals(environment, "Development", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(environment, "E2E", StringComparison.OrdinalIgnoreCase))
        {
            return "The Bridge service runs in a console only with DOTNET_ENVIRONMENT=Development or E2E.";
        }

        // The value is trimmed before the check, so "  C:\Bridge  " passes while a relative "data"
        // or a blank value is refused.
        if (string.IsNullOrWhiteSpace(dataDirectoryOverride) || !Path.IsPathFullyQualified(dataDirectoryOverride.Trim()))
        {
            return "The Bridge service runs in a console only with its own absolute data folder in "
                + BridgeRuntimeEnvironment.DataDirectoryVariableName + ".";
        }

        return null;
    }

    /// <summary>Puts the service's normal restart delays back, after an update hand-off lengthened them.</summary>
    internal static void RestoreNormalRestartDelays(Microsoft.Extensions.Logging.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // On other systems nothing is changed and nothing is logged.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Only Win32Exception is caught and logged as a warning; any other exception reaches the
        // caller.
        try
        {
            BridgeWindowsServiceControl.SetRestartDelays(
                BridgeWindowsServiceDefinition.DefaultServiceName,
                BridgeWindowsServiceDefinition.NormalRestartDelays,
                BridgeWindowsServiceDefinition.DefaultFailureResetPeriod);
        }
        catch (Win32Exception exception)
        {
            logger.LogWarning(exception, "The Bridge service's normal restart delays could not be restored.");
        }
    }

    /// <summary>
    /// Every Bridge service registration. The runtime resolves what its start-up reaches; the
    /// container validates them when it is built.
    /// </summary>
    internal static void ConfigureServices(ServiceCollection services, bool console)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The console provider is added only when the host is watched in a console, matching
        // HostLogging.
        services.AddLogging(logging =>
        {
            // Serilog's static logger is the Bridge log once LoggingService has initialized it.
            logging.AddSerilog(dispose: false);
            if (console)
            {
                logging.AddSimpleConsole(options => options.SingleLine = true);
            }
        });
        RenbeVexApiHttpClientRegistration.AddTo(services);
        RenbeVexApiHttpClientRegistration.AddInteractiveTo(services);
        services.AddSingleton<LocalNodeRealtimePublicationFence>();
        // Registered as a factory so the fence handed to ConfigurationService is the same
        // singleton other services resolve.
        services.AddSingleton(provider => new ConfigurationService(
            provider.GetRequiredService<ILogger<ConfigurationService>>(),
            null,
            provider.GetRequiredService<LocalNodeRealtimePublicationFence>()));
        services.AddSingleton<LoggingService>();
        // The quiescence service receives RequestProcessShutdown as its callback, so the process
        // exits with RestartRequested when an update cannot be applied after quiescing.
        services.AddSingleton<IBridgeUpdateQuiescenceService>(provider =>
            new BridgeUpdateQuiescenceService(new BridgeUpdateQuiescenceService.ServiceProviderAdapter(provider), RequestProcessShutdown));
        // The factory runs only on first resolution, so BridgeUpdateQuietTime and TimeProvider
        // only need to be in the container by then, not registered above this line.
        services.AddSingleton(provider => new UpdateService(
            provider.GetRequiredService<ILogger<UpdateService>>(),
            provider.GetRequiredService<ConfigurationService>(),
            provider.GetRequiredService<IBridgeUpdateQuiescenceService>(),
            BridgeStartupUpdateReleasePolicy.Production,
            provider.GetRequiredService<BridgeUpdateQuietTime>(),
            timeProvider: provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<BridgeServiceBootUpdate>();
        services.AddSingleton<LocalNodeIdentityDatabaseService>();
        services.AddSingleton<LocalNodeDeviceLeaseService>();
        services.AddSingleton<PrePairingStartupHealthService>();
        services.AddSingleton<HybridEdgePreActivationRecoveryState>();
        services.AddSingleton<BridgeIdentityBoundRuntimeState>();
        services.AddSingleton<AuthenticationService>();
        // The last five arguments are GetRequiredService method groups passed as delegates, so
        // those services are resolved only when DeviceMonitorService calls them, not when it is
        // constructed.
        services.AddSingleton(provider => new DeviceMonitorService(
            provider.GetRequiredService<ConfigurationService>(),
            provider.GetRequiredService<AuthenticationService>(),
            provider.GetRequiredService<System.Net.Http.IHttpClientFactory>(),
            provider.GetRequiredService<ILogger<DeviceMonitorService>>(),
            provider.GetRequiredService<BridgeCloudClock>(),
            provider.GetRequiredService<HybridEdgeCloudConnectivityState>(),
            provider.GetRequiredService<HybridEdgeLocalOperationalClock>,
            provider.GetRequiredService<LocalNodeDatabaseService>,
            provider.GetRequiredService<HybridEdgeBridgeMonitoringReader>,
            provider.GetRequiredService<HybridEdgeOfflineUserVerifierStore>,
            provider.GetRequiredService<HybridEdgeOfflineUserNodeVerifierSyncWorker>));
        services.AddSingleton<BridgeProcessRestartService>();
        // GetService returns null when nothing is registered; the "!" only silences the compiler,
        // so the delegate can still return null.
        services.AddSingleton(provider => new BridgeStartupSessionService(
            provider.GetRequiredService<ConfigurationService>(),
            provider.GetRequiredService<AuthenticationService>(),
            provider.GetRequiredService<ILogger<BridgeStartupSessionService>>(),
            () => provider.GetService<IHybridEdgeOperationAdmissionBootstrapperV3>()!));
        // Registered last; with Microsoft's container a later registration of the same service
        // type wins when a single instance is resolved.
        BridgeRuntimeServiceRegistration.AddTo(services);
    }

    /// <summary>The process ends after an update could not be applied once the Bridge was quiesced.</summary>
    private static void RequestProcessShutdown() => Environment.Exit(BridgeServiceExitCodes.RestartRequested);

    private static int RunConsole(string[] args)
    {
        // Both values are read before any host mode or log is set up, so a refused console start
        // leaves no trace beyond the stderr message.
        var environmentName = BridgeRuntimeEnvironment.GetEnvironmentName();
        var dataDirectory = Environment.GetEnvironmentVariable(BridgeRuntimeEnvironment.DataDirectoryVariableName);
        if (ExplainConsoleRefusal(environmentName, dataDirectory) is { } refusal)
        {
            Console.Error.WriteLine(refusal);
            return BridgeServiceExitCodes.NotStartedByServiceControlManager;
        }

        UseServiceHostMode();
        using var logging = HostLogging.Create(console: true);
        // The pipe exists only on Windows, and its name is derived from the data folder, so each
        // console Bridge with its own folder gets its own pipe. The "!" holds because
        // ExplainConsoleRefusal has already rejected a blank folder. No handover target is passed.
        var session = new BridgeServiceSession(
            args,
            logging.Logger,
            OperatingSystem.IsWindows()
                ? new BridgeControlPipeServerOptions(
                    BridgeControlEndpoint.DevelopmentPipeName(dataDirectory!),
                    BridgeControlEndpoint.CreateServerSecurityForCurrentAccount(),
                    BridgeRuntimeVersion.Value)
                : null,
            null,
            services => ConfigureServices(services, console: true));
        // Setting Cancel keeps the process alive so StopAsync can finish; the session's completion
        // then lets RunConsole return.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            _ = session.StopAsync(BridgeServiceStopReason.ServiceStop, CancellationToken.None);
        };
        // On process exit the stop is waited on for at most 10 seconds.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            session.StopAsync(BridgeServiceStopReason.SystemShutdown, CancellationToken.None).Wait(TimeSpan.FromSeconds(10));

        logging.Logger.LogInformation("The Bridge service runs in this console ({Environment}, data in {DataDirectory}); Ctrl+C stops it.", environmentName, dataDirectory);
        // Start and completion are awaited synchronously, and the session's ProcessExitCode
        // becomes the process exit code.
        session.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return session.Completion.GetAwaiter().GetResult().ProcessExitCode;
    }

    private static int RunWindowsService(string[] args)
    {
        // Returns the same exit code as a refused console start.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("--service runs only under the Windows Service Control Manager; use " + ConsoleArgument + " here.");
            return BridgeServiceExitCodes.NotStartedByServiceControlManager;
        }

        BridgeHostModeSetup.UseWindowsService();
        using var logging = HostLogging.Create(console: false);
        var options = BridgeServiceStartOptions.FromMachineInstall();
        // A handover target is built only when the install options ask to wait for a handover; the
        // same handover users are also admitted by the pipe security below.
        var handover = options.WaitForHandover
            ? new BridgeServiceHandoverTarget(BridgeMachineInstallLayout.Default, options.HandoverUsers)
            : null;
        // The identity is disposed when the method returns; its User SID is the service account
        // that owns the pipe.
        using var identity = WindowsIdentity.GetCurrent();
        var session = new BridgeServiceSession(
            args,
            logging.Logger,
            new BridgeControlPipeServerOptions(
                BridgeControlEndpoint.WindowsService.PipeName,
                BridgeControlPipeSecurity.CreateServerSecurity(identity.User!, options.HandoverUsers, ownerOnly: false),
                BridgeRuntimeVersion.Value),
            handover,
            services => ConfigureServices(services, console: false));
        // Blocks until the Service Control Manager stops the service and returns its exit code.
        return BridgeWindowsServiceHost.Run(BridgeWindowsServiceDefinition.DefaultServiceName, session, logging.Logger);
    }

    private static int RunUpdateTask()
    {
        // Off Windows the update task fails with its own failure code rather than a service exit
        // code.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(UpdateTaskArgument + " runs only on Windows, as the service's update task.");
            return BridgeServiceUpdateTask.FailedExitCode;
        }

        // The update task uses the same Windows service host mode and host log as the service.
        BridgeHostModeSetup.UseWindowsService();
        using var logging = HostLogging.Create(console: false);
        return BridgeServiceUpdateTask.Run(logging.Logger);
    }

    private static int Refuse(BridgeHostRoute route)
    {
        // Both cases exit with 2. For example "--tray" alone names Tray and points to
        // DraviLin.Bridge.exe, while two different verbs get "Give one verb at a time."
        Console.Error.WriteLine(route == BridgeHostRoute.Refused
            ? "Give one verb at a time."
            : $"This program runs the Bridge service ({ServiceArgument}, {ConsoleArgument}, {UpdateTaskArgument}); {route} belongs to DraviLin.Bridge.exe.");
        return 2;
    }

    /// <summary>The service's host mode; on Windows with the machine's secret protection as well.</summary>
    private static void UseServiceHostMode()
    {
        // On Windows the full service mode setup runs; elsewhere only the host mode is set, which
        // lets a Development or E2E console run off Windows.
        if (OperatingSystem.IsWindows())
        {
            BridgeHostModeSetup.UseWindowsService();
        }
        else
        {
            BridgeRuntimeEnvironment.UseHostMode(BridgeHostMode.WindowsService);
        }
    }

    /// <summary>
    /// The host's own log, before and around the runtime's: a daily file in the data folder's
    /// logs, and the console when one is watched.
    /// </summary>
    internal sealed class HostLogging : IDisposable
    {
        /// <summary>
        /// The factory owns the Serilog file logger (dispose: true), so disposing HostLogging
        /// flushes and closes the host log.
        /// </summary>
        private readonly ILoggerFactory _factory;

        private HostLogging(ILoggerFactory factory)
        {
            _factory = factory;
            Logger = factory.CreateLogger("DraviLin.Bridge.Service");
        }

        internal Microsoft.Extensions.Logging.ILogger Logger { get; }

        internal static HostLogging Create(bool console = false)
        {
            // The logs subfolder is created if missing, so the file sink never writes to an absent
            // directory.
            var directory = Path.Combine(BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment(), "logs");
            Directory.CreateDirectory(directory);
            // Serilog inserts the date into "service-host-.log", rolls to a new file when one
            // reaches 1 MiB within a day, and keeps the latest 7 files; shared lets several
            // processes append to the same file.
            var file = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    Path.Combine(directory, "service-host-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1_048_576,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7)
                .CreateLogger();
            return new HostLogging(LoggerFactory.Create(builder =>
            {
                // Each HostLogging has its own file logger, separate from Serilog's static logger
                // that ConfigureServices uses.
                builder.AddProvider(new SerilogLoggerProvider(file, dispose: true));
                if (console)
                {
                    builder.AddSimpleConsole(options => options.SingleLine = true);
                }
            }));
        }

        /// <summary>
        /// Disposing the factory also disposes its providers, including the Serilog file provider.
        /// </summary>
        public void Dispose() => _factory.Dispose();
    }
}
