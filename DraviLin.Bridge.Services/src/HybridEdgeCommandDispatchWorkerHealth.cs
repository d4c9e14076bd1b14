namespace DraviLin.Bridge.Services;

/// <summary>
/// Allowlisted, identity-free runtime health for the pull-only dispatch worker.
/// </summary>
/// <param name="State">One of <c>not_started</c>, <c>starting</c>, <c>running</c>, <c>healthy</c>,
/// <c>degraded</c>, <c>unhealthy</c>, or <c>stopped</c>.</param>
/// <param name="IsRunning">True when the owned background loop is currently executing.</param>
/// <param name="StartedAtUtc">UTC time when the current worker instance started.</param>
/// <param name="LastAttemptUtc">UTC time of the latest bounded drain attempt.</param>
/// <param name="LastSuccessUtc">UTC time of the latest healthy drain.</param>
/// <param name="PendingState">One of <c>unknown</c>, <c>not_due</c>, <c>none</c>,
/// <c>drain_pending</c>, <c>ack_uncertain</c>, <c>retry_pending</c>, <c>authority_unavailable</c>,
/// or <c>authentication_required</c>.</param>
/// <param name="ReasonCode">Non-null only in an allowlisted degraded, unhealthy, or terminal state.</param>
/// <param name="ConsecutiveFailureCount">Consecutive failure count; zero means healthy.</param>
/// <param name="NextAttemptUtc">UTC time of the next scheduled cadence attempt, when idle.</param>
/// <param name="LastFailureReasonCode">The last backoff or stop reason, preserved after recovery.</param>
/// <param name="LastFailureAtUtc">UTC time of the last backoff or stop transition, preserved after recovery.</param>
internal sealed record HybridEdgeCommandDispatchWorkerHealthSnapshot(
    string State,
    bool IsRunning,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    string PendingState,
    string? ReasonCode,
    int ConsecutiveFailureCount,
    DateTimeOffset? NextAttemptUtc,
    // Preserved independently of the current cycle so a later success does not erase it.
    string? LastFailureReasonCode = null,
    DateTimeOffset? LastFailureAtUtc = null);

/// <summary>
/// Thread-safe process state without local paths, tenant names, command identities, or payloads.
/// </summary>
internal sealed class HybridEdgeCommandDispatchWorkerHealth
{
    private HybridEdgeCommandDispatchWorkerHealthSnapshot _snapshot = new(
        "not_started",
        false,
        null,
        null,
        null,
        "unknown",
        null,
        0,
        null,
        null,
        null);

    /// <summary>
    /// Volatile read pairs with the volatile writes below, so readers see a fully built snapshot
    /// and never a half-updated record.
    /// </summary>
    internal HybridEdgeCommandDispatchWorkerHealthSnapshot GetSnapshot() =>
        Volatile.Read(ref _snapshot);

    internal void RecordStarted(DateTimeOffset startedAtUtc)
    {
        // Normalizing first means an out-of-range local offset throws before any state changes.
        var normalized = Normalize(startedAtUtc);
        var snapshot = Volatile.Read(ref _snapshot);
        // Each Record method swaps the whole immutable record in one read-then-write step with no
        // lock or compare-exchange. Two writers racing can lose one update, so callers are
        // expected to record from a single loop.
        Volatile.Write(
            ref _snapshot,
            snapshot with
            {
                State = "starting",
                IsRunning = true,
                StartedAtUtc = normalized,
                PendingState = "unknown",
                ReasonCode = null,
                ConsecutiveFailureCount = 0,
                NextAttemptUtc = null
            });
    }

