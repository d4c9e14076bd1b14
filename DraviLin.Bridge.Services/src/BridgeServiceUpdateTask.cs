using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Installs a Bridge release for the Windows service, outside it. The service cannot install
/// itself: the update restarts the service that performs it. So it is performed here instead, by
/// a scheduled task: find a release, download it, send the Windows service to its update
/// hand-off, wait for the stop, and only then install it.
/// </summary>
internal static class BridgeServiceUpdateTask
{
    /// <summary>The exit code of a run that failed.</summary>
    internal const int FailedExitCode = 1;

    /// <summary>How long the task waits for the service to stop after the hand-off.</summary>
    private static readonly TimeSpan HandoffStopTimeout = TimeSpan.FromSeconds(70);

    /// <summary>How long the task waits for the Bridge to answer one hand-off question.</summary>
    private static readonly TimeSpan HandoffAnswerTimeout = TimeSpan.FromSeconds(45);

    /// <summary>A busy host that does not stop yet gets asked again, this often, until
    /// <see cref="HandoffWaitLimit"/> is spent.</summary>
    private static readonly TimeSpan HandoffAskInterval = TimeSpan.FromSeconds(30);

    /// <summary>Under the task's one-hour limit, with room for a download and a service start.</summary>
    private static readonly TimeSpan HandoffWaitLimit = TimeSpan.FromMinutes(50);

    private enum HandoffWait
    {
        /// <summary>Send the hand-off and wait for the Windows service to stop.</summary>
        Stopping,

        /// <summary>The Bridge would not stop: the update waits for the next suitable moment.</summary>
        Busy,

        /// <summary>The feed no longer lists the downloaded release: nothing is installed.</summary>
        Withdrawn,

        /// <summary>A newer release is in the feed: the next run fetches that one.</summary>
        Superseded
    }

    /// <summary>Records how the run ended; a failure to record it never fails the task.</summary>
    private static void Report(ILogger logger, string outcome, string? version, string? reason = null)
    {
        try
        {
            BridgeUpdateTaskResult.TryWrite(
                BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment(),
                new BridgeUpdateTaskResult(outcome, version, reason, DateTimeOffset.UtcNow),
                logger);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            logger.LogInformation(exception, "The Bridge update task could not note how its run ended.");
        }
    }

