/*
 * Decides when to retry bootstrapping the operation admission key for one configuration session,
 * and spaces retries with a backoff. The counters belong to the session in _session and reset when
 * a different session is seen. TryRecoverAsync skips the attempt when recovery is blocked, not
 * needed, stale or still backing off. Otherwise it runs the bootstrapper under a 30-second limit
 * and updates the failure count, rotation flag and block flag from the result. Every attempt
 * stamps a completion time, and CurrentRetryDelay measures the wait from that time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeWriterKeyBootstrapRecovery
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgeOperationAdmissionBootstrapperV3 _bootstrapper;
    private readonly HybridEdgeOperationAdmissionStartupReadinessV3 _readiness;
    private readonly TimeProvider _time;
    private Configuration? _session;
    /// <summary>
    /// Holds a TimeProvider timestamp, not a date, and is read back through GetElapsedTime.
    /// </summary>
    private long? _lastAttemptCompletedAt;
    private int _failedAttempts;
    private bool _rotationRequired;
    /// <summary>
    /// Once set, this stays set until ObserveAcquisition sees a different session.
    /// </summary>
    private bool _mutationBlocked;

    internal static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RotationRequiredRetryDelay = TimeSpan.FromHours(1);
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(30);

    public HybridEdgeWriterKeyBootstrapRecovery(
        ConfigurationService configuration,
        IHybridEdgeOperationAdmissionBootstrapperV3 bootstrapper,
        HybridEdgeOperationAdmissionStartupReadinessV3 readiness,
        TimeProvider time)
    {
        _configuration = configuration;
        _bootstrapper = bootstrapper;
        _readiness = readiness;
        _time = time;
    }

    /// <summary>
    /// When the session changes, all counters reset. A definitive rejection then blocks further
    /// attempts for that session, even after a reset within the same call.
    /// </summary>
    internal void ObserveAcquisition(
        Configuration expected,
        HybridEdgeWriterAuthorityAcquisition acquisition)
    {
        if (
            _session is null ||
            !HybridEdgeWriterAuthorityEvidenceStore.SameSession(_session, expected))
        {
            _session = expected;
            _lastAttemptCompletedAt = null;
            _failedAttempts = 0;
            _rotationRequired = false;
            _mutationBlocked = false;
        }
        if (acquisition.DefinitiveRejection)
            _mutationBlocked = true;
    }

    internal async Task<bool> TryRecoverAsync(
        Configuration expected,
        HybridEdgeWriterAuthorityAcquisition acquisition,
        CancellationToken cancellationToken)
    {
        ObserveAcquisition(expected, acquisition);
        // No attempt is made when recovery is blocked, when the acquisition is not waiting for an
        // admission key, when configuration moved to another session or the local node is
        // disabled, or when a session resume is pending.
        if (
            _mutationBlocked ||
            !acquisition.AwaitsAdmissionKey ||
            !IsCurrent(expected) ||
            expected.HybridEdge.SessionResumePending is not null)
            return false;

        var reason = _readiness.GetDisabledReasonForSession(expected);
        // Readiness reports ready with no disabled reason while the acquisition still waits for a
        // key. The failure count is then kept, so repeated losses keep backing off.
        var keyLostAfterReady = reason is null && _readiness.IsReadyForSession(expected);
        if (reason is null && !keyLostAfterReady)
            _failedAttempts = 0; // permanent availability, not a blocked bootstrap attempt.
        if (IsRevoked(reason))
        {
            _mutationBlocked = true;
            return false;
        }
        // A null reason counts as not retryable, so with no disabled reason the code goes on only
        // in the key-lost case.
        if (!keyLostAfterReady && IsNotRetryable(reason))
            return false;

        if (_lastAttemptCompletedAt is { } lastCompletedAt &&
            _time.GetElapsedTime(lastCompletedAt) < CurrentRetryDelay())
            return false;

        // The 30-second limit runs on the injected TimeProvider and is linked to the caller's
        // token, so either one cancels the attempt.
        using var outerDeadline = new CancellationTokenSource(AttemptTimeout, _time);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            outerDeadline.Token);
        try
        {
            var result = await _bootstrapper
                .EnsureActivatedOrGetDisabledReasonAsync(expected, attempt.Token)
                .ConfigureAwait(false);
            // If the caller cancels after the bootstrapper returns, this still throws.
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrent(expected))
                return false;
            // Success returns true. After a key loss, the failure count grows anyway: a third
            // success in a row after losses gives a delay of 20 seconds.
            if (result is null)
            {
                _failedAttempts = keyLostAfterReady ? _failedAttempts + 1 : 0;
                _rotationRequired = false;
                return true;
            }

            // A rotation-required reason switches to the one-hour delay. An unauthorized reason
            // blocks further attempts.
            _failedAttempts++;
            _rotationRequired = result == "edge_v3_registration_rotation_required";
            _mutationBlocked = IsRevoked(result);
            return false;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _failedAttempts++;
            MarkInterruptedAttempt(expected);
            return false;
        }
        catch (OperationCanceledException)
        {
            MarkInterruptedAttempt(expected);
            throw;
        }
        catch
        {
            _failedAttempts++;
            throw;
        }
        finally
        {
            // This runs on every path, including exceptions, so the next call waits out the delay.
            _lastAttemptCompletedAt = _time.GetTimestamp();
        }
    }

    /// <summary>
    /// Starts at 5 seconds and doubles for each failure after the first, with a 5-minute cap. Zero
    /// or one failure gives 5 s, three give 20 s, and seven give 320 s, which is capped to 300 s.
    /// The clamp at 16 keeps the shift inside a long.
    /// </summary>
    internal TimeSpan CurrentRetryDelay()
    {
        if (_rotationRequired)
            return RotationRequiredRetryDelay;
        var exponent = Math.Clamp(_failedAttempts - 1, 0, 16);
        var candidate = TimeSpan.FromTicks(InitialRetryDelay.Ticks << exponent);
        return candidate >= MaximumRetryDelay ? MaximumRetryDelay : candidate;
    }

    private void MarkInterruptedAttempt(Configuration expected)
    {
        // Readiness is marked interrupted only if the configuration still belongs to the same
        // session.
        if (IsCurrent(expected))
            _readiness.MarkInitializationInterrupted(expected);
    }

    private bool IsCurrent(Configuration expected)
    {
        // Configuration is read again on each call, so a change during an attempt is detected.
        var current = _configuration.GetConfiguration();
        return current.LocalNode.Enabled &&
            HybridEdgeWriterAuthorityEvidenceStore.SameSession(expected, current);
    }

    private static bool IsRevoked(string? reason) =>
        reason == "edge_v3_registration_unauthorized";

    private static bool IsNotRetryable(string? reason) => reason is
        null or
        "edge_v3_bootstrap_in_progress" or
        "edge_v3_registration_scope_missing" or
        "edge_v3_session_resume_pending";
}
