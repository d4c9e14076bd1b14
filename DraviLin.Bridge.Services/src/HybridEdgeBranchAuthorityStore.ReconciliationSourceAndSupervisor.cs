/*
 * Validates that the stored branch authority, the singleton supervisor fence row and a freshly
 * recaptured pending-work snapshot all agree before yielding a reconciliation source pin. It also
 * reads and conditionally releases that fence row, counts the work that must drain before a
 * renewal, and picks the time from which domain intake counts as stopped. The shared state is the
 * row with singleton_id = 1 in hybrid_edge_branch_authority_supervisor_v1, read by
 * ReadSupervisorSnapshotAsync and used by validation, fence matching and release. Methods that
 * take a connection and transaction run their reads and the conditional UPDATE inside the caller's
 * transaction, so they all see one view and share its commit or rollback.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal sealed partial class HybridEdgeBranchAuthorityStore
    {
        /// <summary>
        /// Every failed gate returns null rather than throwing, so the caller gets either a fully
        /// checked snapshot or nothing. The gates run in order: disposition, agreement between
        /// authority and supervisor row, a recapture of pending work, the optional expected pin,
        /// and the optional successor leader. Only after all of them is the pin built.
        /// </summary>
        private async Task<HybridEdgeBranchReconciliationSourceSnapshot> ValidateReconciliationSourceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            DateTimeOffset trustedNowUtc,
            HybridEdgeBranchAuthorityClassifiedCurrent classified,
            HybridEdgeBranchAuthoritySupervisorSnapshot supervisor,
            HybridEdgeBranchReconciliationSourcePin expected,
            HybridEdgeWriterIdentityV1 expectedSuccessorLeader,
            bool requireCurrentSuccessorLeader,
            CancellationToken cancellationToken)
        {
            // Four dispositions pass, and Poisoned and Unverifiable are among them. Any other
            // disposition returns null before anything is read.
            var disposition = classified.Disposition;
            if (disposition != HybridEdgeBranchAuthoritySourceBindingDisposition.Poisoned &&
                disposition != HybridEdgeBranchAuthoritySourceBindingDisposition.Unverifiable &&
                disposition != HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational &&
                disposition != HybridEdgeBranchAuthoritySourceBindingDisposition.ExactNonOperational)
            {
                return null;
            }

            var authority = classified.State;
            // The bridge writer must be selected, and nothing may be pending in either the
            // authority or the fence row. The fence must be set, with a positive revision and a
            // UTC timestamp that is not later than trustedNowUtc. Business, branch, device, epoch
            // and node must match, and the state digests must compare equal in fixed time. For
            // example, a FencedAtUtc of 12:00+02:00 fails the offset check even though it is the
            // same instant as 10:00Z.
            if (authority == null ||
                !authority.BridgeWriterSelected ||
                authority.PendingJournalCount != 0 ||
                authority.AckUncertainCount != 0 ||
                !authority.BridgeDeviceId.HasValue ||
                classified.StoredNodeId == null ||
                supervisor == null ||
                !supervisor.DomainIntakeFenced ||
                !supervisor.FencedAtUtc.HasValue ||
                supervisor.PendingSnapshotSha256 == null ||
                supervisor.PendingJournalCount != 0 ||
                supervisor.AckUncertainCount != 0 ||
                supervisor.OutboxCount != 0 ||
                supervisor.BusinessId != authority.BusinessId ||
                supervisor.BranchId != authority.BranchId ||
                supervisor.BridgeDeviceId != authority.BridgeDeviceId!.Value ||
                supervisor.AuthorityEpoch != authority.AuthorityEpoch ||
                supervisor.FenceRevision <= 0 ||
                supervisor.FencedAtUtc.Value.Offset != TimeSpan.Zero ||
                supervisor.FencedAtUtc.Value > trustedNowUtc ||
                !string.Equals(supervisor.NodeId, classified.StoredNodeId, StringComparison.Ordinal) ||
                !FixedTimeEqualsSha256(
                    supervisor.AuthorityStateDigestSha256,
                    authority.StateDigestSha256) ||
                !IsLowerSha256(supervisor.PendingSnapshotSha256))
            {
                return null;
            }

            // Recapturing inside the same transaction ties the hash stored when the fence was
            // taken to the tables as they are now. A journal row added since then changes the high
            // water or the hash and yields null.
            var recaptured = await CapturePendingSnapshotAsync(
                connection,
                transaction,
                authority,
                cancellationToken)
                .ConfigureAwait(false);
            if (recaptured.PendingJournalCount != 0 ||
                recaptured.AckUncertainCount != 0 ||
                recaptured.OutboxCount != 0 ||
                recaptured.JournalHighWater != supervisor.JournalHighWater ||
                !FixedTimeEqualsSha256(
                    recaptured.PendingSnapshotSha256,
                    supervisor.PendingSnapshotSha256))
            {
                return null;
            }

            // The expected pin is optional. When given, it must repeat the caller's earlier view
            // exactly, except that the fence revision may have grown. For example, a
            // MinimumFenceRevision of 3 accepts supervisor revisions 3 or 5 but rejects 2, and a
            // minimum of 0 or less always fails.
            if (expected != null &&
                (expected.BusinessId != authority.BusinessId ||
                 expected.BranchId != authority.BranchId ||
                 expected.BridgeDeviceId != authority.BridgeDeviceId!.Value ||
                 expected.SourceAuthorityEpoch != authority.AuthorityEpoch ||
                 expected.MinimumFenceRevision <= 0 ||
                 supervisor.FenceRevision < expected.MinimumFenceRevision ||
                 expected.JournalHighWater != recaptured.JournalHighWater ||
                 !string.Equals(
                     expected.NodeId,
                     classified.StoredNodeId,
                     StringComparison.Ordinal) ||
                 !FixedTimeEqualsSha256(
                     expected.SourceStateDigestSha256,
                     authority.StateDigestSha256) ||
                 !FixedTimeEqualsSha256(
                     expected.PendingSnapshotSha256,
                     recaptured.PendingSnapshotSha256)))
            {
                return null;
            }

            if (requireCurrentSuccessorLeader)
            {
                HybridEdgeWriterIdentityV1 successor;
                // The resolved leader's fencing epoch must be strictly greater than the authority
                // epoch, so authority epoch 7 needs a successor at epoch 8 or higher. When an
                // expected leader is given, all six identity fields must match. The projection
                // runs only if _durableLeaderEnvelopeVerifier is set, and it runs inside the
                // caller's transaction.
                if (!_sourceVerifier.TryResolveExactCurrentSuccessorLeader(
                        authority,
                        classified.StoredNodeId,
                        trustedNowUtc,
                        out successor) ||
                    successor == null ||
                    successor.FencingEpoch <= authority.AuthorityEpoch ||
                    (expectedSuccessorLeader != null &&
                     !HasExactLeaderBinding(successor, expectedSuccessorLeader)) ||
                    _durableLeaderEnvelopeVerifier == null ||
                    !await ProjectWriterSuccessorAsync(
                            connection,
                            transaction,
                            successor,
                            trustedNowUtc,
                            cancellationToken)
                        .ConfigureAwait(false))
                {
                    return null;
                }
            }

            // The pin combines the authority's identity and digest, the supervisor's fence
            // revision, and the recaptured snapshot hash and high water. These are the fields a
            // later call checks when the pin is passed back as expected.
            var binding = new HybridEdgeBranchReconciliationSourcePin(
                authority.BusinessId,
                authority.BranchId,
                authority.BridgeDeviceId.Value,
                classified.StoredNodeId,
                authority.AuthorityEpoch,
                authority.StateDigestSha256,
                supervisor.FenceRevision,
                recaptured.PendingSnapshotSha256,
                recaptured.JournalHighWater);
            return new HybridEdgeBranchReconciliationSourceSnapshot(
                authority,
                supervisor,
                binding);
        }

        /// <summary>
        /// Accepts exactly 64 characters drawn from 0-9 and a-f, so an uppercase hex digest is
        /// rejected. The value must not be null, because Length is read first.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            return value.Length == 64 &&
                   value.All(character =>
                       (character >= '0' && character <= '9') ||
                       (character >= 'a' && character <= 'f'));
        }

        /// <summary>
        /// All six fields must be equal, including issue and expiry times. A lease renewed at the
        /// same epoch with a new expiry therefore does not match. DateTimeOffset equality compares
        /// instants, so a differing offset alone does not break a match.
        /// </summary>
        private static bool HasExactLeaderBinding(
            HybridEdgeWriterIdentityV1 left,
            HybridEdgeWriterIdentityV1 right)
        {
            return left.BusinessId == right.BusinessId &&
                   string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal) &&
                   left.BridgeDeviceId == right.BridgeDeviceId &&
                   left.FencingEpoch == right.FencingEpoch &&
                   left.IssuedAtUtc == right.IssuedAtUtc &&
                   left.ExpiresAtUtc == right.ExpiresAtUtc;
        }

        /// <summary>
        /// A candidate whose Writer is not exactly "Bridge" (ordinal, so case-sensitive) passes
        /// without verification. A Bridge-written candidate passes only when the verifier
        /// classifies it ExactOperational, so ExactNonOperational and every other result give
        /// false.
        /// </summary>
        private bool CandidateHasExactOperationalBinding(
            HybridEdgeBranchAuthorityStateV1 candidate,
            string nodeId,
            string sourceKind,
            string sourceBindingSha256,
            byte[] sourceAuthorityEnvelope,
            DateTimeOffset trustedNowUtc)
        {
            if (!string.Equals(
                    candidate.Writer,
                    "Bridge",
                    StringComparison.Ordinal))
            {
                return true;
            }

            return _sourceVerifier.ClassifyExactVerifiedBinding(
                       candidate,
                       nodeId,
                       sourceKind,
                       sourceBindingSha256,
                       sourceAuthorityEnvelope,
                       trustedNowUtc) ==
                   HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational;
        }

        /// <summary>
        /// Cheap field checks run first. The envelope is then parsed according to sourceKind, the
        /// source binding hash is recomputed from the successor and the envelope's payload hash,
        /// and the candidate must also match the verified envelope. A sourceKind other than the two
        /// recognised values returns false.
        /// </summary>
        private static bool CandidateMatchesPinnedSuccessorLeader(
            HybridEdgeBranchAuthorityStateV1 candidate,
            string nodeId,
            string sourceKind,
            string sourceBindingSha256,
            byte[] sourceAuthorityEnvelope,
            HybridEdgeWriterIdentityV1 successor,
            DateTimeOffset trustedNowUtc)
        {
            // Unlike the successor check in ValidateReconciliationSourceAsync, the candidate's
            // epoch must equal the successor's fencing epoch exactly, not merely exceed the prior
            // authority epoch.
            if (!string.Equals(
                    candidate.Writer,
                    "Bridge",
                    StringComparison.Ordinal) ||
                sourceBindingSha256 == null ||
                sourceAuthorityEnvelope == null ||
                sourceAuthorityEnvelope.Length == 0 ||
                candidate.BusinessId != successor.BusinessId ||
                candidate.BridgeDeviceId != successor.BridgeDeviceId ||
                candidate.AuthorityEpoch != successor.FencingEpoch ||
                !string.Equals(nodeId, successor.NodeId, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                if (string.Equals(
                        sourceKind,
                        "verified_shift_parent_authority_v2",
                        StringComparison.Ordinal))
                {
                    var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
                        sourceAuthorityEnvelope);
                    // The recomputed hash is compared in fixed time against the stored binding.
                    // The "shift" label is passed in here, while register-open envelopes pass a
                    // different label.
                    return FixedTimeEqualsSha256(
                               ComputeSourceBindingSha256(
                                   "shift",
                                   successor,
                                   envelope.PayloadSha256),
                               sourceBindingSha256) &&
                           candidate.MatchesVerifiedAuthority(
                               envelope,
                               successor,
                               trustedNowUtc);
                }
                if (string.Equals(
                        sourceKind,
                        "verified_register_open_parent_authority_v2",
                        StringComparison.Ordinal))
                {
                    var envelope = FullOfflineRegisterOpenAuthorityEnvelopeV1.Parse(
                        sourceAuthorityEnvelope);
                    return FixedTimeEqualsSha256(
                               ComputeSourceBindingSha256(
                                   "register-open",
                                   successor,
                                   envelope.PayloadSha256),
                               sourceBindingSha256) &&
                           candidate.MatchesVerifiedAuthority(
                               envelope,
                               successor,
                               trustedNowUtc);
                }
            }
            catch (Exception exception) when (
                exception is ArgumentException or
                InvalidDataException or
                InvalidOperationException or
                FormatException or
                OverflowException or
                CryptographicException)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Trusted time is read without refreshing the shared clock, and the current authority is
        /// read in the caller's transaction. The permit must be current at that time, the bridge
        /// must accept domain writes, and business, device, epoch, authority id and digest must all
        /// match. The current authority must also carry no branch id.
        /// </summary>
        internal async Task<bool> IsRegisterOpenPermitCurrentAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            FullOfflineRegisterOpenPermitV2 permit,
            CancellationToken cancellationToken)
        {
            var trustedNow = await GetTrustedNowAsync(
                cancellationToken,
                refreshSharedClock: false)
                .ConfigureAwait(false);
            var current = await ReadCurrentWithTrustedNowAsync(
                connection,
                transaction,
                trustedNow,
                cancellationToken)
                .ConfigureAwait(false);
            return current != null &&
                   permit.IsCurrentFor(permit.Scope, trustedNow) &&
                   current.CanBridgeAcceptDomainWrites(trustedNow) &&
                   current.BusinessId == permit.Scope.BusinessId &&
                   current.BranchId == null &&
                   current.BridgeDeviceId == permit.Scope.CloudBridgeDeviceId &&
                   current.AuthorityEpoch == permit.BranchAuthorityEpoch &&
                   current.AuthorityId == permit.BranchAuthorityId &&
                   current.AuthorityDigestSha256 == permit.BranchAuthorityDigestSha256;
        }

        /// <summary>
        /// Opens its own connection and transaction, so the classified state and every count come
        /// from one consistent view. It commits on success, and on any failure it rolls back and
        /// rethrows.
        /// </summary>
        internal async Task<HybridEdgeBranchAuthorityRenewalDrainSnapshotV1>
            ReadRenewalDrainSnapshotAsync(
                int businessId,
                CancellationToken cancellationToken = default)
        {
            // Business ids must be positive. Zero or a negative id throws before any database
            // access.
            if (businessId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(businessId));
            }

            using var connection = await _database.OpenConnectionAsync(
                cancellationToken)
                .ConfigureAwait(false);
            using var transaction = connection.BeginTransaction();

            try
            {
                var trustedNowUtc = await GetTrustedNowAsync(
                    cancellationToken,
                    refreshSharedClock: false)
                    .ConfigureAwait(false);
                var classified = await ReadClassifiedCurrentWithTrustedNowAsync(
                    connection,
                    transaction,
                    trustedNowUtc,
                    cancellationToken)
                    .ConfigureAwait(false);
                var current = classified.State;
                // A null current state is allowed and still produces counts. A stored authority
                // for a different business throws instead, and the catch block rolls back.
                if (current != null && current.BusinessId != businessId)
                {
                    throw new InvalidDataException(
                        "The branch-authority renewal drain scope is invalid.");
                }

                // Dispatching and quarantined rows count as pending alongside pending rows. Rows
                // in ack_uncertain are counted separately below.
                var v2JournalPending = await CountIfTableExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_journal",
                    "business_id = $businessId " +
                    "AND transport_state IN ('pending','dispatching','quarantined')",
                    businessId,
                    cancellationToken)
                    .ConfigureAwait(false);
                var v2JournalAckUncertain = await CountIfTableExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_journal",
                    "business_id = $businessId AND transport_state = 'ack_uncertain'",
                    businessId,
                    cancellationToken)
                    .ConfigureAwait(false);
                // Failed and conflict outbox rows are counted together with pending and
                // in-progress ones, so they also block a drain.
                var outbox = await CountIfTableExistsAsync(
                    connection,
                    transaction,
                    "sync_outbox",
                    "business_id = $businessId " +
                    "AND status IN ('pending','in_progress','failed','conflict')",
                    businessId,
                    cancellationToken)
                    .ConfigureAwait(false);
                // The checked sum throws OverflowException instead of wrapping, for example on
                // int.MaxValue + 1. The catch block then rolls the transaction back.
                var nonCurrentV2Bindings = await CountNonCurrentV2AuthorityBindingsAsync(
                    connection,
                    transaction,
                    businessId,
                    current,
                    checked(v2JournalPending + v2JournalAckUncertain),
                    cancellationToken)
                    .ConfigureAwait(false);

                // The snapshot is built before the commit. If the commit throws, the catch block
                // rolls back and no snapshot is returned.
                var snapshot = new HybridEdgeBranchAuthorityRenewalDrainSnapshotV1(
                    current,
                    classified.Disposition,
                    v2JournalPending,
                    v2JournalAckUncertain,
                    outbox,
                    nonCurrentV2Bindings);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return snapshot;
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when the caller's token is
                // already cancelled.
                await transaction.RollbackAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Counts live v2 journal rows that are not fenced to the current authority. With no live
        /// rows the answer is 0 without a query.
        /// </summary>
        private static async Task<int> CountNonCurrentV2AuthorityBindingsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            HybridEdgeBranchAuthorityStateV1 current,
            int liveV2Count,
            CancellationToken cancellationToken)
        {
            if (liveV2Count == 0)
            {
                return 0;
            }
            // Without a usable current authority (no device id, no digest, or an empty Guid), or
            // if either table is absent, every live row is treated as unbound. For example, 4 live
            // rows with no fence table returns 4.
            if (current?.BridgeDeviceId is not { } bridgeDeviceId ||
                current.AuthorityDigestSha256 is not { } authorityDigest ||
                bridgeDeviceId == Guid.Empty ||
                !await TableExistsAsync(
                        connection,
                        transaction,
                        "hybrid_edge_command_v2_journal",
                        cancellationToken)
                    .ConfigureAwait(false) ||
                !await TableExistsAsync(
                        connection,
                        transaction,
                        "hybrid_edge_command_v2_branch_authority_fence",
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                return liveV2Count;
            }

            var command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;
                // The LEFT JOIN makes a journal row with no matching fence produce a NULL
                // operation_id, so it is counted. Rows fenced under another epoch or digest are
                // counted too. IS lets a NULL branch_id match a NULL fenced_branch_id. Rows whose
                // source_kind is 'local-current' are never counted.
                command.CommandText = @"SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal AS journal
LEFT JOIN hybrid_edge_command_v2_branch_authority_fence AS fence
  ON fence.operation_id = journal.operation_id
 AND fence.fenced_business_id = journal.business_id
 AND fence.fenced_branch_id IS journal.branch_id
 AND fence.fenced_bridge_device_id = $bridgeDeviceId
WHERE journal.business_id = $businessId
  AND journal.source_kind <> 'local-current'
  AND journal.transport_state IN (
      'pending', 'dispatching', 'quarantined', 'ack_uncertain')
  AND (
      fence.operation_id IS NULL OR
      fence.authority_epoch != $authorityEpoch OR
      fence.authority_digest_sha256 != $authorityDigest);";
                command.Parameters.AddWithValue("$businessId", businessId);
                // The "D" format writes the hyphenated lowercase text that
                // ReadSupervisorSnapshotAsync also parses with "D".
                command.Parameters.AddWithValue(
                    "$bridgeDeviceId",
                    bridgeDeviceId.ToString("D"));
                command.Parameters.AddWithValue(
                    "$authorityEpoch",
                    current.AuthorityEpoch);
                command.Parameters.AddWithValue("$authorityDigest", authorityDigest);
                var value = await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false);
                // COUNT(*) arrives as a 64-bit value. Convert.ToInt32 throws if it does not fit in
                // an int.
                return Convert.ToInt32(
                    value,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                await command.DisposeAsync();
            }
        }

        /// <summary>
        /// This overload opens its own connection and reads the supervisor row outside any
        /// transaction.
        /// </summary>
        internal async Task<HybridEdgeBranchAuthoritySupervisorSnapshot> ReadSupervisorSnapshotAsync(
            CancellationToken cancellationToken = default)
        {
            using var connection = await _database.OpenConnectionAsync(
                cancellationToken)
                .ConfigureAwait(false);
            return await ReadSupervisorSnapshotAsync(
                    connection,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Rolls back before building the Denied result, and uses CancellationToken.None so the
        /// rollback still runs after cancellation.
        /// </summary>
        private static async Task<HybridEdgeBranchAuthorityFenceResult> RollbackDeniedAsync(
            SqliteTransaction transaction,
            string disposition)
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            return HybridEdgeBranchAuthorityFenceResult.Denied(disposition);
        }

        /// <summary>
        /// Chooses the instant from which domain intake counts as stopped, or null when no boundary
        /// can be chosen. With no previous fence, the lease-unavailable time is used. Otherwise the
        /// earlier-recorded stop is kept or moved forward, subject to the checks below.
        /// </summary>
        internal static DateTimeOffset? ResolveDomainIntakeStopBoundary(
            HybridEdgeBranchAuthoritySupervisorSnapshot previous,
            HybridEdgeBranchAuthorityStateV1 current,
            string storedNodeId,
            bool livePendingDrained,
            long liveJournalHighWater,
            DateTimeOffset leaseUnavailableSinceUtc,
            DateTimeOffset trustedNowUtc)
        {
            // Both inputs must carry a zero offset, and the lease cannot have become unavailable
            // after trustedNowUtc. A 10:00+01:00 input therefore returns null.
            if (leaseUnavailableSinceUtc.Offset != TimeSpan.Zero ||
                trustedNowUtc.Offset != TimeSpan.Zero ||
                leaseUnavailableSinceUtc > trustedNowUtc)
            {
                return null;
            }
            if (previous == null || !previous.DomainIntakeFenced)
            {
                return leaseUnavailableSinceUtc;
            }
            // A fence that claims to be set but lacks a valid UTC timestamp at or before now
            // yields null instead of falling back to the lease time.
            if (!previous.FencedAtUtc.HasValue ||
                previous.FencedAtUtc.Value.Offset != TimeSpan.Zero ||
                previous.FencedAtUtc.Value > trustedNowUtc)
            {
                return null;
            }
            var previousStop = previous.FencedAtUtc.Value;
            // A stop recorded at or after the lease loss is kept. For example, a previous stop at
            // 10:05 with the lease unavailable since 10:00 returns 10:05.
            if (previousStop >= leaseUnavailableSinceUtc)
            {
                return previousStop;
            }
            // The previous stop is earlier than the point the lease became unavailable. It is
            // moved forward to trustedNowUtc only when the old fence still describes this same
            // branch, device, node and epoch, the live pending work is drained, and the journal
            // has not moved backwards. The authority state digest must also be unchanged since the
            // fence was taken. If any of these fails, null is returned and no boundary is chosen.
            return livePendingDrained &&
                   previous.BusinessId == current.BusinessId &&
                   previous.BranchId == current.BranchId &&
                   previous.BridgeDeviceId == current.BridgeDeviceId &&
                   previous.AuthorityEpoch == current.AuthorityEpoch &&
                   previous.FenceRevision > 0 &&
                   previous.PendingSnapshotSha256 is { } pendingSnapshotSha256 &&
                   IsLowerSha256(pendingSnapshotSha256) &&
                   IsLowerSha256(previous.AuthorityStateDigestSha256) &&
                   string.Equals(
                       previous.NodeId,
                       storedNodeId,
                       StringComparison.Ordinal) &&
                   previous.JournalHighWater >= 0 &&
                   liveJournalHighWater >= previous.JournalHighWater &&
                   FixedTimeEqualsSha256(
                       previous.AuthorityStateDigestSha256,
                       current.StateDigestSha256)
                ? trustedNowUtc
                : null;
        }

        /// <summary>
        /// Reads the singleton row inside the caller's transaction and applies
        /// MatchesDomainIntakeFence to it.
        /// </summary>
        private static async Task<bool> IsDomainIntakeFencedAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeBranchAuthorityStateV1 state,
            CancellationToken cancellationToken)
        {
            var snapshot = await ReadSupervisorSnapshotAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            return MatchesDomainIntakeFence(snapshot, state);
        }

        /// <summary>
        /// Only the fenced flag, business, branch, device and epoch are compared. Node id, revision
        /// and digests play no part. A fence taken at epoch 5 does not match a state at epoch 6,
        /// and a state without a device id never matches.
        /// </summary>
        internal static bool MatchesDomainIntakeFence(
            HybridEdgeBranchAuthoritySupervisorSnapshot snapshot,
            HybridEdgeBranchAuthorityStateV1 state)
        {
            return snapshot != null &&
                   snapshot.DomainIntakeFenced &&
                   snapshot.BusinessId == state.BusinessId &&
                   snapshot.BranchId == state.BranchId &&
                   state.BridgeDeviceId.HasValue &&
                   snapshot.BridgeDeviceId == state.BridgeDeviceId.Value &&
                   snapshot.AuthorityEpoch == state.AuthorityEpoch;
        }

        /// <summary>
        /// Releases the fence only when the candidate takes over the same business, branch, device
        /// and node at a higher epoch with no pending work. Any unmet precondition returns silently
        /// without writing. A conditional UPDATE that does not touch exactly one row throws.
        /// </summary>
        private static async Task TryReleaseSupervisorFenceForNewAuthorityAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeBranchAuthorityStateV1 candidate,
            CancellationToken cancellationToken)
        {
            if (!candidate.BridgeWriterSelected || candidate.PendingJournalCount != 0 ||
                candidate.AckUncertainCount != 0)
            {
                return;
            }
            var previous = await ReadSupervisorSnapshotAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The candidate epoch must be strictly greater than the fenced one. Previous epoch 4
            // is released by candidate 5, but not by another candidate at 4.
            if (previous == null ||
                !previous.DomainIntakeFenced ||
                previous.BusinessId != candidate.BusinessId ||
                previous.BranchId != candidate.BranchId ||
                previous.BridgeDeviceId != candidate.BridgeDeviceId ||
                candidate.AuthorityEpoch <= previous.AuthorityEpoch ||
                !string.Equals(
                    previous.NodeId,
                    await ReadCurrentNodeIdAsync(
                            connection,
                            transaction,
                            cancellationToken)
                        .ConfigureAwait(false),
                    StringComparison.Ordinal))
            {
                return;
            }

            // Pending work is recaptured for the candidate. The journal high water must not have
            // fallen below what the fence recorded.
            var pending = await CapturePendingSnapshotAsync(
                    connection,
                    transaction,
                    candidate,
                    cancellationToken)
                .ConfigureAwait(false);
            if (pending.PendingJournalCount != 0 ||
                pending.AckUncertainCount != 0 ||
                pending.OutboxCount != 0 ||
                pending.JournalHighWater < previous.JournalHighWater)
            {
                return;
            }

            var command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;
                // The WHERE clause repeats the flag, epoch and digest that were just read, so a
                // row changed since then matches nothing and the count check throws. The SET
                // adopts the candidate's epoch and digest and zeroes the counts, the high water
                // and the snapshot hash. Business, branch, node, device, fence revision and
                // fenced_at_utc are left as they were. The timestamp comes from the candidate's
                // ChangedAtUtc.
                command.CommandText = @"UPDATE hybrid_edge_branch_authority_supervisor_v1
SET domain_intake_fenced = 0,
    authority_epoch = $authorityEpoch,
    authority_state_digest_sha256 = $stateDigest,
    pending_snapshot_sha256 = NULL,
    pending_journal_count = 0,
    ack_uncertain_count = 0,
    outbox_count = 0,
    journal_high_water = 0,
    updated_at_utc = $updatedAtUtc
WHERE singleton_id = 1
  AND domain_intake_fenced = 1
  AND authority_epoch = $previousAuthorityEpoch
  AND authority_state_digest_sha256 = $previousStateDigest;";
                command.Parameters.AddWithValue(
                    "$authorityEpoch",
                    candidate.AuthorityEpoch);
                command.Parameters.AddWithValue(
                    "$stateDigest",
                    candidate.StateDigestSha256);
                command.Parameters.AddWithValue(
                    "$updatedAtUtc",
                    FormatUtc(candidate.ChangedAtUtc));
                command.Parameters.AddWithValue(
                    "$previousAuthorityEpoch",
                    previous.AuthorityEpoch);
                command.Parameters.AddWithValue(
                    "$previousStateDigest",
                    previous.AuthorityStateDigestSha256);
                if (await command.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The reconciled domain-intake fence was not released exactly once.");
                }
            }
            finally
            {
                await command.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns null when the singleton row is absent. Only branch_id, fenced_at_utc and
        /// pending_snapshot_sha256 may be NULL; every other column is read directly. The flag
        /// counts as fenced only when it equals 1. The device id must be in "D" form, and the fence
        /// time must be in round-trip "O" form or parsing throws.
        /// </summary>
        private static async Task<HybridEdgeBranchAuthoritySupervisorSnapshot> ReadSupervisorSnapshotAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
        {
            var command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;
                command.CommandText = @"SELECT domain_intake_fenced, business_id, branch_id, node_id,
       bridge_device_id, authority_epoch,
       authority_state_digest_sha256, fence_revision,
       fenced_at_utc, pending_snapshot_sha256,
       pending_journal_count, ack_uncertain_count, outbox_count,
       journal_high_water
FROM hybrid_edge_branch_authority_supervisor_v1
WHERE singleton_id = 1;";
                await using var reader = await command.ExecuteReaderAsync(
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!await reader.ReadAsync(cancellationToken)
                        .ConfigureAwait(false))
                {
                    return null;
                }

                var snapshot = new HybridEdgeBranchAuthoritySupervisorSnapshot(
                    reader.GetInt64(0) == 1,
                    reader.GetInt32(1),
                    reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    reader.GetString(3),
                    Guid.ParseExact(reader.GetString(4), "D"),
                    reader.GetInt64(5),
                    reader.GetString(6),
                    reader.GetInt64(7),
                    reader.IsDBNull(8)
                        ? null
                        : DateTimeOffset.ParseExact(
                            reader.GetString(8),
                            "O",
                            CultureInfo.InvariantCulture),
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.GetInt32(10),
                    reader.GetInt32(11),
                    reader.GetInt32(12),
                    reader.GetInt64(13));
                // A second row under singleton_id = 1 throws instead of letting the first row win.
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidDataException(
                        "The branch-authority supervisor state is ambiguous.");
                }
                return snapshot;
            }
            finally
            {
                await command.DisposeAsync();
            }
        }
    }
}
