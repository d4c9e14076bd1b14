/*
 * Tracks one deferral episode at a time. The first Deferred call opens it and logs at Warning,
 * later calls log at Debug and count rounds, and Resumed closes it with a summary and resets the
 * state. Counters change under the lock, while logging happens after it is released.
 */
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Collapses a sustained live-work renewal deferral into one opening warning
/// and one recovery line; the rounds in between log at Debug. Thread-safe.
/// </summary>
internal sealed class HybridEdgeRenewalDrainEpisodeLog(
    ILogger logger,
    TimeProvider? time = null)
{
    private readonly ILogger _logger = logger;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _gate = new();
    private DateTimeOffset? _since;
    private int _deferrals;

    internal void Deferred(
        object decision,
        long pending,
        long ackUncertain,
        long outbox,
        long nonCurrentBindings)
    {
        bool opening;
        lock (_gate)
        {
            // True only on the first call since construction or since the last Resumed that closed
            // an episode.
            opening = !_since.HasValue;
            _since ??= _time.GetUtcNow();
            _deferrals++;
        }
        _logger.Log(
            opening ? LogLevel.Warning : LogLevel.Debug,
            "Branch authority renewal was deferred while live work drains. Decision={Decision}, Pending={Pending}, AckUncertain={AckUncertain}, Outbox={Outbox}, NonCurrentBindings={NonCurrentBindings}.",
            decision,
            pending,
            ackUncertain,
            outbox,
            nonCurrentBindings);
    }

    internal void Resumed()
    {
        DateTimeOffset since;
        int deferrals;
        lock (_gate)
        {
            // Resumed without an open episode logs nothing.
            if (_since is not { } opened) return;
            since = opened;
            deferrals = _deferrals;
            _since = null;
            _deferrals = 0;
        }
        // Waited time is truncated to whole seconds and clamped at zero. For example, an episode
        // opened 95.7 s ago after 3 rounds logs WaitedSeconds=95 and DeferredRounds=3.
        _logger.LogInformation(
            "Branch authority renewal goes ahead again; the live work it waited for has drained. WaitedSeconds={WaitedSeconds}, DeferredRounds={DeferredRounds}.",
            Math.Max(0L, (long)(_time.GetUtcNow() - since).TotalSeconds),
            deferrals);
    }
}
