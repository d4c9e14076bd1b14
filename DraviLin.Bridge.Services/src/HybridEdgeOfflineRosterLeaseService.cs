using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps offline staff leases for the business devices up to date.
/// The list of the business devices, with a fresh staff lease for each, is a
/// small authenticated call to the cloud; the answer is stored locally and
/// handed out as warm leases for the local node. Staff leases are stored per
/// device and user, so two devices of one business can each let in the same
/// person while both are offline.
///
/// The refresh runs at once when a refresh is requested and otherwise every
/// three hours, or earlier when a stored lease is close to its expiry.
/// </summary>
internal sealed class HybridEdgeOfflineRosterLeaseService
{
    private ConfigurationService _configurationService;
    private IHttpClientFactory _httpClientFactory;
    private HybridEdgeOfflineUserVerifierStore _store;
    private HybridEdgeSimpleTrustPolicy _simpleTrust;
    private TimeProvider _timeProvider;
    private ILogger<HybridEdgeOfflineRosterLeaseService> _logger;
    internal static readonly TimeSpan RefreshInterval = global::System.TimeSpan.FromHours(3);

    // Leases that expire within this margin are renewed ahead of the regular
    // refresh interval.
    internal static readonly TimeSpan RenewBeforeExpiry = global::System.TimeSpan.FromHours(4);

    // Only devices that were active within this window appear in the list at
    // all, so the device limit does not fill with retired hardware.
    internal static readonly TimeSpan RecentDeviceWindow = global::System.TimeSpan.FromDays(14);

    /// <summary>
    /// Upper bound for a buffered response body (4 MiB).
    /// </summary>
    private const int MaximumResponseBytes = 4194304;
    private static readonly TimeSpan RequestTimeout = global::System.TimeSpan.FromSeconds(20);
    private static readonly JsonSerializerOptions JsonOptions;
    private readonly global::System.Threading.SemaphoreSlim _refreshGate;
    private HybridEdgeOfflineRosterLeaseEntryV1[] _leases;
    private (int BusinessId, string NodeId)? _loadedFor;
    private DateTimeOffset _lastRefreshUtc;
    private DateTimeOffset _retryNotBeforeUtc;

    // Set when a refresh is requested so the next tick refreshes at once instead
    // of waiting out the three-hour interval. Starts set, so the first tick
    // after start-up refreshes.
    private bool _refreshRequested;

    // Wakes the hourly loop the instant RequestRefresh is called.
    private global::System.Action _refreshRequestedWake;

    // Principal-lease identities the Cloud refused since the last refresh. A
    // stored lease carrying one of them is not kept on the next refresh but
    // replaced by the fresh one.
    private readonly ConcurrentDictionary<Guid, byte> _refusedPrincipals;

    // Refusals trigger an ahead-of-schedule refresh, at most one per expiry
    // refresh spacing.
    private long _principalRefusalRefreshAt;

    public HybridEdgeOfflineRosterLeaseService(ConfigurationService configurationService, IHttpClientFactory httpClientFactory, HybridEdgeOfflineUserVerifierStore store, HybridEdgeSimpleTrustPolicy simpleTrust, TimeProvider timeProvider, ILogger<HybridEdgeOfflineRosterLeaseService> logger)
    {
        _configurationService = configurationService;
        _httpClientFactory = httpClientFactory;
        _store = store;
        _simpleTrust = simpleTrust;
        _timeProvider = timeProvider;
        _logger = logger;
        _refreshGate = new SemaphoreSlim(1, 1);
        _leases = Array.Empty<HybridEdgeOfflineRosterLeaseEntryV1>();
        _lastRefreshUtc = DateTimeOffset.MinValue;
        _retryNotBeforeUtc = DateTimeOffset.MinValue;
        _refreshRequested = true;
        _refusedPrincipals = new ConcurrentDictionary<Guid, byte>();
    }

    internal void RequestRefresh()
    {
        // The flag is set before the wake is invoked, so the woken loop sees the request.
        Volatile.Write(ref _refreshRequested, true);
        Volatile.Read(ref _refreshRequestedWake)?.Invoke();
    }

    internal void OnRefreshRequested(global::System.Action wake)
    {
        Volatile.Write(ref _refreshRequestedWake, wake);
    }

