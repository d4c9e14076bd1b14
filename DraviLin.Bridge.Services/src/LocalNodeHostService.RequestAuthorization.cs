/*
 * Authorizes requests that reach the local node over raw HTTP, reads those requests off a network
 * stream, and hands some hybrid-edge POS operations to intake services, turning their reason
 * strings into HTTP status codes. ReadRequestAsync builds a LocalNodeHttpRequest from the socket
 * bytes. AuthorizeProtectedLocalNodeRequestAsync then takes one of three paths: a verified
 * loopback gateway forward that carries a session id, an outright refusal of operation posts from
 * non-loopback addresses, or an access token checked against the device lease service. The route
 * predicates decide which requests must carry a lease. The handlers write the response before they
 * run or queue any follow-up work.
 */
using System.Net;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Returns false, having written nothing, when the delivery intake service is absent or the
    /// request is not an order "delivery.lifecycle" operation. Returns true once a response has
    /// been written to the stream, whether the operation was accepted or not.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosDeliveryLifecycleAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2 is null ||
            !request.EntityType.Equals("order", StringComparison.Ordinal) ||
            !request.OperationType.Equals("delivery.lifecycle", StringComparison.Ordinal))
        {
            return false;
        }

        var intakeService = _hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2;
        var result = await intakeService
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // A first attempt that reports a missing runtime starts the runtime on demand. Warmup
        // counts as successful only when it returns Ready, and only then is the intake tried a
        // second time. There is no third attempt, and the retry's result replaces the first one.
        if (result.MissingRuntime &&
            await TryPrepareMissingKitchenDeliveryRuntimeAsync(
                    "delivery.lifecycle",
                    protectedLease,
                    async (lease, token) =>
                        await PrepareDeliveryRuntimeAsync(lease, token, allowDemandStart: true)
                            .ConfigureAwait(false) == HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.Ready,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            result = await intakeService
                .TryAcceptAsync(request, protectedLease, cancellationToken)
                .ConfigureAwait(false);
        }

        (int Status, string ReasonPhrase) status = result.IsAccepted
            ? (Status: 202, ReasonPhrase: "Accepted")
            : result.Reason switch
            {
                "edge_pos_delivery_lifecycle_body_invalid" or
                    "edge_pos_delivery_lifecycle_operation_unsupported" => (400, "Bad Request"),
                "stale-order-version" or
                    "stale-item-version" or
                    "delivery-lifecycle-unchanged" => (409, "Conflict"),
                "edge_pos_delivery_kernel_requires_online" => (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable")
            };
        // The status chosen above works like this: an invalid body or unsupported operation gives
        // 400; a stale order or item version, or an unchanged lifecycle, gives 409; an
        // online-required kernel gives 422. Any other reason, including a null one (the switch
        // discard matches null), gives 503. operationId is echoed only on acceptance, so a
        // rejected caller sees null.
        var json = JsonSerializer.Serialize(new
        {
            isAccepted = result.IsAccepted,
            reason = result.Reason,
            operationId = result.IsAccepted ? request.OperationId : null,
            receiptId = result.ReceiptId,
            localSequence = result.LocalSequence,
            resultSha256 = result.ResultSha256
        }, JsonOptions);
        // The response write and the warmup queueing go to the helper as separate delegates. The
        // warmup is given the lease and the final reason, which is the one after any retry.
        await WriteKitchenDeliveryResponseThenQueueWarmupAsync(
                token => WriteResponseAsync(
                    stream,
                    status.Status,
                    status.ReasonPhrase,
                    json,
                    token),
                () => QueueDeliveryLifecycleRuntimeWarmup(protectedLease, result.Reason),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Both entity types, payment and order, count. The operation type must exactly match one of
    /// the two creation kinds, because the constant pattern compares ordinally and is
    /// case-sensitive.
    /// </summary>
    private static bool IsHybridEdgePosPaymentOperation(HybridEdgeOperationIntakeRequestV2 request)
    {
        return (request.EntityType.Equals("payment", StringComparison.Ordinal) ||
                request.EntityType.Equals("order", StringComparison.Ordinal)) &&
               request.OperationType is "payment.manual-created" or "payment.cash-created";
    }

    /// <summary>
    /// Maps a rejection reason to a status. Malformed input gives 400; rejected binding, lease or
    /// prepared authority gives 403; a missing prepared authority, a kernel rejection or a journal
    /// conflict gives 409; online-required gives 422. Anything unrecognised or null falls to 503.
    /// For example, "edge_pos_payment_journal_conflict" gives (409, "Conflict").
    /// </summary>
    private static (int Status, string ReasonPhrase) ResolveHybridEdgePosPaymentStatus(
        HybridEdgePosPaymentCommandIntakeResultV2 result)
    {
        if (result.IsAccepted)
        {
            return (202, "Accepted");
        }

        return result.Reason switch
        {
            "edge_pos_payment_body_invalid" or
                "edge_pos_payment_operation_unsupported" => (400, "Bad Request"),
            "edge_pos_payment_acquisition_binding_rejected" or
                "edge_pos_payment_capability_lease_rejected" or
                "edge_pos_payment_prepared_authority_rejected" => (403, "Forbidden"),
            "edge_pos_payment_prepared_authority_required" or
                "edge_pos_payment_kernel_rejected" or
                "edge_pos_payment_journal_conflict" => (409, "Conflict"),
            "edge_pos_payment_kernel_requires_online" => (422, "Unprocessable Entity"),
            _ => (503, "Service Unavailable")
        };
    }

    private static bool IsHybridEdgePosOrderItemAddOperation(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType.Equals("order", StringComparison.Ordinal) &&
               request.OperationType.Equals("order.item-added", StringComparison.Ordinal);
    }

    /// <summary>
    /// Follows the same scheme as the payment mapping. A delivery-locked order is treated as a 409
    /// conflict alongside journal and kernel rejections, and a reason missing from the list gives
    /// 503.
    /// </summary>
    private static (int Status, string ReasonPhrase) ResolveHybridEdgePosOrderItemAddStatus(
        HybridEdgePosOrderItemAddCommandIntakeResultV2 result)
    {
        if (result.IsAccepted)
        {
            return (202, "Accepted");
        }

        return result.Reason switch
        {
            "edge_pos_order_item_add_body_invalid" or
                "edge_pos_order_item_add_operation_unsupported" => (400, "Bad Request"),
            "edge_pos_order_item_add_acquisition_binding_rejected" or
                "edge_pos_order_item_add_capability_lease_rejected" => (403, "Forbidden"),
            "edge_pos_order_item_add_journal_conflict" or
                "edge_pos_order_item_add_delivery_locked" or
                "edge_pos_order_item_add_kernel_rejected" => (409, "Conflict"),
            "edge_pos_order_item_add_requires_online" => (422, "Unprocessable Entity"),
            _ => (503, "Service Unavailable")
        };
    }

    /// <summary>
    /// Returns false without writing when the intake service is missing or the request is not an
    /// order "order.created" operation. Otherwise it always writes a response and returns true.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosOrderCreateAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        string? preparedGenerationContextId,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderCreateCommandIntakeService is null)
        {
            return false;
        }

        if (!IsHybridEdgePosOrderCreateOperation(request))
        {
            return false;
        }

        var result = await _hybridEdgePosOrderCreateCommandIntakeService
            .TryAcceptAsync(request, protectedLease, preparedGenerationContextId, cancellationToken)
            .ConfigureAwait(false);
        // When the order is refused because the inventory catalog is pending, an immediate
        // catch-up is tried, but the order itself is not retried. The caller still receives the
        // pending rejection, which has no explicit mapping and so becomes 503. The flag is true
        // only when that reason came back and the catch-up also failed.
        var catalogStillBehind = result.Reason == "edge_pos_order_inventory_catalog_pending" &&
            !await TryCatchUpInventoryCatalogAsync(protectedLease, cancellationToken).ConfigureAwait(false);
        var status = ResolveHybridEdgePosOrderCreateStatus(result);
        var json = JsonSerializer.Serialize(new
        {
            isAccepted = result.IsAccepted,
            reason = result.Reason,
            operationId = result.IsAccepted ? request.OperationId : null,
            receiptId = result.ReceiptId,
            localSequence = result.LocalSequence,
            resultSha256 = result.ResultSha256
        }, JsonOptions);
        await WriteResponseAsync(
                stream,
                status.Status,
                status.ReasonPhrase,
                json,
                cancellationToken)
            .ConfigureAwait(false);
        // Work attached to the result runs only after the response has been written.
        RunAfterOperationResponse(stream, result.AfterResponse);
        // A background catch-up is queued only when the inline attempt left the catalog behind, so
        // a successful inline catch-up is not repeated.
        if (catalogStillBehind)
        {
            QueueInventoryCatalogCatchUp(protectedLease);
        }
        return true;
    }

    private static bool IsHybridEdgePosOrderCreateOperation(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType.Equals("order", StringComparison.Ordinal) &&
               request.OperationType.Equals("order.created", StringComparison.Ordinal);
    }

    /// <summary>
    /// Admission has two stages. First, the operation type must be enabled for the configured
    /// offline write profile and contract set. Any other operation type is admitted on that check
    /// alone. An order creation must also parse, map to a body, and have that body admitted by the
    /// same profile. A parse or mapping failure means the order is not admitted.
    /// </summary>
    private static bool IsRuntimeReleasePayloadAdmitted(
        HybridEdgeOperationIntakeRequestV2 request,
        Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(configuration);
        var hybrid = configuration.HybridEdge;
        if (!HybridEdgePosRuntimeReleaseProfileCatalogV1.IsCommandTypeEnabled(
                hybrid.OfflineWriteProfileId,
                hybrid.OfflineWriteCommandContractSetSha256,
                hybrid.OfflineWriteCommandTypes,
                request.OperationType))
        {
            return false;
        }

        if (!IsHybridEdgePosOrderCreateOperation(request))
        {
            return true;
        }

        var parsed = HybridEdgePosOrderCreateCommandParser.Parse(request.Payload, request.OperationId);
        if (!parsed.IsSuccess || parsed.Command is null)
        {
            return false;
        }

        var mapped = HybridEdgePosOrderCreateBodyMapper.Map(parsed.Command);
        return mapped.IsSuccess && HybridEdgePosOrderCreateReleasePayloadAdmissionV1.IsOrderBodyAdmitted(
            hybrid.OfflineWriteProfileId,
            hybrid.OfflineWriteCommandContractSetSha256,
            hybrid.OfflineWriteCommandTypes,
            mapped.Body);
    }

    /// <summary>
    /// True only when the classifier demands an active shift. Any other requirement it returns
    /// yields false.
    /// </summary>
    private static bool RequiresFullOfflineShiftAuthorityForRequest(
        HybridEdgeOperationIntakeRequestV2 request,
        Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(configuration);
        return HybridEdgeFullOfflineAuthorityClassifierV1.Classify(configuration, request) ==
               HybridEdgeFullOfflineAuthorityRequirementV1.ActiveShift;
    }

    /// <summary>
    /// Unlike the other operation mappings, there is no 422 branch here. A prepared-generation or
    /// menu-variant problem is a conflict or a refusal, and a pending catalog falls to 503.
    /// </summary>
    private static (int Status, string ReasonPhrase) ResolveHybridEdgePosOrderCreateStatus(
        HybridEdgePosOrderCreateCommandIntakeResult result)
    {
        if (result.IsAccepted)
        {
            return (202, "Accepted");
        }

        return result.Reason switch
        {
            "edge_pos_order_body_invalid" or
                "edge_pos_order_operation_unsupported" => (400, "Bad Request"),
            "edge_pos_order_acquisition_binding_rejected" or
                "edge_pos_order_prepared_generation_rejected" or
                "edge_pos_order_capability_lease_rejected" => (403, "Forbidden"),
            "edge_pos_order_prepared_generation_required" or
                "edge_pos_order_journal_conflict" or
                "edge_pos_order_kernel_rejected" or
                "edge_pos_order_menu_variant_product_unsupported" => (409, "Conflict"),
            _ => (503, "Service Unavailable")
        };
    }

    /// <summary>
    /// Decides whether a protected request may proceed, and when it may not, writes the refusal
    /// itself. A Denied result means a 401, 403 or 503 body has already been sent. An Authorized
    /// result carries the lease to act under, or null when the loopback bypass applied.
    /// </summary>
    private async Task<ProtectedLocalNodeAuthorization> AuthorizeProtectedLocalNodeRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        CancellationToken cancellationToken)
    {
        // This is the gateway-forward test, inlined. The remote address must count as loopback (a
        // null address does), a gateway secret must be configured, and the internal gateway header
        // must be present and verify. Once it matches, the request never falls through to token
        // validation: it ends in this block with success, 401 or 403.
        if (IsLoopbackRemoteAddress(request.RemoteAddress) &&
            _managedLanGatewaySecret is not null &&
            request.Headers.TryGetValue(
                "X-RenbeVex-Edge-Internal-Gateway",
                out var gatewayAssertion) &&
            _managedLanGatewaySecret.Verify(gatewayAssertion))
        {
            // A missing session header leaves sessionId null. Guid.TryParse then fails and the
            // request gets the 401 below.
            request.Headers.TryGetValue(
                "X-RenbeVex-Edge-Session-Id",
                out var sessionId);
            var session = _lanPrincipalSessionResolver.Resolve(null, sessionId);
            // The session must resolve, still be current, and be named by a non-empty GUID. An
            // all-zero GUID is refused even if the resolver returned a session for it.
            if (session is not null && _lanPrincipalSessionResolver.IsCurrent(session) &&
                Guid.TryParse(sessionId, out var parsedSessionId) &&
                parsedSessionId != Guid.Empty)
            {
                // Payment dispatches (any POST to the operations path) and cash-context reads
                // first try a cashier lease tied to the current payment. If that lease is absent
                // or insufficient, control drops to the paired-device lease below instead of
                // failing.
                if (_hybridEdgeLocalCurrentPaymentHostServiceV1 is not null &&
                    (IsLocalCurrentPaymentDispatchRequest(request) ||
                     IsLocalCurrentCashContextRequest(request)))
                {
                    if (_deviceLeaseService is not null)
                    {
                        var currentManagedCashier = await _deviceLeaseService
                            .ResolveCurrentManagedLanLocalCurrentPaymentLeaseAsync(
                                session,
                                parsedSessionId,
                                cancellationToken)
                            .ConfigureAwait(false);
                        // A cash-context read needs usable local payment authority now. A payment
                        // dispatch must be allowed to bypass the principal lease gate for its
                        // body. The final true reflects that the payment host service was already
                        // checked to be present.
                        if (currentManagedCashier?.IsValid == true &&
                            (IsLocalCurrentCashContextRequest(request)
                                ? HybridEdgeLocalCurrentPaymentAuthorizationV1
                                    .HasUsableLocalPaymentAuthority(
                                        currentManagedCashier,
                                        DateTimeOffset.UtcNow)
                                : HybridEdgeLocalCurrentPaymentAuthorizationV1
                                    .CanBypassPrincipalLeaseGate(
                                        request.Body,
                                        currentManagedCashier,
                                        DateTimeOffset.UtcNow,
                                        true)))
                        {
                            // Suspension is checked in payment mode, using the lease projected for
                            // local current payment dispatch.
                            return await EnforceOfflineUserSuspensionAsync(
                                    stream,
                                    request,
                                    currentManagedCashier.ForLocalCurrentPaymentDispatch(),
                                    cancellationToken,
                                    true)
                                .ConfigureAwait(false);
                        }
                    }
                }

                var lease = _deviceLeaseService is null
                    ? null
                    : await _deviceLeaseService
                        .ResolveCurrentPairedLeaseAsync(session, cancellationToken)
                        .ConfigureAwait(false);
                // A resolved session without a valid paired device lease is refused with 403, not
                // 401, because the caller is identified but its device is not allowed.
                if (lease is null || !lease.IsValid)
                {
                    await WriteResponseAsync(
                            stream,
                            403,
                            "Forbidden",
                            JsonSerializer.Serialize(new
                            {
                                denyReason = "managed_lan_paired_device_lease_required"
                            }, JsonOptions),
                            cancellationToken)
                        .ConfigureAwait(false);
                    return ProtectedLocalNodeAuthorization.Denied();
                }

                // The session, its parsed id and the paired lease are combined into one validation
                // result, which then goes through the ordinary suspension check.
                return await EnforceOfflineUserSuspensionAsync(
                        stream,
                        request,
                        LocalNodeDeviceLeaseValidationResult.FromManagedLanSession(
                            session,
                            parsedSessionId,
                            lease),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Reached when the gateway header verified but the session is missing, stale or not a
            // usable GUID.
            await WriteResponseAsync(
                    stream,
                    401,
                    "Unauthorized",
                    JsonSerializer.Serialize(new
                    {
                        denyReason = "managed_lan_session_required"
                    }, JsonOptions),
                    cancellationToken)
                .ConfigureAwait(false);
            return ProtectedLocalNodeAuthorization.Denied();
        }

        // An operation POST from a non-loopback address is refused before any token is looked at,
        // so a valid access token alone cannot submit operations from the network.
        if (IsNonLoopbackRawOperationIntake(request))
        {
            await WriteResponseAsync(
                    stream,
                    401,
                    "Unauthorized",
                    JsonSerializer.Serialize(new
                    {
                        denyReason = "managed_lan_gateway_required"
                    }, JsonOptions),
                    cancellationToken)
                .ConfigureAwait(false);
            return ProtectedLocalNodeAuthorization.Denied();
        }

        // The lease check is skipped only for routes outside the protected list, coming from
        // loopback (or a null address) while loopback leases are not required. Protected routes
        // always go on to token validation.
        if (!RequiresMandatoryDeviceLease(request) &&
            ShouldBypassDeviceLease(request.RemoteAddress))
        {
            return ProtectedLocalNodeAuthorization.Authorized(lease: null);
        }

        // Without a lease service, no protected or remote request can be checked, so it is refused
        // with 503 rather than allowed.
        if (_deviceLeaseService is null)
        {
            await WriteResponseAsync(
                    stream,
                    503,
                    "Service Unavailable",
                    JsonSerializer.Serialize(new
                    {
                        denyReason = "local_device_lease_unavailable"
                    }, JsonOptions),
                    cancellationToken)
                .ConfigureAwait(false);
            return ProtectedLocalNodeAuthorization.Denied();
        }

        var token = ExtractLocalNodeAccessToken(request.Headers);
        var validation = await _deviceLeaseService
            .ValidateAccessTokenAsync(token, cancellationToken)
            .ConfigureAwait(false);
        // A cash-context read can bypass the principal lease gate only when the payment host
        // service exists and the token carries usable payment authority now.
        var localCurrentPaymentDispatchRequest = IsLocalCurrentPaymentDispatchRequest(request);
        var localCurrentCashContextRequest = IsLocalCurrentCashContextRequest(request) &&
            _hybridEdgeLocalCurrentPaymentHostServiceV1 is not null &&
            HybridEdgeLocalCurrentPaymentAuthorizationV1
                .HasUsableLocalPaymentAuthority(validation, DateTimeOffset.UtcNow);
        // A dispatch can bypass the gate when its body qualifies under this token. The payment
        // host service's presence is passed in so the check can take it into account.
        var localCurrentPaymentCanBypassPrincipalLeaseGate =
            localCurrentCashContextRequest ||
            (localCurrentPaymentDispatchRequest &&
                HybridEdgeLocalCurrentPaymentAuthorizationV1.CanBypassPrincipalLeaseGate(
                    request.Body,
                    validation,
                    DateTimeOffset.UtcNow,
                    _hybridEdgeLocalCurrentPaymentHostServiceV1 is not null));
        // The token must be valid. A principal lease denial is then overridden only by the payment
        // bypass. For example, a valid token with a principal denial, posting to the operations
        // path with a qualifying body, is authorized; the same token on another route is refused
        // with that principal reason.
        if (validation.IsValid &&
            (validation.PrincipalLeaseDenyReason is null || localCurrentPaymentCanBypassPrincipalLeaseGate))
        {
            // Payment-mode suspension resolution applies only when the request was actually let
            // through by a payment-specific rule. Every other request is resolved in operational
            // mode.
            return await EnforceOfflineUserSuspensionAsync(
                    stream,
                    request,
                    validation,
                    cancellationToken,
                    localCurrentCashContextRequest ||
                        (localCurrentPaymentDispatchRequest &&
                            localCurrentPaymentCanBypassPrincipalLeaseGate))
                .ConfigureAwait(false);
        }

        // The token's own deny reason wins over the principal lease reason. When neither is set,
        // for instance a valid token refused for some other cause, "invalid_token" is reported.
        var denyReason = validation.DenyReason
            ?? validation.PrincipalLeaseDenyReason
            ?? "invalid_token";
        // Only "missing_token" yields 401. Every other reason, including a principal lease denial
        // on a valid token, yields 403.
        var status = denyReason == "missing_token" ? 401 : 403;
        await WriteResponseAsync(
                stream,
                status,
                status == 401 ? "Unauthorized" : "Forbidden",
                JsonSerializer.Serialize(new
                {
                    error = "local_device_lease_required",
                    denyReason
                }, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
        return ProtectedLocalNodeAuthorization.Denied();
    }

    /// <summary>
    /// When the lease is valid, the device and user ids on the request are replaced by those from
    /// the lease, so ids sent by the client are not kept. A null or invalid lease leaves the
    /// request unchanged.
    /// </summary>
    private static HybridEdgeOperationIntakeRequestV2 StampProtectedLeaseIdentity(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease)
    {
        return protectedLease is { IsValid: true }
            ? request with
            {
                DeviceId = NormalizeProtectedLeaseIdentity(protectedLease.DeviceId),
                UserId = NormalizeProtectedLeaseIdentity(protectedLease.UserId)
            }
            : request;
    }

    /// <summary>
    /// A blank or whitespace-only id becomes null, and anything else is trimmed, so " dev-1 " is
    /// stamped as "dev-1".
    /// </summary>
    private static string? NormalizeProtectedLeaseIdentity(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Only loopback callers can skip the lease, and only while the configuration does not require
    /// a lease on loopback.
    /// </summary>
    private bool ShouldBypassDeviceLease(IPAddress? remoteAddress)
    {
        return !_requireDeviceLeaseOnLoopback && IsLoopbackRemoteAddress(remoteAddress);
    }

    /// <summary>
    /// A null remote address is treated as loopback. This widens both the lease bypass and the
    /// gateway path to requests whose address is unknown.
    /// </summary>
    private static bool IsLoopbackRemoteAddress(IPAddress? remoteAddress)
    {
        return remoteAddress is null || IPAddress.IsLoopback(remoteAddress);
    }

    /// <summary>
    /// Applies the same four conditions as the start of the authorization method: a loopback or
    /// null address, a configured secret, and a present, verified gateway header.
    /// </summary>
    private bool IsVerifiedManagedLanGatewayForward(LocalNodeHttpRequest request)
    {
        return IsLoopbackRemoteAddress(request.RemoteAddress) &&
               _managedLanGatewaySecret is not null &&
               request.Headers.TryGetValue(
                   "X-RenbeVex-Edge-Internal-Gateway",
                   out var gatewayAssertion) &&
               _managedLanGatewaySecret.Verify(gatewayAssertion);
    }

    /// <summary>
    /// Paired with the loopback test: a POST to the operations path, with the method and path
    /// matched case-insensitively, from any address that is neither loopback nor null.
    /// </summary>
    private static bool IsNonLoopbackRawOperationIntake(LocalNodeHttpRequest request)
    {
        return !IsLoopbackRemoteAddress(request.RemoteAddress) &&
               request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
               request.Path.Equals("/local-node/operations", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on method and path alone. Every operation POST counts as a possible payment
    /// dispatch, whatever the operation type in its body.
    /// </summary>
    private static bool IsLocalCurrentPaymentDispatchRequest(LocalNodeHttpRequest request)
    {
        return request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
               request.Path.Equals("/local-node/operations", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any method other than GET, HEAD or OPTIONS counts as foreground. Among those read methods,
    /// only the payment, manual-authority and cash-movement contexts, return-authority context,
    /// campaign readiness (GET only), and any path ending in "/prefetch" count.
    /// </summary>
    private static bool IsCapabilityLeaseForegroundRequest(LocalNodeHttpRequest request)
    {
        if (!request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            !request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) &&
            !request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return request.Path.Equals(HybridEdgePosPaymentCashContextPath,
                   StringComparison.OrdinalIgnoreCase) ||
               request.Path.Equals(HybridEdgePosPaymentManualAuthorityContextPath,
                   StringComparison.OrdinalIgnoreCase) ||
               request.Path.Equals(HybridEdgePosCashMovementContextPath,
                   StringComparison.OrdinalIgnoreCase) ||
               IsHybridEdgePosPaymentReturnAuthorityContextRequest(request) ||
               IsOrderCampaignReadinessRequest(request) ||
               request.Path.EndsWith("/prefetch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This list defines the protected routes. A request that matches any of them needs a device
    /// lease even from loopback, and a request that matches none of them can use the loopback
    /// bypass. Most comparisons ignore case. A few predicates, such as campaign readiness and the
    /// refund paths, compare ordinally, so only the exact casing is protected by those checks.
    /// </summary>
    private static bool RequiresProtectedLocalNodeRoute(LocalNodeHttpRequest request)
    {
        return ((request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
                 request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)) &&
                request.Path.Equals(HybridEdgePreActivationDiscardPath,
                    StringComparison.OrdinalIgnoreCase)) ||
               IsHybridEdgeBranchReconciliationRequest(request) ||
               IsHybridEdgeOfflineUserAuthenticationRequest(request) ||
               IsHybridEdgeCashShiftSecondApprovalRequest(request) ||
               IsHybridEdgeLocalOperationalTerminalReceiptOrderReadRequest(request) ||
               IsHybridEdgeLocalOperationalOrderReadRequest(request) ||
               IsHybridEdgeLocalOperationalTableReadRequest(request) ||
               IsHybridEdgePosInventoryAvailabilityRequest(request) ||
               IsHybridEdgeOperationalReadRequest(request) ||
               IsPurchaseDocumentPreviewRequest(request) ||
               IsHybridEdgeConflictRepairRequest(request) ||
               IsHybridEdgeCommandStatusRequest(request) ||
               IsLocalNodePrinterJobsRequest(request) ||
               IsManualPrintRequest(request) ||
               IsInventoryCountRequest(request) ||
               IsLocalCashRequest(request) ||
               IsGuestServiceRequest(request) ||
               IsCloudBehindRequest(request) ||
               IsBridgeUpdateApplyRequest(request) ||
               IsHybridEdgePosOrderRefundCapabilityPrefetchRequest(request) ||
               IsOrderItemNoteReadinessRequest(request) ||
               IsOrderCampaignReadinessRequest(request) ||
               IsHybridEdgePosOrderRefundIntentRequest(request) ||
               IsHybridEdgePosOrderRefundPreviewRequest(request) ||
               IsHybridEdgePosPaymentRefundIntentRequest(request) ||
               IsHybridEdgePosPaymentReturnAuthorityContextRequest(request) ||
               IsEdgeBundleRequest(request) ||
               (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                (request.Path.Equals("/local-node/operations", StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(HybridEdgePosOrderCreatePrefetchPath, StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(HybridEdgePosCashShiftPrefetchPath, StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(HybridEdgePosCashMovementPrefetchPath, StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(HybridEdgeCustomerCapabilityPrefetchPath, StringComparison.OrdinalIgnoreCase))) ||
               (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                (request.Path.Equals(HybridEdgeLanReadinessPath, StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(
                         HybridEdgeOperationalAuthorityPath,
                         StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(
                         HybridEdgeCustomerContactsPath,
                         StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(
                         HybridEdgePosPaymentCashContextPath,
                         StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(
                         HybridEdgePosCashMovementContextPath,
                         StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(HybridEdgePosPaymentManualAuthorityContextPath, StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals(
                         LocalNodeRealtimeEventsPath,
                         StringComparison.OrdinalIgnoreCase) ||
                 request.Path.Equals("/local-node/support/export", StringComparison.OrdinalIgnoreCase))) ||
               (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                request.Path.Equals(HybridEdgePosPaymentManualAuthorityContextPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The four offline authentication actions (provision, login, suspend, renew) are all
    /// POST-only.
    /// </summary>
    private static bool IsHybridEdgeOfflineUserAuthenticationRequest(LocalNodeHttpRequest request)
    {
        return request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
               (request.Path.Equals(
                    "/local-node/hybrid-edge/offline-auth/provision",
                    StringComparison.OrdinalIgnoreCase) ||
                request.Path.Equals(
                    "/local-node/hybrid-edge/offline-auth/login",
                    StringComparison.OrdinalIgnoreCase) ||
                request.Path.Equals(
                    "/local-node/hybrid-edge/offline-auth/suspend",
                    StringComparison.OrdinalIgnoreCase) ||
                request.Path.Equals(
                    "/local-node/hybrid-edge/offline-auth/renew",
                    StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsHybridEdgeCashShiftSecondApprovalRequest(LocalNodeHttpRequest request)
    {
        return request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
               request.Path.Equals(
                   "/local-node/hybrid-edge/cash-shifts/second-approval",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A lease is mandatory for exactly the protected routes, so both sets of routes change
    /// together.
    /// </summary>
    private static bool RequiresMandatoryDeviceLease(LocalNodeHttpRequest request)
    {
        return RequiresProtectedLocalNodeRoute(request);
    }

    /// <summary>
    /// The dedicated access-token header takes precedence, and its value is trimmed. When it is
    /// missing or blank, the Authorization header is used, but only with the "LocalNode " scheme,
    /// matched case-insensitively. For example, "localnode abc " yields "abc", while a "Bearer"
    /// value yields null.
    /// </summary>
    private static string? ExtractLocalNodeAccessToken(IReadOnlyDictionary<string, string> headers)
    {
        if (headers.TryGetValue("X-Local-Node-Access-Token", out var accessToken) &&
            !string.IsNullOrWhiteSpace(accessToken))
        {
            return accessToken.Trim();
        }

        if (!headers.TryGetValue("Authorization", out var authorization) ||
            string.IsNullOrWhiteSpace(authorization))
        {
            return null;
        }

        const string prefix = "LocalNode ";
        return authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? authorization[prefix.Length..].Trim()
            : null;
    }

    /// <summary>
    /// Reads one HTTP request from the stream. Returns null if the peer closes the connection
    /// before the headers end. Throws a bad-request rejection for oversized headers, a malformed
    /// request line, chunked transfer encoding or a body cut short.
    /// </summary>
    private static async Task<LocalNodeHttpRequest?> ReadRequestAsync(
        NetworkStream stream,
        IPAddress? remoteAddress,
        CancellationToken cancellationToken)
    {
        // Data is read in 4096-byte chunks and collected until the blank line that ends the
        // headers appears.
        var buffer = new byte[4096];
        var requestBytes = new List<byte>(capacity: 4096);
        var headerEnd = -1;

        while (headerEnd < 0)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }

            requestBytes.AddRange(buffer.AsSpan(0, read).ToArray());
            // The limit is checked against every byte collected so far, including any body bytes
            // that arrived in the same reads. A large first chunk of body can therefore trip it.
            if (requestBytes.Count > MaxHeaderBytes)
            {
                throw LocalNodeHttpRequestRejectedException.BadRequest(
                    "request_headers_too_large");
            }

            // Each pass searches again from the start of the collected bytes, so a terminator
            // split across two reads is still found.
            headerEnd = FindHeaderEnd(requestBytes);
        }

        var headerBytes = requestBytes.Take(headerEnd).ToArray();
        // Headers are decoded as ASCII, so any byte above 127 in a header becomes '?'.
        var headerText = Encoding.ASCII.GetString(headerBytes);
        var lines = headerText.Split("\r\n", StringSplitOptions.None);
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
        {
            throw LocalNodeHttpRequestRejectedException.BadRequest("request_line_invalid");
        }

        var (method, path, query) = ParseRequestLine(lines[0]);
        if (method.Length == 0 || path.Length == 0)
        {
            throw LocalNodeHttpRequestRejectedException.BadRequest("request_line_invalid");
        }

        var (headers, duplicateHeaderNames) = ParseHeaders(lines.Skip(1));
        // Refusing Transfer-Encoding means the body length comes only from Content-Length, and
        // chunked bodies are never parsed.
        if (headers.ContainsKey("Transfer-Encoding"))
        {
            throw LocalNodeHttpRequestRejectedException.BadRequest(
                "transfer_encoding_unsupported");
        }

        var contentLength = ParseContentLength(headers, duplicateHeaderNames);
        // The body begins after the four-byte CRLF CRLF terminator.
        var bodyStart = headerEnd + 4;
        var bufferedBodyLength = Math.Max(0, requestBytes.Count - bodyStart);
        var body = new byte[contentLength];

        if (bufferedBodyLength > 0 && contentLength > 0)
        {
            // Only up to Content-Length bytes are taken from what is already buffered, and any
            // bytes past that are not kept. For example, with headerEnd 100 and 160 bytes
            // collected, bodyStart is 104 and 56 bytes are buffered. With a length of 40, exactly
            // 40 are copied and no further read happens.
            var initialBodyLength = Math.Min(bufferedBodyLength, contentLength);
            requestBytes.CopyTo(bodyStart, body, 0, initialBodyLength);
        }

        var offset = Math.Min(bufferedBodyLength, contentLength);
        while (offset < contentLength)
        {
            // The rest of the body is read straight into the unfilled part of the array, so there
            // is no intermediate copy.
            var read = await stream.ReadAsync(body.AsMemory(offset, contentLength - offset), cancellationToken)
                .ConfigureAwait(false);
            // End of stream before the declared length has arrived means the body is incomplete.
            if (read == 0)
            {
                throw LocalNodeHttpRequestRejectedException.BadRequest(
                    "request_body_incomplete");
            }

            offset += read;
        }

        return new LocalNodeHttpRequest(
            method,
            path,
            query,
            headers,
            duplicateHeaderNames,
            body,
            remoteAddress);
    }

    /// <summary>
    /// Returns the index of the CR that begins the CRLF CRLF sequence, or -1 when it has not
    /// arrived yet. For "GET / HTTP/1.1\r\n\r\n" the match completes at index 17, and 14 is
    /// returned. The header text is then just the request line, and the body starts at 18.
    /// </summary>
    private static int FindHeaderEnd(List<byte> requestBytes)
    {
        for (var index = 3; index < requestBytes.Count; index++)
        {
            if (requestBytes[index - 3] == (byte)'\r' &&
                requestBytes[index - 2] == (byte)'\n' &&
                requestBytes[index - 1] == (byte)'\r' &&
                requestBytes[index] == (byte)'\n')
            {
                return index - 3;
            }
        }

        return -1;
    }

    /// <summary>
    /// GET and HEAD are matched case-insensitively, so a lowercase "get" also counts.
    /// </summary>
    private static bool IsGetOrHead(LocalNodeHttpRequest request)
        => request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
           request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);

    private static bool IsPost(LocalNodeHttpRequest request)
        => request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only GET matches here, not HEAD, and the path comparison is case-sensitive.
    /// </summary>
    private static bool IsOrderCampaignReadinessRequest(LocalNodeHttpRequest request)
        => request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
           request.Path.Equals(OrderCampaignReadinessPath, StringComparison.Ordinal);

    private static bool IsHybridEdgeLocalOperationalTerminalReceiptOrderReadRequest(LocalNodeHttpRequest request)
        => IsGetOrHead(request) &&
           request.Path.Equals(HybridEdgeLocalOperationalTerminalReceiptOrderPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The operational order reads: one current order by its orderSyncId (the read service reads
    /// an order by its stable sync id only) and the order payment, history, closed-order,
    /// day-summary, unsynced-money and kitchen-staff views.
    /// </summary>
    private static bool IsHybridEdgeLocalOperationalOrderReadRequest(LocalNodeHttpRequest request)
        => IsGetOrHead(request) &&
           (request.Path.Equals(HybridEdgeLocalOperationalOrdersPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(HybridEdgeLocalOperationalOrderPaymentsPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalPaymentHistoryPagePath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalClosedOrdersPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalDayPaymentSummaryPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalUnsyncedMoneyWorkPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalKitchenOrderStaffPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One path serves reads by GET or HEAD and by POST.
    /// </summary>
    private static bool IsHybridEdgeOperationalReadRequest(LocalNodeHttpRequest request)
        => (IsGetOrHead(request) || IsPost(request)) &&
           request.Path.Equals(HybridEdgeOperationalReadPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The repair queue read, and the resolve or redispatch of one queued repair.
    /// </summary>
    private static bool IsHybridEdgeConflictRepairRequest(LocalNodeHttpRequest request)
        => (IsGetOrHead(request) &&
            request.Path.Equals(HybridEdgeConflictRepairQueuePath, StringComparison.OrdinalIgnoreCase)) ||
           (IsPost(request) &&
            request.Path.StartsWith(HybridEdgeConflictRepairPathPrefix, StringComparison.OrdinalIgnoreCase) &&
            (request.Path.EndsWith(HybridEdgeConflictRepairResolvePathSuffix, StringComparison.OrdinalIgnoreCase) ||
             request.Path.EndsWith(HybridEdgeConflictRepairRedispatchPathSuffix, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A POST counts only when its path parses as a printer job disposition path. The parsed value
    /// is discarded here.
    /// </summary>
    private static bool IsLocalNodePrinterJobsRequest(LocalNodeHttpRequest request)
        => (IsGetOrHead(request) &&
            request.Path.Equals(LocalNodePrinterJobsPath, StringComparison.OrdinalIgnoreCase)) ||
           (IsPost(request) && TryParseLocalNodePrinterJobDispositionPath(request.Path, out _));

    /// <summary>
    /// Any method matches, on the base path or anything under it. A path that merely starts with
    /// the base text, with no slash after it, does not match.
    /// </summary>
    private static bool IsInventoryCountRequest(LocalNodeHttpRequest request)
        => request.Path.Equals(InventoryCountPath, StringComparison.OrdinalIgnoreCase) ||
           request.Path.StartsWith(InventoryCountPath + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the same way as inventory counts, on the base path or anything under it, but only
    /// for GET, HEAD or POST.
    /// </summary>
    private static bool IsLocalCashRequest(LocalNodeHttpRequest request)
        => (IsGetOrHead(request) || IsPost(request)) &&
           (request.Path.Equals(LocalCashPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.StartsWith(LocalCashPath + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This predicate and the refund checks that follow are POST-only and compare paths ordinally,
    /// so only the exact casing of each path matches.
    /// </summary>
    private static bool IsHybridEdgePosOrderRefundCapabilityPrefetchRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           request.Path.Equals(HybridEdgePosOrderRefundCapabilityPrefetchPath, StringComparison.Ordinal);

    private static bool IsHybridEdgePosOrderRefundIntentRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           request.Path.Equals(HybridEdgePosOrderRefundIntentPath, StringComparison.Ordinal);

    private static bool IsHybridEdgePosOrderRefundPreviewRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           request.Path.Equals(HybridEdgePosOrderRefundPreviewPath, StringComparison.Ordinal);

    private static bool IsHybridEdgePosPaymentRefundIntentRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           request.Path.Equals(HybridEdgePosPaymentRefundIntentPath, StringComparison.Ordinal);

    /// <summary>
    /// Any path registered in the bundle table matches under GET or HEAD, using the table's own key
    /// comparison.
    /// </summary>
    private static bool IsEdgeBundleRequest(LocalNodeHttpRequest request)
        => IsGetOrHead(request) && EdgeBundleTypesByPath.ContainsKey(request.Path);

    /// <summary>
    /// An authenticated principal whose offline use is suspended is refused here, whatever route it
    /// asked for, but offline sign-in and renewal, which lift the suspension. A local current payment
    /// checks the payment-specific authorization instead.
    /// </summary>
    private async Task<ProtectedLocalNodeAuthorization> EnforceOfflineUserSuspensionAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken,
        bool localCurrentPayment = false)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var authentication = _hybridEdgeOfflineUserAuthenticationService;
        // Offline sign-in and renewal lift a suspension, so the gate lets them through.
        if (authentication is null || !lease.IsValid || IsOfflineUserSuspensionLiftRequest(request))
        {
            // With no authentication service, or a lease that is not valid, the lease is returned
            // exactly as given and no suspension check takes place.
            return ProtectedLocalNodeAuthorization.Authorized(lease);
        }

        // Payment mode uses the payment-specific resolver. Every other request uses operational
        // resolution.
        var authorization = localCurrentPayment
            ? await authentication.ResolveLocalCurrentPaymentAuthorizationAsync(lease, cancellationToken)
                .ConfigureAwait(false)
            : await authentication.ResolveOperationalAuthorizationAsync(lease, cancellationToken)
                .ConfigureAwait(false);
        // The user signed in offline on this device acts under the lease built for them.
        if (authorization.State != HybridEdgeOfflineUserOperationalAccessStateV1.Suspended)
        {
            // Every state other than Suspended is authorized. An effective lease from the resolver
            // replaces the given one, and when there is none the given lease is kept.
            return ProtectedLocalNodeAuthorization.Authorized(authorization.EffectiveLease ?? lease);
        }

        // The log records only the path.
        _logger.LogInformation(
            "Local Node request refused: the offline user is suspended. Path={Path}",
            request.Path);
        // The error key matches the one used for token refusals, so clients handle it the same
        // way. The deny reason shows that the refusal was a suspension.
        await WriteResponseAsync(
                stream,
                403,
                "Forbidden",
                JsonSerializer.Serialize(new
                {
                    error = "local_device_lease_required",
                    denyReason = "offline_user_suspended"
                }, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
        return ProtectedLocalNodeAuthorization.Denied();
    }
}
