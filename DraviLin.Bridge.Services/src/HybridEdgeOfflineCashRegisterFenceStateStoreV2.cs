/*
 * Stores one encrypted file per lease identity under a storage directory, holding an active
 * lease/epoch pointer and up to 32 cash-register fence records. The save, load and cleanup methods
 * validate their inputs and read the trusted clock first. They then do their read-modify-write
 * inside ExecuteExclusiveAsync, which serializes callers in this process with a per-path semaphore
 * and across processes with an exclusively created ".lock" file. Writes serialize to JSON and
 * protect the bytes with entropy derived from the identity and the final path. The result goes to
 * a ".pending" file, is verified by reading it back, is swapped into place, and is read once more.
 * Failures inside the locked section reach callers as the store's unavailable exception.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Instances hold only the storage directory and the clock; the lock gates are static, so every
/// instance in the process shares them.
/// </summary>
internal sealed class HybridEdgeOfflineCashRegisterFenceStateStoreV2
{
    /// <summary>
    /// Written into every persisted set and required on read; a file carrying any other version is
    /// rejected as unavailable, not migrated.
    /// </summary>
    private const int PayloadVersion = 1;
    /// <summary>
    /// 4 MiB (4,194,304 bytes) cap on the serialized JSON, checked both before protecting and after
    /// unprotecting; zero-length payloads are rejected as well.
    /// </summary>
    private const int MaximumPlaintextBytes = 4 * 1024 * 1024;
    /// <summary>
    /// 5 MiB (5,242,880 bytes) cap on the protected bytes, checked after protecting and against the
    /// file length before reading.
    /// </summary>
    private const int MaximumCiphertextBytes = 5 * 1024 * 1024;
    /// <summary>
    /// With the 25 ms delay, the lock loop waits at most 99 times (about 2.5 seconds) before the
    /// last failed attempt ends the operation.
    /// </summary>
    private const int MaximumLockAttempts = 100;
    /// <summary>
    /// File names are this prefix plus 64 lowercase hex characters of the SHA-256 identity digest
    /// plus ".bin".
    /// </summary>
    private const string FilePrefix = "hybrid-edge-offline-cash-register-fence.v2.";
    /// <summary>
    /// Written first into every bound payload, so the file-name digest and the protection entropy
    /// both start with this fixed string.
    /// </summary>
    private const string ProtectionDomain =
        "DraviLin.HybridEdge.OfflineCashRegisterFenceState.v2";
    /// <summary>
    /// No BOM, and invalid UTF-16 such as a lone surrogate throws instead of being silently
    /// replaced, so two different bad strings cannot hash alike.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Case-sensitive camelCase names with unknown properties disallowed, so any extra or misnamed
    /// JSON member makes deserialization throw a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };
    /// <summary>
    /// Keyed by full state path, case-insensitively, to match the case-insensitive path comparison
    /// used elsewhere; nothing here removes entries, so one semaphore lives per path for the
    /// process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Absolute path with no trailing separator; ResolveStatePath compares a file's parent
    /// directory against it exactly.
    /// </summary>
    private readonly string _storageDirectory;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;

    internal HybridEdgeOfflineCashRegisterFenceStateStoreV2(
        string storageDirectory,
        IHybridEdgeBundleClockHighWater trustedClock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        // Trimming makes "C:\data\" and "C:\data" the same value, so Path.GetDirectoryName of a
        // child path compares equal to it.
        _storageDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(storageDirectory));
        _trustedClock = trustedClock
            ?? throw new ArgumentNullException(nameof(trustedClock));
    }

    /// <summary>
    /// Makes the given fence the active one for this identity. The fence must match the lease, the
    /// lease must match the identity, and both must be active at trusted time. These checks run
    /// before any locking, so they throw ArgumentException directly.
    /// </summary>
    internal async Task SaveAsActiveAsync(
        HybridEdgeOfflineCashRegisterFenceStateV2 state,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        HybridEdgeOfflineCashRegisterFenceStateContractV2
            .ValidateAgainstLease(state, lease);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2
                .MatchesIdentity(lease, identity))
        {
            throw new ArgumentException(
                "The V2 cash-register fence lease identity is invalid.",
                nameof(lease));
        }

        // The clock is read before waiting for the lock, so the activity check uses the time at
        // which the call was made.
        var trustedNow = await GetTrustedNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2
                .IsActiveAt(lease, trustedNow) ||
            !HybridEdgeOfflineCashRegisterFenceStateContractV2
                .IsActiveAt(state, trustedNow, lease))
        {
            throw new ArgumentException(
                "The V2 cash-register fence is not active at trusted time.",
                nameof(state));
        }

        var path = ResolveStatePath(identity);
        await ExecuteExclusiveAsync(path, async () =>
        {
            var current = await ReadIfPresentAsync(path, identity, cancellationToken)
                .ConfigureAwait(false);
            var replacement = CreateReplacement(current, state);
            // CreateReplacement returns the current set itself only when the same fence is already
            // active, so an idempotent re-save performs no write.
            if (ReferenceEquals(current, replacement))
            {
                return;
            }

            await PersistAsync(path, identity, replacement, cancellationToken)
                .ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Like SaveAsActiveAsync, but the replacement keeps only the current active fence and the
    /// named unresolved leases' fences, and drops all others. It always writes, even when nothing
    /// changed.
    /// </summary>
    internal async Task SaveRenewedAsActiveWithRetentionAsync(
        HybridEdgeOfflineCashRegisterFenceStateV2 state,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        IReadOnlySet<Guid> unresolvedLeaseIds,
        CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        HybridEdgeOfflineCashRegisterFenceStateContractV2
            .ValidateAgainstLease(state, lease);
        ArgumentNullException.ThrowIfNull(unresolvedLeaseIds);
        // Allows 0 to 31 unresolved ids, none of them Guid.Empty; a bad lease/identity match or a
        // bad id set both throw the same ArgumentException without a parameter name.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2
                .MatchesIdentity(lease, identity) ||
            unresolvedLeaseIds.Count >= 32 ||
            unresolvedLeaseIds.Any(leaseId => leaseId == Guid.Empty))
        {
            throw new ArgumentException(
                "The retained V2 cash-register fence request is invalid.");
        }

        var trustedNow = await GetTrustedNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2
                .IsActiveAt(lease, trustedNow) ||
            !HybridEdgeOfflineCashRegisterFenceStateContractV2
                .IsActiveAt(state, trustedNow, lease))
        {
            throw new ArgumentException(
                "The renewed V2 cash-register fence is not active.",
                nameof(state));
        }

        var path = ResolveStatePath(identity);
        // The delegate has no result, so it goes through the non-generic ExecuteExclusiveAsync
        // adapter.
        await ExecuteExclusiveAsync(path, async () =>
        {
            var current = await ReadIfPresentAsync(path, identity, cancellationToken)
                .ConfigureAwait(false);
            var replacement = CreateRetainedReplacement(
                current,
                state,
                unresolvedLeaseIds);
            await PersistAsync(path, identity, replacement, cancellationToken)
                .ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops every fence except the active lease's fence and the fences listed in retainedLeaseIds.
    /// It returns the removed count first and the kept count second. For example, fences A
    /// (active), B, C, D with retained {B} keep A and B and return (2, 2).
    /// </summary>
    internal async Task<HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2>
        CleanupAsync(
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            IReadOnlySet<Guid> retainedLeaseIds,
            CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        ArgumentNullException.ThrowIfNull(retainedLeaseIds);
        // Up to 32 ids are accepted here, one more than the renewal path allows.
        if (retainedLeaseIds.Count > 32 ||
            retainedLeaseIds.Any(leaseId => leaseId == Guid.Empty))
        {
            throw new ArgumentException(
                "The retained V2 cash-register fence references are invalid.",
                nameof(retainedLeaseIds));
        }
        // The value is discarded; the call only makes cleanup fail when the trusted clock is
        // unavailable or returns a non-UTC value.
        await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        var path = ResolveStatePath(identity);
        return await ExecuteExclusiveAsync(path, async () =>
        {
            var current = await ReadIfPresentAsync(path, identity, cancellationToken)
                .ConfigureAwait(false);
            if (current is null)
            {
                // With no file, only an empty retention request succeeds; asking to keep leases
                // that cannot exist is treated as unavailable.
                if (retainedLeaseIds.Count != 0)
                {
                    throw Unavailable();
                }
                return new HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2(
                    0,
                    0);
            }

            var currentLeaseIds = current.Fences.Select(state => state.LeaseId)
                .ToHashSet();
            // Every requested id must already be stored, otherwise the request is rejected rather
            // than partly honoured.
            if (!retainedLeaseIds.All(currentLeaseIds.Contains))
            {
                throw Unavailable();
            }
            var retained = current.Fences.Where(state =>
                    state.LeaseId == current.ActiveLeaseId ||
                    retainedLeaseIds.Contains(state.LeaseId))
                .ToArray();
            var removed = current.Fences.Count - retained.Length;
            // Nothing to drop, so the file is left untouched and only the kept count is reported.
            if (removed == 0)
            {
                return new HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2(
                    0,
                    retained.Length);
            }

            var replacement = new HybridEdgeOfflineCashRegisterFenceStateSetV2(
                current.ActiveLeaseId,
                current.ActiveFencingEpoch,
                retained);
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateSet(
                replacement);
            await PersistAsync(path, identity, replacement, cancellationToken)
                .ConfigureAwait(false);
            return new HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2(
                removed,
                retained.Length);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the set written by SaveRenewedAsActiveWithRetentionAsync; the new fence always
    /// becomes the active pointer.
    /// </summary>
    private static HybridEdgeOfflineCashRegisterFenceStateSetV2
        CreateRetainedReplacement(
            HybridEdgeOfflineCashRegisterFenceStateSetV2? current,
            HybridEdgeOfflineCashRegisterFenceStateV2 state,
            IReadOnlySet<Guid> unresolvedLeaseIds)
    {
        // A first write cannot retain anything, so any unresolved id makes the state unavailable;
        // otherwise the set holds just the new fence.
        if (current is null)
        {
            if (unresolvedLeaseIds.Count != 0)
            {
                throw Unavailable();
            }
            var initial = new HybridEdgeOfflineCashRegisterFenceStateSetV2(
                state.LeaseId,
                state.FencingEpoch,
                [state]);
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateSet(initial);
            return initial;
        }

        var currentLeaseIds = current.Fences.Select(candidate => candidate.LeaseId)
            .ToHashSet();
        // Every unresolved id must be stored, and the new epoch may equal the active epoch but
        // never be lower.
        if (!unresolvedLeaseIds.All(currentLeaseIds.Contains) ||
            state.FencingEpoch < current.ActiveFencingEpoch)
        {
            throw Unavailable();
        }
        // An existing fence at the same epoch must equal the new one, so an epoch can be re-saved
        // but never rebound; SingleOrDefault throws if two stored fences share that epoch, which
        // surfaces as unavailable.
        var exact = current.Fences.SingleOrDefault(
            candidate => candidate.FencingEpoch == state.FencingEpoch);
        if (exact is not null && exact != state)
        {
            throw Unavailable();
        }
        // Keeps fences that differ from the new fence in both lease id and epoch and that are
        // either the current active fence or unresolved, then appends the new fence and sorts by
        // epoch. Example: active A@5, stored B@3 and C@4, unresolved {B}, new D@6 gives [B@3, A@5,
        // D@6] with D@6 active.
        var fences = current.Fences.Where(candidate =>
                candidate.LeaseId != state.LeaseId &&
                candidate.FencingEpoch != state.FencingEpoch &&
                (candidate.LeaseId == current.ActiveLeaseId ||
                 unresolvedLeaseIds.Contains(candidate.LeaseId)))
            .Append(state)
            .OrderBy(candidate => candidate.FencingEpoch)
            .ToArray();
        if (fences.Length > 32)
        {
            throw Unavailable();
        }
        var replacement = new HybridEdgeOfflineCashRegisterFenceStateSetV2(
            state.LeaseId,
            state.FencingEpoch,
            fences);
        HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateSet(replacement);
        return replacement;
    }

    /// <summary>
    /// Returns the fence only when the stored active pointer is this lease and epoch and both the
    /// lease and the fence are active now.
    /// </summary>
    internal Task<HybridEdgeOfflineCashRegisterFenceStateV2?> LoadActiveAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken) =>
        LoadAsync(identity, lease, true, cancellationToken);

    /// <summary>
    /// Finds the lease's fence by lease id and epoch whether or not it is active. It requires only
    /// that both not-before times have passed and does not check expiry.
    /// </summary>
    internal Task<HybridEdgeOfflineCashRegisterFenceStateV2?> LoadExactAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken) =>
        LoadAsync(identity, lease, false, cancellationToken);

    /// <summary>
    /// Same path used internally, exposed for callers; resolving it does no I/O.
    /// </summary>
    internal string GetStatePath(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity) =>
        ResolveStatePath(identity);

    /// <summary>
    /// Returns null rather than throwing for every "not usable" case: no file, pointer mismatch, no
    /// matching fence, a fence that no longer fits the lease, or a timing failure. Unreadable or
    /// invalid files still throw unavailable.
    /// </summary>
    private async Task<HybridEdgeOfflineCashRegisterFenceStateV2?> LoadAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        bool requireActivePointer,
        CancellationToken cancellationToken)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2
                .MatchesIdentity(lease, identity))
        {
            throw new ArgumentException(
                "The V2 cash-register fence lease identity is invalid.",
                nameof(lease));
        }
        var trustedNow = await GetTrustedNowAsync(cancellationToken)
            .ConfigureAwait(false);
        var path = ResolveStatePath(identity);
        // Reads also take the lock, so a load never sees a half-done swap from a writer using the
        // same gates or lock file.
        return await ExecuteExclusiveAsync(path, async () =>
        {
            var stateSet = await ReadIfPresentAsync(path, identity, cancellationToken)
                .ConfigureAwait(false);
            if (stateSet is null ||
                (requireActivePointer &&
                 (stateSet.ActiveLeaseId != lease.LeaseId ||
                  stateSet.ActiveFencingEpoch != lease.FencingEpoch)))
            {
                return null;
            }
            var state = stateSet.Fences.SingleOrDefault(candidate =>
                candidate.LeaseId == lease.LeaseId &&
                candidate.FencingEpoch == lease.FencingEpoch);
            if (state is null)
            {
                return null;
            }
            // A stored fence that fails validation against the supplied lease is treated as absent
            // rather than as a storage failure.
            try
            {
                HybridEdgeOfflineCashRegisterFenceStateContractV2
                    .ValidateAgainstLease(state, lease);
            }
            catch (ArgumentException)
            {
                return null;
            }
            return requireActivePointer
                ? HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                      lease,
                      trustedNow) &&
                  HybridEdgeOfflineCashRegisterFenceStateContractV2.IsActiveAt(
                      state,
                      trustedNow,
                      lease)
                    ? state
                    : null
                : lease.NotBeforeUtc <= trustedNow && state.NotBeforeUtc <= trustedNow
                    ? state
                    : null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the set written by SaveAsActiveAsync. Exceptions thrown here run inside the locked
    /// action, so callers receive them wrapped as unavailable.
    /// </summary>
    private static HybridEdgeOfflineCashRegisterFenceStateSetV2 CreateReplacement(
        HybridEdgeOfflineCashRegisterFenceStateSetV2? current,
        HybridEdgeOfflineCashRegisterFenceStateV2 state)
    {
        if (current is not null && state.FencingEpoch < current.ActiveFencingEpoch)
        {
            throw new ArgumentException(
                "The V2 cash-register fence epoch cannot move backwards.",
                nameof(state));
        }
        // Re-saving the active epoch is allowed only for an identical fence; Single throws if the
        // active pointer has no matching fence or has more than one.
        if (current is not null && state.FencingEpoch == current.ActiveFencingEpoch)
        {
            var existing = current.Fences.Single(candidate =>
                candidate.LeaseId == current.ActiveLeaseId &&
                candidate.FencingEpoch == current.ActiveFencingEpoch);
            if (existing != state)
            {
                throw new ArgumentException(
                    "A V2 cash-register fence epoch cannot be rebound.",
                    nameof(state));
            }
            return current;
        }

        // Unlike the retention path, this keeps every other fence that shares neither lease id nor
        // epoch, so the set grows by one on each new epoch until it exceeds 32 entries and the
        // save fails.
        var retained = (current?.Fences ?? Array.Empty<
            HybridEdgeOfflineCashRegisterFenceStateV2>())
            .Where(candidate => candidate.LeaseId != state.LeaseId &&
                                candidate.FencingEpoch != state.FencingEpoch)
            .Append(state)
            .OrderBy(candidate => candidate.FencingEpoch)
            .ToArray();
        if (retained.Length > 32)
        {
            throw new InvalidOperationException(
                "The retained V2 cash-register fence set is full.");
        }
        var replacement = new HybridEdgeOfflineCashRegisterFenceStateSetV2(
            state.LeaseId,
            state.FencingEpoch,
            retained);
        HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateSet(replacement);
        return replacement;
    }

    /// <summary>
    /// Writes the set crash-consistently: serialize, bound-check, protect, write and verify
    /// ".pending", replace the live file (keeping ".backup"), re-read the live file, then delete
    /// the backup.
    /// </summary>
    private async Task PersistAsync(
        string path,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeOfflineCashRegisterFenceStateSetV2 stateSet,
        CancellationToken cancellationToken)
    {
        var pending = path + ".pending";
        var backup = path + ".backup";
        // Starting as empty arrays lets the finally block zero all three unconditionally, even
        // when an early step throws.
        byte[] plaintext = Array.Empty<byte>();
        byte[] entropy = Array.Empty<byte>();
        byte[] ciphertext = Array.Empty<byte>();
        try
        {
            var persisted = PersistedStateSet.From(stateSet);
            plaintext = JsonSerializer.SerializeToUtf8Bytes(persisted, Json);
            if (plaintext.Length is <= 0 or > MaximumPlaintextBytes)
            {
                throw Unavailable();
            }
            // Entropy is derived from the final path, not the pending path, so the read-back below
            // passes path as the protection path.
            entropy = CreateEntropy(identity, path);
            ciphertext = BridgeSecretProtection.Current.Protect(
                plaintext,
                entropy);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
            {
                throw Unavailable();
            }

            // A stale pending file from an interrupted save must be removed, because
            // WritePendingAsync opens with CreateNew; it may be empty but must not be a directory
            // or link.
            if (File.Exists(pending))
            {
                EnsureRegularFile(pending, false);
                File.Delete(pending);
            }
            await WritePendingAsync(pending, ciphertext, cancellationToken)
                .ConfigureAwait(false);
            // Verifies that the pending file unprotects, parses and validates before the live file
            // is touched.
            await ReadProtectedAsync(pending, path, identity, cancellationToken)
                .ConfigureAwait(false);
            // Last cancellation point; after it the swap and final verification run to completion
            // with no token.
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(path))
            {
                EnsureRegularFile(path, true);
                if (File.Exists(backup))
                {
                    EnsureRegularFile(backup, true);
                    File.Delete(backup);
                }
                // Moves pending onto path and keeps the previous live file as the backup; an old
                // backup is deleted first so it can take that name.
                File.Replace(pending, path, backup, false);
            }
            else
            {
                File.Move(pending, path);
            }
            // If the swapped-in file fails to read back, the exception propagates and the backup
            // is left on disk.
            await ReadProtectedAsync(
                    path,
                    path,
                    identity,
                    CancellationToken.None)
                .ConfigureAwait(false);
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
            // Best-effort cleanup; any deletion error is swallowed so it cannot replace the
            // exception that is already propagating.
            if (File.Exists(pending))
            {
                try
                {
                    File.Delete(pending);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns null only when the file does not exist; an existing but unreadable or invalid file
    /// throws.
    /// </summary>
    private async Task<HybridEdgeOfflineCashRegisterFenceStateSetV2?> ReadIfPresentAsync(
        string path,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        CancellationToken cancellationToken) => File.Exists(path)
            ? await ReadProtectedAsync(path, path, identity, cancellationToken)
                .ConfigureAwait(false)
            : null;

    /// <summary>
    /// readPath is the file actually read, while protectionPath sets the entropy; they differ only
    /// when a pending file is verified against its final path.
    /// </summary>
    private static async Task<HybridEdgeOfflineCashRegisterFenceStateSetV2>
        ReadProtectedAsync(
            string readPath,
            string protectionPath,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            CancellationToken cancellationToken)
    {
        byte[] ciphertext = Array.Empty<byte>();
        byte[] plaintext = Array.Empty<byte>();
        byte[] entropy = Array.Empty<byte>();
        try
        {
            EnsureRegularFile(readPath, true);
            await using (var stream = new FileStream(
                readPath,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read,
                    BufferSize = 4096,
                    Options = FileOptions.Asynchronous |
                              FileOptions.SequentialScan
                }))
            {
                // Bounds the allocation before reading: an empty file or one over 5 MiB is
                // rejected without reading any bytes.
                if (stream.Length is <= 0 or > MaximumCiphertextBytes)
                {
                    throw Unavailable();
                }
                ciphertext = new byte[checked((int)stream.Length)];
                await stream.ReadExactlyAsync(ciphertext, cancellationToken)
                    .ConfigureAwait(false);
            }
            entropy = CreateEntropy(identity, protectionPath);
            plaintext = HybridEdgeProtectedReadCache.Unprotect(ciphertext, entropy);
            if (plaintext.Length is <= 0 or > MaximumPlaintextBytes)
            {
                throw Unavailable();
            }
            var persisted = JsonSerializer.Deserialize<PersistedStateSet>(
                plaintext,
                Json);
            // Deserialization can yield null or a missing fences list, so both cases are rejected
            // explicitly alongside a version mismatch.
            if (persisted?.Version != PayloadVersion || persisted.Fences is null)
            {
                throw Unavailable();
            }
            var stateSet = persisted.ToStateSet();
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateSet(stateSet);
            // Every stored fence must belong to this identity; one foreign record rejects the
            // whole file.
            foreach (var state in stateSet.Fences)
            {
                if (!MatchesIdentity(state, identity))
                {
                    throw Unavailable();
                }
            }
            return stateSet;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (IsStateFailure(exception))
        {
            throw Unavailable(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>
    /// Rejects a clock value the lease contract does not consider strict UTC, rather than
    /// normalizing it.
    /// </summary>
    private async Task<DateTimeOffset> GetTrustedNowAsync(CancellationToken cancellationToken)
    {
        var value = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(value)
            ? value
            : throw Unavailable();
    }

    /// <summary>
    /// Hashes the identity without any path, so the file name is stable for an identity and reveals
    /// none of its fields.
    /// </summary>
    private string ResolveStatePath(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        var digest = CreateIdentityDigest(identity);
        try
        {
            var fileName = FilePrefix + Convert.ToHexStringLower(digest) + ".bin";
            var path = Path.GetFullPath(Path.Combine(_storageDirectory, fileName));
            // Confirms the combined path sits directly in the storage directory, so the name
            // cannot resolve anywhere else.
            if (!string.Equals(
                    Path.GetDirectoryName(path),
                    _storageDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw Unavailable();
            }
            return path;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    /// <summary>
    /// Locking order is in-process semaphore first, then the directory check, then the
    /// cross-process lock file. The lock file is disposed at the end of the try, before the
    /// semaphore is released.
    /// </summary>
    private async Task<T> ExecuteExclusiveAsync<T>(
        string path,
        Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureStorageDirectory();
            await using var fileLock = await AcquireLockAsync(
                    path + ".lock",
                    cancellationToken)
                .ConfigureAwait(false);
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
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
    /// Uses an exclusively created file as a cross-process mutex; DeleteOnClose removes it when the
    /// stream is disposed.
    /// </summary>
    private async Task<FileStream> AcquireLockAsync(
        string path,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < MaximumLockAttempts; attempt++)
        {
            try
            {
                return new FileStream(
                    path,
                    new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.ReadWrite,
                        Share = FileShare.None,
                        BufferSize = 1,
                        Options = FileOptions.Asynchronous |
                                  FileOptions.DeleteOnClose
                    });
            }
            catch (IOException) when (File.Exists(path) && attempt + 1 < MaximumLockAttempts)
            {
                await Task.Delay(LockRetryDelay, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        throw Unavailable();
    }

    /// <summary>
    /// Runs on every locked operation. It creates the directory when missing and refuses one that
    /// is not a directory or is a reparse point such as a symbolic link or junction.
    /// </summary>
    private void EnsureStorageDirectory()
    {
        Directory.CreateDirectory(_storageDirectory);
        var attributes = File.GetAttributes(_storageDirectory);
        if (!attributes.HasFlag(FileAttributes.Directory) ||
            attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// CreateNew refuses to overwrite an existing file. WriteThrough plus Flush(true) push the
    /// bytes to disk before the file is renamed into place.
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
                Options = FileOptions.Asynchronous |
                          FileOptions.WriteThrough
            });
        await stream.WriteAsync(ciphertext, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(true);
    }

    /// <summary>
    /// Rejects missing paths, directories, reparse points and, when requireNonEmpty is set,
    /// zero-length files.
    /// </summary>
    private static void EnsureRegularFile(string path, bool requireNonEmpty)
    {
        var info = new FileInfo(path);
        if (!info.Exists ||
            info.Attributes.HasFlag(FileAttributes.Directory) ||
            info.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
            (requireNonEmpty && info.Length <= 0))
        {
            throw Unavailable();
        }
    }
    /// <summary>
    /// Adapts a result-less action to the generic overload, discarding the dummy true.
    /// </summary>
    private Task ExecuteExclusiveAsync(
        string path,
        Func<Task> action,
        CancellationToken cancellationToken) => ExecuteExclusiveAsync(
            path,
            async () =>
            {
                await action().ConfigureAwait(false);
                return true;
            },
            cancellationToken);

    /// <summary>
    /// Compares each stored fence with the identity's business, branch, device, token, user, role
    /// version and node fields. The user scope hash is compared with FixedTimeEquals.
    /// </summary>
    private static bool MatchesIdentity(
        HybridEdgeOfflineCashRegisterFenceStateV2 state,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity) =>
        state.BusinessId == identity.BusinessId &&
        state.BranchId == identity.BranchId &&
        state.CloudBridgeDeviceId == identity.CloudDeviceId &&
        state.BridgeTokenId == identity.BridgeTokenId &&
        state.UserId == identity.UserId &&
        state.RoleVersion == identity.RoleVersion &&
        string.Equals(state.NodeId, identity.NodeId, StringComparison.Ordinal) &&
        string.Equals(
            state.LocalDeviceId,
            identity.LocalDeviceId,
            StringComparison.Ordinal) &&
        HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
            state.UserScopeSha256,
            identity.UserScopeSha256);

    private static byte[] CreateIdentityDigest(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity) =>
        CreateBoundPayload(identity, null);

    /// <summary>
    /// Uppercasing the full path makes the entropy case-insensitive, in line with the
    /// case-insensitive gate and directory checks.
    /// </summary>
    private static byte[] CreateEntropy(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        string path) =>
        CreateBoundPayload(
            identity,
            Path.GetFullPath(path).ToUpperInvariant());

    /// <summary>
    /// Every string is length-prefixed, so "ab"+"c" and "a"+"bc" produce different bytes. Changing
    /// the field order or the field set changes both file names and entropy, so existing files
    /// would no longer be found or unprotected.
    /// </summary>
    private static byte[] CreateBoundPayload(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        string? normalizedPath)
    {
        using var buffer = new MemoryStream();
        byte[] payload;
        using (var writer = new BinaryWriter(
                   buffer,
                   StrictUtf8,
                   leaveOpen: true))
        {
            Write(writer, ProtectionDomain);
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
            Write(writer, identity.NodeId);
            Write(writer, identity.LocalDeviceId);
            Write(writer, identity.CloudDeviceId);
            Write(writer, identity.BridgeTokenId);
            Write(writer, identity.UserId);
            Write(writer, identity.UserScopeSha256);
            writer.Write(identity.RoleVersion);
        }
        // The serialized payload is copied out, hashed, and then zeroed whether or not hashing
        // succeeds.
        payload = buffer.ToArray();
        try
        {
            return SHA256.HashData(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Writes a 4-byte little-endian length and then the UTF-8 bytes; "abc" becomes 03 00 00 00 61
    /// 62 63.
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
    /// Writes exactly 16 bytes with no length prefix, since a Guid has a fixed size.
    /// </summary>
    private static void Write(BinaryWriter writer, Guid value)
    {
        Span<byte> buffer = stackalloc byte[16];
        value.TryWriteBytes(buffer);
        writer.Write(buffer);
        CryptographicOperations.ZeroMemory(buffer);
    }

    /// <summary>
    /// ArgumentException and InvalidOperationException are included, so validation failures raised
    /// inside a locked action also surface as unavailable.
    /// </summary>
    private static bool IsStateFailure(Exception exception) =>
        exception is IOException or
            UnauthorizedAccessException or
            CryptographicException or
            JsonException or
            ArgumentException or
            InvalidOperationException or
            NotSupportedException;

    private static HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2
        Unavailable(Exception? inner = null) =>
        inner is null
            ? new HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2()
            : new HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2(
                inner);

    /// <summary>
    /// Prints neither the storage path nor any identity data.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeOfflineCashRegisterFenceStateStoreV2 { Storage = [REDACTED], Identity = [REDACTED] }";

    /// <summary>
    /// On-disk JSON shape. Version is always stamped from PayloadVersion on write, and the record
    /// converts to and from the domain set without further checks.
    /// </summary>
    private sealed record PersistedStateSet(
        int Version,
        Guid ActiveLeaseId,
        long ActiveFencingEpoch,
        IReadOnlyList<PersistedFence> Fences)
    {
        internal static PersistedStateSet From(
            HybridEdgeOfflineCashRegisterFenceStateSetV2 stateSet) => new(
                PayloadVersion,
                stateSet.ActiveLeaseId,
                stateSet.ActiveFencingEpoch,
                stateSet.Fences.Select(PersistedFence.From).ToArray());

        internal HybridEdgeOfflineCashRegisterFenceStateSetV2 ToStateSet() => new(
            ActiveLeaseId,
            ActiveFencingEpoch,
            Fences.Select(item => item.ToState()).ToArray());
    }

    /// <summary>
    /// Flat copy of every fence field. Because unknown JSON members are disallowed, renaming or
    /// removing a parameter makes existing files unreadable.
    /// </summary>
    private sealed record PersistedFence(
        Guid LeaseId,
        long FencingEpoch,
        string CapabilityTokenSha256,
        Guid ParentPrincipalLeaseId,
        int BusinessId,
        int? BranchId,
        string NodeId,
        string LocalDeviceId,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        Guid UserId,
        string UserScopeSha256,
        int RoleVersion,
        Guid CashShiftSyncId,
        Guid RegisterSyncId,
        long RegisterEpoch,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string EnvelopeSha256,
        string CanonicalEnvelopeBase64)
    {
        internal static PersistedFence From(
            HybridEdgeOfflineCashRegisterFenceStateV2 state) => new(
                state.LeaseId,
                state.FencingEpoch,
                state.CapabilityTokenSha256,
                state.ParentPrincipalLeaseId,
                state.BusinessId,
                state.BranchId,
                state.NodeId,
                state.LocalDeviceId,
                state.CloudBridgeDeviceId,
                state.BridgeTokenId,
                state.UserId,
                state.UserScopeSha256,
                state.RoleVersion,
                state.CashShiftSyncId,
                state.RegisterSyncId,
                state.RegisterEpoch,
                state.NotBeforeUtc,
                state.ExpiresAtUtc,
                state.EnvelopeSha256,
                state.CanonicalEnvelopeBase64);

        internal HybridEdgeOfflineCashRegisterFenceStateV2 ToState() => new(
            LeaseId,
            FencingEpoch,
            CapabilityTokenSha256,
            ParentPrincipalLeaseId,
            BusinessId,
            BranchId,
            NodeId,
            LocalDeviceId,
            CloudBridgeDeviceId,
            BridgeTokenId,
            UserId,
            UserScopeSha256,
            RoleVersion,
            CashShiftSyncId,
            RegisterSyncId,
            RegisterEpoch,
            NotBeforeUtc,
            ExpiresAtUtc,
            EnvelopeSha256,
            CanonicalEnvelopeBase64);
    }
}