    /// <summary>Returns the task's exit code: zero unless the run failed.</summary>
    internal static int Run(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // The machine's firewall rule is provisioned on every run.
        HybridEdgeManagedLanFirewallPolicy.TryProvisionMachineRule(17443, logger);
        // The firewall rule above has already been provisioned, so a repair run can end here.
        if (BridgeServiceUpdateApplier.TakeRepairRequest(
                BridgeMachineInstallLayout.Default.DataRoot, DateTimeOffset.UtcNow))
        {
            // A repair request changes no release, and installing would stop the service this
            // request asks no update of.
            logger.LogInformation("The Bridge task ran for the firewall repair only; releases are left to the service's own update request.");
            return 0;
        }

        var serviceName = "DraviLinBridge";
        string? targetVersion = null;
        try
        {
            var manager = new Velopack.UpdateManager(
                BridgeServiceUpdateApplier.FeedUrl,
                new Velopack.UpdateOptions { AllowVersionDowngrade = false });
            if (!manager.IsInstalled)
            {
                logger.LogWarning("The Bridge update task runs outside a machine install; nothing to update.");
                Report(logger, "failed", null, "not_a_machine_install");
                return FailedExitCode;
            }

            var staged = manager.UpdatePendingRestart;
            Velopack.UpdateInfo? feed = null;
            var feedRead = false;
            // The time of the last feed read, so the wait below knows when to read it again.
            var feedCheckedAtUtc = DateTime.UtcNow;
            try
            {
                // A release that is already staged gets the shorter feed limit, because it can be
                // installed without the feed.
                feed = manager.CheckForUpdatesAsync()
                    .WaitAsync(staged is null ? UpdateService.UpdateCheckDeadline : UpdateService.StagedReleaseFeedLimit)
                    .GetAwaiter().GetResult();
                feedRead = true;
                feedCheckedAtUtc = DateTime.UtcNow;
            }
            catch (Exception exception) when (staged is not null && exception is not OutOfMemoryException)
            {
                // A release downloaded before is installed even when the feed cannot be read.
                logger.LogInformation(
                    "The Bridge update task could not read the feed ({Error}); it installs release {Version}, downloaded before.",
                    exception.GetType().Name, staged.Version);
            }

            // A release downloaded before is only the first suggestion: the feed may have changed
            // since. An older one than the feed is waiting for nothing, so one downloaded now
            // replaces it, and one the feed no longer holds is not installed at all.
            if (feedRead && staged is not null)
            {
                // A null target means the feed holds nothing newer, and Decide is the one that
                // reads that.
                var action = BridgeStagedReleaseFeed.Decide(staged, feed?.TargetFullRelease);
                if (action == BridgeStagedReleaseAction.Withdrawn)
                {
                    logger.LogInformation(
                        "The Bridge update task does not install release {Version}: the feed no longer lists it.",
                        staged.Version);
                    Report(logger, "withdrawn", staged.Version.ToString());
                    return 0;
                }

                if (action == BridgeStagedReleaseAction.Fetch)
                {
                    // Clearing staged sends the run down the download path below, to fetch the
                    // feed's newer release.
                    staged = null;
                }
                else
                {
                    logger.LogInformation(
                        "The Bridge update task installs release {Version}, downloaded before.",
                        staged.Version);
                }
            }

            if (staged is null)
            {
                // Here feed can be null only because the feed was read and listed nothing newer;
                // an unread feed with nothing staged has already thrown.
                if (feed is null)
                {
                    logger.LogInformation("The Bridge update task found no newer release.");
                    Report(logger, "nothing_newer", null);
                    return 0;
                }

                targetVersion = feed.TargetFullRelease.Version.ToString();
                logger.LogInformation("The Bridge update task downloads release {Version}.", targetVersion);
                using var downloadDeadline = new CancellationTokenSource(UpdateService.UpdateDownloadDeadline);
                manager.DownloadUpdatesAsync(feed, cancelToken: downloadDeadline.Token).GetAwaiter().GetResult();
                // If Velopack reports nothing pending after the download, the feed's target asset
                // is installed.
                staged = manager.UpdatePendingRestart ?? feed.TargetFullRelease;
            }

            targetVersion = staged.Version.ToString();
            // The feed check time is passed on so the first question is not held up by a second,
            // back-to-back feed read.
            switch (WaitForTheServiceToHandOff(serviceName, manager, staged, feedCheckedAtUtc, logger))
            {
                case HandoffWait.Withdrawn:
                    logger.LogInformation(
                        "The Bridge update task does not install release {Version}: the feed no longer lists it.",
                        staged.Version);
                    Report(logger, "withdrawn", targetVersion);
                    return 0;

                case HandoffWait.Superseded:
                    // The next run downloads and waits again, for that one.
                    logger.LogInformation(
                        "The feed has a release newer than {Version}; the next run of this task fetches that one.",
                        staged.Version);
                    Report(logger, "superseded", targetVersion);
                    return 0;

                // The default case covers Busy. It returns 0, because waiting for the next moment
                // is not a failure.
                default:
                    // Neither the Bridge nor the service changed: the update waits for a suitable
                    // moment, and the next automatic check asks again.
                    logger.LogInformation(
                        "The Bridge was not ready to stop for {Minutes} minutes; release {Version} waits for the next suitable moment.",
                        HandoffWaitLimit.TotalMinutes, staged.Version);
                    Report(logger, "busy", targetVersion);
                    return 0;

                case HandoffWait.Stopping:
                    var stopped = BridgeWindowsServiceControl
                        .WaitForStopAsync(serviceName, HandoffStopTimeout, CancellationToken.None)
                        .GetAwaiter().GetResult();
                    if (stopped != BridgeWindowsServiceState.Stopped)
                    {
                        logger.LogError("The Bridge service did not stop for the update ({State}); the update waits.", stopped);
                        // Nothing is installed: the hand-off's restart delays are undone.
                        BridgeServiceProgram.RestoreNormalRestartDelays(logger);
                        Report(logger, "failed", targetVersion, "service_did_not_stop");
                        return FailedExitCode;
                    }

                    logger.LogInformation("The Bridge update task hands release {Version} to Velopack.", staged.Version);
                    // The result is recorded before the apply, because ApplyUpdatesAndRestart ends
                    // this process.
                    Report(logger, "installing", targetVersion);
                    // The installer starts the service again with its own marker.
                    manager.ApplyUpdatesAndRestart(staged, new[] { "--service-start" });
                    return 0;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            logger.LogError(exception, "The Bridge update task failed; the installed release keeps running.");
            // targetVersion stays null if the failure came before a release was chosen.
            Report(logger, "failed", targetVersion, exception.GetType().Name);
            // After every kind of failure the normal restart delays come back and the service is
            // started again.
            BridgeServiceProgram.RestoreNormalRestartDelays(logger);
            // The service is started again because the hand-off may already have stopped it before
            // the failure.
            TryStartService(serviceName, logger);
            return FailedExitCode;
        }
    }

    /// <summary>
    /// Asks the Bridge for its update hand-off until it answers yes, and keeps asking a busy one
    /// every <see cref="HandoffAskInterval"/> until <see cref="HandoffWaitLimit"/> is spent,
    /// rereading the feed between questions.
    /// </summary>
    private static HandoffWait WaitForTheServiceToHandOff(
        string serviceName,
        Velopack.UpdateManager manager,
        Velopack.VelopackAsset asset,
        DateTime feedCheckedAtUtc,
        ILogger logger)
    {
        // The deadline covers only this wait, measured from its start.
        var deadline = DateTime.UtcNow + HandoffWaitLimit;
        while (true)
        {
            // With the 30 s interval, the feed is reread about once per question, and not before
            // the first question when it was just read.
            if (DateTime.UtcNow - feedCheckedAtUtc >= HandoffAskInterval)
            {
                var action = ReadFeedForStagedRelease(manager, asset, logger);
                feedCheckedAtUtc = DateTime.UtcNow;
                if (action != BridgeStagedReleaseAction.UseStaged)
                {
                    // The feed's own answer stands even when the service is ready to stop, so a
                    // withdrawn release is never installed.
                    return action == BridgeStagedReleaseAction.Fetch ? HandoffWait.Superseded : HandoffWait.Withdrawn;
                }
            }

            // Every question sets the hand-off's restart delays before the service may stop.
            BridgeWindowsServiceControl.SetRestartDelays(
                serviceName, BridgeWindowsServiceDefinition.UpdateHandoffRestartDelays, BridgeWindowsServiceDefinition.DefaultFailureResetPeriod);
            // A service that is already stopped needs no question.
            if (BridgeWindowsServiceControl.QueryState(serviceName) == BridgeWindowsServiceState.Stopped)
            {
                return HandoffWait.Stopping;
            }

            var answer = AskForHandoff(logger);
            // With no answer, a service that is already stopping or stopped is taken as having
            // handed off.
            if (answer?.Accepted == true || (answer is null &&
                (BridgeWindowsServiceControl.QueryState(serviceName)
                    is BridgeWindowsServiceState.Stopped or BridgeWindowsServiceState.StopPending)))
            {
                logger.LogInformation("The Bridge service stops for the update.");
                return HandoffWait.Stopping;
            }

            // A question that did not stop the service leaves the normal restart delays behind.
            BridgeServiceProgram.RestoreNormalRestartDelays(logger);
            // The run stops asking once one more interval would pass the deadline: with a 50 min
            // limit and a 30 s interval, that is about 100 questions at most.
            if (DateTime.UtcNow + HandoffAskInterval > deadline)
            {
                return HandoffWait.Busy;
            }

            logger.LogInformation(
                "The Bridge service does not stop yet ({Reason}); the update task asks again in {Seconds} s.",
                answer?.Message ?? "no answer", HandoffAskInterval.TotalSeconds);
            Thread.Sleep(HandoffAskInterval);
        }
    }

    /// <summary>
    /// Rechecks the feed while the task holds off the stop. An unreadable feed keeps the staged
    /// release as the one to install.
    /// </summary>
    private static BridgeStagedReleaseAction ReadFeedForStagedRelease(
        Velopack.UpdateManager manager, Velopack.VelopackAsset asset, ILogger logger)
    {
        try
        {
            var feed = manager.CheckForUpdatesAsync()
                .WaitAsync(UpdateService.StagedReleaseFeedLimit)
                .GetAwaiter().GetResult();
            return BridgeStagedReleaseFeed.Decide(asset, feed?.TargetFullRelease);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            logger.LogInformation(
                "The update feed could not be read before asking the service to stop ({Error}); release {Version} stays the one to install.",
                exception.GetType().Name, asset.Version);
            return BridgeStagedReleaseAction.UseStaged;
        }
    }

    /// <summary>Asks the Bridge's local pipe for its update hand-off; null when it does not
    /// answer (it is not running, or it is wedged).</summary>
    private static BridgeControlActionResult? AskForHandoff(ILogger logger)
    {
        try
        {
            // Task.Run keeps the async pipe work off any captured context while this thread blocks
            // on it.
            return Task.Run(async () =>
            {
                await using var client = await BridgeControlClient.ConnectAsync(
                    BridgeControlEndpoint.WindowsService.PipeName,
                    BridgeControlEndpoint.WindowsService.Expectation,
                    BridgeRuntimeVersion.Value,
                    "update",
                    logger: logger,
                    timeout: null)
                    .ConfigureAwait(false);

                // Each question gets HandoffAnswerTimeout (45 s), so one question plus the 30 s
                // sleep can take about 75 s.
                return await client.RequestAsync<BridgeControlActionResult>(
                        "updates.handoff", null, CancellationToken.None, HandoffAnswerTimeout)
                    .ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is TimeoutException
                                              or IOException
                                              or UnauthorizedAccessException
                                              or BridgeControlProtocolException
                                              or BridgeControlRequestException)
        {
            logger.LogWarning(exception, "The Bridge service did not answer the update task.");
            // A null answer lets the caller check the service state instead.
            return null;
        }
    }

    /// <summary>Best effort: the service must not be left stopped when the update could not run.</summary>
    private static void TryStartService(string serviceName, ILogger logger)
    {
        try
        {
            // Only Win32Exception and TimeoutException are caught, so any other failure leaves
            // this method.
            BridgeWindowsServiceControl.StartAndWaitAsync(
                    serviceName, BridgeWindowsServiceControl.ServiceStartTimeout, CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or TimeoutException)
        {
            logger.LogError(exception, "The Bridge update task could not start the service again.");
        }
    }
}
