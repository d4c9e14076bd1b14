using System.Net;
using System.Net.NetworkInformation;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

// Reports this node's private LAN addresses with the heartbeat and asks Cloud to record them when the
// set changes.
internal sealed class HybridEdgeManagedLanAddressReporter
{
    // At most this many addresses are reported and reconciled.
    internal const int MaximumReportedAddresses = 8;
    // The delay after a failed attempt doubles from MinimumRetry up to MaximumRetry.
    internal static readonly TimeSpan MinimumRetry = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaximumRetry = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);
    private readonly HybridEdgeManagedLanAddressNameState _state;
    private readonly Func<IReadOnlyList<IPAddress>> _readEligibleAddresses;
    private readonly Func<string, IReadOnlyList<IPAddress>, CancellationToken, Task<bool>> _reconcileAddresses;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    // The address set Cloud last accepted.
    private IPAddress[]? _acceptedSet;
    private int _failedAttempts;
    private DateTimeOffset _nextAttemptUtc = DateTimeOffset.MinValue;

    internal HybridEdgeManagedLanAddressReporter(
        HybridEdgeManagedLanAddressNameState state,
        Func<IReadOnlyList<IPAddress>> readEligibleAddresses,
        Func<string, IReadOnlyList<IPAddress>, CancellationToken, Task<bool>> reconcileAddresses,
        TimeProvider timeProvider,
        ILogger logger)
    {
        _state = state;
        _readEligibleAddresses = readEligibleAddresses;
        _reconcileAddresses = reconcileAddresses;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    internal HybridEdgeManagedLanAddressNameState State => _state;

    internal IReadOnlyList<IPAddress> ReadAddresses()
    {
        try
        {
            // Bounded to the number of addresses that are reported.
            return _readEligibleAddresses().Take(MaximumReportedAddresses).ToArray();
        }
        // Reading the operating system's address metadata can fail; the heartbeat then reports no addresses.
        catch (Exception exception)
            when (exception is NetworkInformationException or PlatformNotSupportedException or InvalidOperationException)
        {
            _logger.LogDebug(exception,
                "Managed LAN private addresses could not be read for the heartbeat.");
            return Array.Empty<IPAddress>();
        }
    }

    // Added to every heartbeat, independent of AddressHostsSupported.
    internal void AddHeartbeatFields(
        IDictionary<string, object?> localNode,
        IReadOnlyList<IPAddress> addresses,
        DateTimeOffset gatewayStateSinceUtc)
    {
        localNode["privateAddresses"] = addresses.Select(address => address.ToString()).ToArray();
        // Converted to UTC so the heartbeat carries one offset whatever the caller passed.
        localNode["managedGatewayStateSinceUtc"] = gatewayStateSinceUtc.ToUniversalTime();
        localNode["lastLanRegistrationAtUtc"] = _state.LastLanRegistrationAtUtc?.ToUniversalTime();
        localNode["addressHostsServable"] = _state.AddressHostsServable;
    }

    internal async Task<bool?> ReconcileIfNeededAsync(string nodeId, IReadOnlyList<IPAddress> addresses)
    {
        // While Cloud supports address hosts no record is sent, and the next time it does not, the
        // set is sent again at once.
        if (_state.AddressHostsSupported)
        {
            // Cloud supports address hosts; the reconciled state is forgotten while that is the case.
            _acceptedSet = null;
            _failedAttempts = 0;
            _nextAttemptUtc = DateTimeOffset.MinValue;
            return null;
        }

        // An empty set or more than eight addresses is never sent and leaves the retry state
        // unchanged.
        if (string.IsNullOrWhiteSpace(nodeId) || addresses.Count is < 1 or > MaximumReportedAddresses)
        {
            return null;
        }

        var current = addresses.ToArray();
        var now = _timeProvider.GetUtcNow();
        // The same set already accepted by Cloud means nothing to do.
        if (_acceptedSet is not null && SameSet(_acceptedSet, current))
        {
            return null;
        }

        // Not again before the retry delay after a failure has passed.
        if (now < _nextAttemptUtc)
        {
            return null;
        }

        bool accepted;
        // An unanswered call stops at this bound instead of leaving the next heartbeat waiting behind it;
        // the timeout counts as a failed attempt below.
        using (var timeout = new CancellationTokenSource(CallTimeout))
        {
            try
            {
                accepted = await _reconcileAddresses(nodeId, current, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                accepted = false;
            }
        }

        if (accepted)
        {
            _acceptedSet = current;
            _failedAttempts = 0;
            _nextAttemptUtc = DateTimeOffset.MinValue;
            _logger.LogInformation(
                "Managed LAN name record sent to Cloud for {AddressCount} private address(es): {Addresses}.",
                current.Length, string.Join(", ", current.Select(address => address.ToString())));
            return true;
        }

        _failedAttempts++;
        // The delay is 30 s after one failure, 60 s after two, then 120, 240 and 480 s, and capped
        // at 600 s from the sixth on; the shift is limited to 10 so it cannot overflow.
        var delay = TimeSpan.FromTicks(Math.Min(
            MaximumRetry.Ticks,
            MinimumRetry.Ticks << Math.Min(_failedAttempts - 1, 10)));
        _nextAttemptUtc = now + delay;
        _logger.LogDebug(
            "Managed LAN name record was not accepted by Cloud; the heartbeat tries again in {Delay}.",
            delay);
        return false;
    }

    /// <summary>
    /// Contains uses IPAddress equality, so equal addresses held by different instances still
    /// match.
    /// </summary>
    private static bool SameSet(IReadOnlyCollection<IPAddress> left, IReadOnlyCollection<IPAddress> right)
    {
        return left.Count == right.Count
            && left.All(address => right.Contains(address))
            && right.All(address => left.Contains(address));
    }

    // Applies the contract's identity rules to a node id; null when it is missing or invalid.
    internal static string? NormalizeNodeId(string? nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return null;
        }

        try
        {
            // Identities longer than 128 characters or otherwise rejected by the contract come
            // back as null instead of throwing.
            return HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(nodeId, 128, nameof(nodeId));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
