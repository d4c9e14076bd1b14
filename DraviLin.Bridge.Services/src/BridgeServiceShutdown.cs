/*
 * Shuts the bridge's services down in a fixed dependency order, stopping intake and workers before
 * disposing the services they rely on. The entry point taking an IServiceProvider wraps it in a
 * private adapter, and the sequence itself runs only against the adapter interface. Each stop step
 * is bounded by a timeout, and a failed or late stop ends the whole sequence at once, leaving
 * every later service undisposed. A failed disposal is swallowed and the next type is still tried,
 * and the provider itself is disposed last.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal static class BridgeServiceShutdown
{
    /// <summary>
    /// Budget for the edge runtime drain; RunBounded also uses it as the limit for stopping domain
    /// intake and for the graceful-stop acknowledgement.
    /// </summary>
    internal static readonly TimeSpan EdgeRuntimeDrainTimeout =
        TimeSpan.FromSeconds(10);

    /// <summary>
    /// Used twice: as the stop timeout passed to the adapter and as the outer wait in
    /// StopCommandDispatchWorker.
    /// </summary>
    internal static readonly TimeSpan CommandDispatchStopTimeout =
        TimeSpan.FromSeconds(10);

    /// <summary>
    /// Disposed after intake has stopped but before the command dispatch workers stop; the array
    /// order is the disposal order.
    /// </summary>
    private static readonly Type[] BeforeCommandDispatch = new[]
    {
        typeof(HybridEdgeLocalCurrentStateBootstrapWorkerV1),
        typeof(HybridEdgeBranchReconciliationWorker),
        typeof(HybridEdgePosOrderDiscountCanonicalizationWorkerV2),
        typeof(HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1),
        typeof(LocalNodeHostService),
    };

    /// <summary>
    /// Disposed only after the edge runtime drained, the graceful stop completed and the intake
    /// lease service was disposed.
    /// </summary>
    private static readonly Type[] AfterEdgeRuntime = new[]
    {
        typeof(LocalNodeDatabaseService),
        typeof(LocalNodeIdentityDatabaseService),
        typeof(PrintJobService),
        typeof(DeviceMonitorService),
        typeof(AuthenticationService),
        typeof(NotificationService),
        typeof(LoggingService),
    };

    internal static void DisposeInDependencyOrder(IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        DisposeInDependencyOrder(
            new ServiceProviderShutdownAdapter(serviceProvider));
    }

    internal static void DisposeInDependencyOrder(
        IBridgeServiceShutdownAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        try
        {
            // A 10 s expiry here surfaces as OperationCanceledException from RunBounded, so
            // nothing at all is disposed.
            RunBounded(adapter.StopDomainIntakeAsync);
        }
        catch
        {
            // The intake did not stop in time; leave every later service
            // untouched so local use stays blocked.
            return;
        }

        DisposeBestEffort(adapter, BeforeCommandDispatch);
        try
        {
            // Throws if the dispatch worker is absent, its stop faults or the wait expires; any of
            // these skips the disposals below.
            StopCommandDispatchWorker(adapter);
        }
        catch
        {
            // Do not dispose a writer that may still be inside its final
            // asynchronous mutation.
            return;
        }

        // These are the workers the adapter has just stopped, disposed only once that stop
        // finished.
        DisposeBestEffort(
            adapter,
            typeof(HybridEdgeLocalCurrentPaymentDispatchWorkerV1),
            typeof(LocalCashDispatchWorker),
            typeof(BridgeGuestServiceWorker),
            typeof(HybridEdgeCommandDispatchWorker));

        try
        {
            // A provider with no gateway registered counts as drained, so the sequence carries on.
            adapter.StopAndDrainEdgeRuntime(EdgeRuntimeDrainTimeout);
        }
        catch
        {
            // If the edge runtime cannot drain inside the budget, leave its
            // writer ownership untouched and let the process exit reclaim it.
            return;
        }

        try
        {
            RunBounded(adapter.CompleteGracefulStopAsync);
        }
        catch
        {
            // Never dispose a platform service once the final graceful
            // acknowledgement did not complete.
            return;
        }

        // The lease service is disposed only after its own graceful stop above succeeded.
        DisposeBestEffort(
            adapter,
            typeof(HybridEdgeBranchAuthorityDomainIntakeLeaseService));

        DisposeBestEffort(adapter, AfterEdgeRuntime);

        try
        {
            adapter.DisposeProvider();
        }
        catch
        {
            // Provider teardown is best effort; not every device service is
            // idempotent there.
        }
    }

    /// <summary>
    /// Runs the action on the thread pool and blocks until it ends or the 10 s token fires;
    /// WaitAsync then throws OperationCanceledException even though the action, which only sees the
    /// same token, may still be running. CancellationToken.None keeps Task.Run from skipping the
    /// start.
    /// </summary>
    private static void RunBounded(
        System.Func<CancellationToken, Task> action)
    {
        using var cancellation = new CancellationTokenSource(
            EdgeRuntimeDrainTimeout);
        Task.Run(
                () => action(cancellation.Token),
                CancellationToken.None)
            .WaitAsync(cancellation.Token)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Blocks on a thread-pool task that asks the adapter to stop the dispatch workers and then
    /// waits at most CommandDispatchStopTimeout for that task. A null task surfaces as
    /// ArgumentNullException and an expired wait as TimeoutException or a cancellation exception,
    /// all of which reach the caller.
    /// </summary>
    private static void StopCommandDispatchWorker(
        IBridgeServiceShutdownAdapter adapter)
    {
        using var cancellation = new CancellationTokenSource(
            CommandDispatchStopTimeout);
        Task.Run(async () =>
        {
            var stopTask = adapter.StopCommandDispatchWorkerAsync(
                CommandDispatchStopTimeout,
                cancellation.Token);
            ArgumentNullException.ThrowIfNull(stopTask);
            await stopTask
                .WaitAsync(CommandDispatchStopTimeout, cancellation.Token)
                .ConfigureAwait(false);
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each type is tried once in the given order even if earlier ones threw; an empty list does
    /// nothing.
    /// </summary>
    private static void DisposeBestEffort(
        IBridgeServiceShutdownAdapter adapter,
        params Type[] serviceTypes)
    {
        foreach (var serviceType in serviceTypes)
        {
            try
            {
                adapter.DisposeService(serviceType);
            }
            catch
            {
                // A disposal fault in one independent service must not strand
                // every resource behind it.
            }
        }
    }

    private sealed class ServiceProviderShutdownAdapter
        : IBridgeServiceShutdownAdapter
    {
        private readonly IServiceProvider provider;

        public ServiceProviderShutdownAdapter(IServiceProvider serviceProvider)
        {
            provider = serviceProvider;
        }

        public Task StopDomainIntakeAsync(CancellationToken cancellationToken)
        {
            // With no host service registered, the whole null-conditional chain yields null and an
            // already completed task is returned, so intake counts as stopped.
            return (provider.GetService(typeof(LocalNodeHostService))
                    as LocalNodeHostService)
                ?.StopAsync()
                .WaitAsync(cancellationToken)
                ?? Task.CompletedTask;
        }

        public Task CompleteGracefulStopAsync(CancellationToken cancellationToken)
        {
            return (provider.GetService(
                        typeof(HybridEdgeBranchAuthorityDomainIntakeLeaseService))
                    as HybridEdgeBranchAuthorityDomainIntakeLeaseService)
                ?.CompleteGracefulStopAsync(cancellationToken)
                ?? Task.CompletedTask;
        }

        public void DisposeService(Type serviceType)
        {
            // Unregistered types and services that are not IDisposable are skipped silently.
            ArgumentNullException.ThrowIfNull(serviceType);
            (provider.GetService(serviceType) as IDisposable)?.Dispose();
        }

        public void StopAndDrainEdgeRuntime(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            if (provider.GetService(typeof(HybridEdgeBundleRuntimeGateway))
                    is not HybridEdgeBundleRuntimeGateway gateway)
            {
                return;
            }

            // The drain is awaited synchronously with a token that cancels after timeout; anything
            // StopAndDrainAsync throws reaches DisposeInDependencyOrder, which then stops.
            using var cancellation = new CancellationTokenSource(timeout);
            gateway.StopAndDrainAsync(cancellation.Token)
                .GetAwaiter()
                .GetResult();
        }

        public async Task StopCommandDispatchWorkerAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            // Linked so either the caller's token or this method's own timeout cancels every stop
            // below; all five stops share one budget rather than getting it each.
            using var timeoutCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);
            timeoutCancellation.CancelAfter(timeout);

            // Optional workers are stopped one after another in this order; a missing one is
            // skipped, but a stop that throws ends the method before the later ones.
            if (provider.GetService(
                    typeof(HybridEdgeLocalOperationBoundPrintWorkerV1))
                is HybridEdgeLocalOperationBoundPrintWorkerV1 currentPrintWorker)
            {
                await currentPrintWorker
                    .StopAsync(timeoutCancellation.Token)
                    .ConfigureAwait(false);
            }

            if (provider.GetService(
                    typeof(HybridEdgeLocalCurrentPaymentDispatchWorkerV1))
                is HybridEdgeLocalCurrentPaymentDispatchWorkerV1 paymentWorker)
            {
                await paymentWorker
                    .StopAsync(timeoutCancellation.Token)
                    .ConfigureAwait(false);
            }

            if (provider.GetService(typeof(LocalCashDispatchWorker))
                is LocalCashDispatchWorker localCashWorker)
            {
                await localCashWorker
                    .StopAsync(timeoutCancellation.Token)
                    .ConfigureAwait(false);
            }

            if (provider.GetService(typeof(BridgeGuestServiceWorker))
                is BridgeGuestServiceWorker guestWorker)
            {
                await guestWorker
                    .StopAsync(timeoutCancellation.Token)
                    .ConfigureAwait(false);
            }

            // Unlike the others, the dispatch worker is required; its absence throws, which makes
            // the caller skip every later disposal.
            if (provider.GetService(typeof(HybridEdgeCommandDispatchWorker))
                is not HybridEdgeCommandDispatchWorker dispatchWorker)
            {
                throw new InvalidOperationException(
                    "The command dispatch worker is unavailable.");
            }

            await dispatchWorker
                .StopAsync(timeoutCancellation.Token)
                .ConfigureAwait(false);
        }

        public void DisposeProvider()
        {
            (provider as IDisposable)?.Dispose();
        }
    }
}
