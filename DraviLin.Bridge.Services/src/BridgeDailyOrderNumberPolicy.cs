/*
 * Stores the daily order number policy of one business and node in SQLite, either from a parsed
 * settings answer or, on revocation, from an absent reading. Both entry points share one
 * serialized store step that opens a connection per call and, on its first pass, loads the stored
 * cutoff into a shared static. The step logs when the stored status changes, and a failure leaves
 * the previous policy in place.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using DraviLin.Shared.HybridEdge;

namespace DraviLin.Bridge.Services;

/// <summary>One durable policy store per gained or changed order settings answer.</summary>
internal sealed class BridgeDailyOrderNumberPolicy
{
    private readonly Func<CancellationToken, Task<SqliteConnection>> _openConnection;
    private readonly ILogger<BridgeDailyOrderNumberPolicy> _logger;
    private readonly TimeProvider? _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _lastStatus;

    public BridgeDailyOrderNumberPolicy(Func<CancellationToken, Task<SqliteConnection>> openConnection,
        ILogger<BridgeDailyOrderNumberPolicy> logger, TimeProvider? time = null)
    {
        _openConnection = openConnection;
        _logger = logger;
        _time = time;
    }

    internal Task ObserveAnswerAsync(int? businessId, string nodeId, string? responseJson, CancellationToken cancellationToken = default)
        => StoreAsync(businessId, nodeId, BridgeOrderNumberingV1.Read(responseJson), cancellationToken);

    internal Task ObserveRevokedAsync(int? businessId, string nodeId, CancellationToken cancellationToken = default)
        => StoreAsync(businessId, nodeId, BridgeOrderNumberingReadV1.Absent, cancellationToken);

    private async Task StoreAsync(int? businessId, string nodeId, BridgeOrderNumberingReadV1 read,
        CancellationToken cancellationToken)
    {
        // Calls without a positive business id or a non-blank node id are dropped silently.
        if (businessId is not > 0 || string.IsNullOrWhiteSpace(nodeId)) return;
        // Cancellation during the wait returns before the try, so the finally never releases a
        // gate this call did not take.
        try { await _gate.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            await using var connection = await _openConnection(cancellationToken).ConfigureAwait(false);
            // A null last status means no pass has completed yet, so the stored cutoff is seeded
            // only then.
            if (_lastStatus == null)
            {
                var remembered = await HybridEdgeLocalDailyOrderNumberV1.ReadPolicyAsync(
                    connection, null, businessId.Value, nodeId, cancellationToken).ConfigureAwait(false);
                if (remembered is not null)
                    HybridEdgeLocalDailyOrderNumberV1.KnownCutoffMinutes = remembered.CutoffMinutes;
            }
            var changed = await HybridEdgeLocalDailyOrderNumberV1.StorePolicyAsync(
                connection, businessId.Value, nodeId, read, (_time ?? TimeProvider.System).GetUtcNow(),
                cancellationToken).ConfigureAwait(false);
            // A reading that keeps the last policy carries the previous status forward; a missing
            // value counts as off.
            var current = read.KeepsLast ? _lastStatus : read.Value?.Status ?? "off";
            if (changed && current != _lastStatus)
                _logger.LogInformation("The daily order number is now {Status} for this Bridge ({Kind})", current, read.Kind);
            // The empty-string fallback keeps the status non-null after a completed pass, so the
            // remembered cutoff is not read again.
            _lastStatus = current ?? _lastStatus ?? string.Empty;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogWarning(exception, "The daily order number policy could not be kept; the last one stays.");
        }
        finally { _gate.Release(); }
    }
}
