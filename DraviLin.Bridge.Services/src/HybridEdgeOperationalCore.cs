/*
 * Serializes device-session transitions against command admission on a local bridge node through
 * one reader/writer gate. Command acceptance takes the reader side of the gate, and every session
 * transition takes the writer side. A transition first re-checks a caller-supplied currency
 * predicate, and most variants also probe the command journal for unresolved commands. The outcome
 * comes back as Superseded, BlockedByNonTerminalCommand or Applied instead of an exception. An
 * async-local depth counter rejects any gated call made from inside another gated callback on the
 * same flow. The records hold diagnostic values and a device-session identity snapshot that can be
 * compared with a later configuration.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeDeliverySnapshotBindingDiagnosticsV1(
    string Path,
    long CurrentVersion,
    long? FloorVersion,
    string FloorDigest,
    long? HistoryVersion,
    string HistoryDigest,
    long? DeliveryStateVersion,
    string CourierSource,
    bool CourierPresent
);


internal readonly record struct HybridEdgeDeviceSessionTransitionResult(
    HybridEdgeDeviceSessionTransitionOutcome Outcome
);

/// <summary>
/// T is constrained to reference types so that Value can be null; every non-Applied outcome built
/// below carries null.
/// </summary>
internal readonly record struct HybridEdgeDeviceSessionTransitionExecution<T>(
    HybridEdgeDeviceSessionTransitionOutcome Outcome,
    T? Value) where T : class;

/// <summary>
/// Snapshot of the revision, business and cloud device identity, meant to be compared with a later
/// configuration through Matches.
/// </summary>
internal readonly record struct BridgeDeviceSessionEvidence(
    long DeviceSessionRevision,
    int? BusinessId,
    Guid? CloudBridgeDeviceId)
{
    internal static BridgeDeviceSessionEvidence Capture(Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Only negative revisions are rejected; zero is accepted as a valid revision.
        if (configuration.DeviceSessionRevision < 0L)
        {
            throw new InvalidDataException("The Bridge device-session revision is invalid.");
        }

        return new BridgeDeviceSessionEvidence(
            configuration.DeviceSessionRevision,
            configuration.BusinessId,
            configuration.DeviceId);
    }

    internal bool Matches(Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // All three fields must be equal. For the nullable fields, null equals null, but a
        // captured null BusinessId against a configuration BusinessId of 5 gives false.
        return configuration.DeviceSessionRevision == DeviceSessionRevision &&
            configuration.BusinessId == BusinessId &&
            configuration.DeviceId == CloudBridgeDeviceId;
    }

    /// <summary>
    /// Overrides the record's generated ToString, which would otherwise print every field value, so
    /// logged instances show no identity values.
    /// </summary>
    public override string ToString() =>
        "BridgeDeviceSessionEvidence { Revision = [REDACTED], Business = [REDACTED], CloudDevice = [REDACTED] }}";
}

public sealed class HybridEdgeDeviceSessionTransitionCoordinator : IDisposable
{
    private readonly LocalNodeDatabaseAccessGate _transitionGate = new();
    /// <summary>
    /// AsyncLocal flows into code awaited from a gated action, so a callback sees the raised depth.
    /// Unrelated concurrent flows keep their own value.
    /// </summary>
    private readonly AsyncLocal<int> _gateDepth = new();
    private readonly Func<CancellationToken, Task<bool>> _hasNonTerminalCommandAsync;

    /// <summary>
    /// Uses the journal's unresolved-command query as the non-terminal-command probe.
    /// </summary>
    internal HybridEdgeDeviceSessionTransitionCoordinator(HybridEdgeCommandJournalV2Store journalStore)
        : this(CreateJournalProbe(journalStore))
    {
    }

    internal HybridEdgeDeviceSessionTransitionCoordinator(
        Func<CancellationToken, Task<bool>> hasNonTerminalCommandAsync)
    {
        _hasNonTerminalCommandAsync = hasNonTerminalCommandAsync
            ?? throw new ArgumentNullException(nameof(hasNonTerminalCommandAsync));
    }

    private static Func<CancellationToken, Task<bool>> CreateJournalProbe(
        HybridEdgeCommandJournalV2Store journalStore)
    {
        ArgumentNullException.ThrowIfNull(journalStore);
        return journalStore.HasUnresolvedCommandsAsync;
    }

    internal async Task<T> RunCommandAcceptanceAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Checked before waiting on the gate, so a nested call fails at once instead of waiting on
        // a gate its own flow already holds.
        ThrowIfNested();
        using var timing = new HybridEdgeLocalOperationTiming("command-admission");
        // Reader side of the same gate that the transition methods acquire as writers.
        await using var session = await _transitionGate.AcquireReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // The "session-gate" mark records time spent waiting for the gate. The "local-action" mark
        // in finally is recorded even when the action throws.
        timing.Mark("session-gate");
        // Incremented only after the gate is acquired and decremented in finally, so the depth is
        // restored whether the action returns or throws.
        _gateDepth.Value++;
        try
        {
            return await action(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            timing.Mark("local-action");
            _gateDepth.Value--;
        }
    }

    /// <summary>
    /// Currency is checked before the journal probe and again after it, because the predicate can
    /// change while the probe is awaited. If the session is stale, the result is Superseded. If
    /// unresolved commands exist, it is Blocked. Otherwise the transition runs and its value is
    /// returned as Applied.
    /// </summary>
    internal async Task<HybridEdgeDeviceSessionTransitionExecution<T>>
        RunExclusiveSessionTransitionAsync<T>(
            Func<bool> isStillCurrent,
            Func<CancellationToken, Task<T>> transition,
            CancellationToken cancellationToken)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(isStillCurrent);
        ArgumentNullException.ThrowIfNull(transition);
        ThrowIfNested();
        await using var session = await _transitionGate.AcquireWriterAsync(cancellationToken)
            .ConfigureAwait(false);
        _gateDepth.Value++;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isStillCurrent())
            {
                return new HybridEdgeDeviceSessionTransitionExecution<T>(
                    HybridEdgeDeviceSessionTransitionOutcome.Superseded,
                    null);
            }

            // Unlike TryApplySessionTransitionAsync, a failing probe here propagates with no
            // callback; the gate is still released by await using.
            if (await _hasNonTerminalCommandAsync(cancellationToken).ConfigureAwait(false))
            {
                return new HybridEdgeDeviceSessionTransitionExecution<T>(
                    HybridEdgeDeviceSessionTransitionOutcome.BlockedByNonTerminalCommand,
                    null);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (!isStillCurrent())
            {
                return new HybridEdgeDeviceSessionTransitionExecution<T>(
                    HybridEdgeDeviceSessionTransitionOutcome.Superseded,
                    null);
            }

            var value = await transition(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeDeviceSessionTransitionExecution<T>(
                HybridEdgeDeviceSessionTransitionOutcome.Applied,
                value);
        }
        finally
        {
            _gateDepth.Value--;
        }
    }

    /// <summary>
    /// Same gate and currency check as the exclusive variant, but with no journal probe, so
    /// unresolved commands never block this transition.
    /// </summary>
    internal async Task<HybridEdgeDeviceSessionTransitionExecution<T>>
        RunSourcePreservingSessionTransitionAsync<T>(
            Func<bool> isStillCurrent,
            Func<CancellationToken, Task<T>> transition,
            CancellationToken cancellationToken)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(isStillCurrent);
        ArgumentNullException.ThrowIfNull(transition);
        ThrowIfNested();
        await using var session = await _transitionGate.AcquireWriterAsync(cancellationToken)
            .ConfigureAwait(false);
        _gateDepth.Value++;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isStillCurrent())
            {
                return new HybridEdgeDeviceSessionTransitionExecution<T>(
                    HybridEdgeDeviceSessionTransitionOutcome.Superseded,
                    null);
            }

            var value = await transition(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeDeviceSessionTransitionExecution<T>(
                HybridEdgeDeviceSessionTransitionOutcome.Applied,
                value);
        }
        finally
        {
            _gateDepth.Value--;
        }
    }

    /// <summary>
    /// Convenience overload that passes no blocked or probe-failure callbacks.
    /// </summary>
    internal Task<HybridEdgeDeviceSessionTransitionResult>
        TryApplySessionTransitionAsync(
            Func<bool> isStillCurrent,
            Func<bool> tryApply,
            CancellationToken cancellationToken) =>
            TryApplySessionTransitionAsync(
                isStillCurrent,
                tryApply,
                null,
                null,
                cancellationToken);

    internal async Task<HybridEdgeDeviceSessionTransitionResult>
        TryApplySessionTransitionAsync(
            Func<bool> isStillCurrent,
            Func<bool> tryApply,
            Action? onBlockedByNonTerminalCommand,
            Action? onUnresolvedProbeFailure,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(isStillCurrent);
        ArgumentNullException.ThrowIfNull(tryApply);
        ThrowIfNested();
        await using var session = await _transitionGate.AcquireWriterAsync(cancellationToken)
            .ConfigureAwait(false);
        _gateDepth.Value++;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isStillCurrent())
            {
                return new HybridEdgeDeviceSessionTransitionResult(
                    HybridEdgeDeviceSessionTransitionOutcome.Superseded);
            }

            bool hasNonTerminalCommand;
            try
            {
                // Cancellation is rethrown untouched. Any other probe failure first invokes
                // onUnresolvedProbeFailure and is then rethrown, so callers can record the failure
                // without the exception being swallowed.
                hasNonTerminalCommand = await _hasNonTerminalCommandAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                onUnresolvedProbeFailure?.Invoke();
                throw;
            }

            if (hasNonTerminalCommand)
            {
                // The callback runs while the writer side is still held, before the Blocked result
                // is returned.
                onBlockedByNonTerminalCommand?.Invoke();
                return new HybridEdgeDeviceSessionTransitionResult(
                    HybridEdgeDeviceSessionTransitionOutcome.BlockedByNonTerminalCommand);
            }

            // A second cancellation and currency check covers changes made while the probe was
            // awaited.
            cancellationToken.ThrowIfCancellationRequested();
            if (!isStillCurrent())
            {
                return new HybridEdgeDeviceSessionTransitionResult(
                    HybridEdgeDeviceSessionTransitionOutcome.Superseded);
            }

            // tryApply runs last, under the writer side. A false return is reported as Superseded,
            // not as a separate outcome.
            return new HybridEdgeDeviceSessionTransitionResult(
                tryApply()
                    ? HybridEdgeDeviceSessionTransitionOutcome.Applied
                    : HybridEdgeDeviceSessionTransitionOutcome.Superseded);
        }
        finally
        {
            _gateDepth.Value--;
        }
    }

    public void Dispose() => _transitionGate.Dispose();

    /// <summary>
    /// A depth above zero means the current async flow is already inside a gated callback of this
    /// coordinator.
    /// </summary>
    private void ThrowIfNested()
    {
        if (_gateDepth.Value > 0)
        {
            throw new InvalidOperationException(
                "A nested hybrid edge device-session transition would deadlock.");
        }
    }
}
