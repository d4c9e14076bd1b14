/*
 * Handles a Cloud reply that deferred a command because an artifact was unavailable, by pushing
 * the needed data back to Cloud. TryRestoreAsync filters on that reply, then TryRestorePinsAsync
 * posts each retained bundle response read from the local cache. If that returns false for an
 * order.created command, TryUploadOrderPricesAsync posts the locally priced order instead. Each
 * upload runs under an 8-second budget linked to the caller's token and uses the authority's
 * endpoint and device token. Failures are logged rather than thrown; only the caller's own
 * cancellation propagates.
 */
using System.Net.Http.Headers;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeRetainedArtifactRecovery(LocalNodeDatabaseService database, LocalNodeEdgeBundleCacheStore cache, HybridEdgeBundleVerifier verifier, IHttpClientFactory clients, ILogger<HybridEdgeRetainedArtifactRecovery> logger, ILocalCurrentOrderStore? localOrders = null)
{
    /// <summary>
    /// True only when a local order store was supplied, which is what lets the priced-order
    /// fallback run.
    /// </summary>
    internal bool UploadsOrderPrices => localOrders is not null;

    /// <summary>
    /// The outage logger is created on first use.
    /// </summary>
    BridgeCloudOutageLog _outage => _outageLog ??= new(logger, "retained_artifact_recovery", null);
    BridgeCloudOutageLog? _outageLog;

    internal async Task TryRestoreAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken ct)
    {
        // Both substrings must appear, matched ordinally and case-sensitively; any other
        // disposition or reason, or a null ReasonCode, returns without doing anything.
        if (response.Disposition != HybridEdgeCommandDispatchResponseDispositionV2.Deferred ||
            response.ReasonCode?.Contains("artifact", StringComparison.Ordinal) != true ||
            response.ReasonCode?.Contains("unavailable", StringComparison.Ordinal) != true) return;
        var restored = await TryRestorePinsAsync(authority, command, ct).ConfigureAwait(false);
        // The fallback runs only when the pin restore reported false.
        if (!restored && string.Equals(command.CommandType, "order.created", StringComparison.Ordinal))
            await TryUploadOrderPricesAsync(authority, command, ct).ConfigureAwait(false);
    }

    async Task<bool> TryRestorePinsAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken ct)
    {
        try
        {
            // One budget covers all pins together, not each pin separately.
            using var recoveryBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            recoveryBudget.CancelAfter(TimeSpan.FromSeconds(8));
            var recoveryToken = recoveryBudget.Token;
            foreach (var pin in command.BundlePins)
            {
                // Pins of this bundle type are never uploaded.
                if (pin.BundleType == "pos-cash-register-fence-v2")
                    continue;
                byte[] body;
                // Each pin is read in its own connection and deferred transaction.
                await using (var connection = await database.OpenConnectionAsync(recoveryToken))
                await using (var transaction = connection.BeginTransaction(deferred: true))
                {
                    body = await cache.ReadRetainedResponseAsync(
                        connection,
                        transaction,
                        command,
                        pin,
                        verifier,
                        recoveryToken);
                }
                try
                {
                    // The transaction and SQLite reader are complete before
                    // any outbound network operation.
                    var uri = new Uri(
                        authority.Endpoint,
                        $"/api/bridge/edge/retained-artifacts/{pin.GenerationId}");
                    using var request = new HttpRequestMessage(HttpMethod.Post, uri);
                    request.Headers.TryAddWithoutValidation(
                        "X-Bridge-Device-Token",
                        authority.DeviceToken);
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using var client = clients.CreateClient("RenbeVexHybridEdgeCommands");
                    using var sent = await client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        recoveryToken);
                    // The first non-success status stops the loop and reports false; later pins
                    // are not sent, while earlier ones stay uploaded.
                    if (!sent.IsSuccessStatusCode) return false;
                }
                finally
                {
                    // The body is zeroed after each send attempt, whether it succeeded, failed or
                    // threw.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(body);
                }
            }
            // Also reached when there are no pins or every pin was skipped, so that case counts as
            // restored.
            logger.LogInformation(
                "Retained command artifacts restored. OperationId={OperationId}",
                command.OperationId);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidOperationException
                or InvalidDataException or ArgumentException
                or System.Security.Cryptography.CryptographicException
                or OperationCanceledException or System.Data.Common.DbException)
        {
            // Network-type errors that the outage log classifies as expected go to it; everything
            // else logs a warning.
            if (exception is HttpRequestException or IOException or OperationCanceledException
                && BridgeCloudOutageLog.IsExpectedCloudOutage(exception))
                _outage.Unreachable(exception);
            else
                logger.LogWarning(
                    exception,
                    "Retained artifact recovery deferred; original operation remains queued.");
            return false;
        }
    }

    async Task TryUploadOrderPricesAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken ct)
    {
        if (localOrders is null)
            return;
        try
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(TimeSpan.FromSeconds(8));
            // The local read is bound by the same budget as the upload.
            var result = await localOrders.ReadAsync(
                    command.BusinessId,
                    command.NodeId,
                    command.AggregateId,
                    cancellationToken: budget.Token)
                .ConfigureAwait(false);
            // Any result other than Available with a current order ends silently.
            if (result.Kind != LocalCurrentOrderReadKind.Available || result.Current is not { } current)
                return;
            // Payload version 1. Null product names become empty strings, and default
            // (uninitialised) option arrays become empty lists.
            var body = new HybridEdgeBridgeOrderPricedResultV1(
                    1,
                    command.OperationId,
                    current.CurrencyCode,
                    current.TotalAmount,
                    current.DiscountAmount,
                    current.TaxAmount,
                    current.FinalAmount,
                    [.. current.Items.Select(item => new HybridEdgeBridgeOrderPricedLineV1(
                        item.OrderItemStableSyncId,
                        item.ProductStableSyncId,
                        item.ProductName ?? string.Empty,
                        item.VariantStableSyncId,
                        item.VariantName,
                        item.Quantity,
                        item.UnitPrice,
                        item.OptionsExtraPerUnit,
                        item.ExtraChargePerUnit,
                        item.TotalPrice,
                        item.SelectedOptions.IsDefault ? [] :
                        [.. item.SelectedOptions.Select(option => new HybridEdgeBridgeOrderPricedOptionV1(
                            option.OptionGroupStableSyncId,
                            option.OptionGroupName,
                            option.OptionStableSyncId,
                            option.OptionName,
                            option.PriceDelta))]))])
                .ToUtf8Json();
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(authority.Endpoint, $"/api/bridge/edge/order-priced-results/{command.OperationId}"));
            request.Headers.TryAddWithoutValidation("X-Bridge-Device-Token", authority.DeviceToken);
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var client = clients.CreateClient("RenbeVexHybridEdgeCommands");
            using var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    budget.Token)
                .ConfigureAwait(false);
            // A non-success status is neither logged nor reported to the caller.
            if (response.IsSuccessStatusCode)
                logger.LogInformation(
                    "Priced order handed to Cloud. OperationId={OperationId}",
                    command.OperationId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidOperationException
                or InvalidDataException or ArgumentException or OperationCanceledException
                or System.Data.Common.DbException)
        {
            logger.LogWarning(
                exception,
                "Priced order upload deferred. OperationId={OperationId}",
                command.OperationId);
        }
    }
}
