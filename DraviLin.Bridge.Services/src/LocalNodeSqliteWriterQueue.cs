/*
 * Serializes local SQLite writes by handing out one turn at a time across three waiting lanes:
 * foreground, read-proof and background. A caller either gets the turn at once when the queue is
 * idle or parks a waiter in its lane's list. Disposing the returned turn calls Release, which
 * picks the next waiter using two burst counters and completes that waiter's task with a new turn.
 * The three lists, the active flag, both counters and every waiter's bookkeeping fields are read
 * and changed only under one lock. Each release also records held and wait timings and may offer a
 * slow-turn report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Grants one local SQLite write turn at a time across three waiting lanes,
/// each waiter holding its own completion source.
/// </summary>
/// <remarks>
/// Foreground is preferred. After <see cref="MaximumForegroundBurst"/> consecutive
/// foreground grants, a waiting read-proof request is admitted. After as many
/// non-background grants, a waiting background request is admitted. Each release
/// records held and wait times per lane and reports slow holds.
/// </remarks>
internal sealed class LocalNodeSqliteWriterQueue
{
    // Lane names, also used as telemetry labels.
    internal const string ForegroundLane = "foreground";
    internal const string ReadProofLane = "read-proof";
    internal const string BackgroundLane = "background";

    // How many foreground admissions may pass before a waiting read-proof is
    // admitted, and how many non-background admissions before a waiting background.
    internal const int MaximumForegroundBurst = 8;

    /// <summary>
    /// Guards the three lists, _active, both burst counters and the mutable fields of every queued
    /// waiter.
    /// </summary>
    private readonly object _gate = new();
    private readonly LinkedList<Waiter> _foreground = new();
    private readonly LinkedList<Waiter> _readProofs = new();
    private readonly LinkedList<Waiter> _background = new();
    private bool _active;
    /// <summary>
    /// Consecutive foreground grants since the last read-proof grant, capped at
    /// MaximumForegroundBurst; it reaches 8 only after eight foreground grants in a row.
    /// </summary>
    private int _foregroundBurst;
    /// <summary>
    /// Consecutive foreground or read-proof grants since the last background grant, capped at
    /// MaximumForegroundBurst.
    /// </summary>
    private int _interactiveBurst;

    internal ValueTask<LocalNodeSqliteWriterTurn> AcquireForegroundAsync(
        CancellationToken cancellationToken,
        [CallerMemberName] string callerMember = "",
        [CallerFilePath] string callerFile = "") =>
        AcquireAsync(_foreground, ForegroundLane, callerFile, callerMember, cancellationToken);

    internal ValueTask<LocalNodeSqliteWriterTurn> AcquireReadProofAsync(
        CancellationToken cancellationToken,
        [CallerMemberName] string callerMember = "",
        [CallerFilePath] string callerFile = "") =>
        AcquireAsync(_readProofs, ReadProofLane, callerFile, callerMember, cancellationToken);

    internal ValueTask<LocalNodeSqliteWriterTurn> AcquireBackgroundAsync(
        CancellationToken cancellationToken,
        [CallerMemberName] string callerMember = "",
        [CallerFilePath] string callerFile = "") =>
        AcquireAsync(_background, BackgroundLane, callerFile, callerMember, cancellationToken);

    /// <summary>
    /// A snapshot taken under the lock, so the three counts are consistent with each other, but
    /// they may be stale once returned.
    /// </summary>
    internal (int Foreground, int ReadProof, int Background) WaitingCounts()
    {
        lock (_gate) return (_foreground.Count, _readProofs.Count, _background.Count);
    }

    private ValueTask<LocalNodeSqliteWriterTurn> AcquireAsync(
        LinkedList<Waiter> queue,
        string lane,
        string callerFile,
        string callerMember,
        CancellationToken cancellationToken)
    {
        // A token that is already cancelled throws here, before any waiter is queued.
        cancellationToken.ThrowIfCancellationRequested();
        var owner = HybridEdgeFieldTiming.OwnerTag(callerFile, callerMember);
        lock (_gate)
        {
            // With no turn outstanding, the caller is granted immediately with zero wait and no
            // holder to blame, and it does not pass through any lane list.
            if (!_active)
            {
                _active = true;
                // The immediate grant starts the burst counts: a foreground grant counts 1 toward
                // the foreground burst, and any lane other than background counts 1 toward the
                // background burst.
                _foregroundBurst = ReferenceEquals(queue, _foreground) ? 1 : 0;
                _interactiveBurst = ReferenceEquals(queue, _background) ? 0 : 1;
                return ValueTask.FromResult(new LocalNodeSqliteWriterTurn(
                    this, lane, owner, Stopwatch.GetTimestamp(), 0, null, 0, 0));
            }
            var waiter = new Waiter(lane, owner, Stopwatch.GetTimestamp());
            // The node is kept so that cancellation can remove this waiter in constant time.
            // Release clears it when it dequeues the waiter.
            waiter.Node = queue.AddLast(waiter);
            return WaitAsync(waiter, cancellationToken);
        }
    }

    private async ValueTask<LocalNodeSqliteWriterTurn> WaitAsync(
        Waiter waiter, CancellationToken cancellationToken)
    {
        try
        {
            // The task completes only when Release calls SetResult for this waiter.
            return await waiter.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation can race the grant: a waiter still queued is withdrawn,
            // one already granted releases the turn it got.
            IDisposable? granted = null;
            lock (_gate)
            {
                // Release clears Node and completes the task inside the same lock. Under the lock,
                // a non-null Node therefore means the waiter has not been granted yet.
                if (waiter.Node is { } node)
                {
                    node.List!.Remove(node);
                    waiter.Node = null;
                }
                else if (waiter.Completion.Task.IsCompletedSuccessfully)
                {
                    // The turn was granted just as cancellation arrived. Disposing it outside the
                    // lock passes the turn on to the next waiter instead of leaving the queue
                    // stuck active.
                    granted = waiter.Completion.Task.Result;
                }
            }
            granted?.Dispose();
            throw;
        }
    }

    private void Release(LocalNodeSqliteWriterTurn released)
    {
        var releasedAt = Stopwatch.GetTimestamp();
        // The held time runs from the turn's GrantedAt. For a queued grant that is the previous
        // release's timestamp, so hand-off time counts toward the next holder.
        var heldMs = HybridEdgeFieldTiming.ElapsedMs(released.GrantedAt, releasedAt);
        lock (_gate)
        {
            // Every waiter still queued, including the one about to be granted, is charged with
            // this released turn before the next one is chosen.
            NoteReleasedTurn(_foreground, released.Owner, heldMs);
            NoteReleasedTurn(_readProofs, released.Owner, heldMs);
            NoteReleasedTurn(_background, released.Owner, heldMs);
            // Background goes first, even ahead of foreground, once 8 non-background grants have
            // happened in a row. Otherwise foreground runs unless a read-proof is waiting and the
            // foreground burst has reached 8. Then any read-proof runs, and background comes last.
            // For example, after eight foreground grants with a read-proof waiting, the read-proof
            // is chosen and the foreground burst resets to 0.
            var queue = _background.Count > 0 && _interactiveBurst >= MaximumForegroundBurst
                ? _background
                : _foreground.Count > 0 &&
                  (_readProofs.Count == 0 || _foregroundBurst < MaximumForegroundBurst)
                    ? _foreground
                    : _readProofs.Count > 0
                        ? _readProofs
                        : _background;
            var next = queue.First;
            // Reaching here means all three lists were empty, because the chain falls back to
            // background last. The queue becomes idle and the counters restart.
            if (next is null)
            {
                _active = false;
                _foregroundBurst = 0;
                _interactiveBurst = 0;
                return;
            }
            queue.RemoveFirst();
            next.Value.Node = null;
            if (ReferenceEquals(queue, _foreground))
            {
                // Math.Min keeps the counter at 8 or below, so it cannot grow without limit during
                // long runs of a single lane.
                _foregroundBurst = Math.Min(MaximumForegroundBurst, _foregroundBurst + 1);
            }
            else if (ReferenceEquals(queue, _readProofs))
            {
                _foregroundBurst = 0;
            }
            _interactiveBurst = ReferenceEquals(queue, _background)
                ? 0
                : Math.Min(MaximumForegroundBurst, _interactiveBurst + 1);
            var granted = next.Value;
            // SetResult is called while the lock is held. The completion source runs continuations
            // asynchronously, so the woken caller does not run inline inside this lock.
            next.Value.Completion.SetResult(new LocalNodeSqliteWriterTurn(
                this,
                granted.Lane,
                granted.Owner,
                releasedAt,
                HybridEdgeFieldTiming.ElapsedMs(granted.EnqueuedAt, releasedAt),
                granted.WorstHolder,
                granted.WorstHeldMs,
                granted.TurnsPassed));
        }

        // Telemetry and the slow-turn callback run after the lock is released, so they do not
        // delay the next grant.
        ReportReleased(released, heldMs);
    }

    private static void NoteReleasedTurn(LinkedList<Waiter> queue, string owner, double heldMs)
    {
        for (var node = queue.First; node is not null; node = node.Next)
        {
            var waiter = node.Value;
            // TurnsPassed counts turns released while this waiter was queued, including turns
            // granted to other lanes.
            waiter.TurnsPassed++;
            if (heldMs > waiter.WorstHeldMs)
            {
                waiter.WorstHeldMs = heldMs;
                waiter.WorstHolder = owner;
            }
        }
    }

    private static void ReportReleased(LocalNodeSqliteWriterTurn turn, double heldMs)
    {
        HybridEdgeFieldTiming.Record(LaneSeries(turn.Lane, held: true), heldMs);
        HybridEdgeFieldTiming.Record(LaneSeries(turn.Lane, held: false), turn.WaitMs);
        HybridEdgeFieldTiming.Record(HybridEdgeFieldTiming.HeldBySeries(turn.Owner), heldMs);
        // Only the foreground lane uses the foreground slow threshold. Read-proof turns are judged
        // and reported as background turns.
        var interactive = string.Equals(turn.Lane, ForegroundLane, StringComparison.Ordinal);
        if (heldMs < (interactive ? HybridEdgeFieldTiming.SlowForegroundTurnMs : HybridEdgeFieldTiming.SlowBackgroundTurnMs))
        {
            return;
        }
        HybridEdgeFieldTiming.OfferSlow(
            interactive
                ? HybridEdgeFieldTiming.SlowKind.ForegroundWriterTurn
                : HybridEdgeFieldTiming.SlowKind.BackgroundWriterTurn,
            heldMs,
            () => string.Create(CultureInfo.InvariantCulture,
                $"Lane={turn.Lane}, Owner={turn.Owner}, HeldMs={Math.Round(heldMs)}, WaitMs={Math.Round(turn.WaitMs)}, " +
                $"Rows={turn.Rows}, WaitedBehind={turn.WaitedBehind ?? "-"}, WaitedBehindHeldMs={Math.Round(turn.WaitedBehindHeldMs)}"));
    }

    // One histogram per lane and per side, so held and wait times are recorded apart.
    private static string LaneSeries(string lane, bool held) => lane switch
    {
        ForegroundLane => held ? "writer.held.foreground" : "writer.wait.foreground",
        ReadProofLane => held ? "writer.held.read-proof" : "writer.wait.read-proof",
        _ => held ? "writer.held.background" : "writer.wait.background",
    };

    internal void ReleaseTurn(LocalNodeSqliteWriterTurn turn) => Release(turn);

    private sealed class Waiter
    {
        /// <summary>
        /// Asynchronous continuations keep a caller resumed by SetResult from running while Release
        /// still holds the lock.
        /// </summary>
        internal readonly TaskCompletionSource<LocalNodeSqliteWriterTurn> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal LinkedListNode<Waiter>? Node;

        internal string? WorstHolder;
        internal double WorstHeldMs;
        internal int TurnsPassed;

        public Waiter(string lane, string owner, long enqueuedAt)
        {
            Lane = lane;
            Owner = owner;
            EnqueuedAt = enqueuedAt;
        }

        internal string Lane { get; }
        internal string Owner { get; }
        internal long EnqueuedAt { get; }
    }
}

/// <summary>One granted writer turn. Dispose to release it.</summary>
internal sealed class LocalNodeSqliteWriterTurn : IDisposable
{
    /// <summary>
    /// Cleared on the first Dispose, which releases the turn.
    /// </summary>
    private LocalNodeSqliteWriterQueue? _queue;

    internal LocalNodeSqliteWriterTurn(
        LocalNodeSqliteWriterQueue queue,
        string lane,
        string owner,
        long grantedAt,
        double waitMs,
        string? waitedBehind,
        double waitedBehindHeldMs,
        int turnsWaited)
    {
        _queue = queue;
        Lane = lane;
        Owner = owner;
        GrantedAt = grantedAt;
        WaitMs = waitMs;
        WaitedBehind = waitedBehind;
        WaitedBehindHeldMs = waitedBehindHeldMs;
        TurnsWaited = turnsWaited;
    }

    internal string Lane { get; }
    internal string Owner { get; }
    internal long GrantedAt { get; }
    internal double WaitMs { get; }
    internal string? WaitedBehind { get; }
    internal double WaitedBehindHeldMs { get; }
    internal int TurnsWaited { get; }

    // Set by the holder so the slow offer can say what the block carried.
    internal int Rows { get; set; }

    /// <summary>
    /// Interlocked.Exchange lets only the first Dispose release the turn. Later or concurrent calls
    /// see null and do nothing, so one turn is never released twice.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _queue, null)?.ReleaseTurn(this);
}
