/*
 * Reads and writes the branch-wide hybrid authority state kept in the local SQLite database,
 * judging each operation against one trusted UTC instant taken from the shared Bridge clock. Each
 * read goes through ReadClassifiedCurrentWithTrustedNowAsync and exposes the stored state only
 * when its classification is operational. The supervisor read may also accept a stale
 * classification that a durable Leader continuity proof corrects. Writes from verified shift or
 * register-open authorities parse the canonical envelope, check scope and leader currency, rebuild
 * a state that keeps the larger journal counters, and pass it to TryWriteValidatedStateAsync with
 * an expected current digest. RequireCurrentBridgeWriterFenceAsync turns the current state into a
 * command fence or throws.
 */
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// SQLite checkpoint and supervisor boundary for the neutral branch-wide
/// hybrid authority state.
/// </summary>
internal sealed partial class HybridEdgeBranchAuthorityStore
{
    private readonly LocalNodeDatabaseService _database;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly HybridEdgeBranchAuthoritySourceVerifier _sourceVerifier;
    /// <summary>
    /// Optional collaborators stay null when the caller does not supply them.
    /// </summary>
    private readonly HybridEdgeBundleVerifier? _durableLeaderEnvelopeVerifier;
    private readonly IHybridEdgeOperationAdmissionServerTrustV3? _writerActivationTrust;
    /// <summary>
    /// When this policy reports IsActive, RequireCurrentBridgeWriterFenceAsync skips the
    /// domain-write, lease and fence checks and relies only on BridgeWriterSelected.
    /// </summary>
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust;

    public HybridEdgeBranchAuthorityStore(
        LocalNodeDatabaseService database,
        IHybridEdgeBundleClockHighWater trustedClock,
        HybridEdgeBranchAuthoritySourceVerifier sourceVerifier,
        HybridEdgeBundleVerifier? durableLeaderEnvelopeVerifier = null,
        IHybridEdgeOperationAdmissionServerTrustV3? writerActivationTrust = null,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null)
    {
        _database = database;
        _trustedClock = trustedClock;
        _sourceVerifier = sourceVerifier;
        _durableLeaderEnvelopeVerifier = durableLeaderEnvelopeVerifier;
        _writerActivationTrust = writerActivationTrust;
        _simpleTrust = simpleTrust;
    }

