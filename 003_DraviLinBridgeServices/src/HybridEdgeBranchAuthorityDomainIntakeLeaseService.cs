namespace DraviLin.Bridge.Services;

/// <summary>
/// The domain intake lease of this node's branch authority, in the order start-up and shutdown use
/// it: resume a pending local writer, prepare for the supervisor's activation, start, and give the
/// lease back on a graceful stop. The lease operations are handed in by the runtime's composition;
/// a stop before the start gives nothing back.
/// </summary>
internal sealed class HybridEdgeBranchAuthorityDomainIntakeLeaseService
{
    private readonly Func<CancellationToken, Task> _resumePendingLocalWriterAsync;
    private readonly Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult>> _prepareAsync;
    private readonly Func<CancellationToken, Task> _startAsync;
    private readonly Func<CancellationToken, Task> _releaseAsync;
    private int _started;

    internal HybridEdgeBranchAuthorityDomainIntakeLeaseService(
        Func<CancellationToken, Task> resumePendingLocalWriterAsync,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult>> prepareAsync,
        Func<CancellationToken, Task> startAsync,
        Func<CancellationToken, Task> releaseAsync)
    {
        _resumePendingLocalWriterAsync = resumePendingLocalWriterAsync ?? throw new ArgumentNullException(nameof(resumePendingLocalWriterAsync));
        _prepareAsync = prepareAsync ?? throw new ArgumentNullException(nameof(prepareAsync));
        _startAsync = startAsync ?? throw new ArgumentNullException(nameof(startAsync));
        _releaseAsync = releaseAsync ?? throw new ArgumentNullException(nameof(releaseAsync));
    }

    internal Task TryResumePendingLocalWriterAsync(CancellationToken cancellationToken) =>
        _resumePendingLocalWriterAsync(cancellationToken);

    internal Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult> PrepareForSupervisorActivationAsync(CancellationToken cancellationToken) =>
        _prepareAsync(cancellationToken);

    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        await _startAsync(cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref _started, 1);
    }

    internal Task CompleteGracefulStopAsync(CancellationToken cancellationToken) =>
        Interlocked.Exchange(ref _started, 0) == 1 ? _releaseAsync(cancellationToken) : Task.CompletedTask;
}
