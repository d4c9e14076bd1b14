/*
 * Keeps a bounded in-memory map from random opaque ids to validated order-creation registrations,
 * so that a later claim can be checked against the same operation, idempotency key, payload hash,
 * descriptor, authority and bundle pins. TryPrepare validates a registration and caps its
 * lifetime. It then returns an identical existing entry or inserts a new one, evicting the oldest
 * unprotected entries when the map is full. TryClaimAsync checks the binding under the lock and
 * marks the entry protected. It reads the clock and waits for activation outside the lock, then
 * re-locks to confirm that the same entry object is still present and inside its window before
 * returning its pins. Every read and write of the dictionary happens while holding _sync.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderPreparedGenerationStoreV2
{
    /// <summary>
    /// Default number of entries kept before eviction starts; the constructor rejects zero or
    /// negative capacities.
    /// </summary>
    internal const int DefaultRetentionCapacity = 1024;

    /// <summary>
    /// Upper bound on an entry's life, measured from CommandNotBeforeUtc. For example, with
    /// not-before 10:00:00 and a registration expiry of 10:20:00, the stored entry expires at
    /// 10:05:00.
    /// </summary>
    internal static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Used only by TryClaimAsync, both for its own reading and as the source handed to the
    /// activation wait.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly int _retentionCapacity;
    private readonly object _sync;
    /// <summary>
    /// Keyed by the opaque id returned from TryPrepare, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    /// <summary>
    /// Increases on every insertion attempt under the lock, including attempts whose id collides.
    /// The lowest value marks the oldest entry for eviction and for choosing among duplicate
    /// matches.
    /// </summary>
    private long _nextInsertionSequence;

    public HybridEdgePosOrderPreparedGenerationStoreV2(
        IHybridEdgeBundleClockHighWater trustedClock,
        int retentionCapacity = DefaultRetentionCapacity)
    {
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        if (retentionCapacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(retentionCapacity));
        }

        _retentionCapacity = retentionCapacity;
        _sync = new object();
        _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns false with a null id and a default expiry when the registration is invalid, when the
    /// capped window is empty, when every entry is capacity-protected, or when four generated ids
    /// all collide.
    /// </summary>
    internal bool TryPrepare(
        HybridEdgePosOrderPreparedGenerationRegistrationV2 registration,
        out string? preparedGenerationContextId,
        out DateTimeOffset preparedGenerationExpiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(registration);
        preparedGenerationContextId = null;
        preparedGenerationExpiresAtUtc = default;
        if (!IsValidRegistration(registration))
        {
            return false;
        }

        // The expiry is the earlier of the registration's own expiry and not-before plus five
        // minutes. Not-before 10:00 with expiry 10:03 keeps 10:03, while expiry 10:09 becomes
        // 10:05.
        var expiresAtUtc = registration.CommandNotBeforeUtc + MaximumLifetime;
        expiresAtUtc = registration.ExpiresAtUtc <= expiresAtUtc
            ? registration.ExpiresAtUtc
            : expiresAtUtc;
        // Refuses a window of zero or negative length, so no entry is stored that could never
        // satisfy the half-open claim window.
        if (expiresAtUtc <= registration.CommandNotBeforeUtc)
        {
            return false;
        }

        lock (_sync)
        {
            // Pruning here uses the registration's not-before time rather than the clock. Entries
            // whose expiry is at or before that instant are dropped before the duplicate search
            // and the capacity check.
            PruneExpired(registration.CommandNotBeforeUtc);
            // Makes preparation idempotent: an identical registration with the same capped expiry
            // gets back the existing id and expiry, and no sequence number is consumed.
            var existing = FindExactRegistration(registration, expiresAtUtc);
            if (existing is not null)
            {
                preparedGenerationContextId = existing.Value.Key;
                preparedGenerationExpiresAtUtc = existing.Value.Value.ExpiresAtUtc;
                return true;
            }

            // Evicts unprotected entries, oldest first, until there is room. Example: capacity 2
            // holding A (seq 0, protected) and B (seq 1) removes B. If every entry is protected,
            // nothing is inserted and false is returned.
            while (_entries.Count >= _retentionCapacity)
            {
                var evictable = _entries
                    .Where(static pair => !pair.Value.IsCapacityProtected)
                    .OrderBy(static pair => pair.Value.InsertionSequence)
                    .Select(static pair => pair.Key)
                    .FirstOrDefault();
                if (evictable is null)
                {
                    return false;
                }

                _entries.Remove(evictable);
            }

            // Each attempt creates a fresh id and a fresh Entry with a new sequence number. A key
            // collision simply retries, up to four times in total.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var opaqueId = HybridEdgePosOrderPreparedGenerationProtocolV2.CreateOpaqueId();
                var entry = Entry.Create(registration, expiresAtUtc, _nextInsertionSequence++);
                if (!_entries.TryAdd(opaqueId, entry))
                {
                    continue;
                }

                preparedGenerationContextId = opaqueId;
                preparedGenerationExpiresAtUtc = expiresAtUtc;
                return true;
            }
        }

        // Reached only after all four attempts hit existing keys.
        return false;
    }

    /// <summary>
    /// Reports Missing when the id is unknown or was replaced or pruned during the wait,
    /// Unavailable when the clock or activation cannot supply a time, and Rejected for invalid or
    /// mismatched requests. Otherwise it returns Acquired with the entry's pins.
    /// </summary>
    internal async Task<HybridEdgePosOrderPreparedGenerationClaimResultV2> TryClaimAsync(
        HybridEdgePosOrderPreparedGenerationClaimRequestV2 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is honoured before any lock is taken or any state changes.
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsValidClaimRequest(request))
        {
            return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                HybridEdgePosOrderPreparedGenerationClaimKindV2.Rejected);
        }

        // Captured so the second locked section can verify, by reference, that the same object is
        // still stored.
        Entry entry;
        lock (_sync)
        {
            // No pruning happens in this first section. An entry past its expiry can still be
            // found here; the clock-based window is enforced only in the second section.
            if (!_entries.TryGetValue(request.PreparedGenerationContextId, out entry!))
            {
                return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                    HybridEdgePosOrderPreparedGenerationClaimKindV2.Missing);
            }

            // This first check uses only the request's own CommandCreatedAtUtc and the bound
            // fields, because no clock reading exists yet.
            if (!entry.MatchesBinding(request))
            {
                return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                    HybridEdgePosOrderPreparedGenerationClaimKindV2.Rejected);
            }

            // Protects the entry before the awaits below, so that a concurrent TryPrepare cannot
            // evict it during the wait. The flag is never cleared, even if this claim later fails;
            // only expiry pruning removes the entry.
            entry.ProtectFromCapacity();
        }

        DateTimeOffset trustedNow;
        try
        {
            // The clock is read outside the lock so the await never holds _sync.
            trustedNow = await _trustedClock
                .GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged instead of being turned into an Unavailable
            // result.
            throw;
        }
        catch (Exception)
        {
            // Any other clock failure becomes Unavailable rather than an exception.
            return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                HybridEdgePosOrderPreparedGenerationClaimKindV2.Unavailable);
        }

        // A reading that is not strict UTC is treated like an unavailable clock.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNow))
        {
            return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                HybridEdgePosOrderPreparedGenerationClaimKindV2.Unavailable);
        }

        // Waits, through the same clock source, for the entry's window to become active. The
        // returned TrustedNowUtc replaces the earlier reading.
        var activation = await HybridEdgePreparedContextActivationWaitV2
            .EnsureActiveAsync(
                _trustedClock,
                trustedNow,
                entry.CommandNotBeforeUtc,
                entry.ExpiresAtUtc,
                cancellationToken)
            .ConfigureAwait(false);
        // An Unavailable activation stays Unavailable. Every other non-active outcome is reported
        // as Rejected.
        if (activation.Kind != HybridEdgePreparedContextActivationWaitKindV2.Active)
        {
            return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                activation.Kind == HybridEdgePreparedContextActivationWaitKindV2.Unavailable
                    ? HybridEdgePosOrderPreparedGenerationClaimKindV2.Unavailable
                    : HybridEdgePosOrderPreparedGenerationClaimKindV2.Rejected);
        }

        // The null-forgiving access relies on an Active result always carrying a time.
        trustedNow = activation.TrustedNowUtc!.Value;

        lock (_sync)
        {
            // Pruning with the post-wait time removes an entry that expired while the call was
            // waiting, so that case is reported as Missing.
            PruneExpired(trustedNow);
            // A different Entry object stored under the same id counts as Missing, not as a match.
            if (!_entries.TryGetValue(request.PreparedGenerationContextId, out var currentEntry) ||
                !ReferenceEquals(currentEntry, entry))
            {
                return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                    HybridEdgePosOrderPreparedGenerationClaimKindV2.Missing);
            }

            // Rechecks the full binding together with not-before <= now < expiry, using the
            // post-wait time.
            if (!entry.Matches(request, trustedNow))
            {
                return HybridEdgePosOrderPreparedGenerationClaimResultV2.Rejected(
                    HybridEdgePosOrderPreparedGenerationClaimKindV2.Rejected);
            }

            entry.ProtectFromCapacity();
            // The entry is not removed on success, so the same context can be acquired again until
            // it expires. The generation carries the stored pins and the time used for the checks.
            return HybridEdgePosOrderPreparedGenerationClaimResultV2.Acquired(
                new HybridEdgePosOrderPreparedGenerationV2(
                    entry.BundlePins,
                    trustedNow));
        }
    }

    /// <summary>
    /// Prunes with the supplied time first, so the count excludes entries expiring at or before it.
    /// </summary>
    internal int CountForTests(DateTimeOffset trustedNowUtc)
    {
        lock (_sync)
        {
            PruneExpired(trustedNowUtc);
            return _entries.Count;
        }
    }

    /// <summary>
    /// Requires canonical identifiers, the registry's order-create descriptor, a valid authority,
    /// and pins that match it. It also needs strict-UTC times with not-before before expiry. Unless
    /// SignedWindowsAreEvidence is set, the expiry must not pass the principal lease or the managed
    /// LAN expectation's expiry.
    /// </summary>
    private static bool IsValidRegistration(
        HybridEdgePosOrderPreparedGenerationRegistrationV2 registration)
    {
        return IsCanonicalGuid(registration.OperationId) &&
               IsCanonicalIdempotencyKey(registration.IdempotencyKey) &&
               IsCanonicalSha256(registration.CanonicalPayloadSha256) &&
               IsOrderCreateDescriptor(registration.Descriptor) &&
               IsValidAuthority(registration.Authority) &&
               HasExactBundlePins(
                   registration.BundlePins,
                   registration.Descriptor,
                   registration.Authority) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(registration.CommandNotBeforeUtc) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(registration.ExpiresAtUtc) &&
               registration.CommandNotBeforeUtc < registration.ExpiresAtUtc &&
               (registration.SignedWindowsAreEvidence ||
                registration.ExpiresAtUtc <= registration.Authority.PrincipalLeaseExpiresAtUtc) &&
               (registration.SignedWindowsAreEvidence ||
                registration.Authority.ManagedLanExpectation is null ||
                registration.ExpiresAtUtc <= registration.Authority.ManagedLanExpectation.ExpiresAtUtc);
    }

    /// <summary>
    /// A claim carries no bundle pins, so only identifiers, the command time, the descriptor and
    /// the current authority are checked. The binding to the stored entry comes later.
    /// </summary>
    private static bool IsValidClaimRequest(
        HybridEdgePosOrderPreparedGenerationClaimRequestV2 request)
    {
        return HybridEdgePosOrderPreparedGenerationProtocolV2.IsCanonicalOpaqueId(
                   request.PreparedGenerationContextId) &&
               IsCanonicalGuid(request.OperationId) &&
               IsCanonicalIdempotencyKey(request.IdempotencyKey) &&
               IsCanonicalSha256(request.CanonicalPayloadSha256) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(request.CommandCreatedAtUtc) &&
               IsOrderCreateDescriptor(request.Descriptor) &&
               IsValidAuthority(request.CurrentAuthority);
    }

    /// <summary>
    /// Passes only the exact instance the registry returns for these literal arguments; an equal
    /// but distinct descriptor object fails. ArgumentException and InvalidOperationException from
    /// the registry become false, while other exceptions propagate.
    /// </summary>
    private static bool IsOrderCreateDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        try
        {
            return ReferenceEquals(
                descriptor,
                HybridEdgePosCommandRegistryV2.Require(
                    "order.created",
                    2,
                    "pos-kernel-v12"));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// BranchId must be null, and every pin check later requires the same null branch. A non-null
    /// managed LAN expectation must agree with the authority's fields.
    /// </summary>
    private static bool IsValidAuthority(HybridEdgeBundleAcquisitionAuthorityBinding? authority)
    {
        return authority is not null &&
               authority.BusinessId > 0 &&
               authority.BranchId is null &&
               IsBoundedIdentity(authority.NodeId) &&
               IsBoundedIdentity(authority.DeviceId) &&
               IsCanonicalGuid(authority.UserId) &&
               IsCanonicalSha256(authority.UserScopeSha256) &&
               authority.RoleVersion > 0 &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(authority.PrincipalLeaseExpiresAtUtc) &&
               IsValidManagedLanExpectation(authority.ManagedLanExpectation, authority);
    }

    private static bool IsValidManagedLanExpectation(
        HybridEdgeManagedLanAuthorizationExpectation? expectation,
        HybridEdgeBundleAcquisitionAuthorityBinding authority)
    {
        // The authority's UserId is parsed as a "D" guid to compare with the expectation's Guid.
        // The expectation's own window must be strict UTC with issue time before expiry.
        return expectation is null ||
               (expectation.SessionId != Guid.Empty &&
                expectation.BusinessId == authority.BusinessId &&
                string.Equals(expectation.NodeId, authority.NodeId, StringComparison.Ordinal) &&
                string.Equals(
                    expectation.LocalDeviceId,
                    authority.DeviceId,
                    StringComparison.Ordinal) &&
                Guid.TryParseExact(authority.UserId, "D", out var authorityUserId) &&
                expectation.UserId == authorityUserId &&
                expectation.RoleVersion == authority.RoleVersion &&
                expectation.FencingEpoch >= 0 &&
                HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(expectation.IssuedAtUtc) &&
                HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(expectation.ExpiresAtUtc) &&
                expectation.IssuedAtUtc < expectation.ExpiresAtUtc);
    }

    /// <summary>
    /// Pins must list the descriptor's required types in order. They may then include
    /// "pos-customer-read-v1" and after it "pos-floor-v3", each at most once and only in that
    /// order. With required [a, b], the sequence [a, b, floor, customer] fails, because customer is
    /// left unconsumed after floor.
    /// </summary>
    private static bool HasExactBundlePins(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeBundleAcquisitionAuthorityBinding authority)
    {
        // A default array is rejected outright. The length must lie between the required count and
        // that count plus two.
        if (pins.IsDefault ||
            pins.Length < descriptor.RequiredBundleTypes.Length ||
            pins.Length > descriptor.RequiredBundleTypes.Length + 2)
        {
            return false;
        }

        for (var index = 0; index < descriptor.RequiredBundleTypes.Length; index++)
        {
            if (!HasExactBundlePin(
                    pins[index],
                    descriptor.RequiredBundleTypes[index],
                    authority))
            {
                return false;
            }
        }

        var optionalIndex = descriptor.RequiredBundleTypes.Length;
        if (optionalIndex < pins.Length &&
            string.Equals(
                pins[optionalIndex].BundleType,
                "pos-customer-read-v1",
                StringComparison.Ordinal))
        {
            if (!HasExactBundlePin(
                    pins[optionalIndex],
                    "pos-customer-read-v1",
                    authority))
            {
                return false;
            }

            optionalIndex++;
        }

        if (optionalIndex < pins.Length &&
            string.Equals(
                pins[optionalIndex].BundleType,
                "pos-floor-v3",
                StringComparison.Ordinal))
        {
            if (!HasExactBundlePin(
                    pins[optionalIndex],
                    "pos-floor-v3",
                    authority))
            {
                return false;
            }

            optionalIndex++;
        }

        // True only if every pin was consumed by the required or optional checks.
        return optionalIndex == pins.Length;
    }

    private static bool HasExactBundlePin(
        HybridEdgeCommandDispatchBundlePinV2 pin,
        string expectedBundleType,
        HybridEdgeBundleAcquisitionAuthorityBinding authority)
    {
        // Each pin must carry the expected type and match the authority's business, branch, role
        // version, user scope hash, node and device. Its generation id and payload hash must be
        // canonical SHA-256 values.
        return pin is not null &&
               string.Equals(pin.BundleType, expectedBundleType, StringComparison.Ordinal) &&
               pin.BusinessId == authority.BusinessId &&
               pin.BranchId == authority.BranchId &&
               pin.RoleVersion == authority.RoleVersion &&
               FixedTimeEquals(pin.UserScopeSha256, authority.UserScopeSha256) &&
               string.Equals(pin.NodeId, authority.NodeId, StringComparison.Ordinal) &&
               string.Equals(pin.DeviceId, authority.DeviceId, StringComparison.Ordinal) &&
               IsCanonicalSha256(pin.GenerationId) &&
               IsBoundedSnapshotVersion(pin.SnapshotVersion) &&
               IsCanonicalSha256(pin.PayloadSha256);
    }

    private void PruneExpired(DateTimeOffset trustedNowUtc)
    {
        // Keys are copied to an array first, because removing from a Dictionary while enumerating
        // it throws. The removal test is inclusive, so an entry expiring exactly at the given time
        // is gone, consistent with the exclusive upper bound in Matches.
        foreach (var expired in _entries
                     .Where(pair => pair.Value.ExpiresAtUtc <= trustedNowUtc)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _entries.Remove(expired);
        }
    }

    /// <summary>
    /// Scans every entry and, if several match, returns the one with the lowest InsertionSequence;
    /// returns null when none match.
    /// </summary>
    private KeyValuePair<string, Entry>? FindExactRegistration(
        HybridEdgePosOrderPreparedGenerationRegistrationV2 registration,
        DateTimeOffset expiresAtUtc)
    {
        KeyValuePair<string, Entry>? first = null;
        foreach (var pair in _entries)
        {
            if (!pair.Value.MatchesRegistration(registration, expiresAtUtc))
            {
                continue;
            }

            if (first is null ||
                pair.Value.InsertionSequence < first.Value.Value.InsertionSequence)
            {
                first = pair;
            }
        }

        return first;
    }

    private static bool IsCanonicalGuid(string? value)
    {
        // Only the lowercase hyphenated "D" form round-trips, so an uppercase or braced guid
        // fails, as does the all-zero guid.
        return Guid.TryParseExact(value, "D", out var guid) &&
               guid != Guid.Empty &&
               string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    private static bool IsCanonicalIdempotencyKey(string? value)
    {
        // Allows 1 to 160 characters from ASCII letters, digits and . _ : - ~. For example
        // "order:42" passes, while "order 42" fails.
        return value is {Length: > 0 and <= 160} &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               value.All(static character =>
                   character is >= 'A' and <= 'Z' or
                   >= 'a' and <= 'z' or
                   >= '0' and <= '9' or
                   '.' or '_' or ':' or '-' or '~');
    }

    private static bool IsCanonicalSha256(string? value)
    {
        // Delegates to the contract's lowercase SHA-256 check.
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(value);
    }

    private static bool IsBoundedIdentity(string? value)
    {
        // Allows 1 to 256 characters with no leading or trailing whitespace and no control
        // characters.
        return value is {Length: > 0 and <= 256} &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               !value.Any(char.IsControl);
    }

    private static bool IsBoundedSnapshotVersion(string? value)
    {
        return value is {Length: > 0 and <= 256} &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               !value.Any(char.IsControl);
    }

    private static bool FixedTimeEquals(string left, string right)
    {
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(left, right);
    }

    /// <summary>
    /// Holds a copy of a registration's fields taken at insertion. The descriptor is stored as its
    /// three identifying values rather than as a reference. IsCapacityProtected is the only mutable
    /// field, and it is only set while holding the store's lock.
    /// </summary>
    private sealed class Entry
    {
        private Entry(
            HybridEdgePosOrderPreparedGenerationRegistrationV2 registration,
            DateTimeOffset expiresAtUtc,
            long insertionSequence)
        {
            OperationId = registration.OperationId;
            IdempotencyKey = registration.IdempotencyKey;
            CanonicalPayloadSha256 = registration.CanonicalPayloadSha256;
            DescriptorCommandType = registration.Descriptor.CommandType;
            DescriptorContractVersion = registration.Descriptor.CommandContractVersion;
            DescriptorEngineVersion = registration.Descriptor.EngineVersion;
            Authority = AuthoritySnapshot.From(registration.Authority);
            BundlePins = registration.BundlePins.ToImmutableArray();
            CommandNotBeforeUtc = registration.CommandNotBeforeUtc;
            ExpiresAtUtc = expiresAtUtc;
            InsertionSequence = insertionSequence;
        }

        internal string OperationId { get; }
        internal string IdempotencyKey { get; }
        internal string CanonicalPayloadSha256 { get; }
        internal string DescriptorCommandType { get; }
        internal int DescriptorContractVersion { get; }
        internal string DescriptorEngineVersion { get; }
        internal AuthoritySnapshot Authority { get; }
        internal ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins { get; }
        internal DateTimeOffset CommandNotBeforeUtc { get; }
        internal DateTimeOffset ExpiresAtUtc { get; }
        internal long InsertionSequence { get; }
        internal bool IsCapacityProtected { get; private set; }

        internal static Entry Create(
            HybridEdgePosOrderPreparedGenerationRegistrationV2 registration,
            DateTimeOffset expiresAtUtc,
            long insertionSequence)
        {
            return new Entry(
                registration,
                expiresAtUtc,
                insertionSequence);
        }

        /// <summary>
        /// Compares against the capped expiry, not the registration's raw expiry. With not-before
        /// 10:00, registrations expiring at 10:07 and at 10:09 both cap to 10:05 and therefore
        /// match the same entry.
        /// </summary>
        internal bool MatchesRegistration(
            HybridEdgePosOrderPreparedGenerationRegistrationV2 registration,
            DateTimeOffset expiresAtUtc)
        {
            return CommandNotBeforeUtc == registration.CommandNotBeforeUtc &&
                   ExpiresAtUtc == expiresAtUtc &&
                   string.Equals(OperationId, registration.OperationId, StringComparison.Ordinal) &&
                   string.Equals(IdempotencyKey, registration.IdempotencyKey, StringComparison.Ordinal) &&
                   FixedTimeEquals(CanonicalPayloadSha256, registration.CanonicalPayloadSha256) &&
                   HasExactDescriptor(registration.Descriptor) &&
                   Authority.Matches(registration.Authority) &&
                   BundlePins.SequenceEqual(registration.BundlePins);
        }

        internal bool MatchesBinding(HybridEdgePosOrderPreparedGenerationClaimRequestV2 request)
        {
            // The request's creation time must fall in the half-open window [not-before, expiry).
            // Pins are not compared, because a claim does not supply them.
            return request.CommandCreatedAtUtc >= CommandNotBeforeUtc &&
                   request.CommandCreatedAtUtc < ExpiresAtUtc &&
                   string.Equals(OperationId, request.OperationId, StringComparison.Ordinal) &&
                   string.Equals(IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal) &&
                   FixedTimeEquals(CanonicalPayloadSha256, request.CanonicalPayloadSha256) &&
                   HasExactDescriptor(request.Descriptor) &&
                   Authority.Matches(request.CurrentAuthority);
        }

        internal bool Matches(
            HybridEdgePosOrderPreparedGenerationClaimRequestV2 request,
            DateTimeOffset trustedNowUtc)
        {
            // Adds the clock window check to the request binding.
            return trustedNowUtc >= CommandNotBeforeUtc &&
                   trustedNowUtc < ExpiresAtUtc &&
                   MatchesBinding(request);
        }

        /// <summary>
        /// One-way: nothing in the store resets the flag.
        /// </summary>
        internal void ProtectFromCapacity()
        {
            IsCapacityProtected = true;
        }

        private bool HasExactDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
        {
            return string.Equals(
                       DescriptorCommandType,
                       descriptor.CommandType,
                       StringComparison.Ordinal) &&
                   DescriptorContractVersion == descriptor.CommandContractVersion &&
                   string.Equals(
                       DescriptorEngineVersion,
                       descriptor.EngineVersion,
                       StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Holds the authority values compared on later calls, including the lease expiry, the offline
    /// write profile and the managed LAN expectation.
    /// </summary>
    private sealed record AuthoritySnapshot(
        int BusinessId,
        long? BranchId,
        string NodeId,
        string DeviceId,
        string UserId,
        string UserScopeSha256,
        int RoleVersion,
        DateTimeOffset PrincipalLeaseExpiresAtUtc,
        string OfflineWriteProfileId,
        string OfflineWriteCommandContractSetSha256,
        ImmutableArray<string> OfflineWriteCommandTypes,
        HybridEdgeManagedLanAuthorizationExpectation? ManagedLanExpectation)
    {
        internal static AuthoritySnapshot From(HybridEdgeBundleAcquisitionAuthorityBinding authority)
        {
            return new AuthoritySnapshot(
                authority.BusinessId,
                authority.BranchId,
                authority.NodeId,
                authority.DeviceId,
                authority.UserId,
                authority.UserScopeSha256,
                authority.RoleVersion,
                authority.PrincipalLeaseExpiresAtUtc,
                authority.OfflineWriteProfileId,
                authority.OfflineWriteCommandContractSetSha256,
                authority.OfflineWriteCommandTypes.IsDefault
                    ? ImmutableArray<string>.Empty
                    : authority.OfflineWriteCommandTypes.ToImmutableArray(),
                authority.ManagedLanExpectation);
        }

        /// <summary>
        /// Matches only when every bound field is equal. A default command-type array on the
        /// incoming authority is normalized to empty, the same way From stores it.
        /// </summary>
        internal bool Matches(HybridEdgeBundleAcquisitionAuthorityBinding authority)
        {
            return authority.BusinessId == BusinessId &&
                   authority.BranchId == BranchId &&
                   authority.RoleVersion == RoleVersion &&
                   authority.PrincipalLeaseExpiresAtUtc == PrincipalLeaseExpiresAtUtc &&
                   string.Equals(authority.NodeId, NodeId, StringComparison.Ordinal) &&
                   string.Equals(authority.DeviceId, DeviceId, StringComparison.Ordinal) &&
                   string.Equals(authority.UserId, UserId, StringComparison.Ordinal) &&
                   FixedTimeEquals(
                       authority.UserScopeSha256,
                       UserScopeSha256) &&
                   string.Equals(
                       authority.OfflineWriteProfileId,
                       OfflineWriteProfileId,
                       StringComparison.Ordinal) &&
                   FixedTimeEquals(
                       authority.OfflineWriteCommandContractSetSha256,
                       OfflineWriteCommandContractSetSha256) &&
                   (authority.OfflineWriteCommandTypes.IsDefault
                       ? ImmutableArray<string>.Empty
                       : authority.OfflineWriteCommandTypes)
                   .SequenceEqual(OfflineWriteCommandTypes, StringComparer.Ordinal) &&
                   SameManagedLanExpectation(
                       authority.ManagedLanExpectation,
                       ManagedLanExpectation);
        }

        private static bool SameManagedLanExpectation(
            HybridEdgeManagedLanAuthorizationExpectation? left,
            HybridEdgeManagedLanAuthorizationExpectation? right)
        {
            // Two null expectations match; a null paired with a non-null does not. Otherwise every
            // field, including FencingEpoch and both timestamps, must be equal.
            return left is null
                ? right is null
                : right is not null &&
                  left.SessionId == right.SessionId &&
                  left.BusinessId == right.BusinessId &&
                  string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal) &&
                  string.Equals(
                      left.LocalDeviceId,
                      right.LocalDeviceId,
                      StringComparison.Ordinal) &&
                  left.UserId == right.UserId &&
                  left.RoleVersion == right.RoleVersion &&
                  left.FencingEpoch == right.FencingEpoch &&
                  left.IssuedAtUtc == right.IssuedAtUtc &&
                  left.ExpiresAtUtc == right.ExpiresAtUtc;
        }

        /// <summary>
        /// Replaces the record's generated ToString, which would print every positional property,
        /// with a fixed string.
        /// </summary>
        public override string ToString() => "AuthoritySnapshot { Authority = [PROTECTED] }";
    }
}
