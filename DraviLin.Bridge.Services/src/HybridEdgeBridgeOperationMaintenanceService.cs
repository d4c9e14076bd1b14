using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps the operation and print history bounded: every hour, and again at once while a batch was
/// full, details older than fourteen days become compact receipts, kept ninety days.
/// </summary>
internal sealed class HybridEdgeBridgeOperationMaintenanceService : HybridEdgeBackgroundCycleWorker
{
    internal static readonly TimeSpan DetailedRetention = TimeSpan.FromDays(14);
    internal static readonly TimeSpan CompactReceiptRetention = TimeSpan.FromDays(90);

    private readonly LocalNodeDatabaseService _database;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public HybridEdgeBridgeOperationMaintenanceService(
        LocalNodeDatabaseService database,
        ILogger<HybridEdgeBridgeOperationMaintenanceService> logger)
        : base("operation retention", TimeSpan.FromHours(1), logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _time = TimeProvider.System;
        _logger = logger;
    }

    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var result = await HybridEdgeBridgeOperationRetentionStore.PruneAsync(
            connection,
            _time.GetUtcNow(),
            DetailedRetention,
            CompactReceiptRetention,
            cancellationToken).ConfigureAwait(false);
        var pruned = result.CommandDetailsPruned + result.PrintDetailsPruned + result.CommandReceiptsPruned + result.PrintReceiptsPruned;
        if (pruned > 0)
        {
            _logger.LogInformation(
                "Bridge operation retention: {Details} details compacted, {Receipts} receipts expired.",
                result.CommandDetailsPruned + result.PrintDetailsPruned,
                result.CommandReceiptsPruned + result.PrintReceiptsPruned);
        }

        return result.OperationCandidates + result.PrintCandidates > 0;
    }
}
