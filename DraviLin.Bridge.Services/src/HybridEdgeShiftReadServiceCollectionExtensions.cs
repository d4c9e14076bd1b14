using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Composition point that registers the shift read-authorization resolver. Its dependencies (the
/// configuration, the current-shift source, the authority store, the device lease service and the
/// LAN principal session resolver) must be registered as well.
/// </summary>
internal static class HybridEdgeShiftReadServiceCollectionExtensions
{
    internal static IServiceCollection AddHybridEdgeShiftReadAuthorization(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Registered as a singleton, so all five dependencies are resolved once, when the resolver
        // is first requested, and are shared for the life of the provider.
        services.AddSingleton<IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1>(provider =>
            new HybridEdgeFullOfflineShiftReadAuthorizationResolverV1(
                provider.GetRequiredService<ConfigurationService>(),
                provider.GetRequiredService<IHybridEdgeFullOfflineCurrentCashShiftV1>(),
                provider.GetRequiredService<HybridEdgeFullOfflineShiftAuthorityStoreV1>(),
                provider.GetRequiredService<LocalNodeDeviceLeaseService>(),
                provider.GetRequiredService<IHybridEdgeLanPrincipalSessionResolver>()));
        return services;
    }
}

/// <summary>
/// Configuration switch for the Simple Trust channel and the related Cloud-announced flags.
/// An absent or unusable value means off.
/// </summary>
internal sealed class HybridEdgeSimpleTrustPolicy
{
    /// <summary>
    /// Name of the flag in a Cloud response that announces Simple Trust.
    /// </summary>
    internal const string WireProperty = "simpleTrust";

    private readonly ConfigurationService _configuration;
    private readonly TimeProvider _time;
    private readonly object _refreshGate = new();
    /// <summary>
    /// Holds a TimeProvider timestamp, not a wall-clock time; null means the cache has not been
    /// invalidated yet, so the first call always re-reads.
    /// </summary>
    private long? _lastRefreshTimestamp;

    public HybridEdgeSimpleTrustPolicy(ConfigurationService configuration, TimeProvider? timeProvider = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _time = timeProvider ?? TimeProvider.System;
    }

    internal bool IsActive => IsActiveFor(_configuration.GetConfiguration());

    internal static readonly TimeSpan CrossProcessRefreshInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The configuration cache is process-local, so this throttled re-read, at most once per
    /// <see cref="CrossProcessRefreshInterval"/>, is what lets changes written by another process
    /// be observed before answering <see cref="IsActive"/>.
    /// </summary>
    internal bool IsActiveAcrossProcesses()
    {
        lock (_refreshGate)
        {
            // Throttles to at most one cache invalidation every 10 s. Callers within that window
            // may see a value up to 10 s old.
            if (_lastRefreshTimestamp is not { } last
                || _time.GetElapsedTime(last) >= CrossProcessRefreshInterval)
            {
                _configuration.InvalidateCache();
                _lastRefreshTimestamp = _time.GetTimestamp();
            }
        }

        // Evaluated outside the lock, so a concurrent invalidation by another caller can make this
        // read load a fresh configuration.
        return IsActive;
    }

    internal static bool IsActiveFor(Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The switch only applies to the device session revision it was configured for: a switch
        // configured for an older revision than the current one is dormant.
        var edge = configuration.HybridEdge;
        // All three conditions must hold: the edge section is present, the switch is set, and its
        // revision equals the current device session revision. A missing section means off.
        return edge is not null
            && edge.SimpleTrust
            && edge.SimpleTrustDeviceSessionRevision == configuration.DeviceSessionRevision;
    }

    /// <summary>
    /// Whether Simple Trust is active and signed window evidence is enabled as well. Two switches
    /// rather than one, so neither can silently enable the other.
    /// </summary>
    internal bool AllowsSignedWindowEvidence => AllowsSignedWindowEvidenceFor(_configuration.GetConfiguration());

    internal static bool AllowsSignedWindowEvidenceFor(Configuration configuration) =>
        IsActiveFor(configuration) && configuration.HybridEdge!.SimpleTrustSignedWindows;

    /// <summary>
    /// Signed window evidence applies only when a policy is present, the parent is a durable
    /// parent and the policy allows signed window evidence; otherwise it does not apply.
    /// </summary>
    internal static bool AppliesSignedWindowEvidence(
        HybridEdgeSimpleTrustPolicy? policy,
        DraviLin.Edge.Contracts.Transport.HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent)
    {
        return policy is not null
            && parent is not null
            && DraviLin.Edge.Contracts.Transport.HybridEdgeDurableWriterLifetimeV1.IsDurableParent(parent)
            && policy.AllowsSignedWindowEvidence;
    }

    internal static bool ReadFlag(System.Text.Json.JsonElement responseRoot)
    {
        return ReadTrue(responseRoot, WireProperty);
    }

    internal static bool ReadFlag(string? responseJson) => ReadTrue(responseJson, WireProperty);

    /// <summary>
    /// Whether Simple Trust is active and the configuration records the Cloud's inventory stock
    /// delta rebase capability.
    /// </summary>
    internal bool HasInventoryStockDeltaRebase
        => HasInventoryStockDeltaRebaseFor(_configuration.GetConfiguration());

    /// <summary>
    /// Stock rows are sent only when the rebase is enabled and the Cloud confirmed it during this run.
    /// </summary>
    internal bool SendsInventoryStockRows => HasInventoryStockDeltaRebase
        && _configuration.InventoryStockDeltaRebaseConfirmedThisRun;

    /// <summary>
    /// Held stock rows are released by age when the Cloud denied the rebase during this run.
    /// </summary>
    internal bool ReleasesHeldStockRowsByAge
        => _configuration.InventoryStockDeltaRebaseDeniedThisRun;

    /// <summary>
    /// Delegates to the configuration, so the flag SendsInventoryStockRows depends on is cleared
    /// there as well.
    /// </summary>
    internal void ForgetInventoryStockDeltaRebaseConfirmation()
        => _configuration.ForgetInventoryStockDeltaRebaseConfirmation();

    internal static bool HasInventoryStockDeltaRebaseFor(Configuration configuration)
        => IsActiveFor(configuration)
            && configuration.HybridEdge!.CloudInventoryStockDeltaRebase;

    internal static bool ReadCloudCapability(System.Text.Json.JsonElement responseRoot, string capability)
    {
        // One normalized list, not a boolean per feature: Cloud publishes the set it implements
        // and this edge looks for one explicit member.
        return responseRoot.ValueKind == System.Text.Json.JsonValueKind.Object
            && responseRoot.TryGetProperty("cloudCapabilities", out var capabilities)
            && capabilities.ValueKind == System.Text.Json.JsonValueKind.Array
            && capabilities.EnumerateArray()
                .Any(value => value.ValueKind == System.Text.Json.JsonValueKind.String
                    && string.Equals(value.GetString(), capability, StringComparison.Ordinal));
    }

    internal static bool ReadCloudCapability(string? responseJson, string capability)
    {
        // Empty, whitespace-only or malformed JSON is treated as "capability absent" and never
        // throws.
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            using var response = System.Text.Json.JsonDocument.Parse(responseJson);
            return ReadCloudCapability(response.RootElement, capability);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    internal static bool ReadInventoryStockDeltaRebase(System.Text.Json.JsonElement responseRoot)
        => ReadCloudCapability(responseRoot, "inventory-stock-delta-rebase-v1");

    internal static bool ReadInventoryStockDeltaRebase(string? responseJson)
        => ReadCloudCapability(responseJson, "inventory-stock-delta-rebase-v1");

    internal const string SignedWindowsWireProperty = "simpleTrustSignedWindows";

    internal static bool ReadSignedWindowsFlag(System.Text.Json.JsonElement responseRoot)
    {
        return ReadTrue(responseRoot, SignedWindowsWireProperty);
    }

    internal static bool ReadSignedWindowsFlag(string? responseJson)
        => ReadTrue(responseJson, SignedWindowsWireProperty);

    private static bool ReadTrue(System.Text.Json.JsonElement responseRoot, string property)
    {
        // Only a JSON true counts. A "true" string, the number 1 or null all read as false.
        return responseRoot.ValueKind == System.Text.Json.JsonValueKind.Object
            && responseRoot.TryGetProperty(property, out var flag)
            && flag.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    private static bool ReadTrue(string? responseJson, string property)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            using var response = System.Text.Json.JsonDocument.Parse(responseJson);
            return ReadTrue(response.RootElement, property);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
