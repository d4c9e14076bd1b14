using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds this node's writer authority: renews it on its cycle (and when the cloud answers again),
/// restores it from its continuity record when the supervisor activates, and acquires it for a
/// fenced reconciliation. The authority operations are handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeWriterAuthorityWorker : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _renewCycleAsync;
    private readonly Func<CancellationToken, Task> _restoreContinuityAsync;
    private readonly Func<CancellationToken, Task<bool>> _acquireForFencedReconciliationAsync;

    internal HybridEdgeWriterAuthorityWorker(
        Func<CancellationToken, Task<bool>> renewCycleAsync,
        Func<CancellationToken, Task> restoreContinuityAsync,
        Func<CancellationToken, Task<bool>> acquireForFencedReconciliationAsync,
        ILogger<HybridEdgeWriterAuthorityWorker> logger)
        : base("writer authority", TimeSpan.FromSeconds(30), logger)
    {
        _renewCycleAsync = renewCycleAsync ?? throw new ArgumentNullException(nameof(renewCycleAsync));
        _restoreContinuityAsync = restoreContinuityAsync ?? throw new ArgumentNullException(nameof(restoreContinuityAsync));
        _acquireForFencedReconciliationAsync = acquireForFencedReconciliationAsync
            ?? throw new ArgumentNullException(nameof(acquireForFencedReconciliationAsync));
    }

    internal Task TryRestoreContinuityForSupervisorActivationAsync(CancellationToken cancellationToken) =>
        _restoreContinuityAsync(cancellationToken);

    internal Task<bool> TryAcquireForFencedReconciliationAsync(CancellationToken cancellationToken) =>
        _acquireForFencedReconciliationAsync(cancellationToken);

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _renewCycleAsync(cancellationToken);
}
