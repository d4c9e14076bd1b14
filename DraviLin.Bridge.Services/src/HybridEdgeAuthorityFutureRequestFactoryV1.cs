using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Builds the authority-bound request of a branch reconciliation. The lease must be valid and
/// belong to this node's configured business and node; the body, when present, must be a JSON
/// object. Before the request is handed out, the runtime settings invalidation barrier is
/// registered, so settings read before the reconciliation are not trusted after it.
/// </summary>
internal static class HybridEdgeAuthorityFutureRequestFactoryV1
{
    internal const string CreatedReason = "reconciliation_authority_request_created";
    internal const string LeaseInvalidReason = "reconciliation_authority_lease_invalid";
    internal const string ScopeMismatchReason = "reconciliation_authority_scope_mismatch";
    internal const string BodyInvalidReason = "reconciliation_authority_request_invalid";

    internal static HybridEdgeAuthorityFutureRequestFactoryResultV1 Create(
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        ConfigurationService configurationService,
        Func<CancellationToken, Task> registerRuntimeSettingsInvalidationBarrierAsync)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(registerRuntimeSettingsInvalidationBarrierAsync);
        if (lease is not { IsValid: true, BusinessId: > 0 } ||
            string.IsNullOrWhiteSpace(lease.NodeId) ||
            string.IsNullOrWhiteSpace(lease.DeviceId) ||
            string.IsNullOrWhiteSpace(lease.UserId))
        {
            return Rejected(LeaseInvalidReason);
        }

        var configuration = configurationService.GetConfiguration();
        if (configuration.BusinessId != lease.BusinessId ||
            !string.Equals(configuration.LocalNode?.NodeId, lease.NodeId, StringComparison.Ordinal))
        {
            return Rejected(ScopeMismatchReason);
        }

        if (request.Body.Length > 0)
        {
            try
            {
                using var document = JsonDocument.Parse(request.Body);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return Rejected(BodyInvalidReason);
                }
            }
            catch (JsonException)
            {
                return Rejected(BodyInvalidReason);
            }
        }

        registerRuntimeSettingsInvalidationBarrierAsync(CancellationToken.None).GetAwaiter().GetResult();
        return new HybridEdgeAuthorityFutureRequestFactoryResultV1(
            true,
            CreatedReason,
            new HybridEdgeAuthorityFutureRequestV1(
                lease.BusinessId.Value,
                lease.NodeId,
                lease.DeviceId,
                lease.UserId,
                DateTimeOffset.UtcNow));
    }

    private static HybridEdgeAuthorityFutureRequestFactoryResultV1 Rejected(string reason)
        => new(false, reason, null);
}
