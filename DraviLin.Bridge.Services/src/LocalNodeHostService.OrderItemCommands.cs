/*
 * Handles several point-of-sale order commands that arrive on a local node stream, and prepares
 * the signed bundles and readiness answers those commands depend on. The guest-count,
 * complimentary, fire and move handlers share one shape: return false unless their intake service
 * exists and matches the request, accept through that service, map the result to an HTTP status,
 * serialize a fixed JSON body, write it, and only then run after-response work. Campaign
 * preparation reuses cached signed bundles when they outlive the trusted clock by a safety window,
 * and otherwise refreshes them and checks again against a fresh clock. Order-item note readiness
 * parses a strict body, combines data readiness with capability timing, always answers 200, and
 * afterwards queues any warmups that were found lacking.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Returns the bundle expiry when every required campaign bundle type is offline-ready, and
    /// null otherwise. There are two paths. A cached hit must outlive trustedNow plus the safety
    /// window: with trustedNow at 12:00 and a 30 s window, the cached expiry must be after
    /// 12:00:30. After a refresh, the expiry only has to be later than a freshly read trusted time.
    /// </summary>
    private async Task<DateTimeOffset?> PrepareCampaignSignedBundlesAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        DateTimeOffset trustedNow,
        CancellationToken cancellationToken)
    {
        // A missing acquisition service throws here instead of returning null, so callers see an
        // exception rather than a not-ready result.
        var bundleAcquisition = _edgeBundleAcquisition ?? throw new InvalidOperationException(
            "The campaign bundle acquisition service is unavailable.");
        // Stamping the request with the trusted time makes every validity and expiry check below
        // use that clock rather than local system time.
        var request = binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNow);
        // If the request is unusable for any required type, nothing is fetched or refreshed.
        if (OrderCampaignRequiredBundleTypes.Any(bundleType => !request.IsValidForBundleType(bundleType)))
        {
            return null;
        }

        // Cached bundles are read concurrently, one per type. Task.WhenAll keeps the order of
        // OrderCampaignRequiredBundleTypes, and the resolver below receives both lists in that
        // order.
        var cached = await Task.WhenAll(OrderCampaignRequiredBundleTypes.Select(bundleType =>
            bundleAcquisition.AcquireCachedAsync(bundleType, request, cancellationToken))).ConfigureAwait(false);
        // Resolution failure or a too-short remaining lifetime falls through to a refresh instead
        // of returning null.
        if (HybridEdgePosOrderCreatePrefetchServiceV2.TryResolveOfflineReadyBundleExpiry(
            OrderCampaignRequiredBundleTypes,
            cached,
            request,
            out var cachedExpiresAtUtc)
            && cachedExpiresAtUtc > trustedNow + OrderCampaignPreparationSafetyWindow)
        {
            return cachedExpiresAtUtc;
        }

        // All types are refreshed concurrently. If any refresh throws, Task.WhenAll rethrows it
        // and the method ends without a result.
        await Task.WhenAll(OrderCampaignRequiredBundleTypes.Select(bundleType =>
            bundleAcquisition.RefreshAsync(bundleType, request, cancellationToken))).ConfigureAwait(false);
        // The refresh may take a while, so the trusted clock is read again. If no trusted time is
        // available now, the method gives up with null.
        var trustedAfterRefresh = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (trustedAfterRefresh is null)
        {
            return null;
        }
        // Re-evaluate against a fresh clock.
        var currentRequest = binding.AcquisitionRequest
            .WithTrustedRequestUtc(trustedAfterRefresh.Value);
        // The cache is read again with the re-stamped request, so the expiry is judged against
        // post-refresh bundles and the new time.
        var current = await Task.WhenAll(OrderCampaignRequiredBundleTypes.Select(bundleType =>
            bundleAcquisition.AcquireCachedAsync(bundleType, currentRequest, cancellationToken))).ConfigureAwait(false);
        // The safety window is not applied on this path. Any expiry strictly after the fresh
        // trusted time is returned.
        return HybridEdgePosOrderCreatePrefetchServiceV2.TryResolveOfflineReadyBundleExpiry(
            OrderCampaignRequiredBundleTypes,
            current,
            currentRequest,
            out var expiresAtUtc)
            && expiresAtUtc > trustedAfterRefresh.Value
                ? expiresAtUtc
                : null;
    }

    /// <summary>
    /// The response is fully written before the warmup runs. If the write throws or is canceled,
    /// the warmup never runs, and a null warmup is simply skipped.
    /// </summary>
    internal static async Task WriteOrderDiscountResponseThenQueueWarmupAsync(
        Func<CancellationToken, Task> writeResponseAsync,
        Action? queueWarmup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writeResponseAsync);
        await writeResponseAsync(cancellationToken).ConfigureAwait(false);
        queueWarmup?.Invoke();
    }

    /// <summary>
    /// Returns false without touching the stream when the guest-count intake service is absent or
    /// the request is not a guest-count command. Otherwise it writes exactly one response and
    /// returns true.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosOrderGuestCountAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderGuestCountCommandIntakeServiceV2 is null
            || !HybridEdgePosOrderGuestCountCommandIntakeServiceV2.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgePosOrderGuestCountCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // A non-null kernel rejection code parsed from the reason takes priority over the
        // reason-string mapping and always yields 409.
        var kernelRejectionCode = HybridEdgePosOrderGuestCountCommandIntakeResultV2
            .ReadKernelRejectionCode(result.Reason);
        // Acceptance gives 202, and the orchestrator is not bypassed. Known rejections map to 400,
        // 422 or 409 with bypass set. Any other reason, such as a transient failure, gives 503
        // without bypass. For example, reason "edge_pos_order_guest_count_requires_online"
        // produces 422 Unprocessable Entity with bypassOrchestrator true.
        var status = result.IsAccepted
            ? (StatusCode: 202, Reason: "Accepted", BypassOrchestrator: false)
            : kernelRejectionCode is not null
                ? (StatusCode: 409, Reason: "Conflict", BypassOrchestrator: true)
                : result.Reason switch
                {
                    "edge_pos_order_guest_count_body_invalid"
                        => (StatusCode: 400, Reason: "Bad Request", BypassOrchestrator: true),
                    "edge_pos_order_guest_count_requires_online"
                        => (StatusCode: 422, Reason: "Unprocessable Entity", BypassOrchestrator: true),
                    "edge_pos_order_guest_count_kernel_rejected"
                        => (StatusCode: 409, Reason: "Conflict", BypassOrchestrator: true),
                    _ => (StatusCode: 503, Reason: "Service Unavailable", BypassOrchestrator: false)
                };
        // operationId is echoed only on acceptance. statusPath is built only for a non-empty
        // receipt id, which is escaped so it stays a single path segment: receipt "a/b" becomes
        // "a%2Fb" between the prefix and suffix.
        var responseJson = JsonSerializer.Serialize(
            new
            {
                accepted = result.IsAccepted,
                bypassOrchestrator = status.BypassOrchestrator,
                reason = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null,
                receiptId = result.ReceiptId,
                localSequence = result.LocalSequence,
                resultSha256 = result.ResultSha256,
                statusPath = string.IsNullOrEmpty(result.ReceiptId)
                    ? null
                    : HybridEdgeCommandStatusPathPrefix
                        + Uri.EscapeDataString(result.ReceiptId)
                        + HybridEdgeCommandStatusPathSuffix
            },
            JsonOptions);
        // Writing first and then running AfterResponseWarmup keeps the warmup off the response's
        // latency path.
        await WriteKitchenDeliveryResponseThenQueueWarmupAsync(
            cancellationToken => WriteResponseAsync(
                stream,
                status.StatusCode,
                status.Reason,
                responseJson,
                cancellationToken),
            () => RunAfterOperationResponse(
                stream,
                result.AfterResponseWarmup),
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Same flow as the guest-count handler, with its own intake service, matcher and complimentary
    /// reason strings. The status mapping and response body shape are identical.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosOrderItemComplimentaryAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2 is null
            || !HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // Any kernel rejection code found in the reason short-circuits to 409 before the reason
        // strings below are consulted.
        var kernelRejectionCode = HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2
            .ReadKernelRejectionCode(result.Reason);
        var status = result.IsAccepted
            ? (StatusCode: 202, Reason: "Accepted", BypassOrchestrator: false)
            : kernelRejectionCode is not null
                ? (StatusCode: 409, Reason: "Conflict", BypassOrchestrator: true)
                : result.Reason switch
                {
                    "edge_pos_order_item_complimentary_body_invalid"
                        => (StatusCode: 400, Reason: "Bad Request", BypassOrchestrator: true),
                    "edge_pos_order_item_complimentary_requires_online"
                        => (StatusCode: 422, Reason: "Unprocessable Entity", BypassOrchestrator: true),
                    "edge_pos_order_item_complimentary_kernel_rejected"
                        => (StatusCode: 409, Reason: "Conflict", BypassOrchestrator: true),
                    _ => (StatusCode: 503, Reason: "Service Unavailable", BypassOrchestrator: false)
                };
        // Same body shape as the other handlers, so clients parse accepted, reason, receipt and
        // status path the same way for every command.
        var responseJson = JsonSerializer.Serialize(
            new
            {
                accepted = result.IsAccepted,
                bypassOrchestrator = status.BypassOrchestrator,
                reason = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null,
                receiptId = result.ReceiptId,
                localSequence = result.LocalSequence,
                resultSha256 = result.ResultSha256,
                statusPath = string.IsNullOrEmpty(result.ReceiptId)
                    ? null
                    : HybridEdgeCommandStatusPathPrefix
                        + Uri.EscapeDataString(result.ReceiptId)
                        + HybridEdgeCommandStatusPathSuffix
            },
            JsonOptions);
        // The response goes out first; AfterResponseWarmup from the intake result runs only after
        // a successful write.
        await WriteKitchenDeliveryResponseThenQueueWarmupAsync(
            cancellationToken => WriteResponseAsync(
                stream,
                status.StatusCode,
                status.Reason,
                responseJson,
                cancellationToken),
            () => RunAfterOperationResponse(
                stream,
                result.AfterResponseWarmup),
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The fire handler delegates matching and the status mapping to its host adapter instead of an
    /// inline switch. Its after-response step can also start an order runtime warmup.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosOrderItemFireAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderItemFireCommandIntakeServiceV2 is null
            || !HybridEdgePosOrderItemFireHostAdapterV2.Matches(request))
        {
            return false;
        }

        // The nullable device lease is passed through unchanged, and the intake service decides
        // what a missing lease means.
        var result = await _hybridEdgePosOrderItemFireCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        (int StatusCode, string Reason, bool BypassOrchestrator) status = HybridEdgePosOrderItemFireHostAdapterV2.Status(result);
        // Same response body shape as the other order-item handlers.
        var responseJson = JsonSerializer.Serialize(
            new
            {
                accepted = result.IsAccepted,
                bypassOrchestrator = status.BypassOrchestrator,
                reason = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null,
                receiptId = result.ReceiptId,
                localSequence = result.LocalSequence,
                resultSha256 = result.ResultSha256,
                statusPath = string.IsNullOrEmpty(result.ReceiptId)
                    ? null
                    : HybridEdgeCommandStatusPathPrefix
                        + Uri.EscapeDataString(result.ReceiptId)
                        + HybridEdgeCommandStatusPathSuffix
            },
            JsonOptions);
        // The lambda below runs only after the response is written.
        await WriteTableTransferResponseThenQueueWarmupAsync(
            cancellationToken => WriteResponseAsync(
                stream,
                status.StatusCode,
                status.Reason,
                responseJson,
                cancellationToken),
            () =>
            {
                // AfterResponse from the intake result runs first, whatever the outcome.
                RunAfterOperationResponse(
                    stream,
                    result.AfterResponse);
                // Only the runtime-unavailable rejection triggers the order runtime warmup, so
                // later fire commands can find the runtime ready.
                if (result.Reason
                    is "edge_pos_order_item_fire_runtime_unavailable")
                {
                    QueueTableTransferRuntimeWarmup(request, protectedLease);
                }
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The move handler mirrors the fire handler, with its own adapter, intake service and
    /// runtime-unavailable reason.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosOrderItemMoveAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderItemMoveCommandIntakeServiceV2 is null
            || !HybridEdgePosOrderItemMoveHostAdapterV2.Matches(request))
        {
            return false;
        }

        // The same optional lease is handed to intake and, on a runtime-unavailable result, to the
        // warmup queue.
        var result = await _hybridEdgePosOrderItemMoveCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        (int StatusCode, string Reason, bool BypassOrchestrator) status = HybridEdgePosOrderItemMoveHostAdapterV2.Status(result);
        // Same response body shape as the other order-item handlers.
        var responseJson = JsonSerializer.Serialize(
            new
            {
                accepted = result.IsAccepted,
                bypassOrchestrator = status.BypassOrchestrator,
                reason = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null,
                receiptId = result.ReceiptId,
                localSequence = result.LocalSequence,
                resultSha256 = result.ResultSha256,
                statusPath = string.IsNullOrEmpty(result.ReceiptId)
                    ? null
                    : HybridEdgeCommandStatusPathPrefix
                        + Uri.EscapeDataString(result.ReceiptId)
                        + HybridEdgeCommandStatusPathSuffix
            },
            JsonOptions);
        // The response is written first, and the after-response work follows only if that write
        // succeeds.
        await WriteTableTransferResponseThenQueueWarmupAsync(
            cancellationToken => WriteResponseAsync(
                stream,
                status.StatusCode,
                status.Reason,
                responseJson,
                cancellationToken),
            () =>
            {
                RunAfterOperationResponse(
                    stream,
                    result.AfterResponse);
                // Only this reason queues the order runtime warmup. Other rejections just run
                // AfterResponse.
                if (result.Reason
                    is "edge_pos_order_item_move_runtime_unavailable")
                {
                    QueueTableTransferRuntimeWarmup(request, protectedLease);
                }
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// True only if the descriptor equals the registry entry for the item-note command on every
    /// compared field. Strings are compared ordinally, the version numerically, and the bundle
    /// types in order with SequenceEqual, so the same set in a different order does not match.
    /// </summary>
    internal static bool IsExactOrderItemNoteCapabilityWarmupDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        if (descriptor is null)
        {
            return false;
        }

        HybridEdgePosCommandDescriptorV2 catalog;
        try
        {
            // The registry is consulted on each call. Lookup failures of the three caught types
            // give false; any other exception propagates.
            catalog = HybridEdgePosCommandRegistryV2.Require(
                "order.item-note-updated",
                1,
                "pos-kernel-v9");
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidDataException
                or InvalidOperationException)
        {
            return false;
        }

        return string.Equals(descriptor.CommandType, catalog.CommandType, StringComparison.Ordinal)
               && descriptor.CommandContractVersion == catalog.CommandContractVersion
               && string.Equals(descriptor.EngineVersion, catalog.EngineVersion, StringComparison.Ordinal)
               && string.Equals(
                   descriptor.RequiredCapability,
                   catalog.RequiredCapability,
                   StringComparison.Ordinal)
               && string.Equals(
                   descriptor.RequiredPermission,
                   catalog.RequiredPermission,
                   StringComparison.Ordinal)
               && string.Equals(
                   descriptor.OfflineLeaseScopeKey,
                   catalog.OfflineLeaseScopeKey,
                   StringComparison.Ordinal)
               && string.Equals(
                   descriptor.RequiredLeasePermission,
                   catalog.RequiredLeasePermission,
                   StringComparison.Ordinal)
               && descriptor.RequiredBundleTypes
                   .SequenceEqual(catalog.RequiredBundleTypes);
    }

    /// <summary>
    /// Fire-and-forget entry point. It returns silently unless the descriptor matches exactly, the
    /// prefetch service exists and the lease is present and valid.
    /// </summary>
    internal void QueueOrderItemNoteCapabilityLeaseWarmup(
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        if (!IsExactOrderItemNoteCapabilityWarmupDescriptor(descriptor)
            || _hybridEdgePosOrderCreatePrefetchServiceV2 is null
            || lease is null
            || !lease.IsValid)
        {
            return;
        }

        // The task is discarded on purpose. The awaited method catches and logs its own failures,
        // so nothing is left unobserved here.
        _ = PrepareOrderItemNoteCapabilityLeaseWarmupAsync(
            lease,
            descriptor,
            _hybridEdgePosOrderCreatePrefetchServiceV2);
    }

    private async Task PrepareOrderItemNoteCapabilityLeaseWarmupAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch)
    {
        // CancellationToken.None keeps the warmup running after the request that queued it has
        // finished or been canceled.
        try
        {
            await prefetch
                .PrefetchOrderItemNoteCapabilityAsync(
                    lease,
                    descriptor,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException
                  and not StackOverflowException
                  and not AccessViolationException)
        {
            // Failures are only logged at debug level because the client already has its response.
            // Out-of-memory, stack overflow and access violation are not caught.
            _logger?.LogDebug(
                exception,
                "Hybrid edge order-item note capability lease warmup failed in background.");
        }
    }

    /// <summary>
    /// The method is matched case-insensitively and the path by exact ordinal comparison, so a
    /// different casing of the path does not match.
    /// </summary>
    private static bool IsOrderItemNoteReadinessRequest(LocalNodeHttpRequest request)
        => request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
           && request.Path.Equals(
               OrderItemNoteReadinessPath,
               StringComparison.Ordinal);

    /// <summary>
    /// Answers whether an order-item note command can start now. Readiness requires both order data
    /// ready at the given version and a capability window longer than the start safety window.
    /// Apart from a malformed body, the status is always 200, and the verdict is carried in the
    /// result.
    /// </summary>
    private async Task HandleOrderItemNoteReadinessAsync(
        Stream stream,
        byte[] body,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // A malformed body gets 400 with a not-ready result and skips every readiness check and
        // warmup.
        if (!TryParseOrderItemNoteReadiness(body, out var orderSyncId, out var version))
        {
            await WriteOrderRefundCapabilityPrefetchResponseAsync(
                stream,
                400,
                "Bad Request",
                new HybridEdgePosOrderCreatePrefetchResultV2(
                    false,
                    "order_item_note_readiness_body_invalid",
                    default),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Without a prefetch service the capability is reported as unavailable instead of failing
        // the request.
        var capability = _hybridEdgePosOrderCreatePrefetchServiceV2 is null
            ? new HybridEdgePosOrderCreatePrefetchResultV2(
                false,
                "order_item_note_readiness_unavailable",
                default)
            : await _hybridEdgePosOrderCreatePrefetchServiceV2
                .ReadOrderItemNoteCapabilityAsync(
                    authenticatedLease!,
                    cancellationToken)
                .ConfigureAwait(false);
        // Data readiness needs a trusted time and a readiness runtime. If either is missing,
        // dataReady stays false.
        var dataReadinessTime = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        var dataReady = false;
        if (dataReadinessTime is DateTimeOffset safeDataReadinessTime
            && _orderItemNoteReadinessRuntime is not null)
        {
            var requestFactory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            // Leases bound to a managed LAN session take the managed-LAN request factory; all
            // others take the standard one.
            var requestCreation = authenticatedLease?.ManagedLanSessionBinding is not null
                ? requestFactory.CreateManagedLan(
                    authenticatedLease!,
                    null,
                    safeDataReadinessTime)
                : requestFactory.Create(
                    authenticatedLease!,
                    null,
                    safeDataReadinessTime);
            // If request creation fails or yields no authority binding, data is treated as not
            // ready.
            if (requestCreation.IsCreated
                && requestCreation.Binding is HybridEdgeBundleAcquisitionAuthorityBinding binding)
            {
                dataReady = await _orderItemNoteReadinessRuntime
                    .IsCurrentStateReadyAsync(
                        binding.AcquisitionRequest.WithTrustedRequestUtc(
                            safeDataReadinessTime),
                        binding.NodeId,
                        orderSyncId,
                        version,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // The clock is read again after the slower checks above, so the window is measured from a
        // time close to the write.
        var freshCommandTrustedUtc = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        // Adding one millisecond puts the start strictly after the trusted now. For example, 1,000
        // ms since the epoch becomes 1,001 ms.
        var freshWhenStarted = freshCommandTrustedUtc is DateTimeOffset safeNow
            ? DateTimeOffset.FromUnixTimeMilliseconds(
                safeNow.ToUnixTimeMilliseconds() + 1)
            : (DateTimeOffset?)null;
        // A capability with a later not-before time moves the start forward to that time, so the
        // remaining window is measured from when the command may actually begin.
        if (capability.CommandNotBeforeUtc is { } commandStart
            && freshWhenStarted is DateTimeOffset safeFresh
            && commandStart > safeFresh)
        {
            freshWhenStarted = commandStart;
        }
        // The remaining window must exceed the safety window strictly. With expiry 10:00:30, start
        // 10:00:00 and a 30 s window, the check fails.
        var capabilityStillReady = freshWhenStarted is DateTimeOffset nowBeforeWrite
            && capability.Ready
            && capability.ExpiresAtUtc is { } expiresAt
            && expiresAt - nowBeforeWrite
                > HybridEdgePosOrderCreatePrefetchServiceV2.LocalFirstCommandStartSafetyWindow;
        var ready = dataReady && capabilityStillReady;
        // Reasons are chosen in order: data first. A ready capability with too short a window gets
        // the window reason, and otherwise the capability's own reason is kept. Expiry and start
        // time are published only when the request is ready.
        var result = new HybridEdgePosOrderCreatePrefetchResultV2(
            ready,
            ready
                ? "order_item_note_readiness_ready"
                : !dataReady
                    ? "order_item_note_readiness_data_unavailable"
                    : capability.Ready
                        ? "order_item_note_readiness_capability_window_unavailable"
                        : capability.Reason,
            ready ? capability.ExpiresAtUtc : null,
            ready ? freshWhenStarted : null);
        // The 200 answer carries no-store (see the write helper) and is written before any warmup
        // is queued.
        await WriteOrderNoteResponseThenQueueWarmupAsync(
            cancellationToken => WriteOrderRefundCapabilityPrefetchResponseAsync(
                stream,
                200,
                "OK",
                result,
                cancellationToken),
            () =>
            {
                // Missing data readiness queues the order-note runtime warmup for this lease.
                if (!dataReady)
                {
                    QueueOrderNoteRuntimeWarmup(authenticatedLease!);
                }
                // Because && binds tighter than ||, this is true for a pending warmup intent, or
                // for a capability that was ready but whose window had become too short.
                if (capability.WarmupIntent is not null
                    || capability.Ready && !capabilityStillReady)
                {
                    QueueOrderItemNoteCapabilityLeaseWarmup(
                        authenticatedLease!,
                        HybridEdgePosCommandRegistryV2.Require(
                            "order.item-note-updated",
                            1,
                            "pos-kernel-v9"));
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Strict parser. The body must be an object of exactly three properties: the local-only marker
    /// set to true, orderSyncId, and expectedOrderVersion. The version must lie between 1 and
    /// long.MaxValue minus 1.
    /// </summary>
    private static bool TryParseOrderItemNoteReadiness(
        byte[] body,
        out string? orderSyncId,
        out long version)
    {
        // On any failure orderSyncId stays null. version may already hold a parsed value, so
        // callers rely only on the return value.
        orderSyncId = null;
        version = 0;
        try
        {
            // MaxDepth 2 admits the root object with scalar members; deeper nesting throws
            // JsonException, which is caught below.
            using var document = JsonDocument.Parse(
                body,
                new JsonDocumentOptions { MaxDepth = 2 });
            // The GUID must be in "D" form and must round-trip exactly through ToString("D"). That
            // form is lowercase, so an uppercase or braced id is rejected, and so is the all-zero
            // Guid.
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 3
                || !root.TryGetProperty(
                    AutomaticLocalOnlyMarkerProperty,
                    out var markerElement)
                || markerElement.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("orderSyncId", out var identityElement)
                || identityElement.ValueKind != JsonValueKind.String
                || !root.TryGetProperty(
                    "expectedOrderVersion",
                    out var versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt64(out version)
                || version is <= 0 or long.MaxValue
                || !Guid.TryParseExact(
                    identityElement.GetString(),
                    "D",
                    out var parsedIdentity)
                || parsedIdentity == Guid.Empty
                || !string.Equals(
                    identityElement.GetString(),
                    parsedIdentity.ToString("D"),
                    StringComparison.Ordinal))
            {
                return false;
            }

            // The canonical string is returned, so downstream comparisons see one spelling per
            // order.
            orderSyncId = parsedIdentity.ToString("D");
            return true;
        }
        catch (JsonException)
        {
            // Only JSON errors are turned into false; other exception types propagate.
            return false;
        }
    }

    /// <summary>
    /// The signed bundles campaign apply and reverse read, as the command pins them: the bootstrap,
    /// the menu with its campaigns, the floor and the discount ledger.
    /// </summary>
    private static readonly IReadOnlyList<string> OrderCampaignRequiredBundleTypes =
        HybridEdgePosCommandRegistryV2.Require("order.campaign-applied", 1, "pos-order-campaign-kernel-v3").RequiredBundleTypes;

    /// <summary>
    /// Cached campaign bundles are reused only while they outlive the trusted time by this much.
    /// </summary>
    private static readonly TimeSpan OrderCampaignPreparationSafetyWindow =
        HybridEdgePosOrderCreatePrefetchServiceV2.LocalFirstCommandStartSafetyWindow;

    /// <summary>
    /// Writes the serialized result with noStore set, so this readiness answer is marked not to be
    /// stored.
    /// </summary>
    private static Task WriteOrderRefundCapabilityPrefetchResponseAsync(
        Stream stream,
        int statusCode,
        string reason,
        HybridEdgePosOrderCreatePrefetchResultV2 result,
        CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            statusCode,
            reason,
            JsonSerializer.Serialize(result, JsonOptions),
            cancellationToken,
            noStore: true);

    /// <summary>
    /// Table and item transfers run on the order inputs, so their runtime warmup is the generic
    /// order warmup.
    /// </summary>
    private void QueueTableTransferRuntimeWarmup(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        // Without a valid lease there is nothing to warm up for, and the call is a no-op.
        if (lease is not { IsValid: true } validLease)
        {
            return;
        }

        _logger.LogDebug("Queueing order runtime warmup after {OperationType}.", request.OperationType);
        // When the prefetch service is absent the warmup is skipped silently after the log line.
        _hybridEdgePosOrderCreatePrefetchServiceV2?.QueueGenericOrderCreateWarmupAfterResponse(validLease);
    }
}
