/*
 * Takes payment, refund and reversal operations for the node's local-current payment lane, writes
 * their HTTP answer, and keeps the node's payment policy copy current.
 * TryStepLocalCurrentPaymentHostAsync hands the request to the local-current payment host. When
 * the host reports a pending policy, it calls TryFillMissingPaymentPolicyAsync and tries the
 * operation once more. It then turns the result into a status code and a JSON body. Policy
 * refreshes that the host forces run through TryPublishLocalPaymentRuntimeForcedRefreshAsync,
 * which ends in TryPublishBundleCacheReadyAsync; that method commits a reconciliation event to the
 * local database before broadcasting it. The fields _paymentPolicyFill and
 * _drawerMismatchPolicyRefreshedAt hold tick-count stamps that throttle fills and drawer-mismatch
 * refreshes across concurrent requests.
 */
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// Returns false, with nothing written to the stream, when the request is not for this lane or
    /// the host leaves it unhandled, so the caller can route it elsewhere. Returns true only after
    /// a full response has been written and the connection closed.
    /// </summary>
    private async Task<bool> TryStepLocalCurrentPaymentHostAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // A payment.refunded request takes the dedicated refund path only when the node uses the
        // local cash lane. Without the cash lane it passes the guard below only if
        // IsHybridEdgePosPaymentOperation accepts it.
        var refundEntry = request.EntityType == "order"
            && request.OperationType == "payment.refunded"
            && UsesLocalCashLane();
        if (_hybridEdgeLocalCurrentPaymentHostServiceV1 is null
            || !(IsHybridEdgePosPaymentOperation(request)
                || refundEntry
                || (request.EntityType == "order"
                    && request.OperationType == "payment.reversed")))
        {
            return false;
        }

        // The delegate is handed to the host as its in-step policy filler. It passes a synthetic
        // unhandled "policy-refresh-pending" result so that the guard in
        // TryFillMissingPaymentPolicyAsync lets the fill go ahead.
        Func<CancellationToken, Task<bool>> fillMissingPaymentPolicy =
            stepCancellationToken => TryFillMissingPaymentPolicyAsync(
                result: new HybridEdgeLocalCurrentPaymentHostResult(
                    Handled: false,
                    Disposition: HybridEdgeLocalCurrentPaymentDisposition.NotHandled,
                    Reason: "policy-refresh-pending"),
                request: request,
                protectedLease: protectedLease,
                cancellationToken: stepCancellationToken);

        // Refunds get no policy-refresh callback. Other operations pass a callback that forces a
        // policy refresh using the reason the host reports.
        var result = refundEntry
            ? await _hybridEdgeLocalCurrentPaymentHostServiceV1.TryAcceptRefundAsync(
                request,
                protectedLease,
                cancellationToken).ConfigureAwait(false)
            : await _hybridEdgeLocalCurrentPaymentHostServiceV1.TryAcceptWithPolicyRefreshAsync(
            request,
            protectedLease,
            (reason, stepCancellationToken) => TryPublishLocalPaymentRuntimeForcedRefreshAsync(
                reason,
                protectedLease,
                stepCancellationToken),
            cancellationToken,
            fillMissingPaymentPolicy).ConfigureAwait(false);
        // The second chance runs only when the first attempt came back unhandled with reason
        // "policy-refresh-pending" and the fill now holds a policy. The retry happens at most once
        // per request.
        if (await TryFillMissingPaymentPolicyAsync(
                result,
                request,
                protectedLease,
                cancellationToken).ConfigureAwait(false))
        {
            result = await _hybridEdgeLocalCurrentPaymentHostServiceV1.TryAcceptAsync(
                request,
                protectedLease,
                cancellationToken,
                fillMissingPaymentPolicy,
                false,
                false).ConfigureAwait(false);
        }

        // A result that is still unhandled, including one still waiting for a policy after the
        // fill, goes back to the caller without any response.
        if (!result.Handled)
        {
            return false;
        }

        var accepted = result.IsAccepted;
        var statusAndMessage = ResolveHybridEdgeLocalCurrentPaymentStatus(result);
        // When a refusal provably committed nothing, the operational stream records the status it
        // would carry with KnownNotCommitted set. ResolveHybridEdgeLocalCurrentPaymentStatus gives
        // 409 for that unless the result is accepted. A
        // "local-current-courier-collection-unassigned" refusal with a disposition other than
        // Missing or Stale would otherwise map to 503.
        if (stream is OperationalResponseStream operationalResponseStream)
        {
            var isNoCommitRefusal = result.KernelResult?.Disposition == PosPaymentCreateDisposition.Rejected
                || string.Equals(
                    result.Reason,
                    "local-current-courier-collection-unassigned",
                    StringComparison.Ordinal);
            if (isNoCommitRefusal)
            {
                operationalResponseStream.StatusAfterNoCommitProof =
                    ResolveHybridEdgeLocalCurrentPaymentStatus(
                        result with { KnownNotCommitted = true });
            }
        }

        if (!accepted)
        {
            // Every refusal is logged as an error under the money-refusal event. For non-order
            // entities the order id is null.
            _logger.LogError(
                BridgeErrorMonitoringCollector.MoneyRefusalEvent,
                "Local-current payment was not accepted. Order={OrderSyncId}, Command={CommandType}, Disposition={Disposition}, Reason={Reason}, RejectionCode={RejectionCode}, KnownNotCommitted={KnownNotCommitted}",
                PaymentOrderSyncId(request),
                request.OperationType,
                result.Disposition,
                result.Reason,
                result.KernelResult?.RejectionCode,
                result.KnownNotCommitted);
        }

        var kernelResult = result.KernelResult;
        // Body precedence: the host's prepared accepted response comes first, then a projection of
        // the accepted result, then the kernel result for refusals. The body is null when no
        // kernel result exists.
        object? resultForResponse;
        if (accepted && result.AcceptedResponseResult is { } acceptedResponseResult)
        {
            resultForResponse = acceptedResponseResult;
        }
        else if (accepted && result.AcceptedResult is { } acceptedResult)
        {
            resultForResponse = new
            {
                status = acceptedResult.Status,
                resultingOrderVersion = acceptedResult.ResultingOrderVersion,
                amountPaid = acceptedResult.AmountPaid,
                amountDue = acceptedResult.AmountDue,
                changeAmount = acceptedResult.ChangeAmount,
                resultingItems = acceptedResult.ResultingItems
            };
        }
        else
        {
            // Kernel items are projected to id, version, paid quantity and status. A null
            // ResultingOrder leaves resultingItems null rather than empty.
            resultForResponse = kernelResult is null
                ? null
                : new
                {
                    status = kernelResult.Status,
                    resultingOrderVersion = kernelResult.ResultingOrderVersion,
                    amountPaid = kernelResult.AmountPaid,
                    amountDue = kernelResult.AmountDue,
                    changeAmount = kernelResult.ChangeAmount,
                    resultingItems = kernelResult.ResultingOrder?.Items
                        .Select(item => new
                        {
                            orderItemStableSyncId = item.OrderItemStableSyncId,
                            version = item.Version,
                            quantityPaid = item.QuantityPaid,
                            status = item.Status
                        })
                        .ToImmutableArray()
                };
        }

        // operationId appears only for accepted results. Receipt, sequence and hash are copied as
        // the host returned them, even on refusals.
        var payload = JsonSerializer.Serialize(
            new
            {
                accepted,
                reason = result.Reason,
                operationId = result.IsAccepted ? result.OperationId : null,
                receiptId = result.ReceiptId,
                localSequence = result.LocalSequence,
                resultSha256 = result.ResultSha256,
                knownNotCommitted = result.KnownNotCommitted,
                result = resultForResponse
            },
            JsonOptions);
        // The connection closes after this response, so the caller must not write anything more to
        // the stream.
        await WriteResponseAsync(
            stream,
            statusAndMessage.Item1,
            statusAndMessage.Item2,
            payload,
            cancellationToken,
            closeConnection: true).ConfigureAwait(false);
        return true;
    }

    internal async Task TryPublishBundleCacheReadyAsync(
        HybridEdgeBundleAcquisitionResult servedAcquisition,
        HybridEdgeBundleAcquisitionResult refreshed,
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // A token that is already cancelled throws here. Every failed precondition below returns
        // silently with no event.
        cancellationToken.ThrowIfCancellationRequested();
        var servedGenerationId = servedAcquisition.GenerationId;
        // Publishing needs a new generation. Served "g1" with refreshed "g1" publishes nothing,
        // and neither does a served copy that is available but has a blank generation. An
        // unavailable served copy with refreshed "g2" goes on. The business id must fit an int and
        // match the lease.
        if (_localNodeDatabase is null
            || (!HybridEdgeBundleRefreshProtocol.IsBackgroundCacheFirstBundleType(bundleType)
                && !string.Equals(
                    bundleType,
                    "pos-inventory-order-lifecycle-catalog-v2",
                    StringComparison.Ordinal))
            || !refreshed.IsAvailable
            || refreshed.VerifiedEnvelope?.Manifest is not { } manifest
            || string.IsNullOrWhiteSpace(refreshed.GenerationId)
            || (servedAcquisition.IsAvailable
                && (string.IsNullOrWhiteSpace(servedGenerationId)
                    || string.Equals(servedGenerationId, refreshed.GenerationId, StringComparison.Ordinal)))
            || !string.Equals(manifest.BundleType, bundleType, StringComparison.Ordinal)
            || request.BusinessId is < 1 or > int.MaxValue
            || !lease.IsValid
            || lease.BusinessId != (int)request.BusinessId
            || string.IsNullOrWhiteSpace(lease.NodeId))
        {
            return;
        }

        // For the inventory catalog, a new generation id whose payload hash equals a fresh served
        // copy authorized by manifest lifetime is treated as no change, so terminals are not told
        // to reload identical content.
        if (bundleType == "pos-inventory-order-lifecycle-catalog-v2"
            && servedAcquisition.IsAvailable
            && servedAcquisition.Freshness == HybridEdgeBundleFreshness.Fresh
            && refreshed.Freshness == HybridEdgeBundleFreshness.Fresh
            && servedAcquisition.AuthorizationBasis == HybridEdgeBundleAuthorizationBasis.ManifestLifetime
            && servedAcquisition.VerifiedEnvelope is { } previousEnvelope
            && HasSameInventoryRefreshContent(previousEnvelope, refreshed.VerifiedEnvelope))
        {
            return;
        }

        // The operation id comes from the refreshed generation, so each generation always maps to
        // the same id.
        var sourceOperationId = BundleCacheReadyOperationIdPrefix
            + refreshed.GenerationId;
        // Both timestamps come from the manifest's issue time, not the local clock.
        var publishedAt = manifest.IssuedAtUtc;
        var localEvent = new LocalNodeRealtimeEvent(
            StreamName: "order",
            EntityType: "order",
            EntityId: bundleType,
            OperationId: sourceOperationId,
            BusinessId: checked((int)request.BusinessId),
            BranchId: null,
            NodeId: lease.NodeId,
            DeviceId: null,
            UserId: request.UserId?.ToString("D"),
            OperationType: BundleCacheReadyOperationType,
            BaseVersion: null,
            LocalSequence: 0,
            CreatedAtUtc: publishedAt,
            UpdatedAtUtc: publishedAt);

        // The background writer turn serializes this write with other database writers. It is held
        // until the using block ends, which covers the open, append, commit and publish.
        var writerTurn = await _localNodeDatabase.WriterQueue.AcquireBackgroundAsync(
            cancellationToken,
            nameof(TryPublishBundleCacheReadyAsync))
            .ConfigureAwait(false);
        using (writerTurn)
        {
            await using var connection = await _localNodeDatabase.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            // With Microsoft.Data.Sqlite, deferred: false starts an immediate transaction that
            // takes the write lock at once instead of at the first write.
            await using var transaction = connection.BeginTransaction(deferred: false);
            LocalNodeDurableEventWriteResult? write = null;
            var committed = false;
            try
            {
                // The event is published only after its durable row is committed.
                write = await LocalNodeDurableEventStore.AppendReconciliationAsync(
                    connection,
                    transaction,
                    sourceOperationId,
                    localEvent,
                    manifest.PayloadSha256,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                // A cancellation after the commit throws before publishing. The durable row stays
                // committed and is not rolled back, because committed is already true.
                cancellationToken.ThrowIfCancellationRequested();
                if (write.ShouldPublish)
                {
                    // Broadcast happens only when the store's result says so. The broadcast
                    // service is optional.
                    _eventBroadcastService?.Publish(write.Event);
                }
            }
            catch (Exception exception)
            {
                // Rollback is attempted only before the commit and with no token. Its own failures
                // are swallowed so the original exception is the one that surfaces.
                if (!committed)
                {
                    try
                    {
                        await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                // The original exception is rethrown with its stack trace kept.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }
    }

    /// <summary>
    /// Accepted payments answer 202. A refusal that provably committed nothing (a kernel rejection
    /// or a known no-commit) and a missing or stale order answer 409; anything else is a
    /// retryable 503.
    /// </summary>
    private static (int StatusCode, string Reason) ResolveHybridEdgeLocalCurrentPaymentStatus(
        HybridEdgeLocalCurrentPaymentHostResult result)
    {
        // Order matters: acceptance wins, then proof that nothing was committed, then the
        // disposition.
        if (result.IsAccepted)
            return (202, "Accepted");
        if (result.KernelResult?.Disposition == PosPaymentCreateDisposition.Rejected ||
            result.KnownNotCommitted == true)
            return (409, "Conflict");
        return result.Disposition switch
        {
            HybridEdgeLocalCurrentPaymentDisposition.Missing or
                HybridEdgeLocalCurrentPaymentDisposition.Stale => (409, "Conflict"),
            _ => (503, "Service Unavailable"),
        };
    }

    /// <summary>
    /// Payment operations are keyed by their order, so the order sync id is the entity id.
    /// </summary>
    private static string? PaymentOrderSyncId(HybridEdgeOperationIntakeRequestV2 request)
        => string.Equals(request.EntityType, "order", StringComparison.Ordinal) ? request.EntityId : null;

    /// <summary>
    /// Content counts as the same only when both manifests exist and their payload hashes match
    /// ordinally. A missing manifest on either side gives false.
    /// </summary>
    private static bool HasSameInventoryRefreshContent(
        EdgeBundleEnvelopeV1 previous,
        EdgeBundleEnvelopeV1? refreshed)
        => refreshed?.Manifest is { } refreshedManifest &&
           previous.Manifest is { } previousManifest &&
           string.Equals(previousManifest.PayloadSha256, refreshedManifest.PayloadSha256, StringComparison.Ordinal);

    /// <summary>
    /// A payment refused for a missing payment policy gets the policy: the payment artifacts
    /// (cache, else cloud) write the verified policy into the node's local copy. Returns true when
    /// a policy is now held, so the payment is tried once more. The same lease scope is filled at
    /// most once every 30 seconds, so a policy the cloud cannot serve does not loop.
    /// </summary>
    private async Task<bool> TryFillMissingPaymentPolicyAsync(
        HybridEdgeLocalCurrentPaymentHostResult result,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        const string bundleType = "pos-payment-policy-v1";
        var acquisition = _hybridEdgePosPaymentArtifactAcquisitionServiceV2;
        // The method acts only on an unhandled result whose reason is exactly
        // "policy-refresh-pending", with a valid lease and a non-empty node id.
        if (result.Handled ||
            !string.Equals(result.Reason, "policy-refresh-pending", StringComparison.Ordinal) ||
            acquisition is null ||
            !protectedLease.IsValid ||
            protectedLease.NodeId is not { Length: > 0 } nodeId)
        {
            return false;
        }

        // The scope joins business, node and device with '|'. Only the last filled scope is
        // remembered, so requests that alternate between two scopes are not throttled against each
        // other.
        var scope = string.Join('|', protectedLease.BusinessId, protectedLease.NodeId, protectedLease.DeviceId);
        // TickCount64 counts milliseconds and does not follow wall-clock changes. With a stamp at
        // 100000, now 125000 gives 25000, below 30000, so the fill is skipped. Now 131000 lets it
        // run.
        var now = Environment.TickCount64;
        // The stamp is read and written with volatile access and no lock, so two concurrent calls
        // for the same scope can both pass this check and both fill.
        if (Volatile.Read(ref _paymentPolicyFill) is { } previous &&
            string.Equals(previous.Scope, scope, StringComparison.Ordinal) &&
            now - previous.StoredAt < 30_000)
        {
            return false;
        }

        // When no trusted time is available or no valid policy request can be built, the method
        // returns false without writing a stamp, so the next request may try again.
        var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (trustedNow is null ||
            !TryCreateEdgeBundleAcquisitionRequest(protectedLease, trustedNow.Value, out var acquisitionRequest, out _) ||
            acquisitionRequest is null ||
            !acquisitionRequest.IsValidForBundleType(bundleType))
        {
            return false;
        }

        acquisitionRequest = acquisitionRequest.WithTrustedRequestUtc(trustedNow.Value);
        // Policy warming is tied to the "payment.manual-created" command, version 1, and the
        // create kernel, whatever operation triggered it.
        var policy = await acquisition.WarmPaymentPolicyAsync(
            acquisitionRequest,
            nodeId,
            HybridEdgePosCommandRegistryV2.Require("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
            cancellationToken).ConfigureAwait(false);
        // The stamp is written whether or not warming succeeded, so a failed fill also starts the
        // 30-second window for that scope.
        Volatile.Write(ref _paymentPolicyFill, new PaymentPolicyFill(scope, now));
        _logger.LogDebug(
            "Payment policy fill for {OperationType}: {Outcome}.",
            request.OperationType,
            policy.IsAvailable ? "filled" : policy.Reason);
        return policy.IsAvailable;
    }

    /// <summary>
    /// Forces a refresh of the payment policy copy after the local payment refused on a stale
    /// payment type or drawer policy, and tells the terminals when a new generation arrived. A
    /// drawer mismatch refresh runs at most once in 30 seconds.
    /// </summary>
    private async Task TryPublishLocalPaymentRuntimeForcedRefreshAsync(
        string reason,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        const string bundleType = "pos-payment-policy-v1";
        var acquisition = _edgeBundleAcquisition;
        // Acquisition here goes through _edgeBundleAcquisition, not the payment artifact service
        // that the fill path uses.
        if (acquisition is null || !protectedLease.IsValid)
        {
            return;
        }

        // Only drawer-mismatch refreshes are throttled. Every other reason refreshes each time it
        // is reported.
        if (string.Equals(reason, "local-current-payment-policy-drawer-mismatch", StringComparison.Ordinal))
        {
            var now = Environment.TickCount64;
            var previous = Interlocked.Read(ref _drawerMismatchPolicyRefreshedAt);
            // A stamp of zero means no earlier refresh. CompareExchange claims the window: if
            // another caller changed the field after the read, this caller returns and leaves the
            // refresh to the winner.
            if ((previous != 0 && now - previous < 30_000) ||
                Interlocked.CompareExchange(ref _drawerMismatchPolicyRefreshedAt, now, previous) != previous)
            {
                return;
            }
        }

        // Any failure to get trusted time or to build a request valid for the policy bundle ends
        // the refresh quietly.
        var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (trustedNow is null ||
            !TryCreateEdgeBundleAcquisitionRequest(protectedLease, trustedNow.Value, out var acquisitionRequest, out _) ||
            acquisitionRequest is null ||
            !acquisitionRequest.IsValidForBundleType(bundleType))
        {
            return;
        }

        acquisitionRequest = acquisitionRequest.WithTrustedRequestUtc(trustedNow.Value);
        // The cached copy is read before the refresh, so TryPublishBundleCacheReadyAsync can tell
        // whether a new generation arrived.
        var served = await acquisition.AcquireCachedAsync(bundleType, acquisitionRequest, cancellationToken).ConfigureAwait(false);
        var refreshed = await acquisition.RefreshAsync(bundleType, acquisitionRequest, cancellationToken).ConfigureAwait(false);
        // The refreshed copy replaces the node's local policy that the payment is judged by.
        if (refreshed.IsAvailable && _hybridEdgePosPaymentArtifactAcquisitionServiceV2 is { } paymentArtifacts &&
            protectedLease.NodeId is { Length: > 0 } nodeId)
        {
            await paymentArtifacts.WarmCachedAsync(
                acquisitionRequest,
                nodeId,
                HybridEdgePosCommandRegistryV2.Require("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
                cancellationToken).ConfigureAwait(false);
        }
        // A failed refresh is logged with the acquisition's reason instead of "refreshed".
        _logger.LogInformation(
            "Payment policy forced refresh after {Reason}: {Outcome}.",
            reason,
            refreshed.IsAvailable ? "refreshed" : refreshed.Reason);
        // This runs even after a failed refresh, but TryPublishBundleCacheReadyAsync returns
        // without an event when the refreshed bundle is unavailable.
        await TryPublishBundleCacheReadyAsync(served, refreshed, bundleType, acquisitionRequest, protectedLease, cancellationToken)
            .ConfigureAwait(false);
    }
}
