using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The domain intake lease of this node's branch authority, in the order start-up and shutdown use
/// it: resume a pending local writer, prepare for the supervisor's activation, start, and give the
/// lease back on a graceful stop. The lease operations are handed in by the runtime's composition.
/// The lease lives only a short lifetime, so from the start on it is renewed every
/// <see cref="RenewalInterval"/>; a renewal that finds no writable authority or a fence takes no
/// lease and tries again next round. A stop before the start gives nothing back.
/// </summary>
internal sealed class HybridEdgeBranchAuthorityDomainIntakeLeaseService : IAsyncDisposable
{
    /// <summary>A quarter of the lease lifetime, so two missed rounds still leave it live.</summary>
    internal static readonly TimeSpan RenewalInterval = HybridEdgeBranchAuthorityStore.DomainIntakeLeaseLifetime / 4;

    private readonly Func<CancellationToken, Task> _resumePendingLocalWriterAsync;
    private readonly Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult>> _acquireAsync;
    private readonly Func<CancellationToken, Task> _releaseAsync;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stopping = new();
    private Task _renewals = Task.CompletedTask;
    private int _started;

    internal HybridEdgeBranchAuthorityDomainIntakeLeaseService(
        Func<CancellationToken, Task> resumePendingLocalWriterAsync,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult>> acquireAsync,
        Func<CancellationToken, Task> releaseAsync,
        ILogger<HybridEdgeBranchAuthorityDomainIntakeLeaseService> logger)
    {
        _resumePendingLocalWriterAsync = resumePendingLocalWriterAsync ?? throw new ArgumentNullException(nameof(resumePendingLocalWriterAsync));
        _acquireAsync = acquireAsync ?? throw new ArgumentNullException(nameof(acquireAsync));
        _releaseAsync = releaseAsync ?? throw new ArgumentNullException(nameof(releaseAsync));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal Task TryResumePendingLocalWriterAsync(CancellationToken cancellationToken) =>
        _resumePendingLocalWriterAsync(cancellationToken);

    internal Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult> PrepareForSupervisorActivationAsync(CancellationToken cancellationToken) =>
        _acquireAsync(cancellationToken);

    /// <summary>Takes the lease once more and keeps renewing it until the graceful stop.</summary>
    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        await _acquireAsync(cancellationToken).ConfigureAwait(false);
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _renewals = Task.Run(() => RenewUntilStoppedAsync(_stopping.Token), CancellationToken.None);
        }
    }

    internal async Task CompleteGracefulStopAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _started, 0) != 1)
        {
            return;
        }

        await StopRenewalsAsync().ConfigureAwait(false);
        await _releaseAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopRenewalsAsync().ConfigureAwait(false);
        _stopping.Dispose();
    }

    private async Task StopRenewalsAsync()
    {
        if (!_stopping.IsCancellationRequested)
        {
            _stopping.Cancel();
        }

        await _renewals.ConfigureAwait(false);
    }

    private async Task RenewUntilStoppedAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(RenewalInterval);
        var last = (HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult?)null;
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    var result = await _acquireAsync(cancellationToken).ConfigureAwait(false);
                    if (result != last)
                    {
                        _logger.LogInformation("The domain-intake lease renewal now reports {Result}.", result);
                        last = result;
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The lease runs out by itself; the next round tries again.
                    _logger.LogWarning(exception, "The domain-intake lease could not be renewed.");
                    last = null;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
