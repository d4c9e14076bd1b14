/*
 * Sequences Bridge startup by awaiting caller-supplied delegates in a fixed order, so the actual
 * side effects live in the callers and this class only decides order, gating and failure. Plain
 * startup runs a preflight pair and then the host and edge workers. The supervisor-guarded path
 * starts the supervisor, restores authority, optionally recovers a domain-intake fence, checks the
 * lease preparation result, and only then starts writers. Fence recovery reads runtime snapshots,
 * pins the fenced source, holds a Managed-LAN leader and loops reconciliation cycles under one
 * linked timeout, classing each disposition as done, retriable or fatal. It reports a recovered
 * fence only when a later snapshot shows the fence released to a strictly higher-epoch authority
 * for the same business, branch and device.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Every member is static, and the only shared values are the two read-only timings below.
/// </summary>
internal static class HybridEdgeRuntimeStartupGate
{
    /// <summary>
    /// Default overall budget for one fence recovery. Overloads that take no timeout pass this
    /// 25-minute value, and it then bounds the whole retry loop, including every snapshot read,
    /// leader acquisition and reconciliation cycle.
    /// </summary>
    internal static readonly TimeSpan DomainIntakeFenceRecoveryTimeout =
        TimeSpan.FromMinutes(minutes: 25);
    /// <summary>
    /// Pause awaited before every retried reconciliation cycle, whatever the retriable disposition
    /// was, not only for cloud takeover. It observes the recovery timeout token, so an expired
    /// budget interrupts it.
    /// </summary>
    internal static readonly TimeSpan CloudAuthorityTakeoverRetryDelay =
        TimeSpan.FromSeconds(seconds: 1);

    internal static async Task StartAsync(
        Func<CancellationToken, Task> validateDiscountOverlayAsync,
        Func<CancellationToken, Task> recoverOperationStoreAsync,
        Func<CancellationToken, Task> startHostAsync,
        Func<CancellationToken, Task> startEdgeWorkersAsync,
        CancellationToken cancellationToken = default)
    {
        // All four delegates are checked before any of them is invoked, so a null argument fails
        // before the preflight runs or anything starts.
        ArgumentNullException.ThrowIfNull(validateDiscountOverlayAsync);
        ArgumentNullException.ThrowIfNull(recoverOperationStoreAsync);
        ArgumentNullException.ThrowIfNull(startHostAsync);
        ArgumentNullException.ThrowIfNull(startEdgeWorkersAsync);

        // Preflight must finish first. If validation or recovery throws, the host and edge workers
        // are never started and the exception propagates unchanged.
        await PreflightAsync(
            validateDiscountOverlayAsync,
            recoverOperationStoreAsync,
            cancellationToken).ConfigureAwait(false);
        await StartServicesAsync(
            startHostAsync,
            startEdgeWorkersAsync,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Also callable on its own, which is why it repeats the null checks instead of relying on
    /// StartAsync.
    /// </summary>
    internal static async Task PreflightAsync(
        Func<CancellationToken, Task> validateDiscountOverlayAsync,
        Func<CancellationToken, Task> recoverOperationStoreAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(validateDiscountOverlayAsync);
        ArgumentNullException.ThrowIfNull(recoverOperationStoreAsync);

        // Both complete before the host starts its services.
        await validateDiscountOverlayAsync(cancellationToken).ConfigureAwait(false);
        // Store recovery runs only after overlay validation has completed; a validation exception
        // skips it entirely.
        await recoverOperationStoreAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task StartServicesAsync(
        Func<CancellationToken, Task> startHostAsync,
        Func<CancellationToken, Task> startEdgeWorkersAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(startHostAsync);
        ArgumentNullException.ThrowIfNull(startEdgeWorkersAsync);

        // The host starts first and the edge workers after it, strictly in sequence; a host start
        // failure leaves the workers unstarted.
        await startHostAsync(cancellationToken).ConfigureAwait(false);
        await startEdgeWorkersAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// First starts and verifies the mandatory supervisor, restores authority
    /// continuity and prepares the domain-intake lease; only then are the domain
    /// runtime and the edge workers started.
    /// </summary>
    internal static async Task StartSupervisorGuardedServicesAsync(
        Func<CancellationToken, Task> startAndVerifySupervisorAsync,
        Func<CancellationToken, Task> restoreAuthorityContinuityAsync,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult>>
            prepareDomainIntakeLeaseAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        Func<CancellationToken, Task> startDomainRuntimeAsync,
        Func<CancellationToken, Task> startEdgeWorkersAsync,
        CancellationToken cancellationToken = default)
    {
        // Passes a recovery stub that always yields false, so this overload never treats the fence
        // as recovered. The supervisor is always armed, the no-op verify stub is never reached,
        // and preparation must be Prepared or NoLeaseRequired.
        await StartSupervisorGuardedServicesAsync(
            startAndVerifySupervisorAsync,
            restoreAuthorityContinuityAsync,
            _ => Task.FromResult(false),
            prepareDomainIntakeLeaseAsync,
            armAndVerifySupervisorAsync,
            _ => Task.CompletedTask,
            startDomainRuntimeAsync,
            startEdgeWorkersAsync,
            cancellationToken).ConfigureAwait(false);
    }

    internal static async Task StartSupervisorGuardedServicesAsync(
        Func<CancellationToken, Task> startAndVerifySupervisorAsync,
        Func<CancellationToken, Task> restoreAuthorityContinuityAsync,
        Func<CancellationToken, Task<bool>> recoverExactDomainIntakeFenceAsync,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult>>
            prepareDomainIntakeLeaseAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        Func<CancellationToken, Task> verifyRecoveredDomainIntakeLeaseAsync,
        Func<CancellationToken, Task> startDomainRuntimeAsync,
        Func<CancellationToken, Task> startEdgeWorkersAsync,
        CancellationToken cancellationToken = default)
    {
        // Every delegate is validated up front, including ones a given path will not call, such as
        // the verify delegate when no fence is recovered or the arm delegate when one is.
        ArgumentNullException.ThrowIfNull(startAndVerifySupervisorAsync);
        ArgumentNullException.ThrowIfNull(restoreAuthorityContinuityAsync);
        ArgumentNullException.ThrowIfNull(recoverExactDomainIntakeFenceAsync);
        ArgumentNullException.ThrowIfNull(prepareDomainIntakeLeaseAsync);
        ArgumentNullException.ThrowIfNull(armAndVerifySupervisorAsync);
        ArgumentNullException.ThrowIfNull(verifyRecoveredDomainIntakeLeaseAsync);
        ArgumentNullException.ThrowIfNull(startDomainRuntimeAsync);
        ArgumentNullException.ThrowIfNull(startEdgeWorkersAsync);

        // Each step awaits the previous one: supervisor started and verified, authority continuity
        // restored, fence recovery, then lease preparation. Any exception here stops startup
        // before the domain runtime or edge workers begin.
        await startAndVerifySupervisorAsync(cancellationToken).ConfigureAwait(false);
        await restoreAuthorityContinuityAsync(cancellationToken).ConfigureAwait(false);
        bool recoveredDomainIntakeFence =
            await recoverExactDomainIntakeFenceAsync(cancellationToken).ConfigureAwait(false);
        HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult preparation =
            await prepareDomainIntakeLeaseAsync(cancellationToken).ConfigureAwait(false);
        // A recovered fence demands a Prepared lease specifically. NoLeaseRequired is rejected
        // here even though the ordinary path below accepts it.
        if (recoveredDomainIntakeFence &&
            preparation != HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult.Prepared)
        {
            throw new InvalidOperationException(
                "A recovered domain-intake fence did not produce a prepared lease for the new Bridge authority.");
        }

        // Fence presence is the safety-critical signal. A stale or broken
        // lease cache must not permit an ordinary authority to start writers.
        if (preparation == HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult.Blocked)
        {
            throw new InvalidOperationException(
                "Supervisor activation is blocked because the current operational authority has no committed domain-intake lease.");
        }
        // Any result other than these two, whatever it is, stops startup, so only Prepared or
        // NoLeaseRequired reach the start steps.
        if (preparation != HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult.Prepared &&
            preparation != HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult.NoLeaseRequired)
        {
            throw new InvalidOperationException(
                "Supervisor activation received an invalid domain-intake lease preparation result.");
        }

        // Exactly one of the two runs. A recovered fence has its released lease re-verified
        // instead of re-arming, while the ordinary path arms and verifies the supervisor here.
        if (recoveredDomainIntakeFence)
        {
            await verifyRecoveredDomainIntakeLeaseAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await armAndVerifySupervisorAsync(cancellationToken).ConfigureAwait(false);
        }
        // Writers start only after every gate above has passed, and the domain runtime starts
        // before the edge workers.
        await startDomainRuntimeAsync(cancellationToken).ConfigureAwait(false);
        await startEdgeWorkersAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Convenience overload that supplies an always-true leader acquirer and the default 25-minute
    /// budget, then forwards to the overload that adapts an unpinned runner.
    /// </summary>
    internal static Task<bool> TryRecoverExactDomainIntakeFenceAsync(
        Configuration configuration,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runReconciliationOnceAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        CancellationToken cancellationToken = default) =>
        TryRecoverExactDomainIntakeFenceAsync(
            configuration,
            readRuntimeSnapshotAsync,
            _ => Task.FromResult(true),
            runReconciliationOnceAsync,
            armAndVerifySupervisorAsync,
            DomainIntakeFenceRecoveryTimeout,
            cancellationToken);

    /// <summary>
    /// Keeps the caller's leader acquirer and fills in only the default timeout before forwarding
    /// to the unpinned-runner adapter.
    /// </summary>
    internal static Task<bool> TryRecoverExactDomainIntakeFenceAsync(
        Configuration configuration,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, Task<bool>> acquireManagedLanLeaderForReconciliationAsync,
        Func<CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runReconciliationOnceAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        CancellationToken cancellationToken = default) =>
        TryRecoverExactDomainIntakeFenceAsync(
            configuration,
            readRuntimeSnapshotAsync,
            acquireManagedLanLeaderForReconciliationAsync,
            runReconciliationOnceAsync,
            armAndVerifySupervisorAsync,
            DomainIntakeFenceRecoveryTimeout,
            cancellationToken);

    /// <summary>
    /// Keeps the caller's timeout but substitutes a leader acquirer that always succeeds.
    /// </summary>
    internal static Task<bool> TryRecoverExactDomainIntakeFenceAsync(
        Configuration configuration,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runReconciliationOnceAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        TimeSpan recoveryTimeout,
        CancellationToken cancellationToken = default) =>
        TryRecoverExactDomainIntakeFenceAsync(
            configuration,
            readRuntimeSnapshotAsync,
            _ => Task.FromResult(true),
            runReconciliationOnceAsync,
            armAndVerifySupervisorAsync,
            recoveryTimeout,
            cancellationToken);

    /// <summary>
    /// Preserves the unpinned entry point by ignoring the source pin and
    /// delegating to the one ownership/trust-verifying recovery implementation.
    /// </summary>
    internal static async Task<bool> TryRecoverExactDomainIntakeFenceAsync(
        Configuration configuration,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, Task<bool>> acquireManagedLanLeaderForReconciliationAsync,
        Func<CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runReconciliationOnceAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        TimeSpan recoveryTimeout,
        CancellationToken cancellationToken = default)
    {
        // The lambda drops the pin and calls the unpinned runner with the token. Without this
        // check it would capture a null and fail only when first called inside the loop. No
        // refresh delegate is passed on, so a cloud-unavailable disposition on this route is only
        // retried.
        ArgumentNullException.ThrowIfNull(runReconciliationOnceAsync);
        return await TryRecoverExactDomainIntakeFenceAsync(
            configuration,
            readRuntimeSnapshotAsync,
            acquireManagedLanLeaderForReconciliationAsync,
            (_, token) => runReconciliationOnceAsync(token),
            armAndVerifySupervisorAsync,
            recoveryTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pinned-runner overload with the default budget. The optional refresh delegate is forwarded
    /// unchanged, and when it is null the one-time fresh-authority attempt is skipped.
    /// </summary>
    internal static Task<bool> TryRecoverExactDomainIntakeFenceAsync(
        Configuration configuration,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, Task<bool>> acquireManagedLanLeaderForReconciliationAsync,
        Func<HybridEdgeBranchReconciliationSourcePin,
            CancellationToken,
            Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runPinnedReconciliationOnceAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        CancellationToken cancellationToken = default,
        Func<CancellationToken, Task<bool>>? refreshFencedAuthorityAsync = null) =>
        TryRecoverExactDomainIntakeFenceAsync(
            configuration,
            readRuntimeSnapshotAsync,
            acquireManagedLanLeaderForReconciliationAsync,
            runPinnedReconciliationOnceAsync,
            armAndVerifySupervisorAsync,
            DomainIntakeFenceRecoveryTimeout,
            cancellationToken,
            refreshFencedAuthorityAsync);

    internal static async Task<bool> TryRecoverExactDomainIntakeFenceAsync(
        Configuration configuration,
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, Task<bool>> acquireManagedLanLeaderForReconciliationAsync,
        Func<HybridEdgeBranchReconciliationSourcePin,
            CancellationToken,
            Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runPinnedReconciliationOnceAsync,
        Func<CancellationToken, Task> armAndVerifySupervisorAsync,
        TimeSpan recoveryTimeout,
        CancellationToken cancellationToken = default,
        Func<CancellationToken, Task<bool>>? refreshFencedAuthorityAsync = null)
    {
        // The refresh delegate is optional and is not checked; all the others must be non-null.
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(readRuntimeSnapshotAsync);
        ArgumentNullException.ThrowIfNull(acquireManagedLanLeaderForReconciliationAsync);
        ArgumentNullException.ThrowIfNull(runPinnedReconciliationOnceAsync);
        ArgumentNullException.ThrowIfNull(armAndVerifySupervisorAsync);
        // Keep ordinary startup fail closed rather than waiting without limit.
        if (recoveryTimeout <= TimeSpan.Zero || recoveryTimeout == Timeout.InfiniteTimeSpan)
        {
            // TimeSpan.Zero, negative values and Timeout.InfiniteTimeSpan all throw here before
            // any delegate runs.
            throw new ArgumentOutOfRangeException(nameof(recoveryTimeout));
        }

        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when either the caller's token fires or the budget elapses,
        // and the catch below tells the two apart. Disposing it at method exit also stops the
        // timer.
        timeout.CancelAfter(recoveryTimeout);
        try
        {
            // Every delegate call is wrapped in WaitAsync on the same token, so a delegate that
            // ignores its token is abandoned once the budget expires rather than holding startup
            // open. The abandoned task may keep running in the background.
            HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot snapshot = await readRuntimeSnapshotAsync(
                    timeout.Token)
                .WaitAsync(timeout.Token)
                .ConfigureAwait(false);
            HybridEdgeBranchAuthoritySupervisorSnapshot? initialSupervisor = snapshot.Supervisor;
            // No supervisor, or an unfenced one, means there is nothing to recover. False sends
            // the caller down the ordinary arm-and-prepare path, and nothing has been armed yet.
            if (initialSupervisor is null || !initialSupervisor.DomainIntakeFenced)
            {
                return false;
            }
            // Remembers the early arm so the supervisor is armed at most once per call.
            bool supervisorArmedForFenceRefresh = false;
            // A fenced snapshot whose authority is not the selected Bridge writer
            // is armed once and read again before the source is pinned.
            if (snapshot.Authority?.BridgeWriterSelected != true)
            {
                // The second read happens after arming, and every check below uses that second
                // snapshot rather than the first.
                await armAndVerifySupervisorAsync(timeout.Token)
                    .WaitAsync(timeout.Token)
                    .ConfigureAwait(false);
                supervisorArmedForFenceRefresh = true;
                snapshot = await readRuntimeSnapshotAsync(timeout.Token)
                    .WaitAsync(timeout.Token)
                    .ConfigureAwait(false);
            }

            // The fence must still be present after the possible refresh. If it vanished between
            // reads, that is treated as corrupt state, not as nothing to recover.
            HybridEdgeBranchAuthoritySupervisorSnapshot? oldSupervisor = snapshot.Supervisor;
            if (oldSupervisor is null || !oldSupervisor.DomainIntakeFenced)
            {
                throw new InvalidDataException(
                    "The durable domain-intake fence changed while its exact recoverable Bridge authority was being refreshed.");
            }
            HybridEdgeBranchAuthorityStateV1? oldAuthority = snapshot.Authority;
            if (oldAuthority is null || !oldAuthority.BridgeWriterSelected)
            {
                throw new InvalidDataException(
                    "A durable domain-intake fence exists without its exact recoverable Bridge authority.");
            }
            // Beyond the null and writer checks, the configuration must accept this authority and
            // supervisor pair as an exact fenced source; the out value is discarded.
            if (!HybridEdgeBranchReconciliationWorkerAttemptSource.IsExactFencedSource(
                    configuration,
                    oldAuthority,
                    oldSupervisor,
                    out _))
            {
                throw new InvalidDataException(
                    "The current fenced Bridge authority is not an exact, drained reconciliation source.");
            }

            // Pin every immutable digest up front.
            HybridEdgeBranchReconciliationSourcePin sourcePin =
                HybridEdgeBranchReconciliationSourcePin.Create(
                    oldAuthority, oldSupervisor);
            // Arms here only if the earlier branch did not, giving exactly one arm per call before
            // the leader is acquired.
            if (!supervisorArmedForFenceRefresh)
            {
                await armAndVerifySupervisorAsync(timeout.Token)
                    .WaitAsync(timeout.Token)
                    .ConfigureAwait(false);
            }
            // Without a Managed-LAN leader the loop never starts, and a false result is fatal
            // rather than retried.
            if (!await acquireManagedLanLeaderForReconciliationAsync(timeout.Token)
                    .WaitAsync(timeout.Token)
                    .ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "Startup reconciliation could not acquire an exact current Managed-LAN leader while the durable domain-intake fence remained closed.");
            }

            // Loop state. The lineage flag allows one retry of that disposition per call, and the
            // fresh-authority flag allows at most one refresh attempt; neither is ever reset.
            bool emergencyLineageRaceRetried = false;
            bool freshAuthorityAttempted = false;
            // The loop has no iteration cap. It ends on completion, a true return, an exception or
            // the timeout. Every retry awaits at least the one-second delay, so the default
            // 25-minute budget (1500 seconds) allows fewer than 1500 retries.
            while (true)
            {
                HybridEdgeBranchReconciliationWorkerCycleResult cycle =
                    await runPinnedReconciliationOnceAsync(sourcePin, timeout.Token)
                        .WaitAsync(timeout.Token)
                        .ConfigureAwait(false);
                // Both conditions are required. A Completed cycle with any other disposition is
                // not accepted as done and is classified below like any other result.
                if (cycle.Completed &&
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_completed",
                        StringComparison.Ordinal))
                {
                    break;
                }

                // Cloud authority unavailable is retriable every time it occurs. Only the first
                // occurrence also tries a refresh, and only when a refresh delegate was supplied.
                bool cloudTakeoverNotVisible = string.Equals(
                    cycle.Disposition,
                    "reconciliation_cloud_authority_unavailable",
                    StringComparison.Ordinal);
                if (cloudTakeoverNotVisible &&
                    !freshAuthorityAttempted &&
                    refreshFencedAuthorityAsync is not null)
                {
                    freshAuthorityAttempted = true;
                    // A true refresh result is not enough on its own. The new snapshot must also
                    // pass the same release check used after the loop, and only then does the
                    // method report success without another cycle.
                    if (await refreshFencedAuthorityAsync(timeout.Token)
                            .WaitAsync(timeout.Token)
                            .ConfigureAwait(false))
                    {
                        HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot replacementSnapshot =
                            await readRuntimeSnapshotAsync(timeout.Token)
                                .WaitAsync(timeout.Token)
                                .ConfigureAwait(false);
                        if (IsReleasedToHigherExactBridgeAuthority(
                                oldAuthority,
                                oldSupervisor,
                                replacementSnapshot))
                        {
                            return true;
                        }
                    }

                    // Never run the old pin against a possible successor: the fence
                    // must either still be the pinned one or be released to a
                    // verified higher Bridge authority.
                    HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot fencedReplacementSnapshot =
                        await readRuntimeSnapshotAsync(timeout.Token)
                            .WaitAsync(timeout.Token)
                            .ConfigureAwait(false);
                    // The re-read must still be an exact fenced source. Its pin, with the minimum
                    // revision overwritten by the stored one, must equal the stored pin, and its
                    // fence revision may not fall below that minimum. For example, with a pinned
                    // minimum of 7, a current revision of 6 throws here whatever the other
                    // components are.
                    if (!HybridEdgeBranchReconciliationWorkerAttemptSource.IsExactFencedSource(
                            configuration,
                            fencedReplacementSnapshot.Authority,
                            fencedReplacementSnapshot.Supervisor,
                            out _) ||
                        HybridEdgeBranchReconciliationSourcePin.Create(
                            fencedReplacementSnapshot.Authority,
                            fencedReplacementSnapshot.Supervisor) with
                        {
                            MinimumFenceRevision =
                                sourcePin.MinimumFenceRevision
                        } != sourcePin ||
                        fencedReplacementSnapshot.Supervisor.FenceRevision <
                            sourcePin.MinimumFenceRevision)
                    {
                        throw new InvalidDataException(
                            "Fresh authority recovery neither retained the pinned fence nor released it to a verified higher Bridge authority.");
                    }
                }
                // Transient cloud infrastructure gaps and a single emergency lineage
                // race keep the pinned source and are retried; any other disposition
                // halts startup.
                bool emergencyLineageRaceIsPending = string.Equals(
                    cycle.Disposition,
                    "reconciliation_emergency_lineage_mismatch",
                    StringComparison.Ordinal);
                bool cloudFreezeFailed = string.Equals(
                    cycle.Disposition,
                    "reconciliation_cloud_freeze_failed",
                    StringComparison.Ordinal);
                bool cloudSnapshotTransportUnavailable = string.Equals(
                    cycle.Disposition,
                    "reconciliation_cloud_snapshot_transport_unavailable",
                    StringComparison.Ordinal);
                // Source-unavailable covers two dispositions. It is the only retriable group that
                // re-validates the pin and takes the leader again after the delay.
                bool fencedSourceUnavailable = string.Equals(
                    cycle.Disposition,
                    "reconciliation_fenced_source_unavailable",
                    StringComparison.Ordinal) ||
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_bridge_epoch_unavailable",
                        StringComparison.Ordinal);
                // These six dispositions mean publication or activation is still in progress for
                // the same source. They are retried with the same pin and without re-reading the
                // snapshot.
                bool pendingSameSourcePublicationOrActivation = string.Equals(
                    cycle.Disposition,
                    "reconciliation_receipt_publish_pending",
                    StringComparison.Ordinal) ||
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_receipt_not_yet_current",
                        StringComparison.Ordinal) ||
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_authority_activation_pending",
                        StringComparison.Ordinal) ||
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_authority_activation_unavailable",
                        StringComparison.Ordinal) ||
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_authority_replay_unavailable",
                        StringComparison.Ordinal) ||
                    string.Equals(
                        cycle.Disposition,
                        "reconciliation_local_authority_activation_pending",
                        StringComparison.Ordinal);
                // Fatal unless the disposition belongs to a retriable group, with a lineage
                // mismatch counting as retriable only once. A null or unrecognized disposition
                // sets no flag and therefore throws.
                if (!cloudTakeoverNotVisible && !cloudFreezeFailed &&
                    !cloudSnapshotTransportUnavailable &&
                    !fencedSourceUnavailable &&
                    !pendingSameSourcePublicationOrActivation &&
                    (!emergencyLineageRaceIsPending ||
                        emergencyLineageRaceRetried))
                {
                    throw new InvalidOperationException(
                        $"Startup reconciliation did not complete the exact fenced authority. Disposition={cycle.Disposition}.");
                }
                // Set only after the check above. On the first mismatch the flag is still false,
                // so that cycle passes and the flag becomes true; a mismatch on any later cycle
                // then throws.
                emergencyLineageRaceRetried |= emergencyLineageRaceIsPending;

                // The delay observes the timeout token directly, so it ends early with
                // cancellation when the budget expires.
                await Task.Delay(CloudAuthorityTakeoverRetryDelay, timeout.Token)
                    .ConfigureAwait(false);
                // After the delay, the snapshot must still be the pinned fence at or above its
                // minimum revision, and leadership is taken again, because either may have changed
                // while the source was unavailable.
                if (fencedSourceUnavailable)
                {
                    HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot currentSource =
                        await readRuntimeSnapshotAsync(timeout.Token)
                            .WaitAsync(timeout.Token)
                            .ConfigureAwait(false);
                    if (!HybridEdgeBranchReconciliationWorkerAttemptSource.IsExactFencedSource(
                            configuration,
                            currentSource.Authority,
                            currentSource.Supervisor,
                            out _) ||
                        currentSource.Supervisor.FenceRevision < sourcePin.MinimumFenceRevision ||
                        HybridEdgeBranchReconciliationSourcePin.Create(
                            currentSource.Authority,
                            currentSource.Supervisor) with
                        {
                            MinimumFenceRevision = sourcePin.MinimumFenceRevision
                        } != sourcePin)
                    {
                        throw new InvalidDataException(
                            "The pinned domain-intake fence changed while awaiting its reconciliation successor.");
                    }
                    if (!await acquireManagedLanLeaderForReconciliationAsync(timeout.Token)
                            .WaitAsync(timeout.Token)
                            .ConfigureAwait(false))
                    {
                        throw new InvalidOperationException(
                            "Startup reconciliation could not reacquire an exact current Managed-LAN leader while the durable domain-intake fence remained closed.");
                    }
                }
            }

            // A completed cycle alone does not prove success; a new snapshot must show the
            // release.
            HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot after = await readRuntimeSnapshotAsync(
                    timeout.Token)
                .WaitAsync(timeout.Token)
                .ConfigureAwait(false);
            // A higher enrolled local supervisor epoch is sufficient proof only
            // when combined with a committed revision-bearing authority release.
            if (!IsReleasedToHigherExactBridgeAuthority(oldAuthority, oldSupervisor, after))
            {
                // Reaching this throw means a cycle reported completion while the durable state
                // still lacks a qualifying higher-epoch release.
                throw new InvalidDataException(
                    "Startup reconciliation completed without durably releasing the exact fence to a higher Bridge authority.");
            }
            return true;
        }
        catch (OperationCanceledException exception) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only cancellation caused by the budget, while the caller's token is still live, is
            // rewritten as a TimeoutException, with the original as the inner exception. Caller
            // cancellation, or a cancellation exception raised while neither token is set,
            // propagates as is.
            throw new TimeoutException(
                "Startup reconciliation of the exact domain-intake fence timed out.",
                exception);
        }
    }

    /// <summary>
    /// Runs on the recovered path in place of arming. It reads trusted time before the snapshot,
    /// throws on any mismatch and returns nothing on success.
    /// </summary>
    internal static async Task VerifyRecoveredDomainIntakeLeaseAsync(
        Func<CancellationToken, Task<HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot>> readRuntimeSnapshotAsync,
        Func<CancellationToken, ValueTask<DateTimeOffset>> readTrustedNowAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(readRuntimeSnapshotAsync);
        ArgumentNullException.ThrowIfNull(readTrustedNowAsync);

        DateTimeOffset trustedNowUtc = await readTrustedNowAsync(cancellationToken)
            .ConfigureAwait(false);
        HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot snapshot =
            await readRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // The authority must be the selected writer with no pending or uncertain journal entries.
        // The supervisor must be unfenced, zero in every counter, have no pending snapshot, and
        // match the authority's business, branch, device, epoch and state digest. The lease must
        // exist and match at trusted time; a missing lease makes the ?. yield null, which is not
        // true, so the method throws.
        if (snapshot.Authority is not { BridgeWriterSelected: true } authority ||
            authority.PendingJournalCount != 0 || authority.AckUncertainCount != 0 ||
            snapshot.Supervisor is not { DomainIntakeFenced: false } supervisor ||
            supervisor.PendingSnapshotSha256 is not null || supervisor.PendingJournalCount != 0 ||
            supervisor.AckUncertainCount != 0 || supervisor.OutboxCount != 0 ||
            supervisor.JournalHighWater != 0 || supervisor.BusinessId != authority.BusinessId ||
            supervisor.BranchId != authority.BranchId ||
            supervisor.BridgeDeviceId != authority.BridgeDeviceId ||
            supervisor.AuthorityEpoch != authority.AuthorityEpoch ||
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                supervisor.AuthorityStateDigestSha256, authority.StateDigestSha256) ||
            snapshot.Lease?.Matches(authority, trustedNowUtc) != true)
        {
            throw new InvalidDataException(
                "The recovered Bridge authority has no exact current domain-intake lease guarded by the released supervisor fence.");
        }
    }

    /// <summary>
    /// Compares the stored authority and supervisor with a later snapshot without calling any
    /// delegate, and reports false instead of throwing. The refresh path uses a false result to
    /// fall back to fence re-validation, while the post-loop check turns it into an exception.
    /// </summary>
    private static bool IsReleasedToHigherExactBridgeAuthority(
        HybridEdgeBranchAuthorityStateV1 oldAuthority,
        HybridEdgeBranchAuthoritySupervisorSnapshot oldSupervisor,
        HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot after)
    {
        // The new authority must have the same business, branch and device, a strictly higher
        // epoch and a drained journal. For example, with an old epoch of 4, this step passes only
        // for epoch 5 or above; epoch 4 again returns false.
        if (after.Authority is not { BridgeWriterSelected: true, PendingJournalCount: 0, AckUncertainCount: 0 } authority ||
            authority.BusinessId != oldAuthority.BusinessId || authority.BranchId != oldAuthority.BranchId ||
            authority.BridgeDeviceId != oldAuthority.BridgeDeviceId ||
            authority.AuthorityEpoch <= oldAuthority.AuthorityEpoch)
        {
            return false;
        }
        // The supervisor must be released and drained, bound to the new authority's identity,
        // epoch and digest, and on the same node as before, with a fence revision that never goes
        // backwards. For example, an old revision of 7 accepts 7 or 8 but not 6, and an old
        // revision of 0 always fails.
        return after.Supervisor is { DomainIntakeFenced: false, PendingSnapshotSha256: null,
                   PendingJournalCount: 0, AckUncertainCount: 0, OutboxCount: 0,
                   JournalHighWater: 0 } supervisor &&
               supervisor.BusinessId == authority.BusinessId &&
               supervisor.BranchId == authority.BranchId &&
               supervisor.BridgeDeviceId == authority.BridgeDeviceId &&
               supervisor.AuthorityEpoch == authority.AuthorityEpoch &&
               oldSupervisor.FenceRevision > 0 && supervisor.FenceRevision >= oldSupervisor.FenceRevision &&
               string.Equals(supervisor.NodeId, oldSupervisor.NodeId, StringComparison.Ordinal) &&
               HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                   supervisor.AuthorityStateDigestSha256, authority.StateDigestSha256);
    }
}
