using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// The full-offline authority gate of an operation: an operation that needs the full-offline
    /// shift authority has it made current in the background (the runtime asks the cloud on its
    /// cadence), and one the gate does not admit is refused before any intake sees it.
    /// </summary>
    private async Task<bool> TryRefuseUnadmittedFullOfflineOperationAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        if (lease is null || _hybridEdgeFullOfflineAuthorityGateV1 is not { } gate)
        {
            return false;
        }

        var configuration = _configurationService.GetConfiguration();
        if (_hybridEdgeFullOfflineShiftAuthorityAdmissionV1 is { } shiftAuthority &&
            RequiresFullOfflineShiftAuthorityForRequest(request, configuration))
        {
            _ = EnsureFullOfflineShiftAuthorityAsync(shiftAuthority, configuration, lease, _cts.Token);
        }

        if (await gate.IsAdmittedAsync(configuration, request, lease, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        await WriteRouteErrorAsync(stream, 403, "Forbidden", "full_offline_authority_not_admitted", cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    private async Task EnsureFullOfflineShiftAuthorityAsync(
        HybridEdgeFullOfflineShiftAuthorityAdmissionV1 shiftAuthority,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Yield();
            await shiftAuthority.EnsureCurrentAsync(configuration, lease, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogDebug(exception, "The full-offline shift authority could not be made current.");
        }
    }
}
