using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Retires settled inventory stock lines from the local reads, while settled stock line retirement is on.
/// The cycle itself is handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeSettledStockRetirementServiceV1 : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _runCycleAsync;

    internal HybridEdgeSettledStockRetirementServiceV1(
        Func<CancellationToken, Task<bool>> runCycleAsync,
        ILogger<HybridEdgeSettledStockRetirementServiceV1> logger)
        : base("settled stock retirement", TimeSpan.FromMinutes(5), logger)
    {
        _runCycleAsync = runCycleAsync ?? throw new ArgumentNullException(nameof(runCycleAsync));
    }

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _runCycleAsync(cancellationToken);
}