    /// <summary>
    /// Opens its own connection and reads without a transaction, so the result is only a
    /// point-in-time view. It yields null unless the stored state classifies as operational.
    /// </summary>
    internal async Task<HybridEdgeBranchAuthorityStateV1?> ReadCurrentAsync(
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        return await ReadCurrentAsync(connection, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Supervisor/readiness projection only. Domain authority must continue
    /// to use exact operational eligibility elsewhere.
    /// </summary>
    internal async Task<HybridEdgeBranchAuthorityStateV1?> ReadDurablyVerifiedCurrentForSupervisorAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The trusted instant is taken once, before the transaction starts, so every check inside
        // the transaction is judged against the same time.
        var trustedNowUtc = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction takes no lock until the first read, and it keeps the several
        // reads below on one consistent snapshot. The commit ends it without writing anything.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var current = await ReadDurablyVerifiedCurrentForSupervisorWithTrustedNowAsync(
                connection,
                transaction,
                trustedNowUtc,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return current;
        }
        catch
        {
            // CancellationToken.None lets the rollback finish even when the caller's token caused
            // the failure, and the original exception is rethrown afterwards.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Normalize all committed command fence fields under one transaction.
    /// A missing or mismatched authority fails closed.
    /// </summary>
    internal async Task<HybridEdgeBranchAuthorityCommandFence> RequireCurrentBridgeWriterFenceAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        int businessId,
        long? branchId,
        Guid bridgeDeviceId,
        CancellationToken cancellationToken)
    {
        // The transaction is nullable in the signature but required here, so the fence is always
        // read inside the caller's transaction.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // A null branchId is allowed and means a business-wide scope. A value must also fit in int
        // because the stored state keeps an int branch. For example, 3000000000 is rejected here
        // rather than overflowing later.
        if (businessId <= 0
            || branchId is <= 0 or > int.MaxValue
            || bridgeDeviceId == Guid.Empty)
        {
            throw new InvalidDataException("The command branch-authority scope is invalid.");
        }

        var trustedNowUtc = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        var state = await ReadCurrentWithTrustedNowAsync(
            connection,
            transaction,
            trustedNowUtc,
            cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("The current branch authority is unavailable.");
        // The range check above guarantees this checked cast cannot throw.
        int? scopedBranch = branchId is null ? null : checked((int)branchId.Value);
        // The property patterns both require each authority field to be non-null and capture it
        // for the fence. Any null field or any scope mismatch is reported the same way as a wrong
        // writer.
        if (state.BusinessId != businessId
            || state.BranchId != scopedBranch
            || state.BridgeDeviceId != bridgeDeviceId
            || state.AuthorityId is not { } authorityId
            || state.AuthorityDigestSha256 is not { } authorityDigest
            || state.AuthorityExpiresAtUtc is not { } authorityExpiresAtUtc
            || state.ParentAuthorityContractVersion is not { } parentVersion)
        {
            throw new InvalidOperationException("The Bridge is not the current branch writer.");
        }

        // Short-circuit order matters. The two database lookups for the intake lease and the fence
        // run only when simple trust is inactive and the state itself allows domain writes at
        // trustedNowUtc.
        if (!state.BridgeWriterSelected
            || (_simpleTrust?.IsActive != true
                && (!state.CanBridgeAcceptDomainWrites(trustedNowUtc)
                    || !await IsDomainIntakeLeaseCurrentAsync(
                        connection,
                        transaction,
                        state,
                        trustedNowUtc,
                        cancellationToken).ConfigureAwait(false)
                    || await IsDomainIntakeFencedAsync(
                        connection,
                        transaction,
                        state,
                        cancellationToken).ConfigureAwait(false))))
        {
            throw new InvalidOperationException("The Bridge is not the current branch writer.");
        }

        // The fence captures the epoch, both digests, the authority id, its expiry and the parent
        // contract version as they stood inside this transaction.
        return new HybridEdgeBranchAuthorityCommandFence(
            state.AuthorityEpoch,
            authorityDigest,
            state.StateDigestSha256,
            authorityId,
            authorityExpiresAtUtc,
            parentVersion);
    }

    internal async Task<HybridEdgeBranchAuthorityWriteResult> TryWriteFromVerifiedShiftAuthorityAsync(
        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority,
        HybridEdgeWriterIdentityV1 leader,
        int? branchId,
        string? expectedCurrentStateDigestSha256,
        int pendingJournalCount = 0,
        int ackUncertainCount = 0,
        string reason = "bridge_authority_active",
        CancellationToken cancellationToken = default,
        HybridEdgeBranchReconciliationSourcePin? expectedReconciliationSource = null,
        HybridEdgeWriterIdentityV1? expectedReconciliationSuccessorLeader = null)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(leader);
        var trustedNowUtc = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        // The envelope is re-parsed from the verified authority's canonical bytes, so the checks
        // and the new state all rely on one parsed copy.
        var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
            authority.GetCanonicalEnvelopeUtf8());
        // The requested branch must equal the branch carried in the signed payload. For example, a
        // payload for branch 7 cannot be written as a branch 8 or a business-wide state.
        if (envelope.Payload.BranchId != branchId
            || !MatchesShiftScope(authority, envelope, leader, trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_shift_authority_scope_mismatch");
        }

        // The current-leader check is skipped when a reconciliation source or successor leader is
        // supplied. Those expectations are passed on to TryWriteValidatedStateAsync instead.
        if (expectedReconciliationSource is null
            && expectedReconciliationSuccessorLeader is null
            && !_sourceVerifier.IsCurrentVerifiedLeader(leader, trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_bridge_parent_not_current");
        }

        // The current state is read on a separate connection, outside the write. Its digest later
        // becomes the default expected digest, so a change in between makes the write fail its
        // digest comparison.
        var current = (await ReadCurrentForVerifiedBridgeTransitionAsync(
            trustedNowUtc,
            cancellationToken)
            .ConfigureAwait(false)).State;
        // The counters never drop through this path. For example, a caller passing 2 pending
        // journals while 5 are stored produces a state with 5.
        var state = HybridEdgeBranchAuthorityStateV1.FromVerifiedAuthority(
            envelope,
            leader,
            branchId,
            trustedNowUtc,
            pendingJournalCount: Math.Max(
                pendingJournalCount,
                current?.PendingJournalCount ?? 0),
            ackUncertainCount: Math.Max(
                ackUncertainCount,
                current?.AckUncertainCount ?? 0),
            reason: reason);
        // The rebuilt state is checked again against the envelope and leader, and a mismatch
        // returns the state with the rejection for diagnosis.
        if (!state.MatchesVerifiedAuthority(envelope, leader, trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_shift_authority_binding_mismatch",
                state);
        }

        // The canonical JSON buffer is zeroed in the finally block whether the write succeeds, is
        // rejected or throws.
        var sourceEnvelope = envelope.GetCanonicalJsonUtf8();
        try
        {
            // The source binding hashes the "shift" label, the leader and the payload hash.
            // allowBridgeWriter is true only on these verified-authority paths.
            return await TryWriteValidatedStateAsync(
                state,
                leader.NodeId,
                expectedCurrentStateDigestSha256 ?? current?.StateDigestSha256,
                trustedNowUtc,
                "verified_shift_parent_authority_v2",
                ComputeSourceBindingSha256("shift", leader, envelope.PayloadSha256),
                sourceEnvelope,
                allowBridgeWriter: true,
                expectedReconciliationSource,
                expectedReconciliationSuccessorLeader,
                cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sourceEnvelope);
        }
    }

    internal async Task<HybridEdgeBranchAuthorityWriteResult> TryWriteFromVerifiedRegisterOpenAuthorityAsync(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        HybridEdgeWriterIdentityV1 leader,
        int? branchId,
        string? expectedCurrentStateDigestSha256,
        int pendingJournalCount = 0,
        int ackUncertainCount = 0,
        string reason = "bridge_register_open_authority_active",
        CancellationToken cancellationToken = default,
        HybridEdgeBranchReconciliationSourcePin? expectedReconciliationSource = null,
        HybridEdgeWriterIdentityV1? expectedReconciliationSuccessorLeader = null,
        bool preserveExpectedMissingState = false)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(leader);
        var trustedNowUtc = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        var envelope = FullOfflineRegisterOpenAuthorityEnvelopeV1.Parse(
            authority.GetCanonicalEnvelopeUtf8());
        // Unlike the shift path, no separate branchId comparison happens here. Scope is judged
        // only by MatchesRegisterOpenScope.
        if (!MatchesRegisterOpenScope(authority, envelope, leader, trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_register_open_authority_scope_mismatch");
        }
        // The reconciliation exemption from the current-leader check works the same way as on the
        // shift path.
        if (expectedReconciliationSource is null
            && expectedReconciliationSuccessorLeader is null
            && !_sourceVerifier.IsCurrentVerifiedLeader(leader, trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_bridge_parent_not_current");
        }
        var current = (await ReadCurrentForVerifiedBridgeTransitionAsync(
            trustedNowUtc,
            cancellationToken)
            .ConfigureAwait(false)).State;
        var state = HybridEdgeBranchAuthorityStateV1.FromVerifiedAuthority(
            envelope,
            leader,
            branchId,
            trustedNowUtc,
            pendingJournalCount: Math.Max(
                pendingJournalCount,
                current?.PendingJournalCount ?? 0),
            ackUncertainCount: Math.Max(
                ackUncertainCount,
                current?.AckUncertainCount ?? 0),
            reason: reason);
        if (!state.MatchesVerifiedAuthority(envelope, leader, trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_register_open_authority_binding_mismatch",
                state);
        }

        var sourceEnvelope = envelope.GetCanonicalJsonUtf8();
        try
        {
            // With preserveExpectedMissingState set, the caller's expected digest is passed
            // through unchanged even when it is null. Without it, a null expectation is replaced
            // by the stored digest.
            return await TryWriteValidatedStateAsync(
                state,
                leader.NodeId,
                preserveExpectedMissingState
                    ? expectedCurrentStateDigestSha256
                    : expectedCurrentStateDigestSha256 ?? current?.StateDigestSha256,
                trustedNowUtc,
                "verified_register_open_parent_authority_v2",
                ComputeSourceBindingSha256("register-open", leader, envelope.PayloadSha256),
                sourceEnvelope,
                allowBridgeWriter: true,
                expectedReconciliationSource,
                expectedReconciliationSuccessorLeader,
                cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sourceEnvelope);
        }
    }

    /// <summary>
    /// Persist a canonical branch-wide state against the expected current
    /// state digest.
    /// </summary>
    internal async Task<HybridEdgeBranchAuthorityWriteResult> TryWriteCanonicalStateAsync(
        ReadOnlyMemory<byte> canonicalStateUtf8,
        string nodeId,
        string? expectedCurrentStateDigestSha256,
        string sourceKind,
        string sourceBindingSha256,
        CancellationToken cancellationToken = default)
    {
        // The bytes are parsed and validated before the clock is read, so malformed input throws
        // without touching the trusted clock.
        var state = HybridEdgeBranchAuthorityStateCodecV1.ParseAndValidate(canonicalStateUtf8.Span);
        var trustedNowUtc = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        // Canonical writes carry no source envelope or reconciliation pins, and they may not
        // produce a Bridge writer.
        return await TryWriteValidatedStateAsync(
            state,
            nodeId,
            expectedCurrentStateDigestSha256,
            trustedNowUtc,
            sourceKind,
            sourceBindingSha256,
            sourceAuthorityEnvelope: null,
            allowBridgeWriter: false,
            expectedReconciliationSource: null,
            expectedReconciliationSuccessorLeader: null,
            cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// By default this reads the shared clock's cached high-water time. Passing refreshSharedClock
    /// asks the clock to refresh first.
    /// </summary>
    private async ValueTask<DateTimeOffset> GetTrustedNowAsync(
        CancellationToken cancellationToken,
        bool refreshSharedClock = false)
    {
        var trustedNow = refreshSharedClock
            ? await _trustedClock.RefreshTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false)
            : await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // Both a default value and a non-UTC time count as unavailable. For example, a time
        // carrying a +02:00 offset throws even if the instant is correct.
        if (trustedNow == default || trustedNow.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException("The trusted Bridge clock is not available.");
        }

        return trustedNow;
    }

    /// <summary>
    /// This matches the exact message thrown by GetTrustedNowAsync, so rewording that message would
    /// stop it being recognised here.
    /// </summary>
    private static bool IsTrustedClockUnavailable(Exception exception)
    {
        return exception is HybridEdgeBundleClockUnavailableException
            || exception is InvalidOperationException { Message: "The trusted Bridge clock is not available." };
    }

    /// <summary>
    /// This convenience overload reads the trusted time and then defers to the classified read.
    /// </summary>
    private async Task<HybridEdgeBranchAuthorityStateV1?> ReadCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var trustedNowUtc = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        return await ReadCurrentWithTrustedNowAsync(
            connection,
            transaction,
            trustedNowUtc,
            cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only ExactOperational and SameEpochLeaderRenewalReadThrough expose the state. Every stale or
    /// other disposition reads as null, the same as no stored state.
    /// </summary>
    private async Task<HybridEdgeBranchAuthorityStateV1?> ReadCurrentWithTrustedNowAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        var current = await ReadClassifiedCurrentWithTrustedNowAsync(
                connection,
                transaction,
                trustedNowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        return current.Disposition
            is HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational
            or HybridEdgeBranchAuthoritySourceBindingDisposition
                .SameEpochLeaderRenewalReadThrough
            ? current.State
            : null;
    }

    private async Task<HybridEdgeBranchAuthorityStateV1?>
        ReadDurablyVerifiedCurrentForSupervisorWithTrustedNowAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken)
    {
        // Once the source verifier has rejected the current writer evidence, the supervisor sees
        // no authority, and the database is not read.
        if (_sourceVerifier.IsCurrentWriterEvidenceRejected)
        {
            return null;
        }
        var current = await ReadClassifiedCurrentWithTrustedNowAsync(
                connection,
                transaction,
                trustedNowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        var activeBridgeDomainEnvelope = false;
        var activeBridgeParent = current.State;
        // The stored envelope is read only to test whether it exists, and the bytes are zeroed at
        // once.
        if (activeBridgeParent is not null
            && activeBridgeParent.Writer == "Bridge")
        {
            var storedEnvelope = await HybridEdgeWriterAuthorityContinuityStore
                .ReadEnvelopeAsync(
                    connection,
                    transaction,
                    activeBridgeParent.BusinessId,
                    cancellationToken)
                .ConfigureAwait(false);
            activeBridgeDomainEnvelope = storedEnvelope is not null;
            if (storedEnvelope is not null)
            {
                CryptographicOperations.ZeroMemory(storedEnvelope);
            }
        }

        // Without a stored Bridge writer envelope, an operational
        // classification is returned as is.
        if (!activeBridgeDomainEnvelope
            && current.Disposition is
                HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational
                or HybridEdgeBranchAuthoritySourceBindingDisposition
                    .SameEpochLeaderRenewalReadThrough)
        {
            return current.State;
        }

        // Otherwise only a stale classification may be corrected through
        // the durable Leader continuity proof.
        if (current.Disposition
                is not HybridEdgeBranchAuthoritySourceBindingDisposition.StaleOlder
                and not HybridEdgeBranchAuthoritySourceBindingDisposition.StaleOlderBenign
                and not HybridEdgeBranchAuthoritySourceBindingDisposition
                    .StaleCurrentRoundTruncation
                and not HybridEdgeBranchAuthoritySourceBindingDisposition.StaleDivergent
            || current.State is null
            || current.StoredNodeId is null)
        {
            return null;
        }

        var correctedParent = current.State;
        // The proof is checked against the stale state and the node id that stored it.
        // ExactCurrent accepts the state directly, and only ExactCurrentSuccessor goes on to
        // further validation.
        var continuity = await ClassifyDurableLeaderContinuityProofAsync(
                connection,
                transaction,
                correctedParent,
                current.StoredNodeId,
                trustedNowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        if (continuity == DurableLeaderContinuityProofDisposition.ExactCurrent)
        {
            return correctedParent;
        }
        if (continuity != DurableLeaderContinuityProofDisposition.ExactCurrentSuccessor)
        {
            return null;
        }

        // For a successor, the reconciliation source is validated against the supervisor snapshot
        // without any pinned expectation. Any non-null result counts as acceptance of the
        // corrected state.
        var supervisorSnapshot = await ReadSupervisorSnapshotAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        return await ValidateReconciliationSourceAsync(
            connection,
            transaction,
            trustedNowUtc,
            current,
            supervisorSnapshot,
            expected: null,
            expectedSuccessorLeader: null,
            requireCurrentSuccessorLeader: false,
            cancellationToken).ConfigureAwait(false) is not null
            ? correctedParent
            : null;
    }

    /// <summary>
    /// This opens its own connection and reads without a transaction. The result only seeds the
    /// counters and the default expected digest for the verified transition writes.
    /// </summary>
    private async Task<HybridEdgeBranchAuthorityClassifiedCurrent>
        ReadCurrentForVerifiedBridgeTransitionAsync(
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        return await ReadClassifiedCurrentWithTrustedNowAsync(
                connection,
                null,
                trustedNowUtc,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
