/*
 * Keeps a set of offline capability leases for one identity in an encrypted file, with one active
 * lease and any retained older leases sorted by fencing epoch. Each public method checks its
 * arguments, reads trusted time, and derives the file paths from a SHA-256 digest of the identity.
 * It then runs its work under a process-wide semaphore for that state path and an exclusive lock
 * file. The work first deletes any leftover pending file and decrypts the current state; a retired
 * version-four file is deleted and counts as absent. Writes go through a pending file that is read
 * back, swapped in by replace or move, and read back again. IO, crypto, JSON and argument failures
 * surface as the unavailable exception.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeOfflineCapabilityLeaseStateStoreV2
{
    /// <summary>
    /// Upper bound on the leases kept in one state set. It also bounds requests: cleanup accepts at
    /// most 32 retained ids, and a retention save accepts at most 31 unresolved ids because of the
    /// &gt;= check.
    /// </summary>
    internal const int DefaultMaximumRetainedLeaseCount = 32;

    /// <summary>
    /// Every file name is this prefix, then the 64 lowercase hex characters of the 32-byte identity
    /// digest, then one of the suffixes below. The state, pending, backup and lock files for one
    /// identity therefore share a base name.
    /// </summary>
    private const string StateFilePrefix =
        "hybrid-edge-offline-capability-lease.v2.";
    private const string StateFileSuffix = ".bin";
    /// <summary>
    /// The pending file holds a new ciphertext until it is verified and swapped in. A pending file
    /// left over from an interrupted write is deleted, never promoted.
    /// </summary>
    private const string PendingSuffix = ".pending";
    /// <summary>
    /// File.Replace moves the previous state here during a commit. The backup is deleted once a
    /// later read or write succeeds.
    /// </summary>
    private const string BackupSuffix = ".backup";
    /// <summary>
    /// Opened with FileShare.None to exclude other processes. Its contents are never written.
    /// </summary>
    private const string LockSuffix = ".lock";
    /// <summary>
    /// Domain strings go first in the hashed payload, so the same identity gives a different digest
    /// for the file name than for the encryption entropy.
    /// </summary>
    private const string IdentityDomain =
        "DraviLin.HybridEdge.OfflineCapabilityLeaseState.File.v2";
    private const string ProtectionDomain =
        "DraviLin.HybridEdge.OfflineCapabilityLeaseState.v2";
    /// <summary>
    /// Payloads of this version are recognised and deleted on read, and then treated as missing
    /// state. Any version other than 4 or 5 makes the file unreadable.
    /// </summary>
    private const int RetiredPayloadVersion = 4;
    private const int PayloadVersion = 5;
    /// <summary>
    /// Limits checked on both sides of encryption. The serialized JSON may not exceed 512 KiB, and
    /// the file on disk may not exceed 1 MiB.
    /// </summary>
    private const int MaximumPlaintextLength = 512 * 1024;
    private const int MaximumCiphertextLength = 1024 * 1024;
    /// <summary>
    /// The lock open is tried up to 100 times with 25 ms between tries, so about 99 × 25 ms ≈ 2.5 s
    /// of waiting before it gives up.
    /// </summary>
    private const int MaximumLockAttempts = 100;

    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// Emits no byte order mark and throws on strings that cannot be encoded instead of
    /// substituting characters. The failure is an ArgumentException subtype, which IsStateFailure
    /// maps to unavailable.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    /// <summary>
    /// Property names are camelCase and must match case exactly. JSON members unknown to the
    /// envelope records fail with JsonException, so a file written with extra fields does not
    /// decode.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };
    /// <summary>
    /// One semaphore per state path, shared by every instance in the process and keyed
    /// case-insensitively. This class only adds entries and never removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PathGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Held as a full path with no trailing separator, the form ResolveConfinedPath compares
    /// against.
    /// </summary>
    private readonly string _storageDirectory;
    /// <summary>
    /// The source of the only time used for not-before and activity checks.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;

    /// <summary>
    /// Returns a lease only when its id and epoch match, its parent principal lease matches, its
    /// token hash matches under fixed-time comparison, and its not-before time has passed. Unlike
    /// the load methods, it does not check IsActiveAt. A mismatch on any of these returns null; it
    /// does not throw.
    /// </summary>
    internal async Task<HybridEdgeOfflineCapabilityLeaseStateV2?> FindExactAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 expectedIdentity,
        Guid leaseId,
        long fencingEpoch,
        string tokenSha256,
        Guid expectedParentPrincipalLeaseId,
        CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            expectedIdentity);
        // Rejects empty ids, epochs below 1 and token hashes that IsLowercaseSha256 rejects before
        // any file access.
        if (leaseId == Guid.Empty || fencingEpoch <= 0 ||
            expectedParentPrincipalLeaseId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(
                tokenSha256))
        {
            throw new ArgumentException(
                "The historical V2 offline capability lease reference is invalid.");
        }
        // Trusted time is read before the gate is taken, so a clock failure never holds the lock.
        var trustedNow = await GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        var context = ResolveContext(expectedIdentity);
        return await ExecuteExclusiveAsync(context, async () =>
        {
            // Dropping a stale pending file first keeps a later write's pending-exists check from
            // failing.
            DiscardPending(context.PendingPath);
            var current = await ReadStateIfPresentAsync(
                context.StatePath,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false);
            // The state file has just decoded, so a backup from an earlier replace is no longer
            // needed.
            DeleteBackup(context.BackupPath);
            // SingleOrDefault throws InvalidOperationException if two leases share this id and
            // epoch. ExecuteExclusiveAsync turns that into the unavailable exception.
            var lease = current is null
                ? null
                : current.Leases.SingleOrDefault(candidate =>
                    candidate.LeaseId == leaseId &&
                    candidate.FencingEpoch == fencingEpoch);
            return lease is not null &&
                   lease.ParentPrincipalLeaseId == expectedParentPrincipalLeaseId &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                       lease.TokenSha256,
                       tokenSha256) &&
                   lease.NotBeforeUtc <= trustedNow
                ? lease
                : null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prunes the stored set to the active lease plus the listed ids. It returns how many leases
    /// were removed and how many remain. Missing state or any listed id not present in the file
    /// makes it unavailable; such ids are not skipped.
    /// </summary>
    internal async Task<HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2>
        CleanupAsync(
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 expectedIdentity,
            IReadOnlySet<Guid> retainedLeaseIds,
            CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            expectedIdentity);
        ArgumentNullException.ThrowIfNull(retainedLeaseIds);
        // An empty set is allowed and keeps only the active lease.
        if (retainedLeaseIds.Count > DefaultMaximumRetainedLeaseCount ||
            retainedLeaseIds.Any(leaseId => leaseId == Guid.Empty))
        {
            throw new ArgumentException(
                "The retained V2 offline capability lease references are invalid.",
                nameof(retainedLeaseIds));
        }
        // The value is discarded. The call only makes cleanup fail when trusted time is
        // unavailable or not strict UTC.
        await GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var context = ResolveContext(expectedIdentity);
        return await ExecuteExclusiveAsync(context, async () =>
        {
            DiscardPending(context.PendingPath);
            var current = await ReadStateIfPresentAsync(
                context.StatePath,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false) ??
                throw Unavailable();
            var knownLeaseIds = current.Leases.Select(lease => lease.LeaseId)
                .ToHashSet();
            // An id the caller wants kept but which the file does not hold is a state conflict, so
            // the call fails.
            if (!retainedLeaseIds.All(knownLeaseIds.Contains))
            {
                throw Unavailable();
            }
            // Example: leases at epochs 1, 2 and 3 with epoch 3 active, and retainedLeaseIds
            // holding only the epoch-1 id. The result keeps epochs 1 and 3 and removedCount is 1.
            var retained = current.Leases
                .Where(lease => lease.LeaseId == current.ActiveLeaseId ||
                                retainedLeaseIds.Contains(lease.LeaseId))
                .OrderBy(lease => lease.FencingEpoch)
                .ToImmutableArray();
            var removedCount = current.Leases.Length - retained.Length;
            // When nothing is removed, no file is written and only the backup is cleared.
            if (removedCount > 0)
            {
                // The active id and epoch carry over unchanged; only the lease list shrinks.
                var cleaned = HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
                    current.ActiveLeaseId,
                    current.ActiveFencingEpoch,
                    retained);
                HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateSet(
                    cleaned,
                    expectedIdentity,
                    DefaultMaximumRetainedLeaseCount);
                await PersistAsync(
                    context,
                    cleaned,
                    expectedIdentity,
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                DeleteBackup(context.BackupPath);
            }
            return new HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2(
                removedCount,
                retained.Length);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prunes the stored set to the active lease plus the unresolved ids, then adds the renewed
    /// lease as the new active one. The lease must match the identity and be active at trusted time
    /// before the lock is taken.
    /// </summary>
    internal async Task SaveRenewedAsActiveWithRetentionAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 expectedIdentity,
        IReadOnlySet<Guid> unresolvedLeaseIds,
        CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            expectedIdentity);
        ArgumentNullException.ThrowIfNull(unresolvedLeaseIds);
        // Unresolved ids are capped at 31, one below the set limit.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                lease,
                expectedIdentity) ||
            unresolvedLeaseIds.Count >= DefaultMaximumRetainedLeaseCount ||
            unresolvedLeaseIds.Any(leaseId => leaseId == Guid.Empty))
        {
            throw new ArgumentException(
                "The V2 offline capability lease retention request is invalid.");
        }
        var trustedNow = await GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                lease,
                trustedNow))
        {
            throw new ArgumentException(
                "The renewed V2 offline capability lease is not active.",
                nameof(lease));
        }

        var context = ResolveContext(expectedIdentity);
        await ExecuteExclusiveAsync(context, async () =>
        {
            DiscardPending(context.PendingPath);
            var current = await ReadStateIfPresentAsync(
                context.StatePath,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false);
            // With no stored state there is nothing to retain. A non-empty unresolved set
            // therefore cannot be honoured and fails.
            if (current is null)
            {
                if (unresolvedLeaseIds.Count != 0)
                {
                    throw UnavailableAt("missing_state_with_unresolved_command");
                }
                // Writes a fresh set holding only the renewed lease, which becomes active.
                await PersistAsync(
                    context,
                    CreateRenewedStateSet(null, lease, expectedIdentity),
                    expectedIdentity,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            var knownLeaseIds = current.Leases.Select(candidate =>
                candidate.LeaseId).ToHashSet();
            // Every unresolved id must already be stored; otherwise renewing would lose it.
            if (!unresolvedLeaseIds.All(knownLeaseIds.Contains))
            {
                throw UnavailableAt("unresolved_lease_not_retained");
            }
            // Leases that are neither active nor unresolved are dropped here. The set is re-sorted
            // by epoch, which StateSetsEqual relies on.
            var retained = current.Leases
                .Where(candidate =>
                    candidate.LeaseId == current.ActiveLeaseId ||
                    unresolvedLeaseIds.Contains(candidate.LeaseId))
                .OrderBy(candidate => candidate.FencingEpoch)
                .ToImmutableArray();
            // The renewal rules run against the pruned set. If the same lease is already stored,
            // the pruned set comes back unchanged and PersistAsync still rewrites it.
            var desired = CreateRenewedStateSet(
                HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
                    current.ActiveLeaseId,
                    current.ActiveFencingEpoch,
                    retained),
                lease,
                expectedIdentity);
            await PersistAsync(
                context,
                desired,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the set that results from storing lease as active. With no current set, it makes a
    /// one-lease set. If the lease id is already present, it requires an identical lease and
    /// returns current itself. Otherwise it appends the lease under the monotonic-generation rules
    /// below.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateSetV2 CreateRenewedStateSet(
        HybridEdgeOfflineCapabilityLeaseStateSetV2? current,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        if (current is null)
        {
            var initial = HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
                lease.LeaseId,
                lease.FencingEpoch,
                [lease]);
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateSet(
                initial,
                identity,
                DefaultMaximumRetainedLeaseCount);
            return initial;
        }

        // SingleOrDefault throws if the id appears twice, which ends as unavailable.
        var existing = current.Leases.SingleOrDefault(candidate =>
            candidate.LeaseId == lease.LeaseId);
        if (existing is not null)
        {
            if (!LeaseStatesEqual(existing, lease))
            {
                throw UnavailableAt("same_lease_id_different_state");
            }
            // The same reference is returned so SaveAsActiveAsync can skip the write by reference
            // comparison.
            return current;
        }
        // Single throws if no lease matches the recorded active id and epoch.
        var currentActive = current.Leases.Single(candidate =>
            candidate.LeaseId == current.ActiveLeaseId &&
            candidate.FencingEpoch == current.ActiveFencingEpoch);
        // Example: the active lease has epoch 7 and five leases are stored. A renewal at epoch 8
        // with an issue time no earlier than the active one is accepted. Epoch 7, any stored
        // epoch, or a sixth lease when 32 are already stored is rejected.
        if (lease.FencingEpoch <= current.ActiveFencingEpoch ||
            lease.IssuedAtUtc < currentActive.IssuedAtUtc ||
            current.Leases.Any(candidate => candidate.FencingEpoch == lease.FencingEpoch) ||
            current.Leases.Length >= DefaultMaximumRetainedLeaseCount)
        {
            throw UnavailableAt("renewal_generation_not_monotonic_or_full");
        }
        // ImmutableArray.Add returns a new array, so current is left as it was. The new lease
        // becomes active and the list is re-sorted by epoch.
        var desired = HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
            lease.LeaseId,
            lease.FencingEpoch,
            current.Leases.Add(lease).OrderBy(candidate => candidate.FencingEpoch));
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateSet(
            desired,
            identity,
            DefaultMaximumRetainedLeaseCount);
        return desired;
    }

    /// <summary>
    /// Compares the sets position by position, so two sets holding the same leases in a different
    /// order are unequal. Callers compare sets that are both epoch-sorted.
    /// </summary>
    private static bool StateSetsEqual(
        HybridEdgeOfflineCapabilityLeaseStateSetV2 left,
        HybridEdgeOfflineCapabilityLeaseStateSetV2 right)
    {
        if (left.ActiveLeaseId != right.ActiveLeaseId ||
            left.ActiveFencingEpoch != right.ActiveFencingEpoch ||
            left.Leases.Length != right.Leases.Length)
        {
            return false;
        }
        for (var i = 0; i < left.Leases.Length; i++)
        {
            if (!LeaseStatesEqual(left.Leases[i], right.Leases[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// ImmutableArray equality compares the underlying array reference, not its items. Permissions
    /// are therefore compared item by item in order, and then both records are compared with that
    /// field emptied so record equality covers the remaining members.
    /// </summary>
    private static bool LeaseStatesEqual(
        HybridEdgeOfflineCapabilityLeaseStateV2 left,
        HybridEdgeOfflineCapabilityLeaseStateV2 right) =>
        left.RequiredUserPermissions.AsSpan()
            .SequenceEqual(right.RequiredUserPermissions.AsSpan()) &&
        left with { RequiredUserPermissions = ImmutableArray<string>.Empty } ==
        right with { RequiredUserPermissions = ImmutableArray<string>.Empty };

    /// <summary>
    /// GetFullPath and the trailing-separator trim make "C:\data\" and "C:\data" the same stored
    /// value. That keeps ResolveConfinedPath's directory comparison consistent.
    /// </summary>
    internal HybridEdgeOfflineCapabilityLeaseStateStoreV2(
        string storageDirectory,
        IHybridEdgeBundleClockHighWater trustedClock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        _storageDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(storageDirectory));
    }

    /// <summary>
    /// Stores lease as the active one and keeps every existing lease, subject to
    /// CreateRenewedStateSet's rules. Re-saving an identical lease writes nothing.
    /// </summary>
    internal async Task SaveAsActiveAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 expectedIdentity,
        CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            expectedIdentity);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                lease,
                expectedIdentity))
        {
            throw new ArgumentException(
                "The V2 offline capability lease does not match its trusted identity.",
                nameof(lease));
        }
        var trustedNow = await GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                lease,
                trustedNow))
        {
            throw new ArgumentException(
                "The V2 offline capability lease is not active at trusted time.",
                nameof(lease));
        }

        var context = ResolveContext(expectedIdentity);
        await ExecuteExclusiveAsync(context, async () =>
        {
            DiscardPending(context.PendingPath);
            var current = await ReadStateIfPresentAsync(
                context.StatePath,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false);
            var desired = CreateRenewedStateSet(current, lease, expectedIdentity);
            // CreateRenewedStateSet returned the stored set itself, so the file already holds this
            // lease. Only the backup is cleared.
            if (ReferenceEquals(current, desired))
            {
                DeleteBackup(context.BackupPath);
                return;
            }
            await PersistAsync(
                context,
                desired,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the active lease only when it is active at trusted time and belongs to the expected
    /// parent principal lease. Belonging means either the stored parent id matches, or
    /// currentPrincipal carries that parent id and passes the continuity check against the stored
    /// lease. The trusted time is returned as well, so callers can use the same instant.
    /// </summary>
    internal async Task<(
        HybridEdgeOfflineCapabilityLeaseStateV2? Lease,
        DateTimeOffset TrustedNowUtc)>
        LoadActiveWithTrustedNowAsync(
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 expectedIdentity,
            Guid expectedParentPrincipalLeaseId,
            CancellationToken cancellationToken,
            HybridEdgePrincipalLeaseLocator? currentPrincipal = null)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            expectedIdentity);
        if (expectedParentPrincipalLeaseId == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedParentPrincipalLeaseId));
        }
        var trustedNow = await GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        var context = ResolveContext(expectedIdentity);
        var result = await ExecuteExclusiveAsync(context, async () =>
        {
            DiscardPending(context.PendingPath);
            var stateSet = await ReadStateIfPresentAsync(
                context.StatePath,
                expectedIdentity,
                cancellationToken).ConfigureAwait(false);
            DeleteBackup(context.BackupPath);
            // Missing state is a normal result here; it is not an error.
            if (stateSet is null)
            {
                return null;
            }
            // Single throws if the recorded active lease is missing, which ends as unavailable.
            var active = stateSet.Leases.Single(candidate =>
                candidate.LeaseId == stateSet.ActiveLeaseId &&
                candidate.FencingEpoch == stateSet.ActiveFencingEpoch);
            return (active.ParentPrincipalLeaseId ==
                        expectedParentPrincipalLeaseId ||
                    (currentPrincipal is not null &&
                     currentPrincipal.ParentPrincipalLeaseId ==
                         expectedParentPrincipalLeaseId &&
                     HybridEdgeOfflineCapabilityPrincipalContinuity.Matches(
                         active,
                         currentPrincipal))) &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2
                       .IsActiveAt(active, trustedNow)
                ? active
                : null;
        }, cancellationToken).ConfigureAwait(false);
        return (result, trustedNow);
    }

    /// <summary>
    /// Passes no current principal, so only a direct parent id match can return a lease.
    /// </summary>
    internal async Task<HybridEdgeOfflineCapabilityLeaseStateV2?> LoadActiveAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 expectedIdentity,
        Guid expectedParentPrincipalLeaseId,
        CancellationToken cancellationToken)
    {
        var result = await LoadActiveWithTrustedNowAsync(
            expectedIdentity,
            expectedParentPrincipalLeaseId,
            cancellationToken).ConfigureAwait(false);
        return result.Lease;
    }

    /// <summary>
    /// Derives the path from the identity alone. It touches no file and takes no lock.
    /// </summary>
    internal string GetStatePath(HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity) =>
        ResolveContext(identity).StatePath;

    /// <summary>
    /// Paths and identity stay out of logs and debugger text.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineCapabilityLeaseStateStoreV2)} {{ " +
        "Storage = [REDACTED], Identity = [REDACTED] }";

    /// <summary>
    /// Writes stateSet so that the state file either keeps its old contents or holds the new,
    /// verified ciphertext. Callers must hold the gate and lock file and must already have called
    /// DiscardPending.
    /// </summary>
    private async Task PersistAsync(
        FileContext context,
        HybridEdgeOfflineCapabilityLeaseStateSetV2 stateSet,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        CancellationToken cancellationToken)
    {
        // A pending file appearing here means something else wrote one after DiscardPending, so
        // the write stops.
        if (File.Exists(context.PendingPath))
        {
            throw UnavailableAt("pending_file_exists");
        }
        // Encryption binds to the final state path, not the pending path, so the ciphertext still
        // decrypts after the rename.
        var ciphertext = Protect(stateSet, identity, context.StatePath);
        var committed = false;
        try
        {
            await WritePendingAsync(
                context.PendingPath,
                ciphertext,
                cancellationToken).ConfigureAwait(false);
            // Reads the pending file with the state path's entropy. This proves the bytes on disk
            // decrypt back to exactly the intended set before anything replaces the live file.
            var pendingSet = await ReadProtectedAsync(
                context.PendingPath,
                identity,
                cancellationToken,
                protectionPath: context.StatePath).ConfigureAwait(false);
            if (!StateSetsEqual(pendingSet, stateSet))
            {
                throw UnavailableAt("pending_readback_mismatch");
            }
            // The last point where cancellation can stop the write. After the swap, the readback
            // uses CancellationToken.None so a committed file is always checked.
            cancellationToken.ThrowIfCancellationRequested();
            // File.Replace swaps the files and moves the old state to the backup path; a first
            // write simply renames the pending file.
            if (File.Exists(context.StatePath))
            {
                EnsureRegularFile(context.StatePath, requireNonEmpty: true);
                File.Replace(context.PendingPath, context.StatePath, context.BackupPath,
                    ignoreMetadataErrors: false);
            }
            else
            {
                File.Move(context.PendingPath, context.StatePath);
            }
            // From here the pending file is gone, so the finally block must not try to delete it.
            // A failed readback after this point leaves the new state and the backup on disk.
            committed = true;
            var committedSet = await ReadProtectedAsync(
                context.StatePath,
                identity,
                CancellationToken.None).ConfigureAwait(false);
            if (!StateSetsEqual(committedSet, stateSet))
            {
                throw UnavailableAt("committed_readback_mismatch");
            }
            DeleteBackup(context.BackupPath);
        }
        finally
        {
            // The ciphertext buffer is wiped whether or not the commit succeeded.
            CryptographicOperations.ZeroMemory(ciphertext);
            if (!committed)
            {
                // Removes a pending file from a failed attempt; errors from the cleanup itself are
                // swallowed.
                TryDeletePending(context.PendingPath);
            }
        }
    }

    /// <summary>
    /// Serialises work per state path in two layers: the in-process semaphore first, then the lock
    /// file for other processes. Cancellation and unavailable exceptions pass through unchanged,
    /// failures that IsStateFailure recognises are wrapped as unavailable, and any other exception
    /// propagates as it is.
    /// </summary>
    private async Task<T> ExecuteExclusiveAsync<T>(
        FileContext context,
        Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Every store instance in the process shares the same gate for a given path.
        var gate = PathGates.GetOrAdd(context.StatePath, _ => new(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creating the directory inside the gate keeps the reparse-point check on the same
            // path the lock is created in.
            EnsureStorageDirectory();
            // The lock stream is disposed when the try block exits, before the finally block
            // releases the semaphore.
            await using var fileLock = await AcquireLockAsync(
                context.LockPath,
                cancellationToken).ConfigureAwait(false);
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2)
        {
            throw;
        }
        catch (Exception exception) when (IsStateFailure(exception))
        {
            throw Unavailable(exception);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Adapts actions without a result to the generic overload; the dummy true is discarded.
    /// </summary>
    private Task ExecuteExclusiveAsync(
        FileContext context,
        Func<Task> action,
        CancellationToken cancellationToken) =>
        ExecuteExclusiveAsync<bool>(
            context,
            async () =>
            {
                await action().ConfigureAwait(false);
                return true;
            },
            cancellationToken);

    /// <summary>
    /// A missing file returns null. A decodable version-five file returns its set. A version-four
    /// file is deleted and returns null, and any other unreadable file is an error.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseStateSetV2?>
        ReadStateIfPresentAsync(
            string path,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return await ReadProtectedAsync(path, identity, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (KnownRetiredPayloadVersionException)
        {
            // A retired version four payload is removed and treated as absent.
            EnsureRegularFile(path, requireNonEmpty: true);
            File.Delete(path);
            // If the retired file survives deletion, the call fails instead of reporting the state
            // as absent.
            if (File.Exists(path))
            {
                throw Unavailable();
            }
            return null;
        }
    }

    /// <summary>
    /// Decrypts and validates one file. protectionPath lets the pending file be checked against the
    /// entropy of the state path it will become.
    /// </summary>
    private static async Task<HybridEdgeOfflineCapabilityLeaseStateSetV2>
        ReadProtectedAsync(
            string path,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            CancellationToken cancellationToken,
            string? protectionPath = null)
    {
        EnsureRegularFile(path, requireNonEmpty: true);
        byte[]? ciphertext = null;
        try
        {
            await using var stream = new FileStream(
                path,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read,
                    BufferSize = 4096,
                    Options = FileOptions.Asynchronous |
                              FileOptions.SequentialScan
                });
            // Rejects empty files and files over 1 MiB before allocating a buffer for them.
            if (stream.Length <= 0 || stream.Length > MaximumCiphertextLength)
            {
                throw Unavailable();
            }
            // The length has already been bounded to 1 MiB, so the checked cast cannot overflow
            // here.
            ciphertext = new byte[checked((int)stream.Length)];
            await stream.ReadExactlyAsync(ciphertext, cancellationToken)
                .ConfigureAwait(false);
            if (!TryUnprotect(
                    ciphertext,
                    identity,
                    protectionPath ?? path,
                    out var stateSet))
            {
                // Decrypt, size, JSON, version and validation failures all end in this single
                // unavailable stage.
                throw UnavailableAt("protected_state_unreadable");
            }
            // TryUnprotect sets stateSet whenever it returns true.
            return stateSet!;
        }
        finally
        {
            if (ciphertext is not null)
            {
                CryptographicOperations.ZeroMemory(ciphertext);
            }
        }
    }

    /// <summary>
    /// Validates the set, serializes it as a version-five envelope, and encrypts it with entropy
    /// derived from the identity and the normalized path. The plaintext and entropy buffers are
    /// wiped on every exit.
    /// </summary>
    private static byte[] Protect(
        HybridEdgeOfflineCapabilityLeaseStateSetV2 stateSet,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        string path)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateSet(
            stateSet,
            identity,
            DefaultMaximumRetainedLeaseCount);
        byte[]? plaintext = null;
        byte[]? entropy = null;
        try
        {
            plaintext = JsonSerializer.SerializeToUtf8Bytes(
                PersistedStateSetEnvelope.FromStateSet(stateSet),
                SerializerOptions);
            if (plaintext.Length <= 0 || plaintext.Length > MaximumPlaintextLength)
            {
                throw new ArgumentException("The protected V2 offline capability payload is invalid.",
                    nameof(stateSet));
            }
            entropy = CreateEntropy(identity, NormalizePath(path));
            // The entropy ties the ciphertext to this identity and path, so a file copied to
            // another identity's name does not decrypt.
            var ciphertext = BridgeSecretProtection.Current.Protect(plaintext, entropy);
            // The ciphertext must also fit ReadProtectedAsync's 1 MiB read limit.
            if (ciphertext.Length <= 0 || ciphertext.Length > MaximumCiphertextLength)
            {
                CryptographicOperations.ZeroMemory(ciphertext);
                throw Unavailable();
            }
            return ciphertext;
        }
        finally
        {
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
            if (entropy is not null)
            {
                CryptographicOperations.ZeroMemory(entropy);
            }
        }
    }

    /// <summary>
    /// Returns false for anything that does not decode to a valid version-five set for this
    /// identity. KnownRetiredPayloadVersionException is not matched by IsStateFailure, so it
    /// escapes the catch and reaches ReadStateIfPresentAsync.
    /// </summary>
    private static bool TryUnprotect(
        byte[] ciphertext,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        string path,
        out HybridEdgeOfflineCapabilityLeaseStateSetV2? stateSet)
    {
        stateSet = null;
        byte[]? plaintext = null;
        byte[]? entropy = null;
        try
        {
            // Validation runs before decryption, so an invalid identity yields false instead of a
            // decrypt attempt.
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
            entropy = CreateEntropy(identity, NormalizePath(path));
            plaintext = HybridEdgeProtectedReadCache.Unprotect(
                ciphertext,
                entropy);
            if (plaintext.Length <= 0 || plaintext.Length > MaximumPlaintextLength)
            {
                return false;
            }
            // A JSON literal null deserializes to null, and the null Version then fails the
            // version check below.
            var envelope = JsonSerializer.Deserialize<PersistedStateSetEnvelope>(
                plaintext,
                SerializerOptions);
            if (envelope?.Version == RetiredPayloadVersion)
            {
                throw new KnownRetiredPayloadVersionException();
            }
            if (envelope?.Version != PayloadVersion)
            {
                return false;
            }
            // The decoded set is validated against the expected identity before it is returned.
            var decoded = envelope.ToStateSet();
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateSet(
                decoded,
                identity,
                DefaultMaximumRetainedLeaseCount);
            stateSet = decoded;
            return true;
        }
        catch (Exception exception) when (IsStateFailure(exception))
        {
            stateSet = null;
            return false;
        }
        finally
        {
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
            if (entropy is not null)
            {
                CryptographicOperations.ZeroMemory(entropy);
            }
        }
    }

    /// <summary>
    /// Time that is not strict UTC is treated as an unavailable clock, not as an argument error.
    /// </summary>
    private async Task<DateTimeOffset> GetTrustedUtcNowAsync(
        CancellationToken cancellationToken)
    {
        var trustedNow = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNow))
        {
            throw Unavailable();
        }
        return trustedNow;
    }

    /// <summary>
    /// The 32-byte digest becomes the 64-character hex base name for all four files; the digest
    /// buffer is wiped afterwards.
    /// </summary>
    private FileContext ResolveContext(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        var digest = CreateIdentityDigest(identity);
        try
        {
            var baseName = StateFilePrefix + Convert.ToHexStringLower(digest);
            return new FileContext(
                ResolveConfinedPath(baseName + StateFileSuffix),
                ResolveConfinedPath(baseName + PendingSuffix),
                ResolveConfinedPath(baseName + BackupSuffix),
                ResolveConfinedPath(baseName + LockSuffix));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    /// <summary>
    /// Rejects any combined path whose parent is not exactly the storage directory, so a file name
    /// cannot move a path out of that directory.
    /// </summary>
    private string ResolveConfinedPath(string fileName)
    {
        var path = Path.GetFullPath(Path.Combine(_storageDirectory, fileName));
        if (!string.Equals(
                Path.GetDirectoryName(path),
                _storageDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            throw Unavailable();
        }
        return path;
    }

    /// <summary>
    /// The file name digest leaves out the path, so it depends only on the identity.
    /// </summary>
    private static byte[] CreateIdentityDigest(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity) =>
        CreateBoundPayload(identity, normalizedPath: null, IdentityDomain);

    /// <summary>
    /// Entropy includes the normalized state path, so the same identity under another directory
    /// produces different entropy.
    /// </summary>
    private static byte[] CreateEntropy(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        string normalizedPath) =>
        CreateBoundPayload(identity, normalizedPath, ProtectionDomain);

    /// <summary>
    /// Builds a fixed-order binary encoding and hashes it with SHA-256 into 32 bytes. Strings are
    /// written length-first, so adjacent fields cannot run together. Changing any field or its
    /// order changes every file name and entropy, and existing files are then neither found nor
    /// decryptable.
    /// </summary>
    private static byte[] CreateBoundPayload(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        string? normalizedPath,
        string domain)
    {
        using var buffer = new MemoryStream();
        byte[]? raw = null;
        try
        {
            using (var writer = new BinaryWriter(buffer, StrictUtf8, leaveOpen: true))
            {
                Write(writer, domain);
                if (normalizedPath is not null)
                {
                    Write(writer, normalizedPath);
                }
                Write(writer, identity.ScopeKey);
                Write(writer, identity.Capability);
                Write(writer, identity.Permission);
                Write(writer, identity.EngineVersion);
                Write(writer, identity.CommandType);
                writer.Write(identity.CommandContractVersion);
                writer.Write(identity.BusinessId);
                // Writing a presence flag before the optional value keeps an absent branch id
                // distinct from any present one.
                writer.Write(identity.BranchId.HasValue);
                if (identity.BranchId.HasValue)
                {
                    writer.Write(identity.BranchId.Value);
                }
                Write(writer, identity.NodeId);
                Write(writer, identity.LocalDeviceId);
                Write(writer, identity.CloudDeviceId);
                Write(writer, identity.BridgeTokenId);
                Write(writer, identity.UserId);
                Write(writer, identity.UserScopeSha256);
                writer.Write(identity.RoleVersion);
                Write(writer, identity.RequiredUserPermissionsSha256);
            }
            // The encoded bytes are copied out for hashing, and that copy is wiped in the finally
            // block.
            raw = buffer.ToArray();
            return SHA256.HashData(raw);
        }
        finally
        {
            if (raw is not null)
            {
                CryptographicOperations.ZeroMemory(raw);
            }
        }
    }

    /// <summary>
    /// Opens the lock file with no sharing, so another process holding it causes an IOException
    /// that is retried after a short delay. On the last attempt the filter no longer matches, the
    /// IOException propagates, and ExecuteExclusiveAsync wraps it.
    /// </summary>
    private async Task<FileStream> AcquireLockAsync(
        string path,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < MaximumLockAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // An existing lock file may be empty, but it may not be a directory or reparse
                // point.
                if (File.Exists(path))
                {
                    EnsureRegularFile(path, requireNonEmpty: false);
                }
                // The stream stays open for the whole locked section; disposing it ends the lock.
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.WriteThrough);
            }
            catch (IOException) when (attempt + 1 < MaximumLockAttempts)
            {
                await Task.Delay(LockRetryDelay, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        throw Unavailable();
    }

    /// <summary>
    /// Creates the directory if needed and then requires it to be a real directory, not a reparse
    /// point.
    /// </summary>
    private void EnsureStorageDirectory()
    {
        Directory.CreateDirectory(_storageDirectory);
        var attributes = File.GetAttributes(_storageDirectory);
        if ((attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// FileMode.CreateNew fails if a pending file already exists. The data is flushed to disk
    /// before it is read back and swapped in.
    /// </summary>
    private static async Task WritePendingAsync(
        string path,
        byte[] ciphertext,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                BufferSize = 4096,
                Options = FileOptions.Asynchronous | FileOptions.WriteThrough
            });
        await stream.WriteAsync(ciphertext, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Rejects directories and reparse points. requireNonEmpty also rejects zero-length files,
    /// which is enforced for state and backup files but not for pending or lock files.
    /// </summary>
    private static void EnsureRegularFile(string path, bool requireNonEmpty)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0 ||
            (requireNonEmpty && new FileInfo(path).Length <= 0))
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// Zero-length pending files are accepted so that one left by an interrupted write can still be
    /// removed.
    /// </summary>
    private static void DiscardPending(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        EnsureRegularFile(path, requireNonEmpty: false);
        File.Delete(path);
    }

    /// <summary>
    /// Unlike pending files, an empty backup file is rejected and makes the call fail.
    /// </summary>
    private static void DeleteBackup(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        EnsureRegularFile(path, requireNonEmpty: true);
        File.Delete(path);
    }

    /// <summary>
    /// Used only in PersistAsync's finally block, so a cleanup failure cannot replace the exception
    /// already in flight.
    /// </summary>
    private static void TryDeletePending(string path)
    {
        try
        {
            DiscardPending(path);
        }
        catch (Exception exception) when (IsStateFailure(exception))
        {
            // The original state failure remains the redacted source of
            // truth. Pending material never swaps active state.
        }
    }

    /// <summary>
    /// Uppercasing makes paths that differ only by case give the same entropy, matching the
    /// case-insensitive gate and confinement check.
    /// </summary>
    private static string NormalizePath(string path) =>
        Path.GetFullPath(path).ToUpperInvariant();

    /// <summary>
    /// Example: "ab" is written as the little-endian length 02 00 00 00 followed by 61 62.
    /// </summary>
    private static void Write(BinaryWriter writer, string value)
    {
        var bytes = StrictUtf8.GetBytes(value);
        try
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Writes the Guid's 16 bytes from TryWriteBytes with no length prefix, since the length is
    /// fixed.
    /// </summary>
    private static void Write(BinaryWriter writer, Guid value)
    {
        Span<byte> buffer = stackalloc byte[16];
        value.TryWriteBytes(buffer);
        writer.Write(buffer);
        CryptographicOperations.ZeroMemory(buffer);
    }

    /// <summary>
    /// Exceptions treated as a bad or unreachable state file. Subtypes count too, such as
    /// ArgumentOutOfRangeException and the encoder's fallback exception.
    /// </summary>
    private static bool IsStateFailure(Exception exception) =>
        exception is IOException or
            UnauthorizedAccessException or
            CryptographicException or
            JsonException or
            ArgumentException or
            InvalidOperationException or
            NotSupportedException;

    /// <summary>
    /// An optional inner exception is carried along; the unavailable exception type is defined
    /// outside this file.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
        Unavailable(Exception? inner = null) =>
        inner is null
            ? new()
            : new(inner);

    /// <summary>
    /// Takes a fixed stage label as the only detail for the failure.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
        UnavailableAt(string safeStage) => new(safeStage);

    /// <summary>
    /// The four sibling paths for one identity, all confined to the storage directory.
    /// </summary>
    private sealed record FileContext(
        string StatePath,
        string PendingPath,
        string BackupPath,
        string LockPath)
    {
        public override string ToString() =>
            $"{nameof(FileContext)} {{ Paths = [REDACTED] }}";
    }


    /// <summary>
    /// JSON shape of the decrypted payload. FromStateSet always stamps version 5, and TryUnprotect
    /// checks Version before calling ToStateSet.
    /// </summary>
    private sealed record PersistedStateSetEnvelope(
        int Version,
        Guid ActiveLeaseId,
        long ActiveFencingEpoch,
        ImmutableArray<PersistedLeaseEnvelope> Leases)
    {
        internal static PersistedStateSetEnvelope FromStateSet(
            HybridEdgeOfflineCapabilityLeaseStateSetV2 stateSet) =>
            new(
                PayloadVersion,
                stateSet.ActiveLeaseId,
                stateSet.ActiveFencingEpoch,
                stateSet.Leases
                    .Select(PersistedLeaseEnvelope.FromState)
                    .ToImmutableArray());

        /// <summary>
        /// Rebuilds the domain set through its Create factory, and TryUnprotect validates the
        /// result afterwards.
        /// </summary>
        internal HybridEdgeOfflineCapabilityLeaseStateSetV2 ToStateSet() =>
            HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
                ActiveLeaseId,
                ActiveFencingEpoch,
                Leases.Select(lease => lease.ToState()));

        public override string ToString() =>
            $"{nameof(PersistedStateSetEnvelope)} {{ State = [REDACTED] }}";
    }

    /// <summary>
    /// Field-by-field copy of the lease state. Its property names become the camelCase JSON keys.
    /// Adding or renaming a lease member here changes the format, and older files with different
    /// members fail to decode.
    /// </summary>
    private sealed record PersistedLeaseEnvelope(
        string Token,
        string ScopeKey,
        string Capability,
        string Permission,
        string CommandType,
        int CommandContractVersion,
        Guid LeaseId,
        long FencingEpoch,
        int BusinessId,
        int? BranchId,
        string NodeId,
        string LocalDeviceId,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        Guid UserId,
        string UserScopeSha256,
        int RoleVersion,
        string EngineVersion,
        Guid ParentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string TokenSha256,
        ImmutableArray<string> RequiredUserPermissions,
        string RequiredUserPermissionsSha256)
    {
        internal static PersistedLeaseEnvelope FromState(
            HybridEdgeOfflineCapabilityLeaseStateV2 state) =>
            new(
                state.Token,
                state.ScopeKey,
                state.Capability,
                state.Permission,
                state.CommandType,
                state.CommandContractVersion,
                state.LeaseId,
                state.FencingEpoch,
                state.BusinessId,
                state.BranchId,
                state.NodeId,
                state.LocalDeviceId,
                state.CloudBridgeDeviceId,
                state.BridgeTokenId,
                state.UserId,
                state.UserScopeSha256,
                state.RoleVersion,
                state.EngineVersion,
                state.ParentPrincipalLeaseId,
                state.ParentBranchAuthority,
                state.IssuedAtUtc,
                state.NotBeforeUtc,
                state.ExpiresAtUtc,
                state.TokenSha256,
                state.RequiredUserPermissions,
                state.RequiredUserPermissionsSha256);

        internal HybridEdgeOfflineCapabilityLeaseStateV2 ToState() =>
            new(
                Token,
                ScopeKey,
                Capability,
                Permission,
                CommandType,
                CommandContractVersion,
                LeaseId,
                FencingEpoch,
                BusinessId,
                BranchId,
                NodeId,
                LocalDeviceId,
                CloudBridgeDeviceId,
                BridgeTokenId,
                UserId,
                UserScopeSha256,
                RoleVersion,
                EngineVersion,
                ParentPrincipalLeaseId,
                ParentBranchAuthority,
                IssuedAtUtc,
                NotBeforeUtc,
                ExpiresAtUtc,
                TokenSha256,
                RequiredUserPermissions,
                RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Marker type thrown only by TryUnprotect for version-four payloads; IsStateFailure does not
    /// match it.
    /// </summary>
    private sealed class KnownRetiredPayloadVersionException : Exception;
}
