/*
 * Moves a paired desktop Bridge's identity and data into a Windows machine service, or installs
 * that service before the first pairing. Start claims the run under _gate and runs RunAsync in the
 * background. RunAsync evaluates the gate from operational counts, print journals and printer
 * visibility, then stops cloud workers and checks again. It writes a package of sealed
 * configuration, SQLite copies and a hashed manifest, runs the elevated installer, and prepares
 * and commits the handover over the service pipe. Success finishes on the desktop and exits; any
 * earlier failure rolls back and restarts it. Report keeps the shared status and raises
 * StatusChanged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed partial class BridgeServiceSwitch
{
    /// <summary>
    /// Shared by both install paths: an installer result of null maps to UnansweredMessage and exit
    /// code 3 to DeclinedMessage.
    /// </summary>
    internal const string DeclinedMessage = "Windows yönetici onayı verilmedi.";
    internal const string UnansweredMessage = "Windows yönetici onayı 2 dakika içinde yanıtlanmadı.";

    /// <summary>
    /// Blocking-item names carried in the status; print_queue is the only one
    /// EvaluateGateOnceQuietAsync waits on before reporting.
    /// </summary>
    private const string PrintQueueItem = "print_queue";
    private const string PrinterNotVisibleItem = "printer_not_visible_to_service";
    /// <summary>
    /// Caps how many rows each review list in the manifest holds; the counts beside those lists
    /// still cover every row.
    /// </summary>
    private const int MaximumLeftRowsListed = 1000;
    /// <summary>
    /// Print-job state left out of the print queue count, together with reconciled and quarantined.
    /// </summary>
    private const string PrintedCloudRecordMissing = "printed_cloud_record_missing";

    /// <summary>
    /// Bounds the wait for the elevated installer to exit; when it runs out, WaitForExitAsync
    /// throws, and RunAsync's catch turns that into a rollback.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// How long the elevation prompt may stay unanswered before RunElevatedInstallAsync gives up
    /// with null.
    /// </summary>
    private static readonly TimeSpan ElevationAnswerTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Retry window for reaching the newly installed service's pipe.
    /// </summary>
    private static readonly TimeSpan ServiceConnectTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// With one-second polls this allows about fifteen re-evaluations while only the print queue
    /// blocks.
    /// </summary>
    private static readonly TimeSpan PrintSettleTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Pause between the final status and restarting the desktop, so StatusChanged listeners and
    /// Status readers can see the rollback message.
    /// </summary>
    private static readonly TimeSpan FinalStatusGrace = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Web defaults read and write camelCase property names; used for the manifest and the cached
    /// bundle envelope.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    internal static readonly bool OfferEnabled = true;

    private readonly IServiceProvider _services;
    /// <summary>
    /// Invoked only by RollBackAsync, after the final status has been reported.
    /// </summary>
    private readonly Action _restartDesktop;
    /// <summary>
    /// Invoked only after a successful handover or fresh install, as the last step.
    /// </summary>
    private readonly Action _exitDesktop;
    /// <summary>
    /// Asked when the machine tray starts, to decide between a visible and a minimized tray.
    /// </summary>
    private readonly Func<bool> _windowShown;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Guards _running and _status; every read and write of either goes through this lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// True while RunAsync or RunFreshAsync is in flight, so that a second Start or StartFresh
    /// returns the current status instead of starting again.
    /// </summary>
    private bool _running;
    private BridgeControlSwitchStatus _status = new("idle", "Hizmete geçiş başlatılmadı.");

    internal BridgeServiceSwitch(
        IServiceProvider services,
        Action restartDesktop,
        Action exitDesktop,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        Func<bool>? windowShown = null)
    {
        // Each callback and the service provider are required; only the logger and window callback
        // have defaults.
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _restartDesktop = restartDesktop ?? throw new ArgumentNullException(nameof(restartDesktop));
        _exitDesktop = exitDesktop ?? throw new ArgumentNullException(nameof(exitDesktop));
        // Without a callback the window counts as shown, so the machine tray starts visible.
        _windowShown = windowShown ?? (() => true);
        // Falls back to a logger that discards everything, so _logger is never null.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The switch of this desktop Bridge, for the tray to offer.</summary>
    internal static BridgeServiceSwitch? Desktop { get; set; }

    /// <summary>
    /// Raised after each Report, outside the lock, on the reporting thread, which is usually a
    /// thread-pool thread from Task.Run.
    /// </summary>
    internal event Action<BridgeControlSwitchStatus>? StatusChanged;

    internal BridgeControlSwitchStatus Status
    {
        // Returns the latest status record as a snapshot taken under the lock.
        get { lock (_gate) return _status; }
    }

    /// <summary>Starts the switch for an operator's own desktop Bridge.</summary>
    /// <param name="setupPath">
    /// Retained on the interface for callers; a non-empty value is refused.
    /// </param>
    internal BridgeControlSwitchStatus Start(string? setupPath = null)
    {
        // A refused setup path returns a failed status without storing it or raising
        // StatusChanged, and leaves _running untouched.
        if (!string.IsNullOrWhiteSpace(setupPath))
        {
            return new BridgeControlSwitchStatus(
                "failed",
                "Yerel bir kurulum dosyası kabul edilmiyor; Bridge yalnız yayınlanmış kurulum dosyasından kurulur.");
        }

        lock (_gate)
        {
            // A run in flight and a completed switch both return the stored status; after "done"
            // no further run can start from this instance.
            if (_running || _status.State == "done")
            {
                return _status;
            }

            // Claiming the run inside the lock means concurrent callers start at most one
            // RunAsync.
            _running = true;
        }

        // Reported before the task starts, so the returned Status is at least "checking"; the task
        // may already have moved it further.
        Report("checking", "Hizmete geçiş için Bridge'in durumu denetleniyor...");
        // Nothing awaits this task, so RunAsync handles its own exceptions and clears _running
        // itself.
        _ = Task.Run(() => RunAsync(setupPath));
        return Status;
    }

    /// <summary>
    /// The switch of a paired desktop Bridge: wait for its work to settle, stop its cloud work,
    /// pack its identity and data for the machine service, install the service with that package
    /// (Windows asks an administrator), and hand over through the service's pipe. Anything that
    /// fails before the commit starts this desktop Bridge again.
    /// </summary>
    private async Task RunAsync(string? setupPath)
    {
        // Declared outside the try so the catch can still delete a package that was already
        // written.
        string? package = null;
        try
        {
            // Waits up to PrintSettleTimeout for the print queue to drain before deciding.
            var gate = await EvaluateGateOnceQuietAsync().ConfigureAwait(false);
            // Printers are checked only when the first gate is open; otherwise printers stays null
            // and the first gate decides.
            var printers = gate.IsOpen ? await CheckPrintersAsync().ConfigureAwait(false) : null;
            // Once printers were checked, their gate replaces the first one; it is Open when every
            // printer in use is visible to the service.
            gate = printers?.Gate ?? gate;
            if (!gate.IsOpen)
            {
                // Nothing was stopped yet: the desktop Bridge goes on as it was.
                Report("blocked", gate.Message, gate.BlockingItem, gate.Count);
                // This return does not restart the desktop, because no worker was stopped yet.
                return;
            }

            Report("quiescing", "Bridge'in bulut işleri durduruluyor...");
            // Workers stop before the second check, so nothing new arrives between that check and
            // packaging.
            await StopCloudWorkersAsync().ConfigureAwait(false);
            // Evaluated once, without waiting; from here on any block needs a rollback, because
            // the cloud workers are already stopped.
            gate = await EvaluateGateAsync(CancellationToken.None).ConfigureAwait(false);
            if (!gate.IsOpen)
            {
                // RollBackAsync reports "blocked" here because the gate always carries a blocking
                // item.
                await RollBackAsync(gate.Message, gate.BlockingItem, gate.Count).ConfigureAwait(false);
                return;
            }

            Report("packaging", "Bridge kimliği ve verileri hizmete devir için hazırlanıyor...");
            BridgeHandoverManifest manifest;
            (package, manifest) = await WritePackageAsync(printers!.ReceiptPrinter).ConfigureAwait(false);

            Report("installing", "Windows yönetici onayı bekleniyor; Bridge hizmeti kuruluyor...");
            var exitCode = await RunMachineInstallAsync(package, setupPath ?? string.Empty).ConfigureAwait(false);
            if (exitCode != 0)
            {
                // Example: null means the prompt went unanswered, 3 means it was declined, and any
                // other code such as 5 becomes the generic failure text with "kod 5".
                await RollBackAsync(
                    exitCode switch
                    {
                        null => UnansweredMessage,
                        3 => DeclinedMessage,
                        _ => $"Bridge hizmeti kurulamadı (kod {exitCode}).",
                    },
                    null,
                    null,
                    package).ConfigureAwait(false);
                return;
            }

            Report("committing", "Bridge kimliği Windows hizmetine devrediliyor...");
            // Retries for up to ServiceConnectTimeout; the client is disposed when RunAsync ends,
            // after FinishOnDesktop or a rollback.
            await using var client = await ConnectToServiceAsync().ConfigureAwait(false);
            // True only when the service confirmed the commit or the install record shows it
            // committed; only then does the desktop finish and exit.
            if (await HandOverAsync(client, manifest).ConfigureAwait(false))
            {
                FinishOnDesktop(manifest, package);
                return;
            }

            // Reached when prepare was refused or its identity did not match, or when the commit
            // answered not ready.
            await RollBackAsync("Bridge hizmeti devri kabul etmedi.", null, null, package).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogError(exception, "The switch to the Bridge service failed.");
            await RollBackAsync("Hizmete geçiş tamamlanamadı: " + exception.Message, null, null, package).ConfigureAwait(false);
        }
        finally
        {
            // Cleared on every path; a "done" status still keeps Start from running again.
            lock (_gate)
            {
                _running = false;
            }
        }
    }

    /// <summary>
    /// Writes the handover package: the configuration sealed for the machine, consistent copies of
    /// the operations and identity databases, and the manifest with their SHA-256.
    /// </summary>
    private async Task<(string Package, BridgeHandoverManifest Manifest)> WritePackageAsync(string? receiptPrinter)
    {
        // The configuration is read once, and both the sealed copy and the manifest identity come
        // from it.
        var configurationService = _services.GetRequiredService<ConfigurationService>();
        var configuration = configurationService.GetConfiguration();
        // The "N" format gives 32 hex digits without hyphens; a new id per attempt gives each
        // package its own folder.
        var handoverId = Guid.NewGuid().ToString("N");
        var package = Path.Combine(Path.GetTempPath(), "DraviLin", "Bridge", "handover", handoverId);
        // The local-node subfolder must exist before Backup opens its destination files inside it.
        Directory.CreateDirectory(Path.Combine(package, "local-node"));

        // Maps each package-relative path to the upper-case hex SHA-256 of the file written there.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var configurationFile = ConfigurationService.ConfigurationFileName;
        // The configuration JSON is sealed at machine scope rather than user scope; on other
        // platforms this throws after the folder is created, and RunAsync's catch deletes it.
        var sealedConfiguration = OperatingSystem.IsWindows()
            ? BridgeSecretProtectors.For(BridgeSecretProtectionScope.LocalMachine).Protect(JsonSerializer.SerializeToUtf8Bytes(configuration))
            : throw new PlatformNotSupportedException("The switch to the Windows service runs on Windows only.");
        await File.WriteAllBytesAsync(Path.Combine(package, configurationFile), sealedConfiguration).ConfigureAwait(false);
        // The hash covers the sealed bytes as they lie on disk, not the plain JSON.
        files[configurationFile] = Sha256(Path.Combine(package, configurationFile));

        // Each source connection stays open only for its own backup.
        await using (var source = await _services.GetRequiredService<LocalNodeDatabaseService>().OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false))
        {
            files[Backup(source, package, ConfigurationService.LocalNodeDatabaseFileName)] = Sha256(Path.Combine(package, "local-node", ConfigurationService.LocalNodeDatabaseFileName));
        }

        await using (var source = await _services.GetRequiredService<LocalNodeIdentityDatabaseService>().OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false))
        {
            files[Backup(source, package, ConfigurationService.LocalNodeIdentityDatabaseFileName)] = Sha256(Path.Combine(package, "local-node", ConfigurationService.LocalNodeIdentityDatabaseFileName));
        }

        // The current Windows user's security identifier goes into the manifest.
        using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
        // A missing business id becomes 0 and a missing device or node id an empty string, so
        // HandOverAsync compares the service's answer against these same defaults.
        var manifest = new BridgeHandoverManifest(
            BridgeServiceHandoverPackage.FormatVersion,
            handoverId,
            configuration.BusinessId ?? 0,
            configuration.DeviceId?.ToString("D") ?? string.Empty,
            configuration.LocalNode.NodeId ?? string.Empty,
            configuration.DeviceSessionRevision,
            configurationService.GetDataPath(),
            user.User!.Value,
            BridgeRuntimeVersion.Value,
            receiptPrinter ?? string.Empty,
            DateTimeOffset.UtcNow,
            files,
            await ReadLeftForReviewAsync().ConfigureAwait(false));
        // The manifest is written last, after every file it hashes exists.
        await File.WriteAllTextAsync(
            Path.Combine(package, BridgeServiceHandoverPackage.ManifestFileName),
            JsonSerializer.Serialize(manifest, WebJson)).ConfigureAwait(false);
        return (package, manifest);
    }

    /// <summary>A consistent copy of an open SQLite database into the package; its relative path.</summary>
    private static string Backup(SqliteConnection source, string package, string fileName)
    {
        // The relative path doubles as the manifest key.
        var relative = Path.Combine("local-node", fileName);
        // Opening a SQLite connection to a path that doesn't exist creates an empty database file
        // there.
        using var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(package, relative) }.ToString());
        destination.Open();
        // SQLite's online backup copies a consistent snapshot even while other connections use the
        // source.
        source.BackupDatabase(destination);
        return relative;
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields upper-case hex, 64 characters for a SHA-256.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Everything a desktop Bridge checks before it offers or starts the
    /// switch: the gate first, then the printers it uses.
    /// </summary>
    internal async Task<BridgeSwitchGate> EvaluateStartGateAsync()
    {
        // Unlike RunAsync, this evaluates once and does not wait for the print queue.
        var gate = await EvaluateGateAsync(CancellationToken.None).ConfigureAwait(false);
        if (!gate.IsOpen)
        {
            return gate;
        }

        // Reached only when the first gate is open, so the printer gate alone decides.
        return (await CheckPrintersAsync().ConfigureAwait(false)).Gate;
    }

    /// <summary>Current-switch gate: the service's mode marker is not a gate.</summary>
    internal async Task<BridgeSwitchGate> EvaluateGateAsync(CancellationToken cancellationToken)
    {
        var configurationService = _services.GetRequiredService<ConfigurationService>();
        // Blocks unless a device session is stored and the configuration also holds a device id.
        if (!configurationService.HasStoredDeviceSession() || configurationService.GetConfiguration().DeviceId is not { } businessDeviceId)
        {
            return BridgeSwitchGate.Blocked(
                "not_paired",
                0,
                "Bridge eşleştirilmemiş ya da buluta kayıtlı değil; hizmete geçiş için önce eşleştirin.");
        }

        // A missing runtime-state service counts the same as one that has not started.
        if (_services.GetService<BridgeIdentityBoundRuntimeState>()?.Started != true)
        {
            return BridgeSwitchGate.Blocked(
                "starting",
                0,
                "Bridge henüz tam başlamadı; biraz sonra yeniden deneyin.");
        }

        // A pending session resume blocks before any database or snapshot read.
        if (configurationService.GetConfiguration().HybridEdge.SessionResumePending is not null)
        {
            return BridgeSwitchGate.Blocked(
                "session_resume_pending",
                0,
                "Hizmete geçiş bekliyor: Bridge oturumu yenileniyor.");
        }

        var snapshot = await _services.GetRequiredService<HybridEdgeOperationalHealthSnapshotReader>()
            .ReadAsync(cancellationToken)
            .ConfigureAwait(false);
        var printJournal = _services.GetService<PrintJobService>();
        // Without a registered print service the unsettled counts are (0, 0); a null result from
        // the service itself blocks as print_journal_unreadable.
        return EvaluateGate(snapshot, printJournal is null ? (0, 0) : printJournal.ReadUnsettledCloudPrints());
    }

    /// <summary>
    /// Re-evaluates the gate for up to a quarter of a minute while only the
    /// print queue holds it, before giving the decision to the operator.
    /// </summary>
    private async Task<BridgeSwitchGate> EvaluateGateOnceQuietAsync()
    {
        // The deadline is fixed before the first evaluation, so the evaluations themselves count
        // against the 15 seconds.
        var deadline = DateTime.UtcNow + PrintSettleTimeout;
        var gate = await EvaluateGateAsync(CancellationToken.None).ConfigureAwait(false);
        // Any blocker other than the print queue, or an open gate, returns at once.
        while (gate.BlockingItem == PrintQueueItem && DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            gate = await EvaluateGateAsync(CancellationToken.None).ConfigureAwait(false);
        }

        return gate;
    }

    /// <summary>
    /// Decides from the operational snapshot and the unsettled cloud prints
    /// whether the switch may start; no print counts means the print journal
    /// could not be read, and the switch holds.
    /// </summary>
    internal static BridgeSwitchGate EvaluateGate(
        HybridEdgeOperationalHealthSnapshot snapshot,
        (int Pending, int Uncertain)? cloudPrints)
    {
        // Checks run in a fixed order and the first non-zero one is the blocker reported:
        // ack_uncertain, parked, pending_sync, unreadable journal, print_ack_uncertain,
        // print_queue.
        ArgumentNullException.ThrowIfNull(snapshot);

        var ackUncertain = Count(snapshot.CommandStatusCounts, "ack_uncertain");
        if (ackUncertain > 0)
        {
            return BridgeSwitchGate.Blocked(
                "ack_uncertain",
                ackUncertain,
                $"Hizmete geçiş bekliyor: {ackUncertain} işlemin buluta ulaşıp ulaşmadığı henüz belli değil.");
        }

        // Quarantined rows never block.
        var parked = Math.Max(0, snapshot.NeedsReviewCount - Count(snapshot.CommandStatusCounts, "quarantined"));
        if (parked > 0)
        {
            return BridgeSwitchGate.Blocked(
                "parked",
                parked,
                $"Hizmete geçiş bekliyor: {parked} işlem bulutta bekletiliyor, Bridge yeniden deniyor; Bridge İzleme'den inceleyin.");
        }

        var pendingCommands = snapshot.PendingCommandCount;
        if (pendingCommands > 0)
        {
            return BridgeSwitchGate.Blocked(
                "pending_sync",
                pendingCommands,
                $"Hizmete geçiş bekliyor: {pendingCommands} işlem buluta gönderiliyor.");
        }

        // A null pair means the journal could not be read, which blocks even when the snapshot
        // shows nothing pending.
        if (cloudPrints is not { } unsettled)
        {
            return BridgeSwitchGate.Blocked(
                "print_journal_unreadable",
                0,
                "Hizmete geçiş yapılamıyor: Bridge'in yazdırma kaydı okunamıyor. Destek ekibine bildirin.");
        }

        // Adds the snapshot's uncertain print jobs to the journal's uncertain cloud prints; either
        // source alone blocks.
        var printAckUncertain = Count(snapshot.PrintJobStatusCounts, "print_ack_uncertain") + unsettled.Uncertain;
        if (printAckUncertain > 0)
        {
            return BridgeSwitchGate.Blocked(
                "print_ack_uncertain",
                printAckUncertain,
                $"Hizmete geçiş bekliyor: {printAckUncertain} yazdırma işinin sonucu belli değil; yazıcı yönetiminden karar verin.");
        }

        // Every print job not yet settled holds the switch.
        var printQueue = snapshot.PrintJobStatusCounts
            .Where(state => state.Key is not ("reconciled" or "quarantined" or PrintedCloudRecordMissing))
            .Sum(state => state.Value) + unsettled.Pending;
        // Only a queue of zero or less opens the gate.
        if (printQueue <= 0)
        {
            return BridgeSwitchGate.Open;
        }

        return BridgeSwitchGate.Blocked(PrintQueueItem, printQueue, $"Hizmete geçiş bekliyor: {printQueue} yazdırma işi bitmedi.");
    }

    /// <summary>
    /// An absent state counts as zero.
    /// </summary>
    private static int Count(IReadOnlyDictionary<string, int> counts, string key)
        => counts.TryGetValue(key, out var value) ? value : 0;

    /// <summary>
    /// True only for starting, session_resume_pending, ack_uncertain, pending_sync and print_queue;
    /// every other blocking item, and null, gives false.
    /// </summary>
    internal static bool IsSettling(string? blockingItem)
        => blockingItem is "starting" or "session_resume_pending"
           or "ack_uncertain" or "pending_sync" or PrintQueueItem;

    private async Task<PrinterCheck> CheckPrintersAsync()
    {
        // Each installed printer is checked against the routes and targets this Bridge uses.
        var printers = BridgePrinterInventory.List();
        var used = await ReadPrintersInUseAsync().ConfigureAwait(false);
        var inUse = new List<PrinterInUse>();
        foreach (var printer in printers)
        {
            // Printers with no in-use role are skipped and never block.
            var role = InUseRoleOf(printer, used);
            if (role is null)
            {
                continue;
            }

            inUse.Add(new PrinterInUse(
                printer,
                string.Equals(role, printer.Name, StringComparison.Ordinal) ? $"'{role}'" : $"'{role}' ({printer.Name})"));
        }

        var notVisible = new List<string>();
        foreach (var printer in inUse)
        {
            // A null reason means the service would see this printer.
            var reason = BridgePrinterInventory.WhyServiceCannotSee(printer.Printer);
            if (reason is null)
            {
                continue;
            }

            _logger.LogWarning(
                "The switch waits: this Bridge prints to {Printer}, which the Bridge service would not see; {Reason}.",
                printer.Printer.Name,
                reason);
            // Only the display names go into the message; the reasons go to the log.
            notVisible.Add(printer.Display);
        }

        // The receipt printer for the service is resolved from every installed printer and the
        // default route's target, not only from those in use.
        var receiptPrinter = BridgePrinterInventory.ReceiptPrinterForService(
            printers,
            used.DefaultRoutePrinter,
            message => _logger.LogWarning("{Message}", message));

        // One invisible printer gets a singular message, two or more a plural one built with
        // Names.
        var gate = notVisible.Count switch
        {
            0 => BridgeSwitchGate.Open,
            1 => BridgeSwitchGate.Blocked(PrinterNotVisibleItem, 1, $"Hizmete geçiş bekliyor: {notVisible[0]} yazıcısı yalnız bu Windows kullanıcısına kurulu; hizmet onu göremez."),
            _ => BridgeSwitchGate.Blocked(PrinterNotVisibleItem, notVisible.Count, $"Hizmete geçiş bekliyor: {Names(notVisible)} yazıcıları yalnız bu Windows kullanıcısına kurulu; hizmet onları göremez."),
        };

        return new PrinterCheck(gate, inUse, receiptPrinter);
    }

    /// <summary>
    /// The label a printer is in use under, or null when it is not in use:
    /// its own route, the default route for the system default printer, or,
    /// when every printer counts, any printer that is not virtual.
    /// </summary>
    private static string? InUseRoleOf(BridgeControlPrinter printer, PrintersInUse used)
    {
        // The labels map is case-insensitive, so a route target matches the printer's name
        // regardless of case.
        if (used.Labels.TryGetValue(printer.Name, out var label))
        {
            return label;
        }

        // The empty key is a route without a target printer; it applies to the system default
        // printer, and an empty label falls back to that printer's name.
        if (printer.IsDefault && used.Labels.TryGetValue(string.Empty, out var defaultLabel))
        {
            return defaultLabel.Length > 0 ? defaultLabel : printer.Name;
        }

        // Only when no printer settings could be read at all does every non-virtual printer count
        // as in use.
        return used.EveryPrinterCounts && !BridgePrinterInventory.IsVirtual(printer.Name) ? printer.Name : null;
    }

    private sealed record PrinterInUse(BridgeControlPrinter Printer, string Display);

    private sealed record PrinterCheck(BridgeSwitchGate Gate, IReadOnlyList<PrinterInUse> InUse, string? ReceiptPrinter);

    /// <summary>
    /// DefaultRoutePrinter is the target of the first active route flagged isDefault.
    /// </summary>
    private sealed record PrintersInUse(IReadOnlyDictionary<string, string> Labels, bool EveryPrinterCounts, string? DefaultRoutePrinter);

    /// <summary>
    /// The printers this business's cached printer settings name as a route,
    /// keyed by printer name and labelled with the route's configured name
    /// when it has one, the printer those settings treat as the default
    /// route, plus the targets this Bridge printed. When no settings can be
    /// read at all while printed targets exist, every printer counts as in use.
    /// </summary>
    private async Task<PrintersInUse> ReadPrintersInUseAsync()
    {
        var configuration = _services.GetRequiredService<ConfigurationService>().GetConfiguration();
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var settingsKnown = false;
        string? defaultRoutePrinter = null;

        var bundles = _services.GetRequiredService<LocalNodeEdgeBundleCacheStore>();
        // Each current authority lease may give its own cached printer settings.
        var leases = await _services.GetRequiredService<LocalNodeDeviceLeaseService>()
            .ResolveCurrentAuthorityLeasesAsync(CancellationToken.None, false)
            .ConfigureAwait(false);
        foreach (var lease in leases)
        {
            // A lease whose settings can't be read leaves settingsKnown unchanged.
            var routes = await ReadPrinterRoutesAsync(bundles, configuration, lease).ConfigureAwait(false);
            if (routes is null)
            {
                continue;
            }

            settingsKnown = true;
            foreach (var route in routes)
            {
                var target = Text(route, "targetPrinterName")?.Trim() ?? string.Empty;
                var configuredName = Text(route, "name")?.Trim();
                // TryAdd keeps the first label seen for a target across every lease; a route
                // without a configured name is labelled with its target.
                labels.TryAdd(target, configuredName is { Length: > 0 } ? configuredName : target);
                // Only a boolean true isDefault with a non-empty target sets the default, and the
                // first one found wins.
                if (target.Length > 0
                    && route["isDefault"] is JsonValue flag
                    && flag.TryGetValue<bool>(out var isDefault)
                    && isDefault
                    && defaultRoutePrinter is null)
                {
                    defaultRoutePrinter = target;
                }
            }
        }

        // Printed targets and local journal targets are labelled with their own names and never
        // replace a route label.
        var printedTargets = _services.GetService<PrintJobService>()?.ReadPrintedTargets() ?? Array.Empty<string>();

        var localTargets = await ReadLocalPrintTargetsAsync(configuration).ConfigureAwait(false);
        foreach (var target in printedTargets.Concat(localTargets))
        {
            labels.TryAdd(target, target);
        }

        // Example: no settings read and one printed target gives EveryPrinterCounts true; settings
        // read from any lease gives false whatever was printed.
        return new PrintersInUse(labels, !settingsKnown && (printedTargets.Count > 0 || localTargets.Count > 0), defaultRoutePrinter);
    }

    private async Task<IReadOnlyList<JsonObject>?> ReadPrinterRoutesAsync(
        LocalNodeEdgeBundleCacheStore bundles,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult lease)
    {
        // The lease must be valid and match this configuration's business and node, with a
        // parseable user id, a role version and a device id; otherwise the settings are unknown
        // for it.
        if (!lease.IsValid
            || lease.BusinessId is not { } leaseBusinessId
            || leaseBusinessId != configuration.BusinessId
            || lease.NodeId != configuration.LocalNode.NodeId
            || !Guid.TryParse(lease.UserId, out var leaseUserId)
            || lease.RoleVersion is not { } leaseRoleVersion
            || string.IsNullOrWhiteSpace(lease.DeviceId))
        {
            return null;
        }

        try
        {
            // The cache key uses a SHA-256 of the lease's user id, not the id itself.
            var artifact = await bundles.TryGetAsync(new LocalNodeEdgeBundleCacheKey(
                "pos-printer-settings-read-v1",
                leaseBusinessId,
                null,
                EdgeUserScopeV1.ComputeSha256(leaseUserId),
                leaseRoleVersion,
                lease.DeviceId), CancellationToken.None).ConfigureAwait(false);
            // A cached copy that is missing, or not usable now, counts as unreadable.
            if (artifact is null || !bundles.IsRawCopyUsableNow(artifact))
            {
                return null;
            }

            var envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(artifact.ResponseBodyUtf8.Span, WebJson);
            if (envelope is null)
            {
                return null;
            }

            // The decoded payload is a byte buffer that the finally below zeroes after parsing.
            var payload = envelope.DecodeCanonicalPayloadUtf8();
            try
            {
                // Only the first resource named printerConfiguration is used, and its data must be
                // a JSON object.
                var data = (JsonNode.Parse(payload)?["resources"] as JsonArray)
                    ?.OfType<JsonObject>()
                    .FirstOrDefault(resource => Text(resource, "name") == "printerConfiguration")
                    ?["data"];
                if (data is not JsonObject printer)
                {
                    return null;
                }

                // Only active routes count: unbound ones, and those bound to this device.
                var device = configuration.DeviceId?.ToString("D");
                // isActive must be a boolean true; a route whose deviceId is missing or not a
                // string counts, and a string deviceId must equal this device id ignoring case.
                return ((printer["routes"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
                    .Where(route => route["isActive"] is JsonValue {} flag
                                    && flag.TryGetValue<bool>(out var active)
                                    && active
                                    && (Text(route, "deviceId") is not { } bound
                                        || string.Equals(bound, device, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
            }
            finally
            {
                // The returned routes are parsed nodes, so zeroing the buffer does not affect
                // them.
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            _logger.LogWarning(exception, "An operator's cached printer settings could not be read for the switch.");
            return null;
        }
    }

    private static string? Text(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static string Names(IReadOnlyList<string> names)
        => names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " ve " + names[^1];

    /// <summary>
    /// Targets this Bridge's local print journals name for this business and
    /// node. Both tables are probed, each only when it exists.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadLocalPrintTargetsAsync(Configuration configuration)
    {
        var targets = new List<string>();
        await using var connection = await _services.GetRequiredService<LocalNodeDatabaseService>()
            .OpenConnectionAsync(CancellationToken.None)
            .ConfigureAwait(false);

        var queries = new List<string>();
        await using (var exists = connection.CreateCommand())
        {
            // The tables may be absent, so their presence is read from sqlite_schema before any
            // query names them.
            exists.CommandText = """
                SELECT name FROM sqlite_schema
                WHERE type = 'table' AND name IN ('local_manual_print_jobs', 'hybrid_edge_local_operation_bound_print_jobs_v1');
                """;
            await using var found = await exists.ExecuteReaderAsync().ConfigureAwait(false);
            while (await found.ReadAsync().ConfigureAwait(false))
            {
                // Each table contributes its own printer column, filtered to this business and
                // node.
                queries.Add(found.GetString(0) == "local_manual_print_jobs"
                    ? "SELECT printer_name FROM local_manual_print_jobs WHERE business_id = $business AND node_id = $node"
                    : "SELECT target_printer_name FROM hybrid_edge_local_operation_bound_print_jobs_v1 WHERE business_id = $business AND node_id = $node");
            }
        }

        if (queries.Count == 0)
        {
            return targets;
        }

        await using var command = connection.CreateCommand();
        // UNION drops duplicate names across both tables before the values are trimmed.
        command.CommandText = string.Join(" UNION ", queries) + ";";
        // The same defaults as the manifest: a missing business id becomes 0 and a missing node id
        // an empty string.
        command.Parameters.AddWithValue("$business", configuration.BusinessId ?? 0);
        command.Parameters.AddWithValue("$node", configuration.LocalNode.NodeId ?? string.Empty);
        await using var rows = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rows.ReadAsync().ConfigureAwait(false))
        {
            // NULL names are skipped; the rest are trimmed, and an empty result stays in the list.
            if (!rows.IsDBNull(0))
            {
                targets.Add(rows.GetString(0).Trim());
            }
        }

        return targets;
    }

    private async Task<BridgeSwitchGate> CheckServicePrintersAsync(BridgeControlClient service, IReadOnlyList<PrinterInUse> inUse)
    {
        // With no printers in use there is nothing to ask the service.
        if (inUse.Count == 0)
        {
            return BridgeSwitchGate.Open;
        }

        // The installed service reports the printers it can see over the control pipe.
        var visible = await service.RequestAsync<BridgeControlPrinterList>(
            "printers.list",
            null,
            CancellationToken.None).ConfigureAwait(false);
        // Compared by name ignoring case, as in the labels map.
        var visibleNames = visible.Printers.Select(printer => printer.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The display names of the printers the service can't see, in inUse order.
        var missing = inUse.Where(printer => !visibleNames.Contains(printer.Printer.Name)).Select(printer => printer.Display).ToArray();
        if (missing.Length != 0)
        {
            _logger.LogWarning(
                "The Bridge service does not see {Printers}, which this Bridge prints to; the switch stops.",
                string.Join(", ", missing));
        }

        return missing.Length switch
        {
            0 => BridgeSwitchGate.Open,
            1 => BridgeSwitchGate.Blocked(PrinterNotVisibleItem, 1, $"Hizmete geçiş bekliyor: Bridge hizmeti {missing[0]} yazıcısını göremiyor; yazıcıyı bu bilgisayarın tüm kullanıcıları için kurun."),
            _ => BridgeSwitchGate.Blocked(PrinterNotVisibleItem, missing.Length, $"Hizmete geçiş bekliyor: Bridge hizmeti {Names(missing)} yazıcılarını göremiyor; yazıcıları bu bilgisayarın tüm kullanıcıları için kurun."),
        };
    }

    private async Task<BridgeHandoverReviewLeft> ReadLeftForReviewAsync()
    {
        await using var connection = await _services.GetRequiredService<LocalNodeDatabaseService>()
            .OpenConnectionAsync(CancellationToken.None)
            .ConfigureAwait(false);

        await using var count = connection.CreateCommand();
        // Counts every quarantined command; the list below holds at most MaximumLeftRowsListed of
        // them.
        count.CommandText = "SELECT COUNT(*) FROM hybrid_edge_command_v2_journal WHERE transport_state = 'quarantined';";
        var quarantinedCount = Convert.ToInt32(
            await count.ExecuteScalarAsync().ConfigureAwait(false),
            System.Globalization.CultureInfo.InvariantCulture);

        var quarantined = new List<BridgeHandoverLeftRow>();
        await using (var select = connection.CreateCommand())
        {
            // The first 1000 quarantined rows in local sequence order.
            select.CommandText = """
                SELECT operation_id, aggregate_type, aggregate_id FROM hybrid_edge_command_v2_journal
                WHERE transport_state = 'quarantined' ORDER BY local_sequence LIMIT $limit;
                """;
            select.Parameters.AddWithValue("$limit", MaximumLeftRowsListed);
            await using var reader = await select.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                quarantined.Add(new BridgeHandoverLeftRow(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }
        }

        // Reconciled aggregate markers of the last day; every one is counted,
        // only those that decode are listed.
        var reconciledCount = 0;
        var reconciled = new List<BridgeHandoverLeftRow>();
        await using (var select = connection.CreateCommand())
        {
            // Keys from the prefix up to the prefix followed by '~' cover keys that begin with the
            // prefix, since printable ASCII characters after the colon sort below '~'.
            select.CommandText = """
                SELECT value FROM local_node_metadata
                WHERE key >= $prefix AND key < $prefixEnd AND updated_at_utc >= $since
                ORDER BY updated_at_utc;
                """;
            select.Parameters.AddWithValue("$prefix", "hybrid_edge_reconciled_aggregate_v1:");
            select.Parameters.AddWithValue("$prefixEnd", "hybrid_edge_reconciled_aggregate_v1:~");
            // The cutoff is 24 hours before now in the journal's timestamp format, so the
            // comparison runs on the stored text.
            select.Parameters.AddWithValue("$since", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(DateTimeOffset.UtcNow.AddDays(-1)));
            await using var reader = await select.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Counted before the cap check, so reconciledCount includes rows beyond the list
                // limit and rows that fail to decode.
                reconciledCount++;
                if (reconciled.Count >= MaximumLeftRowsListed)
                {
                    continue;
                }

                // A marker that doesn't deserialize is counted but not listed.
                var marker = TryReadCloudResultMarker(reader.GetString(0));
                if (marker is not null)
                {
                    reconciled.Add(new BridgeHandoverLeftRow(marker.OperationId, marker.AggregateType, marker.AggregateId));
                }
            }
        }

        return new BridgeHandoverReviewLeft(quarantinedCount, quarantined, reconciledCount, reconciled);
    }

    private static HybridEdgeCommandJournalV2Store.CloudResultMarker? TryReadCloudResultMarker(string json)
    {
        try
        {
            // Default serializer options, so property names must match exactly; a JSON null also
            // gives null.
            return JsonSerializer.Deserialize<HybridEdgeCommandJournalV2Store.CloudResultMarker>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stops what this process does in the cloud's name: print polling, the
    /// heartbeat, and the notification connection.
    /// </summary>
    private async Task StopCloudWorkersAsync()
    {
        // Each worker is optional; an unregistered service is skipped.
        _services.GetService<PrintJobService>()?.StopPolling();
        _services.GetService<DeviceMonitorService>()?.StopHeartbeat();
        var notification = _services.GetService<NotificationService>();
        if (notification is not null)
        {
            // Only the notification connection is awaited; polling and heartbeat are stopped
            // through plain calls.
            await notification.DisconnectAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Whether this desktop Bridge's window is on screen right now.</summary>
    internal bool WindowShown
    {
        get
        {
            try
            {
                // Any failure of the callback other than OutOfMemoryException counts as not shown,
                // so the machine tray then starts minimized.
                return _windowShown();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Entry of a desktop Bridge before its first pairing: installs the
    /// machine service without handing anything over, then this process ends.
    /// </summary>
    internal BridgeControlSwitchStatus StartFresh()
    {
        lock (_gate)
        {
            // Shares the run claim with Start, so a fresh install and a handover can't run
            // together.
            if (_running || _status.State == "done")
            {
                return _status;
            }

            _running = true;
        }

        // Reported before the task starts, so the returned Status is at least "installing".
        Report("installing", "Windows yönetici onayı bekleniyor; Bridge hizmeti kuruluyor...");
        _ = Task.Run(RunFreshAsync);
        return Status;
    }

    /// <summary>
    /// Refuses a paired Bridge; otherwise runs the elevated fresh machine
    /// install and, when it succeeds, starts the machine tray, removes the
    /// per-user install and ends this process.
    /// </summary>
    private async Task RunFreshAsync()
    {
        try
        {
            var configurationService = _services.GetRequiredService<ConfigurationService>();
            // Stricter than the gate's pairing check: either a stored session or a device id alone
            // refuses the fresh install.
            if (configurationService.HasStoredDeviceSession() || configurationService.GetConfiguration().DeviceId is not null)
            {
                Report("blocked", "Bridge eşleştirilmiş; hizmete geçiş eşleştirmeyi devrederek yapılır.", "paired", 0);
                return;
            }

            // --fresh in place of --handover and a package path: nothing is carried over.
            var exitCode = await RunElevatedInstallAsync(["--machine-install", "--fresh", "--silent", "--elevated"]).ConfigureAwait(false);
            if (exitCode != 0)
            {
                var reason = exitCode switch
                {
                    null => UnansweredMessage,
                    3 => DeclinedMessage,
                    _ => $"Bridge hizmeti kurulamadı (kod {exitCode}); ayrıntılar C:\\ProgramData\\DraviLin\\Bridge\\logs\\machine-install.log içinde."
                };
                // Nothing was stopped, so this process keeps running and nothing restarts it.
                Report("failed", reason + " Bridge bu Windows oturumunda çalışmaya devam ediyor.");
                return;
            }

            // Each cleanup step is best effort; a failed step is logged and the next one still
            // runs.
            TryStep("remove the HKCU startup entry", WindowsBridgeUninstallCleanupActions.Instance.RemoveStartupEntry);
            // Read before the tray starts, so the tray shows in the state this window was in.
            var shown = WindowShown;
            TryStep("start the machine tray", () => StartMachineTray(shown));
            TryStep("remove the per-user install", StartPerUserUninstall);
            Report(
                "done",
                "Bridge artık bu bilgisayarda Windows hizmeti olarak çalışıyor. Eşleştirme kodunu saatin yanındaki RenbeVex simgesinden girin.");
            _logger.LogWarning("This new desktop Bridge installed the Windows service before its first pairing; it ends now.");
            // The exit comes after "done" is reported and the per-user removal is scheduled.
            _exitDesktop();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogError(exception, "The machine install from the first start after Setup failed.");
            Report("failed", "Hizmete geçiş başlatılamadı: " + exception.Message);
        }
        finally
        {
            lock (_gate)
            {
                _running = false;
            }
        }
    }

    private static void StartMachineTray(bool shown)
    {
        var path = BridgeMachineInstallLayout.Default.ExecutablePath;
        // The started process is not awaited; disposing the handle leaves the tray running.
        using var started = Process.Start(new ProcessStartInfo
        {
            FileName = path,
            Arguments = shown ? "--tray" : "--tray --minimized",
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = false
        });
    }

    private static Task<int?> RunMachineInstallAsync(string package, string setupPath)
        => RunElevatedInstallAsync(["--machine-install", "--handover", package, "--silent", "--elevated"]);

    private static async Task<int?> RunElevatedInstallAsync(IReadOnlyList<string> arguments)
    {
        // A UAC prompt nobody answers within the limit is reported as
        // unanswered (null); a declined prompt as exit code 3.
        var starting = Task.Run(() => StartElevated(arguments));
        if (await Task.WhenAny(starting, Task.Delay(ElevationAnswerTimeout)).ConfigureAwait(false) != starting)
        {
            // Returns null after two minutes; the start task keeps waiting in the background.
            return null;
        }

        var process = await starting.ConfigureAwait(false);

        if (process is null)
        {
            // A declined prompt is given installer exit code 3, which the callers map to
            // DeclinedMessage.
            return 3;
        }

        using (process)
        using (var timeout = new CancellationTokenSource(InstallTimeout))
        {
            // Throws OperationCanceledException after InstallTimeout without ending the installer.
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Null when the user declines the administrator prompt — a normal,
    /// reportable outcome; any other launch failure still propagates.
    /// </summary>
    private static Process? StartElevated(IReadOnlyList<string> arguments)
    {
        try
        {
            // The runas verb takes effect only with UseShellExecute set to true.
            return Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? throw new InvalidOperationException("The Bridge executable path is unknown."),
                Arguments = BridgeCommandLine.Join(arguments),
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is what Windows raises when the user cancels the elevation prompt;
            // any other failure propagates.
            return null;
        }
    }

    private async Task<BridgeControlClient> ConnectToServiceAsync()
    {
        // The freshly installed service may take a while to start answering.
        var deadline = DateTime.UtcNow + ServiceConnectTimeout;
        // Example: with two-second pauses the 90-second window allows about 45 attempts, fewer
        // when a connect attempt itself takes time.
        while (true)
        {
            try
            {
                return await BridgeControlClient.ConnectAsync(
                    BridgeControlEndpoint.WindowsService.PipeName,
                    BridgeControlEndpoint.WindowsService.Expectation,
                    BridgeRuntimeVersion.Value,
                    "switch",
                    null,
                    _logger).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is TimeoutException or System.IO.IOException
                                              && DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
        }
    }

    private async Task<bool> HandOverAsync(BridgeControlClient client, BridgeHandoverManifest manifest)
    {
        var request = new BridgeControlHandoverRequest(manifest.HandoverId);
        // Prepare asks the service to confirm it can take this handover id.
        var ready = await client.RequestAsync<BridgeControlHandoverResult>(
            "handover.prepare",
            request,
            CancellationToken.None).ConfigureAwait(false);
        // Ready alone is not enough: the business, device and node ids must also match the
        // manifest exactly.
        if (!ready.Ready || ready.BusinessId != manifest.BusinessId || ready.DeviceId != manifest.DeviceId
            || ready.NodeId != manifest.NodeId)
        {
            _logger.LogError(
                "The Bridge service is not ready for handover {HandoverId}: {Reason}.",
                manifest.HandoverId,
                ready.BlockingReason);
            return false;
        }

        // A lost commit answer is settled from the machine install's recorded stage.
        try
        {
            // The commit's own Ready flag decides the outcome when the answer arrives.
            return (await client.RequestAsync<BridgeControlHandoverResult>(
                "handover.commit",
                request,
                CancellationToken.None).ConfigureAwait(false)).Ready;
        }
        catch (Exception exception) when (exception is System.IO.IOException
            or ObjectDisposedException or TimeoutException or BridgeControlRequestException)
        {
            // When the answer is lost, the install's recorded stage decides, and only Committed
            // counts as success.
            var stage = BridgeMachineInstall.ReadStage();
            _logger.LogWarning(
                exception,
                "The commit's answer was lost; the record says {Stage}.",
                stage);
            return stage == BridgeMachineInstallStage.Committed;
        }
    }

    private void FinishOnDesktop(BridgeHandoverManifest manifest, string? package)
    {
        // Every finishing step is best effort; the desktop exits even if all of them fail.
        TryStep("remove the HKCU startup entry", WindowsBridgeUninstallCleanupActions.Instance.RemoveStartupEntry);

        // The marker goes into the old data folder, which is left in place.
        TryStep("mark the old data folder", () => WriteMigratedMarker(manifest));
        // package is non-null here, because RunAsync passes the package it has just written.
        TryStep("delete the handover package", () => Directory.Delete(package!, recursive: true));

        // With the window on screen the service's tray comes up visible.
        var trayArguments = "--tray --minimized";
        TryStep("check this Bridge's window", () =>
        {
            // Called directly instead of through WindowShown, so an exception is logged by TryStep
            // and the tray stays minimized.
            if (_windowShown())
            {
                trayArguments = "--tray";
            }
        });
        TryStep("start the machine tray", () =>
        {
            var path = BridgeMachineInstallLayout.Default.ExecutablePath;
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = trayArguments,
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false
            });
        });
        // Scheduled before the exit, so the uninstaller runs after this process ends.
        TryStep("remove the per-user install", StartPerUserUninstall);

        Report("done", "Bridge artık bu bilgisayarda Windows hizmeti olarak çalışıyor.");
        _logger.LogWarning(
            "This desktop Bridge handed over to the Windows service (handover {HandoverId}); it ends now.",
            manifest.HandoverId);
        _exitDesktop();
    }

    private void WriteMigratedMarker(BridgeHandoverManifest manifest)
    {
        var dataPath = _services.GetRequiredService<ConfigurationService>().GetDataPath();
        // Records the handover id, the install root and the identity that moved, plus the review
        // lists from the manifest.
        var marker = new
        {
            manifest.HandoverId,
            MigratedAtUtc = DateTimeOffset.UtcNow,
            Service = "DraviLinBridge",
            InstallRoot = BridgeMachineInstallLayout.Default.InstallRoot,
            manifest.BusinessId,
            manifest.DeviceId,
            manifest.NodeId,
            Notice = "Bu Bridge kimliği Windows hizmetine devredildi. Bu klasör olduğu gibi korunuyor.",
            LeftForReview = manifest.LeftForReview
        };
        // Indented web-style JSON in UTF-8; an earlier marker file of the same name is replaced.
        File.WriteAllText(
            Path.Combine(dataPath, "MIGRATED-TO-SERVICE.json"),
            JsonSerializer.Serialize(marker, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }),
            System.Text.Encoding.UTF8);
    }

    private static void StartPerUserUninstall()
    {
        // The per-user install is removed through the Update.exe of the
        // folder this executable runs from, and only when that file exists.
        var running = Environment.ProcessPath;
        // Two levels up from the executable; for example, a path of root\current\app.exe looks for
        // root\Update.exe.
        var velopackRoot = running is null ? null : Path.GetDirectoryName(Path.GetDirectoryName(running))!;
        var updater = velopackRoot is null ? null : Path.Combine(velopackRoot, "Update.exe");
        // Nothing is removed when the process runs from the machine install or when no Update.exe
        // is found.
        if (updater is null || BridgeMachineInstallLayout.IsMachineExecutable(running) || !File.Exists(updater))
        {
            return;
        }

        // ping waits the running process's exit out.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/d /c ping -n 16 127.0.0.1 >nul & "
                        + BridgeCommandLine.Join([updater, "--uninstall", "--silent"]),
            WorkingDirectory = Environment.SystemDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        })?.Dispose();
    }

    private async Task RollBackAsync(string reason, string? blockingItem, int? blockingCount, string? package = null)
    {
        // Package deletion is best effort; the restart happens even if the folder can't be
        // deleted.
        if (package != null)
        {
            TryStep("delete the handover package", () => Directory.Delete(package, recursive: true));
        }

        _logger.LogWarning("The switch to the Bridge service stopped before the commit ({Reason}); this desktop Bridge starts again.", reason);
        // Example: a rollback from the second gate with pending_sync reports "blocked"; an
        // installer or commit failure has no blocking item and reports "failed".
        Report(blockingItem == null ? "failed" : "blocked", reason + " Masaüstü Bridge yeniden başlıyor.", blockingItem, blockingCount);
        // The restart waits for FinalStatusGrace, and _running is cleared only after this method
        // returns to RunAsync.
        await Task.Delay(FinalStatusGrace).ConfigureAwait(false);
        _restartDesktop();
    }

    private void TryStep(string step, Action action)
    {
        try
        {
            // Every failure except OutOfMemoryException is logged as a warning and swallowed, so
            // later steps still run.
            action();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogWarning(exception, "The desktop Bridge could not {Step}.", step);
        }
    }

    private void Report(string state, string message, string? blockingItem = null, int? blockingCount = null)
    {
        BridgeControlSwitchStatus status;
        lock (_gate)
        {
            // The record is replaced as a whole under the lock, so Status never sees a
            // half-written status.
            _status = status = new BridgeControlSwitchStatus(state, message, blockingItem, blockingCount);
        }

        _logger.LogInformation("Switch to the Bridge service: {State}: {Message}", state, message);
        // Raised outside the lock, so a slow handler does not hold _gate against Status readers.
        StatusChanged?.Invoke(status);
    }
}
