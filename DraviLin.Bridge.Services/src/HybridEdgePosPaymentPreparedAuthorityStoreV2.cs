/*
 * Keeps an in-memory, lock-guarded registry of short-lived prepared payment authority contexts
 * keyed by random opaque ids. TryPrepare validates a registration, caps its lifetime, and then
 * either reuses an identical unclaimed entry or evicts down to capacity and stores a new entry.
 * TryClaimAsync first shields the matching entry from eviction, then reads trusted time, waits for
 * activation, binds the command envelope, reloads the lease and reads time again. It returns the
 * pinned bundles with the reloaded lease only if the same entry object is still stored. The
 * dictionary and id set are read and changed only inside `_sync`, and every await runs outside it,
 * so each phase looks the entry up again.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Entries are never removed on a successful claim. They stay until their expiry passes or eviction
/// drops them, and pruning happens lazily whenever prepare, claim or the test counters run.
/// </summary>
internal sealed class HybridEdgePosPaymentPreparedAuthorityStoreV2
{
    /// <summary>Highest number of simultaneously retained unclaimed prepare-only registrations. Fresh registrations evict the oldest entry from the largest current principal partition.</summary>
    internal const int DefaultUnclaimedRetentionCapacity = 1024;
    /// <summary>
    /// Caps a stored context at five minutes past its ReadyAtUtc. For example, ready at 10:00 with
    /// a requested expiry of 10:20 is stored as 10:05, and a requested 10:03 stays 10:03.
    /// </summary>
    internal static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);

    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly int _unclaimedRetentionCapacity;
    private readonly object _sync;
    /// <summary>
    /// Holds every live context, whether unclaimed, protected or claimed, keyed by opaque id with
    /// ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    /// <summary>
    /// Holds the subset of `_entries` keys that can still be reused by an identical prepare or
    /// chosen for eviction. An id leaves this set when a claim request matches it, or through
    /// pruning or eviction.
    /// </summary>
    private readonly HashSet<string> _unclaimedIds;
    /// <summary>
    /// A strictly increasing counter that orders entries by age for oldest-first reuse and
    /// eviction. It advances on every insertion attempt, including attempts discarded because of an
    /// id collision.
    /// </summary>
    private long _nextInsertionSequence;

    public HybridEdgePosPaymentPreparedAuthorityStoreV2(
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
        IHybridEdgeBundleClockHighWater trustedClock,
        int unclaimedRetentionCapacity = DefaultUnclaimedRetentionCapacity)
    {
        _leaseStateStore = leaseStateStore ?? throw new ArgumentNullException(nameof(leaseStateStore));
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        // Rejects a capacity of zero or less before any state is created.
        if (unclaimedRetentionCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(unclaimedRetentionCapacity));
        _unclaimedRetentionCapacity = unclaimedRetentionCapacity;
        _sync = new object();
        _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        _unclaimedIds = new HashSet<string>(StringComparer.Ordinal);
    }

    internal bool TryPrepare(
        HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration,
        out string? preparedAuthorityContextId,
        out DateTimeOffset preparedAuthorityExpiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // Both outputs are reset first, so every false return leaves a null id and a default
        // expiry.
        preparedAuthorityContextId = null;
        preparedAuthorityExpiresAtUtc = default;
        if (!IsValidRegistration(registration)) return false;
        var cap = registration.ReadyAtUtc.Add(MaximumLifetime);
        // Takes the earlier of the requested expiry and the five-minute cap.
        var expiresAtUtc = registration.ExpiresAtUtc <= cap ? registration.ExpiresAtUtc : cap;
        // Refuses a window that would be empty or negative, so no stored entry can have
        // ExpiresAtUtc at or before ReadyAtUtc.
        if (expiresAtUtc <= registration.ReadyAtUtc) return false;
        lock (_sync)
        {
            // The registration's own ready time serves as "now" here. Any entry whose expiry is at
            // or before it is dropped before reuse or capacity is considered.
            PruneExpired(registration.ReadyAtUtc);
            // A repeated prepare that matches an untouched entry field for field returns that
            // entry's id and stored expiry. This uses no capacity and does not advance the
            // sequence.
            var existing = FindExactUnclaimedRegistration(registration, expiresAtUtc);
            if (existing is not null)
            {
                preparedAuthorityContextId = existing.Value.OpaqueId;
                preparedAuthorityExpiresAtUtc = existing.Value.Entry.ExpiresAtUtc;
                return true;
            }

            // Evicts before inserting, so the unclaimed count is at most capacity minus one and
            // the new id still fits within capacity.
            EvictUnclaimedForAdmission(registration);
            // Tries up to four fresh opaque ids. After four collisions the method returns false
            // with the outputs still reset.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var id = HybridEdgePosPaymentPreparedAuthorityProtocolV2.CreateOpaqueId();
                var entry = Entry.Create(registration, expiresAtUtc, _nextInsertionSequence++);
                if (!_entries.TryAdd(id, entry)) continue;
                // If the id is already in the unclaimed set, the dictionary insert is undone so
                // the two collections stay in step.
                if (!_unclaimedIds.Add(id))
                {
                    _entries.Remove(id);
                    continue;
                }
                preparedAuthorityContextId = id;
                preparedAuthorityExpiresAtUtc = expiresAtUtc;
                return true;
            }
            return false;
        }
    }

    internal async Task<HybridEdgePosPaymentPreparedAuthorityClaimResultV2> TryClaimAsync(
        HybridEdgePosPaymentPreparedAuthorityClaimRequestV2 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked before any lookup, lock or clock read.
        cancellationToken.ThrowIfCancellationRequested();
        // Shape and canonical-form checks only, and no store access. A request that fails them is
        // Rejected without touching any entry.
        if (!IsValidClaimRequest(request))
            return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Rejected);

        // Before the first await, a matching entry is marked protected and removed from the
        // unclaimed set. Prepares that run while the clock is read can then neither evict it nor
        // reuse it.
        lock (_sync)
        {
            if (_entries.TryGetValue(request.PreparedAuthorityContextId, out var protectedEntry)
                && protectedEntry.MatchesCapacityProtectionRequest(request))
            {
                protectedEntry.ProtectFromCapacity();
                _unclaimedIds.Remove(request.PreparedAuthorityContextId);
            }
        }

        DateTimeOffset trustedNowUtc;
        // Cancellation propagates to the caller, and any other clock failure is reported as
        // Unavailable.
        try { trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // The prepared context is protected before this bounded trusted-time read,
            // so a transient clock failure cannot make it a victim of other prepares.
            return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(
                HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Unavailable);
        }
        // A clock value that is not strict UTC is reported as Unavailable rather than Rejected.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
        {
            return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(
                HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Unavailable);
        }

        Entry? entry;
        lock (_sync)
        {
            // Takes a snapshot under the lock, and entry may be null here. The authoritative
            // lookup happens again in the next locked block.
            _entries.TryGetValue(request.PreparedAuthorityContextId, out entry);
        }

        // The activation wait runs only for an entry that matches the request. A missing or
        // mismatched entry skips it and is reported as Missing or Rejected further down.
        if (entry is not null && entry.MatchesCapacityProtectionRequest(request))
        {
            // Waits until trusted time reaches the entry's ready time within its expiry. An
            // Unavailable outcome maps to Unavailable, and every other non-Active outcome maps to
            // Rejected.
            var activation = await HybridEdgePreparedContextActivationWaitV2
                .EnsureActiveAsync(
                    _trustedClock,
                    trustedNowUtc,
                    entry.ReadyAtUtc,
                    entry.ExpiresAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            if (activation.Kind != HybridEdgePreparedContextActivationWaitKindV2.Active)
            {
                return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(
                    activation.Kind == HybridEdgePreparedContextActivationWaitKindV2.Unavailable
                        ? HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Unavailable
                        : HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Rejected);
            }

            // Adopts the time reported by the activation wait, so the window checks below use the
            // post-wait time.
            trustedNowUtc = activation.TrustedNowUtc!.Value;
        }

        lock (_sync)
        {
            // Prunes at trusted time, so an entry that expired during the wait is reported as
            // Missing rather than Rejected.
            PruneExpired(trustedNowUtc);
            if (!_entries.TryGetValue(request.PreparedAuthorityContextId, out entry))
                return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Missing);
            // The first successful claim binds the command's creation time and envelope hash to
            // the entry. A later claim passes only with the identical pair, which lets the same
            // command retry. The binding stays even if a later step fails.
            if (!entry.Matches(request, trustedNowUtc)
                || !entry.TryClaimEnvelope(request.CommandCreatedAtUtc, request.OperationalEnvelopeSha256))
                return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Rejected);
        }

        HybridEdgeOfflineCapabilityLeaseStateV2 readback;
        try
        {
            // The lease is reloaded outside the lock. A load failure other than cancellation is
            // reported as Unavailable.
            readback = await _leaseStateStore.LoadActiveAsync(
                entry.LeaseIdentity,
                entry.ParentPrincipalLeaseId,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(
                HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Unavailable);
        }

        DateTimeOffset confirmedNowUtc;
        // A second trusted-time read taken after the lease load, so the lease's activity is judged
        // at a moment no earlier than the load.
        try { confirmedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(
                HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Unavailable);
        }
        // Rejects when the clock went backwards since the first read, the lease is absent, any
        // stored lease field differs, or the lease is not active at the confirmed time.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(confirmedNowUtc)
            || confirmedNowUtc < trustedNowUtc
            || readback is null
            || !entry.HasExactLeaseReadback(readback)
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(readback, confirmedNowUtc))
        {
            return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Rejected);
        }

        lock (_sync)
        {
            // The same Entry instance must still be stored. An id that was pruned, evicted or
            // reused by a new entry during the load fails ReferenceEquals, and the window is
            // re-checked at the confirmed time.
            if (!_entries.TryGetValue(request.PreparedAuthorityContextId, out var current)
                || !ReferenceEquals(current, entry)
                || !entry.Matches(request, confirmedNowUtc))
            {
                return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Rejected(HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Rejected);
            }
        }

        // The result pairs the bundle pins captured at prepare time with the freshly reloaded
        // lease. The entry stays stored, so an identical retry can acquire again until expiry.
        return HybridEdgePosPaymentPreparedAuthorityClaimResultV2.Acquired(
            new HybridEdgePosPaymentPreparedAuthorityV2(entry.BundlePins, readback));
    }

    internal int CountForTests(DateTimeOffset trustedNowUtc)
    {
        lock (_sync)
        {
            // Prunes before counting, so the total reflects only entries still live at the given
            // time.
            PruneExpired(trustedNowUtc);
            return _entries.Count;
        }
    }

    internal (int Total, int Unclaimed, int ProtectedOrClaimed) GetCountsForTests(DateTimeOffset trustedNowUtc)
    {
        lock (_sync)
        {
            PruneExpired(trustedNowUtc);
            // The third value is derived as total minus unclaimed. It counts protected and claimed
            // entries together because both have left the unclaimed set.
            return (_entries.Count, _unclaimedIds.Count, _entries.Count - _unclaimedIds.Count);
        }
    }

    /// <summary>
    /// Only ArgumentException from the lease-contract validators turns into false, and any other
    /// exception propagates.
    /// </summary>
    private static bool IsValidRegistration(HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration)
    {
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(registration.LeaseIdentity);
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(registration.Lease);
        }
        catch (ArgumentException) { return false; }
        // Besides the canonical formats, three rules must hold. Bundle pins must list exactly the
        // descriptor's required bundle types in the same order. The authority must match the
        // lease. The ready-to-expiry window must fit inside the lease, the principal lease, the
        // local lease and any managed LAN expectation.
        return IsCanonicalGuid(registration.OperationId)
            && IsCanonicalIdempotencyKey(registration.IdempotencyKey)
            && IsCanonicalGuid(registration.PaymentTypeStableSyncId)
            && IsCanonicalSha256(registration.IntentSha256)
            && IsManualDescriptor(registration.Descriptor)
            && !registration.BundlePins.IsDefault
            && registration.BundlePins.Length == registration.Descriptor.RequiredBundleTypes.Length
            && registration.BundlePins.Select(pin => pin.BundleType).SequenceEqual(registration.Descriptor.RequiredBundleTypes, StringComparer.Ordinal)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(registration.Lease, registration.LeaseIdentity)
            && HasExactAuthorityBinding(registration.Authority, registration.Lease)
            && registration.Lease.ParentPrincipalLeaseId != Guid.Empty
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(registration.ReadyAtUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(registration.ExpiresAtUtc)
            && registration.ReadyAtUtc >= registration.Lease.NotBeforeUtc
            && registration.ReadyAtUtc < registration.ExpiresAtUtc
            && registration.ExpiresAtUtc <= registration.Lease.ExpiresAtUtc
            && registration.ExpiresAtUtc <= registration.Authority.PrincipalLeaseExpiresAtUtc
            && registration.ManagedLanExpectation == registration.Authority.ManagedLanExpectation
            && IsCanonicalSha256(registration.LocalLeaseRevisionSha256)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(registration.LocalLeaseIssuedAtUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(registration.LocalLeaseExpiresAtUtc)
            && registration.LocalLeaseIssuedAtUtc < registration.LocalLeaseExpiresAtUtc
            && registration.ExpiresAtUtc <= registration.LocalLeaseExpiresAtUtc
            && (registration.ManagedLanExpectation is null
                || registration.ExpiresAtUtc <= registration.ManagedLanExpectation.ExpiresAtUtc);
    }

    private static bool IsValidClaimRequest(HybridEdgePosPaymentPreparedAuthorityClaimRequestV2 request)
    {
        // Checks only the request's own shape and canonical formats. Binding the request to a
        // stored entry is left to Entry.Matches and its helpers.
        return HybridEdgePosPaymentPreparedAuthorityProtocolV2.IsCanonicalOpaqueId(request.PreparedAuthorityContextId)
            && IsCanonicalGuid(request.OperationId)
            && IsCanonicalIdempotencyKey(request.IdempotencyKey)
            && IsCanonicalGuid(request.PaymentTypeStableSyncId)
            && IsCanonicalSha256(request.IntentSha256)
            && IsManualDescriptor(request.Descriptor)
            && request.CurrentParentPrincipalLeaseId != Guid.Empty
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(request.CommandCreatedAtUtc)
            && IsCanonicalSha256(request.OperationalEnvelopeSha256)
            && request.ManagedLanExpectation == request.CurrentAuthority.ManagedLanExpectation
            && IsCanonicalSha256(request.LocalLeaseRevisionSha256)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(request.LocalLeaseIssuedAtUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(request.LocalLeaseExpiresAtUtc)
            && request.LocalLeaseIssuedAtUtc < request.LocalLeaseExpiresAtUtc;
    }
    /// <summary>
    /// The descriptor must be the very instance the registry returns for the command type at
    /// contract version 1 and the descriptor's own engine version. An equal but separate copy
    /// fails.
    /// </summary>
    private static bool IsManualDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        try
        {
            return ReferenceEquals(HybridEdgePosCommandRegistryV2.Require(
                "payment.manual-created",
                1,
                descriptor.EngineVersion), descriptor);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // A lookup that throws ArgumentException or InvalidOperationException counts as not
            // the manual descriptor, and other exceptions propagate.
            return false;
        }
    }

    private static bool HasExactAuthorityBinding(
        HybridEdgeBundleAcquisitionAuthorityBinding authority,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease)
    {
        // Both sides must be branch-less. The lease's Guid user id is formatted with "D", which
        // gives lowercase with hyphens, before the ordinal comparison against the authority's
        // string.
        return authority.BusinessId == lease.BusinessId
            && !authority.BranchId.HasValue
            && !lease.BranchId.HasValue
            && authority.RoleVersion == lease.RoleVersion
            && string.Equals(authority.NodeId, lease.NodeId, StringComparison.Ordinal)
            && string.Equals(authority.DeviceId, lease.LocalDeviceId, StringComparison.Ordinal)
            && string.Equals(authority.UserId, lease.UserId.ToString("D"), StringComparison.Ordinal)
            && string.Equals(authority.UserScopeSha256, lease.UserScopeSha256, StringComparison.Ordinal);
    }

    internal bool HasLiveEntries(DateTimeOffset nowUtc)
    {
        // Does not prune. It uses the same strict rule as PruneExpired: an entry expiring exactly
        // at nowUtc counts as not live.
        lock (_sync) return _entries.Values.Any(entry => entry.ExpiresAtUtc > nowUtc);
    }

    private void PruneExpired(DateTimeOffset trustedNowUtc)
    {
        // The expired keys are copied to an array first, because removing from a Dictionary while
        // enumerating it throws. Expiry is inclusive: ExpiresAtUtc equal to now is removed.
        foreach (var key in _entries
            .Where(pair => pair.Value.ExpiresAtUtc <= trustedNowUtc)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _entries.Remove(key);
            _unclaimedIds.Remove(key);
        }
    }

    /// <summary>
    /// Scans the unclaimed ids linearly. Among the matches, the lowest InsertionSequence (the
    /// oldest) wins.
    /// </summary>
    private (string OpaqueId, Entry Entry)? FindExactUnclaimedRegistration(
        HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration,
        DateTimeOffset expiresAtUtc)
    {
        (string OpaqueId, Entry Entry)? best = null;
        foreach (var opaqueId in _unclaimedIds)
        {
            if (!_entries.TryGetValue(opaqueId, out var entry)
                || !entry.MatchesUnclaimedRegistration(registration, expiresAtUtc))
            {
                continue;
            }
            if (best is null || entry.InsertionSequence < best.Value.Entry.InsertionSequence)
                best = (opaqueId, entry);
        }
        return best;
    }

    private void EvictUnclaimedForAdmission(
        HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration)
    {
        // Repeats until the count is below capacity, rebuilding the per-partition groups on each
        // pass.
        while (_unclaimedIds.Count >= _unclaimedRetentionCapacity)
        {
            var incomingPartition = AuthorityPartition.From(registration);
            var groups = new Dictionary<AuthorityPartition, EvictionGroup>();
            foreach (var opaqueId in _unclaimedIds)
            {
                // An id with no entry behind it is left out of the grouping.
                if (!_entries.TryGetValue(opaqueId, out var entry)) continue;
                if (!groups.TryGetValue(entry.AuthorityPartition, out var group))
                    groups.Add(entry.AuthorityPartition, new EvictionGroup(opaqueId, entry.InsertionSequence));
                else
                    group.Add(opaqueId, entry.InsertionSequence);
            }
            if (groups.Count == 0)
            {
                // If no unclaimed id resolves to an entry, the whole set is cleared, which also
                // ends the loop.
                _unclaimedIds.Clear();
                return;
            }
            var largestCount = groups.Values.Max(group => group.Count);
            EvictionGroup victimGroup;
            // The victim group is the largest one. On a tie, the incoming partition's own group
            // loses first, otherwise the tied group holding the oldest entry loses. Example:
            // capacity 2 with A at sequence 1 and B at sequence 2. An incoming B evicts B's entry,
            // and an incoming C evicts A's entry.
            if (groups.TryGetValue(incomingPartition, out var incomingGroup)
                && incomingGroup.Count == largestCount)
            {
                victimGroup = incomingGroup;
            }
            else
            {
                victimGroup = groups.Values
                    .Where(group => group.Count == largestCount)
                    .OrderBy(group => group.OldestInsertionSequence)
                    .First();
            }
            // Only the group's oldest entry is removed on each pass.
            _entries.Remove(victimGroup.OldestOpaqueId);
            _unclaimedIds.Remove(victimGroup.OldestOpaqueId);
        }
    }

    /// <summary>
    /// Requires the exact hyphenated "D" form, a non-empty Guid, and a round trip to the same text.
    /// Because ToString("D") emits lowercase, uppercase input is rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string value)
        => Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty
        && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Allows 1 to 128 characters drawn from ASCII letters, digits and `.`, `_`, `-`, `~` and `:`,
    /// so any whitespace fails.
    /// </summary>
    private static bool IsCanonicalIdempotencyKey(string? value)
        => value is { Length: > 0 and <= 128 }
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && value.All(character => character is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or '.' or '_' or '-' or '~' or ':');

    /// <summary>
    /// Exactly 64 lowercase hex characters, and uppercase hex is rejected.
    /// </summary>
    private static bool IsCanonicalSha256(string? value)
        => value is { Length: 64 } && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Copies the registration's fields at prepare time, so later comparisons run against this
    /// snapshot rather than the registration object.
    /// </summary>
    private sealed class Entry
    {
        private Entry(
            HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration,
            DateTimeOffset expiresAtUtc,
            long insertionSequence)
        {
            OperationId = registration.OperationId;
            IdempotencyKey = registration.IdempotencyKey;
            PaymentTypeStableSyncId = registration.PaymentTypeStableSyncId;
            IntentSha256 = registration.IntentSha256;
            DescriptorCommandType = registration.Descriptor.CommandType;
            DescriptorContractVersion = registration.Descriptor.CommandContractVersion;
            DescriptorEngineVersion = registration.Descriptor.EngineVersion;
            BusinessId = registration.Authority.BusinessId;
            NodeId = registration.Authority.NodeId;
            DeviceId = registration.Authority.DeviceId;
            UserId = registration.Authority.UserId;
            UserScopeSha256 = registration.Authority.UserScopeSha256;
            RoleVersion = registration.Authority.RoleVersion;
            PrincipalLeaseExpiresAtUtc = registration.Authority.PrincipalLeaseExpiresAtUtc;
            ManagedLanExpectation = registration.ManagedLanExpectation;
            LocalLeaseRevisionSha256 = registration.LocalLeaseRevisionSha256;
            LocalLeaseIssuedAtUtc = registration.LocalLeaseIssuedAtUtc;
            LocalLeaseExpiresAtUtc = registration.LocalLeaseExpiresAtUtc;
            LeaseIdentity = registration.LeaseIdentity;
            ParentPrincipalLeaseId = registration.Lease.ParentPrincipalLeaseId;
            LeaseId = registration.Lease.LeaseId;
            FencingEpoch = registration.Lease.FencingEpoch;
            LeaseIssuedAtUtc = registration.Lease.IssuedAtUtc;
            LeaseNotBeforeUtc = registration.Lease.NotBeforeUtc;
            LeaseExpiresAtUtc = registration.Lease.ExpiresAtUtc;
            LeaseTokenSha256 = registration.Lease.TokenSha256;
            RequiredUserPermissionsSha256 = registration.Lease.RequiredUserPermissionsSha256;
            RequiredUserPermissions = registration.Lease.RequiredUserPermissions;
            BundlePins = registration.BundlePins;
            ReadyAtUtc = registration.ReadyAtUtc;
            ExpiresAtUtc = expiresAtUtc;
            InsertionSequence = insertionSequence;
            AuthorityPartition = AuthorityPartition.From(registration);
        }

        internal string OperationId { get; }
        internal string IdempotencyKey { get; }
        internal string PaymentTypeStableSyncId { get; }
        internal string IntentSha256 { get; }
        internal string DescriptorCommandType { get; }
        internal int DescriptorContractVersion { get; }
        internal string DescriptorEngineVersion { get; }
        internal int BusinessId { get; }
        internal string NodeId { get; }
        internal string DeviceId { get; }
        internal string UserId { get; }
        internal string UserScopeSha256 { get; }
        internal int RoleVersion { get; }
        internal DateTimeOffset PrincipalLeaseExpiresAtUtc { get; }
        internal HybridEdgeManagedLanAuthorizationExpectation? ManagedLanExpectation { get; }
        internal string LocalLeaseRevisionSha256 { get; }
        internal DateTimeOffset LocalLeaseIssuedAtUtc { get; }
        internal DateTimeOffset LocalLeaseExpiresAtUtc { get; }
        internal HybridEdgeOfflineCapabilityLeaseStateIdentityV2 LeaseIdentity { get; }
        internal Guid ParentPrincipalLeaseId { get; }
        internal Guid LeaseId { get; }
        internal long FencingEpoch { get; }
        internal DateTimeOffset LeaseIssuedAtUtc { get; }
        internal DateTimeOffset LeaseNotBeforeUtc { get; }
        internal DateTimeOffset LeaseExpiresAtUtc { get; }
        internal string LeaseTokenSha256 { get; }
        internal string RequiredUserPermissionsSha256 { get; }
        internal ImmutableArray<string> RequiredUserPermissions { get; }
        internal ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins { get; }
        internal DateTimeOffset ReadyAtUtc { get; }
        internal DateTimeOffset ExpiresAtUtc { get; }
        internal long InsertionSequence { get; }
        internal AuthorityPartition AuthorityPartition { get; }
        /// <summary>
        /// Together with IsCapacityProtected, these are the only mutable state, and the store
        /// changes them only while holding its lock.
        /// </summary>
        internal DateTimeOffset? ClaimedCreatedAtUtc { get; private set; }
        internal string? ClaimedOperationalEnvelopeSha256 { get; private set; }
        internal bool IsCapacityProtected { get; private set; }

        internal static Entry Create(
            HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration,
            DateTimeOffset expiresAtUtc,
            long insertionSequence)
            => new(registration, expiresAtUtc, insertionSequence);

        /// <summary>
        /// Only an untouched entry can match: not protected and with no envelope bound. Every
        /// copied field must also match, including the capped expiry, the principal lease expiry
        /// and the bundle pins in order.
        /// </summary>
        internal bool MatchesUnclaimedRegistration(
            HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration,
            DateTimeOffset expiresAtUtc)
        {
            return !IsCapacityProtected
                && ClaimedCreatedAtUtc is null
                && ClaimedOperationalEnvelopeSha256 is null
                && ReadyAtUtc == registration.ReadyAtUtc
                && ExpiresAtUtc == expiresAtUtc
                && string.Equals(OperationId, registration.OperationId, StringComparison.Ordinal)
                && string.Equals(IdempotencyKey, registration.IdempotencyKey, StringComparison.Ordinal)
                && string.Equals(PaymentTypeStableSyncId, registration.PaymentTypeStableSyncId, StringComparison.Ordinal)
                && FixedTimeEquals(IntentSha256, registration.IntentSha256)
                && string.Equals(DescriptorCommandType, registration.Descriptor.CommandType, StringComparison.Ordinal)
                && DescriptorContractVersion == registration.Descriptor.CommandContractVersion
                && string.Equals(DescriptorEngineVersion, registration.Descriptor.EngineVersion, StringComparison.Ordinal)
                && PrincipalLeaseExpiresAtUtc == registration.Authority.PrincipalLeaseExpiresAtUtc
                && ManagedLanExpectation == registration.ManagedLanExpectation
                && FixedTimeEquals(LocalLeaseRevisionSha256, registration.LocalLeaseRevisionSha256)
                && LocalLeaseIssuedAtUtc == registration.LocalLeaseIssuedAtUtc
                && LocalLeaseExpiresAtUtc == registration.LocalLeaseExpiresAtUtc
                && HasExactCurrentAuthority(registration.Authority)
                && HasExactLeaseReadback(registration.Lease)
                && BundlePins.SequenceEqual(registration.BundlePins);
        }

        /// <summary>
        /// Adds a trusted-time window check, in [ReadyAtUtc, ExpiresAtUtc), to the request binding.
        /// Once an envelope is bound, the request must carry the same creation time and hash.
        /// </summary>
        internal bool Matches(
            HybridEdgePosPaymentPreparedAuthorityClaimRequestV2 request,
            DateTimeOffset trustedNowUtc)
        {
            return trustedNowUtc >= ReadyAtUtc
                && trustedNowUtc < ExpiresAtUtc
                && MatchesCapacityProtectionRequest(request)
                && (ClaimedCreatedAtUtc is null || ClaimedCreatedAtUtc == request.CommandCreatedAtUtc)
                && (ClaimedOperationalEnvelopeSha256 is null || FixedTimeEquals(
                    ClaimedOperationalEnvelopeSha256,
                    request.OperationalEnvelopeSha256));
        }

        /// <summary>
        /// Uses the command's own creation time, not trusted time, which must fall in [ReadyAtUtc,
        /// ExpiresAtUtc). The principal lease may have rotated as long as MatchesCurrentPrincipal
        /// accepts the new one.
        /// </summary>
        internal bool MatchesCapacityProtectionRequest(
            HybridEdgePosPaymentPreparedAuthorityClaimRequestV2 request)
        {
            return request.CommandCreatedAtUtc >= ReadyAtUtc
                && request.CommandCreatedAtUtc < ExpiresAtUtc
                && string.Equals(OperationId, request.OperationId, StringComparison.Ordinal)
                && string.Equals(IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)
                && string.Equals(PaymentTypeStableSyncId, request.PaymentTypeStableSyncId, StringComparison.Ordinal)
                && FixedTimeEquals(IntentSha256, request.IntentSha256)
                && string.Equals(DescriptorCommandType, request.Descriptor.CommandType, StringComparison.Ordinal)
                && DescriptorContractVersion == request.Descriptor.CommandContractVersion
                && string.Equals(DescriptorEngineVersion, request.Descriptor.EngineVersion, StringComparison.Ordinal)
                && MatchesCurrentPrincipal(request)
                && ManagedLanExpectation == request.ManagedLanExpectation
                && FixedTimeEquals(LocalLeaseRevisionSha256, request.LocalLeaseRevisionSha256)
                && LocalLeaseIssuedAtUtc == request.LocalLeaseIssuedAtUtc
                && LocalLeaseExpiresAtUtc == request.LocalLeaseExpiresAtUtc
                && HasExactCurrentAuthority(request.CurrentAuthority);
        }

        /// <summary>
        /// Marks the entry protected unconditionally, even when the envelope then fails to match.
        /// The first call binds the pair, and later calls return true only for the identical pair.
        /// </summary>
        internal bool TryClaimEnvelope(DateTimeOffset commandCreatedAtUtc, string operationalEnvelopeSha256)
        {
            IsCapacityProtected = true;
            if (ClaimedCreatedAtUtc is null && ClaimedOperationalEnvelopeSha256 is null)
            {
                ClaimedCreatedAtUtc = commandCreatedAtUtc;
                ClaimedOperationalEnvelopeSha256 = operationalEnvelopeSha256;
                return true;
            }
            return ClaimedCreatedAtUtc == commandCreatedAtUtc
                && ClaimedOperationalEnvelopeSha256 is not null
                && FixedTimeEquals(ClaimedOperationalEnvelopeSha256, operationalEnvelopeSha256);
        }

        internal void ProtectFromCapacity() => IsCapacityProtected = true;

        /// <summary>
        /// Used both by prepare, against the registration's lease, and by claim, against the
        /// reloaded lease. Required permissions must match in the same order.
        /// </summary>
        internal bool HasExactLeaseReadback(HybridEdgeOfflineCapabilityLeaseStateV2 readback)
        {
            return HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(readback, LeaseIdentity)
                && readback.ParentPrincipalLeaseId == ParentPrincipalLeaseId
                && readback.LeaseId == LeaseId
                && readback.FencingEpoch == FencingEpoch
                && readback.IssuedAtUtc == LeaseIssuedAtUtc
                && readback.NotBeforeUtc == LeaseNotBeforeUtc
                && readback.ExpiresAtUtc == LeaseExpiresAtUtc
                && FixedTimeEquals(readback.TokenSha256, LeaseTokenSha256)
                && FixedTimeEquals(readback.RequiredUserPermissionsSha256, RequiredUserPermissionsSha256)
                && readback.RequiredUserPermissions.SequenceEqual(RequiredUserPermissions, StringComparer.Ordinal);
        }

        /// <summary>
        /// Also compares the authority's managed LAN expectation. Principal lease expiry is not
        /// compared here, and only the prepare path checks it separately.
        /// </summary>
        private bool HasExactCurrentAuthority(HybridEdgeBundleAcquisitionAuthorityBinding authority)
        {
            return authority.BusinessId == BusinessId
                && !authority.BranchId.HasValue
                && authority.RoleVersion == RoleVersion
                && string.Equals(authority.NodeId, NodeId, StringComparison.Ordinal)
                && string.Equals(authority.DeviceId, DeviceId, StringComparison.Ordinal)
                && string.Equals(authority.UserId, UserId, StringComparison.Ordinal)
                && string.Equals(authority.UserScopeSha256, UserScopeSha256, StringComparison.Ordinal)
                && authority.ManagedLanExpectation == ManagedLanExpectation;
        }

        private bool MatchesCurrentPrincipal(HybridEdgePosPaymentPreparedAuthorityClaimRequestV2 request)
        {
            // An unchanged parent principal lease id is accepted without parsing.
            if (request.CurrentParentPrincipalLeaseId == ParentPrincipalLeaseId) return true;
            // Parses the request's current principal lease against identity values taken from the
            // stored entry and the request's current principal expiry.
            var locatorResult = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
                request.CurrentAuthority.AcquisitionRequest.PrincipalLease,
                new HybridEdgePrincipalLeaseLocatorExpectation(
                    LeaseIdentity.CloudDeviceId,
                    BusinessId,
                    NodeId,
                    DeviceId,
                    LeaseIdentity.UserId,
                    RoleVersion,
                    request.CurrentAuthority.PrincipalLeaseExpiresAtUtc));
            var locator = locatorResult.Locator;
            // A rotated parent is accepted only if the locator names it, carries the same bridge
            // token, was issued within the stored lease's [IssuedAt, ExpiresAt), and expires no
            // earlier than that lease. Example: with a stored lease from 10:00 to 10:30, a locator
            // issued at 10:10 and expiring at 11:00 passes, and one issued at 10:30 fails.
            return locator is not null
                && locator.ParentPrincipalLeaseId == request.CurrentParentPrincipalLeaseId
                && locator.BridgeTokenId == LeaseIdentity.BridgeTokenId
                && LeaseIssuedAtUtc <= locator.IssuedAtUtc
                && locator.IssuedAtUtc < LeaseExpiresAtUtc
                && LeaseExpiresAtUtc <= locator.ExpiresAtUtc;
        }

        private static bool FixedTimeEquals(string left, string right)
            => HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(left, right);
    }

    /// <summary>
    /// A record struct, so value equality lets it key the eviction dictionary. Role version and
    /// expiry are left out, so registrations that differ only in those share a partition.
    /// </summary>
    private readonly record struct AuthorityPartition(
        int BusinessId,
        string NodeId,
        string DeviceId,
        string UserId,
        string UserScopeSha256)
    {
        internal static AuthorityPartition From(
            HybridEdgePosPaymentPreparedAuthorityRegistrationV2 registration)
            => new(
                registration.Authority.BusinessId,
                registration.Authority.NodeId,
                registration.Authority.DeviceId,
                registration.Authority.UserId,
                registration.Authority.UserScopeSha256);
    }

    /// <summary>
    /// Counts the members of one partition and remembers the member with the lowest insertion
    /// sequence. It starts with its first member already counted.
    /// </summary>
    private sealed class EvictionGroup
    {
        public EvictionGroup(string oldestOpaqueId, long oldestInsertionSequence)
        {
            Count = 1;
            OldestOpaqueId = oldestOpaqueId;
            OldestInsertionSequence = oldestInsertionSequence;
        }

        internal int Count { get; private set; }
        internal string OldestOpaqueId { get; private set; }
        internal long OldestInsertionSequence { get; private set; }

        internal void Add(string opaqueId, long insertionSequence)
        {
            Count++;
            // Replaces the oldest member only on a strictly lower sequence.
            if (insertionSequence < OldestInsertionSequence)
            {
                OldestOpaqueId = opaqueId;
                OldestInsertionSequence = insertionSequence;
            }
        }
    }
}
