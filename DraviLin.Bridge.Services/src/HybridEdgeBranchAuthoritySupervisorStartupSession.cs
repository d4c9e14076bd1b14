/*
 * Drives the startup of a supervisor reached over a named pipe, optionally owning the child
 * process that was launched for it. A caller constructs the session, awaits
 * ArmAndVerifyLivenessAsync, may call CommitIndependent, and always disposes it. The arm step
 * repeats attested exchanges until the peer reports an exact match and Armed readiness, then runs
 * one more liveness probe. Dispose kills the child unless it was committed, so a failed startup
 * leaves no orphan process.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeBranchAuthoritySupervisorStartupSession : IDisposable
{
    private readonly string _pipeName;
    private readonly HybridEdgeBranchAuthoritySupervisorProtocolAttestation _attestation;
    /// <summary>
    /// Null means there is no child to check or clean up; Dispose swaps it to null, so its cleanup
    /// runs at most once.
    /// </summary>
    private IHybridEdgeBranchAuthoritySupervisorChildProcess? _launchedProcess;
    /// <summary>
    /// Read only by Dispose, where true skips the kill.
    /// </summary>
    private bool _committedIndependent;

    internal HybridEdgeBranchAuthoritySupervisorStartupStats Stats { get; init; } =
        HybridEdgeBranchAuthoritySupervisorStartupStats.None;

    internal HybridEdgeBranchAuthoritySupervisorStartupSession(
        string pipeName,
        IHybridEdgeBranchAuthoritySupervisorChildProcess? launchedProcess,
        HybridEdgeBranchAuthoritySupervisorProtocolAttestation? attestation = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        _launchedProcess = launchedProcess;
        // When no attestation is passed, the current protocol attestation is used for every
        // exchange in this session.
        _attestation = attestation ??
            HybridEdgeBranchAuthoritySupervisorProcess.CreateCurrentProtocolAttestation();
    }

    /// <summary>
    /// Any failure throws InvalidOperationException; the caller should still dispose the session so
    /// that an uncommitted child is killed.
    /// </summary>
    internal async Task ArmAndVerifyLivenessAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfLaunchedProcessExited();
        // The first exchange sends 50, while the retry loop and the final probe send 49.
        var session = await HybridEdgeBranchAuthoritySupervisorProcess
            .ExchangeAttestedAsync(
                _pipeName,
                (byte)50,
                _attestation,
                HybridEdgeBranchAuthoritySupervisorProcess.HandshakeTimeout,
                cancellationToken)
            .ConfigureAwait(false);
        // Inspecting is accepted here because the loop below waits for it to become Armed; any
        // other readiness, or an inexact disposition, fails at once.
        if (session.Disposition != HybridEdgeBranchAuthoritySupervisorPeerDisposition.Exact ||
            session.Readiness is not (
                HybridEdgeBranchAuthoritySupervisorReadiness.Inspecting or
                HybridEdgeBranchAuthoritySupervisorReadiness.Armed))
        {
            throw new InvalidOperationException("The independent authority supervisor could not be armed.");
        }
        if (session.Readiness != HybridEdgeBranchAuthoritySupervisorReadiness.Armed)
        {
            // Wait, bounded by the arm timeout, for the supervisor to finish
            // its first mirror inspection.
            var waitStartTimestamp = Stopwatch.GetTimestamp();
            // The loop runs only while the peer is Inspecting. Because elapsed time is checked
            // after each exchange, the total wait can exceed ArmTimeout by up to one delay plus
            // one handshake.
            do
            {
                await Task.Delay(
                        HybridEdgeBranchAuthoritySupervisorProcess.ProbeRetryDelay,
                        cancellationToken)
                    .ConfigureAwait(false);
                session = await HybridEdgeBranchAuthoritySupervisorProcess
                    .ExchangeAttestedAsync(
                        _pipeName,
                        (byte)49,
                        _attestation,
                        HybridEdgeBranchAuthoritySupervisorProcess.HandshakeTimeout,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A peer that changes identity or readiness state mid-wait aborts startup instead
                // of being waited on further.
                if (session.Disposition != HybridEdgeBranchAuthoritySupervisorPeerDisposition.Exact ||
                    session.Readiness is not (
                        HybridEdgeBranchAuthoritySupervisorReadiness.Inspecting or
                        HybridEdgeBranchAuthoritySupervisorReadiness.Armed))
                {
                    throw new InvalidOperationException(
                        "The independent authority supervisor lost its exact startup attestation.");
                }
            }
            while (session.Readiness != HybridEdgeBranchAuthoritySupervisorReadiness.Armed &&
                Stopwatch.GetElapsedTime(waitStartTimestamp) < HybridEdgeBranchAuthoritySupervisorProcess.ArmTimeout);

            // Reached when ArmTimeout elapsed while the peer was still Inspecting.
            if (session.Readiness != HybridEdgeBranchAuthoritySupervisorReadiness.Armed)
            {
                throw new InvalidOperationException(
                    "The independent authority supervisor did not complete its first mirror inspection.");
            }
        }

        // A separate exchange after Armed was seen, so a supervisor that was Armed but stops
        // answering, or falls back to Inspecting, fails here.
        var probe = await HybridEdgeBranchAuthoritySupervisorProcess
            .ExchangeAttestedAsync(
                _pipeName,
                (byte)49,
                _attestation,
                HybridEdgeBranchAuthoritySupervisorProcess.HandshakeTimeout,
                cancellationToken)
            .ConfigureAwait(false);
        if (probe.Disposition != HybridEdgeBranchAuthoritySupervisorPeerDisposition.Exact ||
            probe.Readiness != HybridEdgeBranchAuthoritySupervisorReadiness.Armed)
        {
            throw new InvalidOperationException(
                "The independent authority supervisor failed its liveness probe.");
        }

        // Checked again because the child may have exited while the exchanges were running.
        ThrowIfLaunchedProcessExited();
    }

    internal void CommitIndependent()
    {
        // Marks the launched supervisor as independent so that Dispose leaves it running.
        _committedIndependent = true;
    }

    public void Dispose()
    {
        // Interlocked.Exchange hands the process to exactly one Dispose call; later calls see null
        // and return.
        var launched = Interlocked.Exchange(ref _launchedProcess, null);
        if (launched is null)
        {
            return;
        }

        try
        {
            // An exited or unreadable process is not killed; a live one gets up to five seconds to
            // exit after Kill.
            if (!_committedIndependent && !SafeHasExited(launched))
            {
                launched.Kill();
                launched.WaitForExit(TimeSpan.FromSeconds(5));
            }
        }
        catch (InvalidOperationException)
        {
            // Best-effort startup cleanup.
        }
        catch (Win32Exception)
        {
            // Best-effort startup cleanup.
        }
        catch (NotSupportedException)
        {
            // Best-effort startup cleanup.
        }
        finally
        {
            // The handle is released in every case, including a committed child that keeps
            // running.
            launched.Dispose();
        }
    }

    private void ThrowIfLaunchedProcessExited()
    {
        // With no launched process, only the pipe exchanges decide success.
        if (_launchedProcess is not null && SafeHasExited(_launchedProcess))
        {
            throw new InvalidOperationException(
                "The independent authority supervisor exited during startup.");
        }
    }

    /// <summary>
    /// Any failure to read HasExited counts as exited, which fails startup in
    /// ThrowIfLaunchedProcessExited and skips Kill in Dispose.
    /// </summary>
    private static bool SafeHasExited(IHybridEdgeBranchAuthoritySupervisorChildProcess process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Win32Exception)
        {
            return true;
        }
        catch (NotSupportedException)
        {
            return true;
        }
    }
}
