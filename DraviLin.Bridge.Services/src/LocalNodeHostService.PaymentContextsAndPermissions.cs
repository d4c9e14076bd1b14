/*
 * Serves the local node's point-of-sale payment and inventory HTTP endpoints and decides which
 * permissions a device lease grants for them. Each handler first validates its input and checks
 * that its backing service is present, then reads a result and maps the result kind to an HTTP
 * status. It writes a JSON body through the shared WriteResponseAsync. The cash-context and
 * return-authority handlers can answer from local current cash state without calling their V2
 * service. Permission checks all go through ResolveAuthoritativePermissionSnapshotAsync, which
 * turns a lease into a JSON snapshot, and HasExplicitPermission, which reads that snapshot.
 */
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Answers a cash-context request in one of two ways: from the local current payment host when
    /// the query asks for it, or otherwise from the V2 cash-context service with cloud fallback
    /// disabled.
    /// </summary>
    private async Task HandleHybridEdgePosPaymentCashContextAsync(Stream stream, LocalNodeHttpRequest request, LocalNodeDeviceLeaseValidationResult? authenticatedLease, CancellationToken cancellationToken)
    {
        // Only an exact GET with query "localCurrent=true" takes this branch. With a null lease or
        // no local host, current stays null and the reply is a 409.
        if (IsLocalCurrentCashContextRequest(request))
        {
            var current = authenticatedLease is null || _hybridEdgeLocalCurrentPaymentHostServiceV1 is null
                ? null
                : await _hybridEdgeLocalCurrentPaymentHostServiceV1.ReadCurrentCashAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
            // The reason is only used when there is no open shift, so the null! in the open case
            // is never serialized. The open-shift lookup runs only when the local cash lane is on
            // and the lease has a business id and a non-empty node id. When that lookup finds no
            // open shift the reason is "not active"; in every other case it is "unavailable".
            var shiftReason = current is not null && current.IsOpen
                ? null!
                : UsesLocalCashLane() && authenticatedLease?.BusinessId is { } businessId && authenticatedLease.NodeId is { Length: > 0 } nodeId &&
                  await _localCash.ReadOpenShiftAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false) is null
                    ? "edge_pos_cash_context_not_active"
                    : "local_current_cash_shift_unavailable";
            // Status, reason phrase and body are all chosen by the same open test, so a 200 always
            // carries the shift fields and a 409 always carries the error object.
            await WriteResponseAsync(
                stream,
                current is not null && current.IsOpen ? (int)HttpStatusCode.OK : (int)HttpStatusCode.Conflict,
                current is not null && current.IsOpen ? "OK" : "Conflict",
                current is not null && current.IsOpen
                    ? JsonSerializer.Serialize(new
                    {
                        registerStableSyncId = current.RegisterStableSyncId,
                        cashShiftStableSyncId = current.CashShiftStableSyncId,
                        registerEpoch = current.RegisterEpoch,
                        cashShiftVersion = current.CashShiftVersion,
                        expectedClosingAmount = current.ExpectedClosingAmount,
                        issuedAtUtc = DateTimeOffset.UtcNow,
                        revalidationKind = "local-current"
                    }, JsonOptions)
                    : JsonSerializer.Serialize(new { Error = shiftReason }, JsonOptions),
                cancellationToken,
                true).ConfigureAwait(false);
            return;
        }

        // With no V2 service configured the request is answered 503 before any lease or shift data
        // is read.
        if (_hybridEdgePosPaymentCashContextServiceV2 is null)
        {
            await WriteCashContextResponseAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                "edge_pos_cash_context_unavailable",
                null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var result = await _hybridEdgePosPaymentCashContextServiceV2.ReadAsync(
            authenticatedLease,
            cancellationToken,
            allowCloudFallback: false,
            allowSanitizedManagedLanLocalCurrentDispatch: false).ConfigureAwait(false);
        // Available maps to 200, Forbidden to 403 and Conflict to 409. Any other kind, including
        // kinds added later, falls through to 503.
        var (statusCode, reason) = result.Kind switch
        {
            HybridEdgePosPaymentCashContextReadKindV2.Available => ((int)HttpStatusCode.OK, "OK"),
            HybridEdgePosPaymentCashContextReadKindV2.Forbidden => ((int)HttpStatusCode.Forbidden, "Forbidden"),
            HybridEdgePosPaymentCashContextReadKindV2.Conflict => ((int)HttpStatusCode.Conflict, "Conflict"),
            _ => ((int)HttpStatusCode.ServiceUnavailable, "Service Unavailable")
        };
        // The warmup is passed as its own callback built from result.WarmupIntent, separate from
        // the delegate that writes the response.
        await WritePaymentResponseThenQueueWarmupAsync(
            token => WriteCashContextResponseAsync(stream, statusCode, reason, result.Reason, result.Context, token),
            () => _hybridEdgePosPaymentCashContextServiceV2.QueueExactCashContextWarmupAfterResponse(result.WarmupIntent),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The method must be GET in any casing, and the path match ignores case. The query, once its
    /// leading '?' characters are trimmed, must equal "localCurrent=true" exactly and
    /// case-sensitively, so "?localCurrent=true&amp;x=1" or "localcurrent=true" do not match.
    /// </summary>
    private static bool IsLocalCurrentCashContextRequest(LocalNodeHttpRequest request) =>
        request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
        request.Path.Equals(HybridEdgePosPaymentCashContextPath, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(request.Query?.TrimStart('?'), "localCurrent=true", StringComparison.Ordinal);

    /// <summary>
    /// Writes the serialized context when there is one. Without a context, the body is an object
    /// with a single Error property carrying resultReason, so callers pass a null context for every
    /// failure.
    /// </summary>
    private static Task WriteCashContextResponseAsync(
        Stream stream,
        int statusCode,
        string reason,
        string resultReason,
        HybridEdgePosPaymentCashContextV2? context,
        CancellationToken cancellationToken)
    {
        var body = context is null
            ? JsonSerializer.Serialize(new { Error = resultReason }, JsonOptions)
            : JsonSerializer.Serialize(context, JsonOptions);
        return WriteResponseAsync(stream, statusCode, reason, body, cancellationToken, true);
    }

    /// <summary>
    /// Parses the request from the method, query and body together. A failed parse gives 400 and a
    /// missing service gives 503; otherwise the service's result kind decides the status.
    /// </summary>
    private async Task HandleHybridEdgePosPaymentManualAuthorityContextAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // A parse that reports success but yields a null input is treated the same as a failed
        // parse.
        if (!HybridEdgePosPaymentManualAuthorityContextRequestV2.TryParse(request.Method, request.Query, request.Body, out var input) || input is null)
        {
            await WritePaymentManualAuthorityContextResponseAsync(
                stream,
                (int)HttpStatusCode.BadRequest,
                "Bad Request",
                HybridEdgePosPaymentManualAuthorityContextResultV2.Rejected(
                    HybridEdgePosPaymentManualAuthorityContextKindV2.Invalid,
                    "edge_pos_manual_payment_authority_request_invalid"),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (_hybridEdgePosPaymentManualAuthorityContextServiceV2 is null)
        {
            await WritePaymentManualAuthorityContextResponseAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                HybridEdgePosPaymentManualAuthorityContextResultV2.Rejected(
                    HybridEdgePosPaymentManualAuthorityContextKindV2.Unavailable,
                    "edge_pos_manual_payment_authority_unavailable"),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var result = await _hybridEdgePosPaymentManualAuthorityContextServiceV2.ReadAsync(
            input,
            authenticatedLease,
            cancellationToken).ConfigureAwait(false);
        // Ready maps to 200, Invalid to 400, Forbidden to 403 and Conflict to 409. Every other
        // kind maps to 503.
        var (statusCode, reason) = result.Kind switch
        {
            HybridEdgePosPaymentManualAuthorityContextKindV2.Ready =>
                ((int)HttpStatusCode.OK, "OK"),
            HybridEdgePosPaymentManualAuthorityContextKindV2.Invalid =>
                ((int)HttpStatusCode.BadRequest, "Bad Request"),
            HybridEdgePosPaymentManualAuthorityContextKindV2.Forbidden =>
                ((int)HttpStatusCode.Forbidden, "Forbidden"),
            HybridEdgePosPaymentManualAuthorityContextKindV2.Conflict =>
                ((int)HttpStatusCode.Conflict, "Conflict"),
            _ => ((int)HttpStatusCode.ServiceUnavailable, "Service Unavailable")
        };
        await WritePaymentManualAuthorityContextResponseAsync(
            stream,
            statusCode,
            reason,
            result,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only these five result properties reach the response, whatever else the result object holds.
    /// </summary>
    private static Task WritePaymentManualAuthorityContextResponseAsync(
        Stream stream,
        int statusCode,
        string reason,
        HybridEdgePosPaymentManualAuthorityContextResultV2 result,
        CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(new
        {
            result.Ready,
            result.Reason,
            result.ReadyAtUtc,
            result.ExpiresAtUtc,
            result.PreparedAuthorityContextId
        }, JsonOptions);
        return WriteResponseAsync(stream, statusCode, reason, body, cancellationToken, true);
    }

    /// <summary>
    /// Unlike the cash-context check, the path here is compared with ordinal case sensitivity, and
    /// only POST is accepted.
    /// </summary>
    private static bool IsHybridEdgePosPaymentReturnAuthorityContextRequest(LocalNodeHttpRequest request) =>
        request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
        request.Path.Equals(HybridEdgePosPaymentReturnAuthorityContextPath, StringComparison.Ordinal);

    /// <summary>
    /// Parses the body, then tries the local-current path. It falls back to the V2 return-authority
    /// service only when the local-current path does not apply.
    /// </summary>
    private async Task HandleHybridEdgePosPaymentReturnAuthorityContextAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        if (!HybridEdgePosPaymentReturnAuthorityContextRequestV2.TryParse(request.Body, out var input) || input is null)
        {
            await WritePaymentReturnAuthorityContextResponseAsync(
                stream,
                (int)HttpStatusCode.BadRequest,
                "Bad Request",
                HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
                    HybridEdgePosPaymentReturnAuthorityContextKindV2.Invalid,
                    "edge_pos_payment_return_authority_request_invalid", null),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // When the local-current path applies, its result is written here and the V2 service is
        // never consulted, even if it is configured.
        if (TryCreateLocalCurrentPaymentReturnAuthorityResult(input, authenticatedLease, out var localCurrentTask))
        {
            var localResult = await localCurrentTask.ConfigureAwait(false);
            // The local path can only produce Ready, Forbidden or Unavailable, so only Ready and
            // Forbidden need their own statuses; Unavailable becomes 503.
            var (localStatusCode, localReasonPhrase) = localResult.Kind switch
            {
                HybridEdgePosPaymentReturnAuthorityContextKindV2.Ready => ((int)HttpStatusCode.OK, "OK"),
                HybridEdgePosPaymentReturnAuthorityContextKindV2.Forbidden => ((int)HttpStatusCode.Forbidden, "Forbidden"),
                _ => ((int)HttpStatusCode.ServiceUnavailable, "Service Unavailable")
            };
            await WritePaymentReturnAuthorityContextResponseAsync(
                stream, localStatusCode, localReasonPhrase, localResult, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (_hybridEdgePosPaymentReturnAuthorityContextServiceV2 is null)
        {
            await WritePaymentReturnAuthorityContextResponseAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
                    HybridEdgePosPaymentReturnAuthorityContextKindV2.Unavailable,
                    "edge_pos_payment_return_authority_unavailable", null),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var result = await _hybridEdgePosPaymentReturnAuthorityContextServiceV2.ReadAsync(
            input, authenticatedLease, cancellationToken).ConfigureAwait(false);
        // Same mapping as the manual-authority handler, with Invalid as 400 and Conflict as 409.
        var (statusCode, reasonPhrase) = result.Kind switch
        {
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Ready => ((int)HttpStatusCode.OK, "OK"),
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Invalid => ((int)HttpStatusCode.BadRequest, "Bad Request"),
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Forbidden => ((int)HttpStatusCode.Forbidden, "Forbidden"),
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Conflict => ((int)HttpStatusCode.Conflict, "Conflict"),
            _ => ((int)HttpStatusCode.ServiceUnavailable, "Service Unavailable")
        };
        // The after-response warmup comes from the result itself, not from the service.
        await WritePaymentResponseThenQueueWarmupAsync(
            token => WritePaymentReturnAuthorityContextResponseAsync(
                stream,
                statusCode,
                reasonPhrase,
                result,
                token),
            result.AfterResponseWarmup,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether the local current payment host should answer, and if so starts that work and
    /// hands back the task. A reversal always qualifies. A refund qualifies only when the local
    /// cash lane is on. Either way the local host must exist. For example, "payment.refunded" with
    /// the lane off returns false, and the request goes to the V2 service.
    /// </summary>
    private bool TryCreateLocalCurrentPaymentReturnAuthorityResult(
        HybridEdgePosPaymentReturnAuthorityContextRequestV2 input,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        out Task<HybridEdgePosPaymentReturnAuthorityContextResultV2> result)
    {
        // The out value is only meaningful when true is returned; on false it stays null.
        result = null!;
        if (input.CommandType != "payment.reversed" &&
            (input.CommandType != "payment.refunded" || !UsesLocalCashLane()) ||
            _hybridEdgeLocalCurrentPaymentHostServiceV1 is null)
        {
            return false;
        }
        result = CreateLocalCurrentPaymentReturnAuthorityResultAsync(input, authenticatedLease, CancellationToken.None);
        return true;
    }

    /// <summary>
    /// Grants a local-current return authority from the lease alone. For cash-drawer refunds it
    /// also attaches a claim on the currently open cash shift.
    /// </summary>
    private async Task<HybridEdgePosPaymentReturnAuthorityContextResultV2> CreateLocalCurrentPaymentReturnAuthorityResultAsync(
        HybridEdgePosPaymentReturnAuthorityContextRequestV2 input,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The lease must be valid, carry both an issue and an expiry time, and hold refund
        // permission. A lease missing any of these is refused as Forbidden, not Unavailable.
        if (authenticatedLease?.IsValid != true ||
            authenticatedLease.LeaseIssuedAtUtc is not { } issuedAtUtc ||
            authenticatedLease.LeaseExpiresAtUtc is not { } expiresAtUtc ||
            !HybridEdgeLocalCurrentPaymentReversalAuthorizationV1.HasRefundPermission(authenticatedLease))
        {
            return HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
                HybridEdgePosPaymentReturnAuthorityContextKindV2.Forbidden,
                "edge_pos_payment_return_authority_forbidden", null);
        }
        var trustedNowUtc = DateTimeOffset.UtcNow;
        // Issue time must not be in the future and expiry must be strictly later than now. For
        // example, a lease that expires exactly at now is refused.
        if (issuedAtUtc > trustedNowUtc || expiresAtUtc <= trustedNowUtc)
        {
            return HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
                HybridEdgePosPaymentReturnAuthorityContextKindV2.Forbidden,
                "edge_pos_payment_return_authority_forbidden", null);
        }
        var lease = authenticatedLease;
        HybridEdgePosPaymentRefundCashClaimV1? cashClaim = null;
        // A claim is only built when the drawer is affected. A non-cash return is granted with a
        // null cash claim and no shift read at all.
        if (input.AffectsCashDrawer)
        {
            // The null-forgiving operator relies on
            // TryCreateLocalCurrentPaymentReturnAuthorityResult having checked this host for null
            // before starting this method.
            var current = await _hybridEdgeLocalCurrentPaymentHostServiceV1!.ReadCurrentCashAsync(lease, cancellationToken).ConfigureAwait(false);
            if (current is null || !current.IsOpen)
            {
                // Same split as the cash-context reply: a confirmed missing open shift on the
                // local cash lane asks the caller to open a shift. Anything else reports general
                // unavailability.
                var reason = UsesLocalCashLane() && lease?.BusinessId is { } businessId && lease.NodeId is { Length: > 0 } nodeId &&
                             await _localCash.ReadOpenShiftAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false) is null
                    ? "edge_pos_payment_refund_cash_shift_required"
                    : "edge_pos_payment_return_authority_unavailable";
                return HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
                    HybridEdgePosPaymentReturnAuthorityContextKindV2.Unavailable, reason, null);
            }
            // The claim takes the shift id, shift version, expected closing amount, register epoch
            // and register id from the same read, so it describes one consistent shift state.
            cashClaim = new HybridEdgePosPaymentRefundCashClaimV1(
                current.CashShiftStableSyncId,
                current.CashShiftVersion,
                current.ExpectedClosingAmount,
                current.RegisterEpoch,
                current.RegisterStableSyncId);
        }
        // The authority is ready from the check time and lasts until the lease expiry, so it never
        // outlives the lease.
        return HybridEdgePosPaymentReturnAuthorityContextResultV2.ReadyLocalCurrent(
            trustedNowUtc,
            expiresAtUtc,
            cashClaim);
    }

    private static Task WritePaymentReturnAuthorityContextResponseAsync(
        Stream stream, int statusCode, string reasonPhrase,
        HybridEdgePosPaymentReturnAuthorityContextResultV2 result, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(new
        {
            result.Ready, result.Reason, result.ReadyAtUtc, result.ExpiresAtUtc, result.CashClaim
        }, JsonOptions);
        return WriteResponseAsync(stream, statusCode, reasonPhrase, body, cancellationToken, true);
    }

    /// <summary>
    /// Passes only if the snapshot grants both inventory adjust and cost view, or if it marks the
    /// caller as super admin or business owner, which HasExplicitPermission accepts for any
    /// permission.
    /// </summary>
    private async Task<bool> AuthorizeInventoryAuthorityBundleAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        return snapshot is not null &&
            HasExplicitPermission(snapshot, "Permissions.Inventory.Adjust") &&
            HasExplicitPermission(snapshot, "Permissions.Inventory.CostView");
    }

    /// <summary>
    /// Builds the permission snapshot that every permission check reads, or returns null when the
    /// lease cannot be trusted. All the work is synchronous, so the result is always a completed
    /// task. Each rejection except the stale managed-LAN session logs the stage at which it
    /// stopped.
    /// </summary>
    private Task<JsonObject?> ResolveAuthoritativePermissionSnapshotAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // Cancellation is only observed here, before any checks run.
        cancellationToken.ThrowIfCancellationRequested();
        if (lease is null || !lease.IsValid)
        {
            _logger.LogWarning("Local Node permission snapshot rejected at {Stage}.", "device_lease_invalid");
            return Task.FromResult<JsonObject?>(null);
        }
        if (lease.PrincipalLeaseDenyReason is not null)
        {
            _logger.LogWarning("Local Node permission snapshot rejected at {Stage}.", "principal_lease_denied");
            return Task.FromResult<JsonObject?>(null);
        }
        // A missing expiry counts as expired, and so does an expiry equal to the current time.
        if (lease.LeaseExpiresAtUtc is not { } leaseExpiresAtUtc || leaseExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            _logger.LogWarning("Local Node permission snapshot rejected at {Stage}.", "device_lease_expired");
            return Task.FromResult<JsonObject?>(null);
        }
        var configuration = _configurationService.GetConfiguration();
        // The lease must be bound to the business and node id in the current configuration. Node
        // ids are compared case-sensitively, so a lease issued elsewhere is refused even if it is
        // otherwise valid.
        if (configuration.BusinessId != lease.BusinessId ||
            !string.Equals(configuration.LocalNode?.NodeId, lease.NodeId, StringComparison.Ordinal))
        {
            _logger.LogWarning("Local Node permission snapshot rejected at {Stage}.", "configuration_binding_mismatch");
            return Task.FromResult<JsonObject?>(null);
        }
        // A managed-LAN lease is answered from its live session binding, not from the stored role
        // snapshot. The session must still be current.
        if (lease.ManagedLanSessionBinding is { } managedLanSessionBinding)
        {
            if (!_lanPrincipalSessionResolver.IsCurrent(managedLanSessionBinding))
            {
                return Task.FromResult<JsonObject?>(null);
            }
            var isBusinessOwner = false;
            // The signed role snapshot is only used for the owner flag. If it is missing or fails
            // validation, isBusinessOwner stays false, but the binding's permissions are still
            // returned.
            if (LocalNodeRoleSnapshotIntegrity.TryValidate(
                    lease.RoleSnapshotJson,
                    lease.PermissionsHash,
                    lease.BusinessId,
                    lease.UserId,
                    lease.RoleVersion,
                    out var signedSnapshot) && signedSnapshot is not null)
            {
                isBusinessOwner = IsTruthyRoleClaim(signedSnapshot, "isBusinessOwner");
            }

            // Permissions are sorted by ordinal comparison, so the same set always produces the
            // same array order.
            return Task.FromResult<JsonObject?>(new JsonObject
            {
                ["businessId"] = managedLanSessionBinding.BusinessId,
                ["userId"] = managedLanSessionBinding.UserId.ToString("D"),
                ["roleVersion"] = managedLanSessionBinding.RoleVersion,
                ["isBusinessOwner"] = isBusinessOwner,
                ["permissions"] = new JsonArray(managedLanSessionBinding.Permissions
                    .OrderBy(permission => permission, StringComparer.Ordinal)
                    .Select(permission => (JsonNode?)permission)
                    .ToArray())
            });
        }

        // Non-LAN leases must carry a role snapshot. Blank or whitespace-only JSON is rejected
        // before integrity validation.
        if (string.IsNullOrWhiteSpace(lease.RoleSnapshotJson))
        {
            _logger.LogWarning("Local Node permission snapshot rejected at {Stage}.", "role_snapshot_missing");
            return Task.FromResult<JsonObject?>(null);
        }
        // The snapshot is checked against the lease's permissions hash, business, user and role
        // version, and only the validated object is returned.
        if (!LocalNodeRoleSnapshotIntegrity.TryValidate(
                lease.RoleSnapshotJson,
                lease.PermissionsHash,
                lease.BusinessId,
                lease.UserId,
                lease.RoleVersion,
                out var permissionSnapshot))
        {
            _logger.LogWarning("Local Node permission snapshot rejected at {Stage}.", "role_snapshot_integrity_invalid");
            return Task.FromResult<JsonObject?>(null);
        }
        return Task.FromResult<JsonObject?>(permissionSnapshot);
    }

    /// <summary>
    /// Super admin and business owner flags grant every permission; each flag is read in both
    /// camelCase and PascalCase. Otherwise "permissions" may be an array of names or objects, an
    /// object whose keys are names with truthy values, or a single value. Matching is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool HasExplicitPermission(JsonObject permissionSnapshot, string requiredPermission)
    {
        if (IsTruthyRoleClaim(permissionSnapshot, "isSuperAdmin") ||
            IsTruthyRoleClaim(permissionSnapshot, "IsSuperAdmin") ||
            IsTruthyRoleClaim(permissionSnapshot, "isBusinessOwner") ||
            IsTruthyRoleClaim(permissionSnapshot, "IsBusinessOwner"))
        {
            return true;
        }
        if (!permissionSnapshot.TryGetPropertyValue("permissions", out var permissions) || permissions is null)
        {
            return false;
        }

        return permissions switch
        {
            JsonArray permissionArray => permissionArray.Any(node => string.Equals(ReadPermissionName(node), requiredPermission, StringComparison.Ordinal)),
            JsonObject permissionObject => permissionObject.Any(permission => IsTruthyValue(permission.Value) && string.Equals(permission.Key, requiredPermission, StringComparison.Ordinal)),
            _ => string.Equals(ReadPermissionName(permissions), requiredPermission, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Reads a permission name from a plain string value, or from the first of "name", "permission"
    /// or "permissionName" that holds a string. Anything else yields null, which never matches a
    /// required name.
    /// </summary>
    private static string? ReadPermissionName(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out var raw))
        {
            return raw;
        }
        if (node is JsonObject obj)
        {
            foreach (var key in new[] { "name", "permission", "permissionName" })
            {
                if (obj[key] is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var namedValue))
                {
                    return namedValue;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A missing property counts as false.
    /// </summary>
    private static bool IsTruthyRoleClaim(JsonObject snapshot, string propertyName)
    {
        return snapshot.TryGetPropertyValue(propertyName, out var node) && IsTruthyValue(node);
    }

    /// <summary>
    /// Accepts a boolean, a non-zero integer, or the strings "true" (any case) and "1". For
    /// example, true, 2 and "TRUE" are truthy, while 0, "yes" and an object are not.
    /// </summary>
    private static bool IsTruthyValue(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return false;
        }
        if (value.TryGetValue<bool>(out var booleanValue))
        {
            return booleanValue;
        }
        if (value.TryGetValue<int>(out var integerValue))
        {
            return integerValue != 0;
        }
        return value.TryGetValue<string>(out var stringValue) &&
               (stringValue.Equals("true", StringComparison.OrdinalIgnoreCase) || stringValue == "1");
    }

    /// <summary>
    /// Only a GET on the exact path with no query string qualifies, so any query parameter sends
    /// the request elsewhere.
    /// </summary>
    internal static bool IsHybridEdgePosInventoryAvailabilityRequest(LocalNodeHttpRequest request)
    {
        return request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
               request.Path.Equals(HybridEdgePosInventoryAvailabilityPath, StringComparison.Ordinal) &&
               string.IsNullOrEmpty(request.Query);
    }

    /// <summary>
    /// Runs the availability handler under its own total deadline linked to the caller's token.
    /// </summary>
    private async Task HandleHybridEdgePosInventoryAvailabilityRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The linked source fires on the caller's cancellation or on the deadline, whichever comes
        // first.
        using var requestDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestDeadline.CancelAfter(HybridEdgeBundleRequestExecutionPolicy.TotalRequestTimeout);
        try
        {
            await HandleHybridEdgePosInventoryAvailabilityRequestCoreAsync(
                stream,
                request,
                authenticatedLease,
                requestDeadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            !cancellationToken.IsCancellationRequested &&
            requestDeadline.IsCancellationRequested)
        {
            // The error is written with the caller's token, because the deadline token is already
            // cancelled and would stop the write.
            await WriteInventoryAvailabilityErrorAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                "inventory-availability-request-deadline-exceeded",
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The availability view for the lease's business and node, read at trusted time. The lease
    /// must be valid for this node and allowed to read inventory.
    /// </summary>
    private async Task HandleHybridEdgePosInventoryAvailabilityRequestCoreAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        var composer = _hybridEdgePosInventoryAvailabilityReadComposer;
        if (composer is null)
        {
            await WriteInventoryAvailabilityErrorAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                InventoryAvailabilityLocalUnavailableReason,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // The lease needs the exact local order-read scope, a resolvable permission snapshot, and
        // at least one of the inventory-availability or order realtime permissions. Each of these
        // failures produces the same 403.
        if (!HasExactLocalOperationalOrderReadScope(authenticatedLease) ||
            await ResolveAuthoritativePermissionSnapshotAsync(authenticatedLease!, cancellationToken).ConfigureAwait(false)
                is not { } snapshot ||
            !HasAnyExplicitPermission(snapshot, InventoryAvailabilityRealtimePermissionNames.Concat(OrderRealtimePermissionNames)))
        {
            await WriteInventoryAvailabilityErrorAsync(
                stream,
                (int)HttpStatusCode.Forbidden,
                "Forbidden",
                "inventory-availability-forbidden",
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Both the refresh and the read use this trusted time. Without it the request fails with
        // 503 and nothing is refreshed.
        var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (trustedNow is null)
        {
            await WriteInventoryAvailabilityErrorAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                "inventory-availability-clock-unavailable",
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Refresh must run before Read so that the read sees state current as of trustedNow. The
        // non-null assertions rely on the scope check above having passed.
        await composer.RefreshAsync(authenticatedLease!, trustedNow.Value, cancellationToken).ConfigureAwait(false);
        var result = composer.Read(authenticatedLease!.BusinessId!.Value, authenticatedLease.NodeId!, trustedNow.Value);
        // A read that is not Available, or one that returns no view, is reported as 503 with the
        // composer's own reason.
        if (result.Kind != HybridEdgePosInventoryAvailabilityReadKind.Available || result.View is null)
        {
            await WriteInventoryAvailabilityErrorAsync(
                stream,
                (int)HttpStatusCode.ServiceUnavailable,
                "Service Unavailable",
                result.Reason,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // A HEAD request gets the same 200 status with an empty body; any other method gets the
        // serialized view.
        await WriteResponseAsync(
            stream,
            (int)HttpStatusCode.OK,
            "OK",
            request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : JsonSerializer.Serialize(result.View, JsonOptions),
            cancellationToken,
            true).ConfigureAwait(false);
    }

    /// <summary>
    /// The error body is an object with a single error field; it is named in lowercase, unlike the
    /// Error property of the cash-context error bodies.
    /// </summary>
    private static Task WriteInventoryAvailabilityErrorAsync(
        Stream stream,
        int statusCode,
        string reasonPhrase,
        string error,
        CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            statusCode,
            reasonPhrase,
            JsonSerializer.Serialize(new { error }, JsonOptions),
            cancellationToken,
            true);
}
