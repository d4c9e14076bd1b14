/*
 * Routes order commands from the operations endpoint to optional intake services. Each handler
 * returns false when its intake is not configured or the operation type does not match, so the
 * caller can try another handler. Otherwise it awaits the intake's TryAcceptAsync, turns the
 * result into an HTTP status, and writes a JSON answer through WriteOrderCommandResponseAsync. It
 * then returns true whatever the outcome. Follow-up work is passed to the writer as a callback.
 * Capability prefetches go through QueueOrderCommandCapabilityWarmup, which runs them on a
 * background task tied to the host's token rather than the request's.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The order commands that reach their intakes through POST /local-node/operations beside the
/// older item handlers: quantity, menu amendment, item options, campaigns, the order lifecycle
/// states and the order-stock lifecycle. Each answers as the guest-count handler does and runs
/// the intake's after-response warmup once the answer is written.
/// </summary>
public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// Handles quantity updates. Several intake reasons are grouped into each HTTP status, so a
    /// terminal can branch on the status class and read the exact cause from the reason text.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosOrderItemQuantityAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // Unlike the other handlers here, this one also requires the entity type to be "order"; a
        // matching operation on another entity is left to other handlers.
        if (_hybridEdgePosOrderItemQuantityCommandIntakeServiceV2 is null ||
            request.OperationType != "order.item-quantity-updated" ||
            request.EntityType != "order")
        {
            return false;
        }

        var result = await _hybridEdgePosOrderItemQuantityCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        // A rejected command maps by reason: body or operation problems give 400, binding or lease
        // refusals give 403, kernel, delivery-lock or journal conflicts give 409, and online-only
        // or disabled give 422. Any other reason gives 503.
        var status = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                HybridEdgePosOrderItemQuantityCommandIntakeResultV2.BodyInvalidReason or
                    HybridEdgePosOrderItemQuantityCommandIntakeResultV2.UnsupportedOperationReason => (400, "Bad Request"),
                HybridEdgePosOrderItemQuantityCommandIntakeResultV2.AcquisitionBindingRejectedReason or
                    HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseRejectedReason => (403, "Forbidden"),
                HybridEdgePosOrderItemQuantityCommandIntakeResultV2.KernelRejectedReason or
                    HybridEdgePosOrderItemQuantityCommandIntakeResultV2.DeliveryLockedReason or
                    HybridEdgePosOrderItemQuantityCommandIntakeResultV2.JournalConflictReason => (409, "Conflict"),
                HybridEdgePosOrderItemQuantityCommandIntakeResultV2.KernelRequiresOnlineReason or
                    HybridEdgePosOrderItemQuantityCommandIntakeResultV2.DisabledReason => (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable"),
            };
        await WriteOrderCommandResponseAsync(
            stream, request, status, result.IsAccepted, result.Reason, result.ReceiptId, result.LocalSequence,
            result.ResultSha256,
            () =>
            {
                // The runtime warmup is queued for every outcome, including acceptance. The
                // capability prefetch below is added only when the intake found no capability
                // lease.
                QueueOrderItemRuntimeWarmup(protectedLease, request.OperationType, result.Reason);
                if (result.Reason == HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseUnavailableReason)
                {
                    QueueOrderCommandCapabilityWarmup(protectedLease,
                        (prefetch, token) => prefetch.PrefetchOrderItemQuantityCapabilitiesAsync(protectedLease, token));
                }
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> TryHandleHybridEdgePosOrderMenuAmendAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderMenuAmendCommandIntakeServiceV2 is null ||
            request.OperationType != "order.menu-amended")
        {
            return false;
        }

        var result = await _hybridEdgePosOrderMenuAmendCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        // Any reason that carries a kernel rejection code gives 409, and the switch is not
        // consulted. Only reasons without a code fall to the named cases or to 503.
        var status = result.IsAccepted
            ? (202, "Accepted")
            : HybridEdgePosOrderMenuAmendCommandIntakeResultV2.ReadKernelRejectionCode(result.Reason) is not null
                ? (409, "Conflict")
                : result.Reason switch
                {
                    HybridEdgePosOrderMenuAmendCommandIntakeResultV2.InvalidReason => (400, "Bad Request"),
                    HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RejectedReason => (409, "Conflict"),
                    HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RequiresOnlineReason => (422, "Unprocessable Entity"),
                    _ => (503, "Service Unavailable"),
                };
        // The intake supplies its own after-response warmup here, so this handler adds no
        // follow-up work of its own.
        await WriteOrderCommandResponseAsync(
            stream, request, status, result.IsAccepted, result.Reason, result.ReceiptId, result.LocalSequence,
            result.ResultSha256, result.AfterResponseWarmup, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> TryHandleHybridEdgePosOrderItemOptionsAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderItemOptionsCommandIntakeServiceV2 is null ||
            request.OperationType != "order.item-options-replaced")
        {
            return false;
        }

        var result = await _hybridEdgePosOrderItemOptionsCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        // The status comes from the result itself rather than from a mapping built in this
        // handler.
        await WriteOrderCommandResponseAsync(
            stream, request, result.Status(), result.IsAccepted, result.Reason, result.ReceiptId, result.LocalSequence,
            result.ResultSha256, result.AfterResponseWarmup, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> TryHandleHybridEdgePosOrderCampaignAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // Apply and reverse share one intake. Only these two types pass this guard, which the
        // prefetch choice in the callback depends on.
        if (_hybridEdgePosOrderCampaignCommandIntakeServiceV2 is null ||
            request.OperationType is not ("order.campaign-applied" or "order.campaign-reversed"))
        {
            return false;
        }

        var result = await _hybridEdgePosOrderCampaignCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        // The literal "journal_conflict" is matched alongside the rejected reason, so both give
        // 409.
        var status = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                HybridEdgePosOrderCampaignCommandIntakeResultV2.InvalidReason => (400, "Bad Request"),
                HybridEdgePosOrderCampaignCommandIntakeResultV2.RejectedReason or "journal_conflict" => (409, "Conflict"),
                HybridEdgePosOrderCampaignCommandIntakeResultV2.RequiresOnlineReason or
                    HybridEdgePosOrderCampaignCommandIntakeResultV2.DisabledReason => (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable"),
            };
        await WriteOrderCommandResponseAsync(
            stream, request, status, result.IsAccepted, result.Reason, result.ReceiptId, result.LocalSequence,
            result.ResultSha256,
            () =>
            {
                // The intake's own after-response work runs before any capability prefetch is
                // queued.
                RunAfterOperationResponse(stream, result.AfterResponse);
                // This is a substring match, so any reason that embeds this text triggers the
                // prefetch.
                if (result.Reason.Contains("capability_lease_unavailable", StringComparison.Ordinal))
                {
                    // "order.campaign-applied" prefetches the apply capability. The only other
                    // type that passes the guard, the reversal, prefetches the reverse capability.
                    QueueOrderCommandCapabilityWarmup(protectedLease, request.OperationType == "order.campaign-applied"
                        ? (prefetch, token) => prefetch.PrefetchOrderCampaignApplyCapabilityAsync(protectedLease, token)
                        : (prefetch, token) => prefetch.PrefetchOrderCampaignReverseCapabilityAsync(protectedLease, token));
                }
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> TryHandleHybridEdgePosOrderOperationalStateAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderOperationalStateCommandIntakeServiceV2 is null ||
            !DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderOperationalStateCommandV1.IsCommandType(request.OperationType))
        {
            return false;
        }

        // The refusal scope opens before the intake runs, so a refusal code recorded during
        // TryAcceptAsync can be read afterwards. The using keeps the scope open until the method
        // ends, after the response is written.
        using var refusal = HybridEdgeOperationRefusalCode.Begin();
        var result = await _hybridEdgePosOrderOperationalStateCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        // The kernel's refusal code, when it refused, goes with the reason it maps to.
        var code = HybridEdgeOperationRefusalCode.AppliesTo(result.Reason) ? HybridEdgeOperationRefusalCode.Read() : null;
        // When a code applies, it is appended after a colon. A reason "r" with code "c" is sent as
        // "r:c", while the status is still taken from the unmodified result.
        await WriteOrderCommandResponseAsync(
            stream, request, HybridEdgePosOrderOperationalStateCommandIntakeServiceV2.Status(result), result.IsAccepted,
            code is null ? result.Reason : result.Reason + ":" + code, result.ReceiptId, result.LocalSequence, result.ResultSha256, result.AfterResponseWarmup,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> TryHandleHybridEdgePosInventoryOrderLifecycleAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2 is null ||
            request.OperationType != "inventory.order-stock-lifecycle")
        {
            return false;
        }

        var result = await _hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        // The named reasons are checked before the substring cases. Any other reason containing
        // "rejected" or "conflict" gives 409, and everything else gives 503.
        var status = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.InvalidReason => (400, "Bad Request"),
                HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.RequiresOnlineReason => (422, "Unprocessable Entity"),
                _ when result.Reason.Contains("rejected", StringComparison.Ordinal) ||
                       result.Reason.Contains("conflict", StringComparison.Ordinal) => (409, "Conflict"),
                _ => (503, "Service Unavailable"),
            };
        await WriteOrderCommandResponseAsync(
            stream, request, status, result.IsAccepted, result.Reason, result.ReceiptId, result.LocalSequence,
            result.ResultSha256,
            () =>
            {
                // When the runtime is unavailable, a catalog catch-up is queued before the
                // intake's own warmup runs.
                if (result.Reason == HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.RuntimeUnavailableReason)
                {
                    QueueInventoryCatalogCatchUp(protectedLease);
                }

                // The intake may supply no warmup, in which case only the catch-up above can run.
                result.AfterResponseWarmup?.Invoke();
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The answer of an order command: its status, the intake's reason, and on acceptance the
    /// operation, receipt, journal position and result hash; the warmup runs after it is written.
    /// </summary>
    private Task WriteOrderCommandResponseAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        (int StatusCode, string ReasonPhrase) status,
        bool accepted,
        string reason,
        string? receiptId,
        long? localSequence,
        string? resultSha256,
        Action? afterResponse,
        CancellationToken cancellationToken)
        => WriteOrderItemResponseThenQueueWarmupAsync(
            token => WriteResponseAsync(
                stream,
                status.StatusCode,
                status.ReasonPhrase,
                JsonSerializer.Serialize(
                    new
                    {
                        accepted,
                        reason,
                        operationId = accepted ? request.OperationId : null,
                        receiptId,
                        localSequence,
                        resultSha256,
                        statusPath = string.IsNullOrEmpty(receiptId)
                            ? null
                            : HybridEdgeCommandStatusPathPrefix + Uri.EscapeDataString(receiptId) + HybridEdgeCommandStatusPathSuffix,
                    },
                    JsonOptions),
                token),
            () => RunAfterOperationResponse(stream, afterResponse),
            cancellationToken);

    /// <summary>
    /// After a command found no capability lease held, fetches the leases its kind needs in the
    /// background under the host's lifetime, so the terminal's retry finds one.
    /// </summary>
    private void QueueOrderCommandCapabilityWarmup(
        LocalNodeDeviceLeaseValidationResult? lease,
        Func<IHybridEdgePosOrderCreatePrefetchServiceV2, CancellationToken, Task> warm)
    {
        // The background prefetch needs both a prefetch service and a valid lease. Without either,
        // nothing is queued and the caller is not told.
        if (_hybridEdgePosOrderCreatePrefetchServiceV2 is not { } prefetch || lease is not { IsValid: true })
        {
            return;
        }

        // The host's token lets shutdown stop the prefetch. If no host token source exists, the
        // prefetch cannot be cancelled.
        var hostToken = _cts?.Token ?? CancellationToken.None;
        // The task is not awaited, so the response path never waits on it. Passing
        // CancellationToken.None means the start itself is never cancelled; only the host token
        // reaches the prefetch.
        _ = Task.Run(async () =>
        {
            try
            {
                await warm(prefetch, hostToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failed prefetch is only logged at debug level and is not retried here. An
                // OutOfMemoryException is not caught, so it faults the discarded task instead.
                _logger.LogDebug(exception, "Order command capability warmup remains pending.");
            }
        }, CancellationToken.None);
    }
}