    internal void RecordAttempt(DateTimeOffset attemptedAtUtc)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        Volatile.Write(
            ref _snapshot,
            snapshot with
            {
                State = "running",
                IsRunning = true,
                LastAttemptUtc = Normalize(attemptedAtUtc),
                NextAttemptUtc = null
            });
    }

    internal void RecordHealthy(
        DateTimeOffset succeededAtUtc,
        string pendingState,
        DateTimeOffset nextAttemptUtc)
    {
        ValidatePendingState(pendingState);
        var snapshot = Volatile.Read(ref _snapshot);
        Volatile.Write(
            ref _snapshot,
            snapshot with
            {
                State = "healthy",
                IsRunning = true,
                LastSuccessUtc = Normalize(succeededAtUtc),
                PendingState = pendingState,
                ReasonCode = null,
                ConsecutiveFailureCount = 0,
                NextAttemptUtc = Normalize(nextAttemptUtc)
            });
    }

    internal void RecordDegraded(
        DateTimeOffset failedAtUtc,
        string pendingState,
        string reasonCode,
        int consecutiveFailureCount,
        DateTimeOffset nextAttemptUtc)
    {
        // The failure time is normalized up front because it is stored only on the backoff path,
        // yet an invalid value should still throw.
        var failedAt = Normalize(failedAtUtc);
        ValidatePendingState(pendingState);
        ValidateReasonCode(reasonCode);
        // Degraded implies at least one failure. Zero is reserved for healthy and the start state.
        if (consecutiveFailureCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(consecutiveFailureCount));
        }
        var snapshot = Volatile.Read(ref _snapshot);
        // Only a backoff period (retry_pending) updates the preserved last failure.
        var isBackoffPeriod = pendingState == "retry_pending";
        Volatile.Write(
            ref _snapshot,
            snapshot with
            {
                State = "degraded",
                IsRunning = true,
                PendingState = pendingState,
                ReasonCode = reasonCode,
                ConsecutiveFailureCount = consecutiveFailureCount,
                NextAttemptUtc = Normalize(nextAttemptUtc),
                // Overwrite only at a true backoff (retry_pending) transition. Ordinary repeats and
                // other degraded reasons keep the prior value.
                LastFailureReasonCode = isBackoffPeriod
                    ? reasonCode
                    : snapshot.LastFailureReasonCode,
                LastFailureAtUtc = isBackoffPeriod
                    ? failedAt
                    : snapshot.LastFailureAtUtc
            });
    }

    internal void RecordFailedStopped(DateTimeOffset failedAtUtc, string reasonCode)
    {
        // The failure time is normalized and validated before the swap so a bad reason leaves the
        // snapshot untouched.
        var failedAt = Normalize(failedAtUtc);
        ValidateReasonCode(reasonCode);
        var snapshot = Volatile.Read(ref _snapshot);
        Volatile.Write(
            ref _snapshot,
            snapshot with
            {
                State = "unhealthy",
                IsRunning = false,
                PendingState = "retry_pending",
                ReasonCode = reasonCode,
                ConsecutiveFailureCount = Math.Max(snapshot.ConsecutiveFailureCount, 1),
                NextAttemptUtc = null,
                LastFailureReasonCode = reasonCode,
                LastFailureAtUtc = failedAt
            });
    }

    internal void RecordStopped(DateTimeOffset stoppedAtUtc)
    {
        // The result is discarded. The call only makes invalid input throw the same way as the
        // other Record methods, since no stop time is stored.
        Normalize(stoppedAtUtc);
        var snapshot = Volatile.Read(ref _snapshot);
        Volatile.Write(
            ref _snapshot,
            snapshot with
            {
                State = "stopped",
                IsRunning = false,
                NextAttemptUtc = null
            });
    }

    /// <summary>
    /// Only allowlisted codes and counts are printed. Timestamps are left out and the command
    /// identity is always masked.
    /// </summary>
    public override string ToString()
    {
        var snapshot = GetSnapshot();

        return $"{nameof(HybridEdgeCommandDispatchWorkerHealth)} {{ " +
               $"State = {snapshot.State}, " +
               $"PendingState = {snapshot.PendingState}, " +
               $"ReasonCode = {snapshot.ReasonCode ?? "none"}, " +
               $"ConsecutiveFailureCount = {snapshot.ConsecutiveFailureCount}, " +
               "CommandIdentity = [PROTECTED] }";
    }

    private static DateTimeOffset Normalize(DateTimeOffset value) =>
        value.ToUniversalTime();

    private static void ValidatePendingState(string value)
    {
        if (value is not ("unknown" or "not_due" or "none" or "drain_pending" or
            "ack_uncertain" or "retry_pending" or "authority_unavailable" or "authentication_required"))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "An allowlisted dispatch pending state is required.");
        }
    }

    private static void ValidateReasonCode(string value)
    {
        // Reason codes are limited to 1–128 characters of lowercase ASCII letters, ASCII digits
        // and underscore. For example, "auth_401" passes, while "Auth" and "a-b" throw.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 128 ||
            value.Any(character => !(character is >= 'a' and <= 'z' || char.IsAsciiDigit(character) || character is '_')))
        {
            throw new ArgumentException(
                "A bounded machine-readable reason code is required.",
                nameof(value));
        }
    }
}