    /// <summary>
    /// The lease the listener needs for an offline first open, if this hardware
    /// was named in the most recent refresh.
    /// </summary>
    internal async Task<HybridEdgeOfflineRosterLeaseEntryV1?> FindAsync(int businessId, string nodeId, string deviceId, string userId, int roleVersion, CancellationToken cancellationToken)
    {
        try
        {
            await EnsureLoadedAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        }
        catch (HybridEdgeOfflineUserStoreUnavailableException)
        {
            // The store could not be read; no offline lease is offered.
            return null;
        }

        // The user ID is compared case-insensitively because TryAccept stores it in lower-case "D"
        // form, while callers may pass another case. Expiry is not checked here.
        return Volatile.Read(ref _leases).FirstOrDefault(entry =>
            entry.BusinessId == businessId &&
            string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal) &&
            string.Equals(entry.DeviceId, deviceId, StringComparison.Ordinal) &&
            string.Equals(entry.UserId, userId, StringComparison.OrdinalIgnoreCase) &&
            entry.RoleVersion == roleVersion);
    }

    /// <summary>
    /// The stored, unexpired leases of the configured business and node as
    /// device lease records for the local node. One lease per device and user.
    /// </summary>
    internal async Task<IReadOnlyList<LocalNodeDeviceLeaseValidationResult>> ReadWarmLeasesAsync(CancellationToken cancellationToken)
    {
        if (!_simpleTrust.IsActive || !TryReadNode(out var businessId, out var nodeId))
        {
            return Array.Empty<LocalNodeDeviceLeaseValidationResult>();
        }

        await EnsureLoadedAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        // Strict greater-than: a lease expiring exactly now is not handed out.
        var now = _timeProvider.GetUtcNow().ToUniversalTime();
        // A lease past its lifetime is not handed out.
        return Volatile.Read(ref _leases)
            .Where(entry => entry.BusinessId == businessId &&
                string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal) &&
                entry.ExpiresAtUtc > now)
            .Select(CreateLease)
            .ToArray();
    }

    /// <summary>
    /// Asks for a fresh list when one is due. It no-ops when the trust policy
    /// is inactive, when no node is configured, while inside the interval and
    /// the leases are still fresh, or while a retry embargo is in effect.
    /// </summary>
    internal async Task<bool> RefreshIfDueAsync(Func<CancellationToken, Task<IReadOnlyList<string>>> readRecentDeviceIds, CancellationToken cancellationToken, global::System.Func<global::System.Collections.Generic.IReadOnlyList<HybridEdgeOfflineRosterLeaseEntryV1>, global::System.DateTimeOffset, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task> renewPairedPrincipals = null)
    {
        // The reader is passed in rather than touching the device database from
        // here; this type only reads and writes its own store.
        ArgumentNullException.ThrowIfNull(readRecentDeviceIds);

        if (!_simpleTrust.IsActive || !TryReadNode(out var businessId, out var nodeId))
        {
            return false;
        }

        // Several callers can get here within moments of each other; refreshes
        // are serialised so two snapshots land in order.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
            var now = _timeProvider.GetUtcNow().ToUniversalTime();
            var leases = Volatile.Read(ref _leases);
            // Skip only when all hold: no refresh was requested, some leases are loaded, fewer
            // than three hours have passed, and either no lease expires within four hours or the
            // last refresh was under five minutes ago. An empty set always refreshes, so a till
            // with no leases keeps asking.
            if (!Volatile.Read(ref _refreshRequested) &&
                leases.Length != 0 &&
                now - _lastRefreshUtc < RefreshInterval &&
                (!leases.Any(entry => entry.ExpiresAtUtc - now <= RenewBeforeExpiry) ||
                 now - _lastRefreshUtc < ExpiryRefreshSpacing))
            {
                return false;
            }

            // The embargo is checked after the due test, so even a requested refresh waits it out.
            // Only failures in RequestAsync set it; a 429 leaves it untouched.
            if (now < _retryNotBeforeUtc)
            {
                return false;
            }

            // Every recent device of the business is asked for, not just this
            // one, because any other till may be the one a member walks to next.
            // The reader returns the devices newest first, so taking the first
            // four drops the oldest ones.
            var deviceIds = (await readRecentDeviceIds(cancellationToken).ConfigureAwait(false))
                .Take(4)
                .ToArray();
            // Without any device there is nothing to ask for, and no embargo is set.
            if (deviceIds.Length == 0)
            {
                return false;
            }

            var response = await RequestAsync(deviceIds, now, cancellationToken).ConfigureAwait(false);
            // A null here means the failure was already logged, with any retry embargo set in
            // RequestAsync; stored leases stay untouched.
            if (response is null)
            {
                return false;
            }

            // Entries that fail validation are dropped one at a time, so a single bad lease does
            // not discard the rest of the response.
            var fresh = response.Leases
                .Select(lease => TryAccept(lease, businessId, nodeId, deviceIds, now))
                .Where(entry => entry is not null)
                .Select(entry => entry!)
                .GroupBy(entry => (entry.DeviceId, entry.UserId))
                // Of two leases for one device and user, the first one is kept.
                .Select(group => group.First())
                .ToImmutableArray();

            // A stored lease whose parameters match the fresh one is kept rather
            // than replaced, unless the Cloud refused its principal.
            var kept = 0;
            // The 'kept' counter is incremented inside this Select, so it is only correct because
            // ToImmutableArray runs the projection exactly once before the count is logged.
            var accepted = fresh
                .Select(entry =>
                {
                    // The match ignores node and business here; CanKeep checks both before a
                    // stored lease is kept.
                    var previous = leases.FirstOrDefault(stored => string.Equals(stored.DeviceId, entry.DeviceId, StringComparison.Ordinal)
                        && string.Equals(stored.UserId, entry.UserId, StringComparison.OrdinalIgnoreCase));
                    if (previous is not null
                        && !IsRefusedPrincipal(previous)
                        && CanKeep(previous, entry))
                    {
                        kept++;
                        return previous;
                    }

                    return entry;
                })
                .ToImmutableArray();
            // Persist before publishing in memory, so a store failure leaves both the file and
            // _leases on the previous snapshot.
            await _store.ReplaceRosterLeasesAsync(businessId, nodeId, accepted, cancellationToken).ConfigureAwait(false);

            Volatile.Write(ref _leases, accepted.ToArray());
            // The refused set is cleared only after a refresh has landed. A refusal that arrives
            // between the check above and this line is dropped, which is acceptable because
            // refusals only make refreshes happen sooner.
            _refusedPrincipals.Clear();
            _lastRefreshUtc = now;
            // Clearing the request comes last, so a refresh that throws above leaves the flag set
            // and the next tick tries again.
            Volatile.Write(ref _refreshRequested, false);
            _logger.LogInformation(
                "Offline roster leases refreshed. Devices={Devices}, Leases={Leases}, Staff={Staff}, Kept={Kept}, Renewed={Renewed}",
                deviceIds.Length, accepted.Length, accepted.Select(entry => entry.UserId).Distinct(StringComparer.Ordinal).Count(), kept, accepted.Length - kept);
            // This gets the fresh leases, not the accepted ones, so it sees the newly issued
            // tickets even where a stored lease was kept.
            await TryRenewPairedPrincipalsAsync(renewPairedPrincipals, fresh, now, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is HybridEdgeOfflineUserStoreUnavailableException or IOException or InvalidOperationException or ArgumentException)
        {
            // The existing leases remain usable until their own expiry; the
            // refresh is simply attempted again.
            _logger.LogWarning(exception, "Offline roster leases stay as they are; refresh is retried.");
            return false;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    // One failed renewal must not fail the refresh that already landed.
    private async Task TryRenewPairedPrincipalsAsync(global::System.Func<global::System.Collections.Generic.IReadOnlyList<HybridEdgeOfflineRosterLeaseEntryV1>, global::System.DateTimeOffset, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task> renew, global::System.Collections.Generic.IReadOnlyList<HybridEdgeOfflineRosterLeaseEntryV1> accepted, global::System.DateTimeOffset now, global::System.Threading.CancellationToken cancellationToken)
    {
        if (renew is null || accepted.Count == 0)
        {
            return;
        }

        try
        {
            await renew(accepted, now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is not global::System.OperationCanceledException
                and not global::System.OutOfMemoryException
                and not global::System.StackOverflowException
                and not global::System.AccessViolationException)
        {
            _logger.LogWarning(exception, "Paired principal leases could not be renewed from the offline roster.");
        }
    }

    /// <summary>
    /// Whether a stored lease may stay in place of a fresh roster entry: the
    /// business, node, role version, owner flag, position and permissions must
    /// match, the stored lease must still run for more than its keep margin
    /// past the fresh ticket's lifetime value, and both tickets must carry the
    /// same scope fingerprint.
    /// </summary>
    internal static bool CanKeep(HybridEdgeOfflineRosterLeaseEntryV1 stored, HybridEdgeOfflineRosterLeaseEntryV1 fresh)
    {
        return stored.BusinessId == fresh.BusinessId
            && string.Equals(stored.NodeId, fresh.NodeId, StringComparison.Ordinal)
            && stored.RoleVersion == fresh.RoleVersion
            && stored.IsBusinessOwner == fresh.IsBusinessOwner
            && string.Equals(stored.Position, fresh.Position, StringComparison.Ordinal)
            && stored.GrantedPermissions.SequenceEqual(fresh.GrantedPermissions, StringComparer.Ordinal)
            && HybridEdgePrincipalLeaseLocatorParser.TryReadCloudLifetime(
                    fresh.PrincipalLeaseToken, out _, out var freshIssuedAtUtc, out _)
                && stored.ExpiresAtUtc - freshIssuedAtUtc > KeepMargin(stored)
            && HybridEdgePrincipalLeaseLocatorParser.TryReadScopeFingerprint(stored.PrincipalLeaseToken, out var storedScope)
            && HybridEdgePrincipalLeaseLocatorParser.TryReadScopeFingerprint(fresh.PrincipalLeaseToken, out var freshScope)
            && string.Equals(storedScope, freshScope, StringComparison.Ordinal);
    }

    /// <summary>
    /// The headroom a kept ticket must have. Deterministic over the lease's
    /// identity rather than random, so the pairs spread over the refresh
    /// interval instead of all renewing in the same hour.
    /// </summary>
    internal static TimeSpan KeepMargin(HybridEdgeOfflineRosterLeaseEntryV1 entry)
    {
        // Example: if the first four hash bytes read as 1,000 little-endian, 1,000 % 180 = 100, so
        // the margin is 4 h + 100 min. The bucket runs 0 to 179 minutes, so the margin always
        // stays between 4 h and just under 7 h.
        var bucket = BinaryPrimitives.ReadUInt32LittleEndian(
            SHA256.HashData(Encoding.UTF8.GetBytes(entry.DeviceId + "\u001F" + entry.UserId.ToLowerInvariant())))
            % (uint)RefreshInterval.TotalMinutes;
        return RenewBeforeExpiry + TimeSpan.FromMinutes(bucket);
    }

    // Efficiency, not authority: an unreadable ticket is never recorded and is
    // refreshed on schedule as before.
    internal void NotePrincipalRefused(Guid principalLeaseId)
    {
        if (principalLeaseId == Guid.Empty)
        {
            return;
        }

        // Nothing is remembered about a refusal of a principal this copy never held.
        var held = Volatile.Read(ref _leases).Any(entry =>
            HybridEdgePrincipalLeaseLocatorParser.TryReadCloudLifetime(entry.PrincipalLeaseToken, out var stored, out _, out _)
            && stored == principalLeaseId);
        if (!held)
        {
            return;
        }

        // The set is bounded; under sustained refusals it is simply cleared.
        if (_refusedPrincipals.Count >= 512)
        {
            _refusedPrincipals.Clear();
        }

        // A refusal already recorded does not ask for a second refresh.
        if (!_refusedPrincipals.TryAdd(principalLeaseId, 0))
        {
            return;
        }

        var now = _timeProvider.GetTimestamp();
        var last = Interlocked.Read(ref _principalRefusalRefreshAt);
        // Timestamp zero means no refusal refresh has happened yet. Otherwise refusals trigger at
        // most one refresh per five minutes.
        if (last != 0 && _timeProvider.GetElapsedTime(last, now) < ExpiryRefreshSpacing)
        {
            return;
        }

        // The check and the exchange are separate steps, so two concurrent refusals may both
        // request a refresh; RequestRefresh is idempotent, so this does no harm.
        Interlocked.Exchange(ref _principalRefusalRefreshAt, now);
        _logger.LogInformation("Cloud did not accept a roster principal for an offline capability lease; the roster is refreshed and that principal replaced.");
        RequestRefresh();
    }

    private bool IsRefusedPrincipal(HybridEdgeOfflineRosterLeaseEntryV1 entry)
    {
        return !_refusedPrincipals.IsEmpty
            && HybridEdgePrincipalLeaseLocatorParser.TryReadCloudLifetime(entry.PrincipalLeaseToken, out var principalLeaseId, out _, out _)
            && _refusedPrincipals.ContainsKey(principalLeaseId);
    }

    private async Task<HybridEdgeOfflineRosterLeaseResponseV1?> RequestAsync(string[] deviceIds, DateTimeOffset now, CancellationToken cancellationToken)
    {
        HttpClient? client = null;
        HttpRequestMessage? request = null;
        CancellationTokenSource? timeout = null;
        HttpResponseMessage? cloudResponse = null;
        try
        {
            client = _httpClientFactory.CreateClient(HybridEdgeBusinessListClient.HttpClientName);
            timeout = new CancellationTokenSource(RequestTimeout);
            request = new HttpRequestMessage(HttpMethod.Post, HybridEdgeBusinessListClient.OfflineRosterLeaseUri())
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new HybridEdgeOfflineRosterLeaseRequestV1(deviceIds), JsonOptions),
                    Encoding.UTF8,
                    "application/json"),
            };
            cloudResponse = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            // A throttled account sets no retry embargo; the next attempt is the
            // next tick.
            if (cloudResponse.StatusCode is HttpStatusCode.TooManyRequests)
            {
                _logger.LogInformation("Offline roster leases were not refreshed: the account is frozen by a throttle; the next attempt is on the next cycle.");
                return null;
            }

            if (!cloudResponse.IsSuccessStatusCode)
            {
                _logger.LogInformation("Offline roster leases were not refreshed: {StatusCode}", (int)cloudResponse.StatusCode);
                // Any non-success status other than 429 blocks retries for 20 minutes, including a
                // refresh someone requested.
                _retryNotBeforeUtc = now + TimeSpan.FromMinutes(20);
                return null;
            }

            if (cloudResponse.Content.Headers.ContentType?.MediaType?.Equals("application/json", StringComparison.OrdinalIgnoreCase) != true)
            {
                _logger.LogWarning("Offline roster lease request rejected an unexpected response content type.");
                _retryNotBeforeUtc = now + TimeSpan.FromMinutes(20);
                return null;
            }

            // The declared length is checked first so an oversized body is refused before it is
            // read. The read size is checked again below because the header may be absent or
            // wrong.
            if (cloudResponse.Content.Headers.ContentLength is > MaximumResponseBytes)
            {
                _logger.LogWarning("Offline roster lease response exceeds the documented limit");
                return null;
            }

            // The read uses the caller's token, not the 20-second timeout, so only headers are
            // bound by RequestTimeout.
            var stream = await cloudResponse.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (stream.Length > MaximumResponseBytes)
            {
                _logger.LogWarning("Offline roster lease response exceeds the documented limit");
                return null;
            }

            HybridEdgeOfflineRosterLeaseResponseV1? resolved;
            try
            {
                // A 2xx missing Leases has nothing to apply and is not a reason
                // to reset previously gathered leases.
                resolved = JsonSerializer.Deserialize<HybridEdgeOfflineRosterLeaseResponseV1>(stream, JsonOptions);
            }
            catch (JsonException exception)
            {
                _logger.LogWarning(exception, "Offline roster lease response was not valid JSON.");
                return null;
            }

            // A body without Leases counts as no answer, so the stored leases are not replaced by
            // an empty set.
            return resolved is { Leases: not null } ? resolved : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or OperationCanceledException or NotSupportedException)
        {
            _logger.LogDebug(exception, "Offline roster leases could not be refreshed.");
            _retryNotBeforeUtc = now + TimeSpan.FromMinutes(20);
            return null;
        }
        finally
        {
            cloudResponse?.Dispose();
            request?.Dispose();
            timeout?.Dispose();
            client?.Dispose();
        }
    }

    /// <summary>
    /// Rejects what is malformed, expired or outside the requested devices;
    /// accepted leases are normalised for the store.
    /// </summary>
    private static HybridEdgeOfflineRosterLeaseEntryV1? TryAccept(HybridEdgeOfflineRosterPrincipalLeaseV1 lease, int businessId, string nodeId, string[] deviceIds, DateTimeOffset now)
    {
        // The expiry must carry a zero offset, so a time given with a local offset is rejected
        // even when it names a valid instant.
        if (lease is null
            || !Guid.TryParseExact(lease.UserId, "D", out var userId)
            || userId == Guid.Empty
            || lease.RoleVersion <= 0
            || !Array.Exists(deviceIds, item => string.Equals(item, lease.LocalDeviceId, StringComparison.Ordinal))
            || lease.GrantedPermissions is null
            || lease.GrantedPermissions.Any(string.IsNullOrWhiteSpace)
            || lease.PrincipalLeaseExpiresAtUtc.Offset != TimeSpan.Zero
            || lease.PrincipalLeaseExpiresAtUtc <= now
            || !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(lease.PrincipalLeaseToken, 8192))
        {
            return null;
        }

        return new HybridEdgeOfflineRosterLeaseEntryV1(
            businessId,
            nodeId,
            lease.LocalDeviceId,
            userId.ToString("D"),
            lease.RoleVersion,
            lease.IsBusinessOwner,
            string.IsNullOrWhiteSpace(lease.Position) ? null : lease.Position.Trim(),
            lease.GrantedPermissions.Distinct(StringComparer.Ordinal).OrderBy(permission => permission, StringComparer.Ordinal).ToImmutableArray(),
            lease.PrincipalLeaseToken,
            now,
            lease.PrincipalLeaseExpiresAtUtc);
    }

    private static LocalNodeDeviceLeaseValidationResult CreateLease(HybridEdgeOfflineRosterLeaseEntryV1 entry)
    {
        // The permission hash is computed over exactly this serialised text, so changing the
        // property names, their order or the serializer settings changes every hash.
        var roleSnapshot = JsonSerializer.Serialize(new
        {
            businessId = entry.BusinessId,
            userId = entry.UserId,
            roleVersion = entry.RoleVersion,
            isBusinessOwner = entry.IsBusinessOwner,
            permissions = entry.GrantedPermissions,
        });

        return new LocalNodeDeviceLeaseValidationResult(
            true,
            entry.DeviceId,
            entry.UserId,
            entry.ExpiresAtUtc,
            null)
        {
            NodeId = entry.NodeId,
            BusinessId = entry.BusinessId,
            RoleSnapshotJson = roleSnapshot,
            RoleVersion = entry.RoleVersion,
            PermissionsHash = LocalNodeRoleSnapshotIntegrity.ComputeSha256(roleSnapshot),
            PrincipalLeaseToken = entry.PrincipalLeaseToken,
            PrincipalLeaseExpiresAtUtc = entry.ExpiresAtUtc,
            LeaseIssuedAtUtc = entry.IssuedAtUtc,
            PrincipalLeaseDenyReason = null,
            LocalLeaseRevisionSha256 = null,
        };
    }

    private async Task EnsureLoadedAsync(int businessId, string nodeId, CancellationToken cancellationToken)
    {
        // Leases load from the store once per business and node pair; changing either reloads and
        // replaces the in-memory set.
        if (_loadedFor is var loaded && loaded?.BusinessId == businessId && string.Equals(loaded.Value.NodeId, nodeId, StringComparison.Ordinal))
        {
            return;
        }

        var stored = await _store.ReadRosterLeasesAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref _leases, stored.ToArray());
        // This is written without the gate, so two concurrent first loads may both read the store;
        // the later write wins and both read the same data.
        _loadedFor = (businessId, nodeId);
    }

    /// <summary>
    /// The current staff scopes for the loaded configuration.
    /// </summary>
    internal global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlySet<string>> ReadCurrentStaffScopesAsync(global::System.Threading.CancellationToken cancellationToken)
    {
        return HybridEdgeCurrentStaffScopes.ReadAsync(_store, _configurationService, cancellationToken, false);
    }

    private bool TryReadNode(out int businessId, out string nodeId)
    {
        var configuration = _configurationService.GetConfiguration();
        businessId = configuration.BusinessId ?? 0;
        nodeId = configuration.LocalNode?.NodeId ?? string.Empty;
        // Business ID zero or a blank node means nothing is configured; callers then do nothing.
        return businessId > 0 && !string.IsNullOrWhiteSpace(nodeId);
    }
    internal static readonly global::System.TimeSpan ExpiryRefreshSpacing = global::System.TimeSpan.FromMinutes(5);
    static HybridEdgeOfflineRosterLeaseService()
    {
        // Web defaults give camel-case, case-insensitive property names; a depth limit of 16
        // bounds how deeply nested the cloud's JSON may be.
        JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            MaxDepth = 16,
        };
    }
}
