/*
 * Decides whether a long-lived realtime connection may keep the authorisation it was opened with,
 * and handles several bridge requests: applying a waiting bridge update, POS cash-movement intake,
 * cash-shift second approval, cash read prewarming, starting the order-head poller and loading
 * cloud-behind marks. Realtime revalidation runs in layers. RevalidateRealtimeAuthorizationAsync
 * first calls RevalidateRealtimeLeaseBindingAsync for runtime state, configuration binding and
 * lease or session currency. It then checks offline user authorisation, if configured, and finally
 * recomputes the permission-derived stream set and stamp to compare them with what was granted.
 * Permission decisions read a role-snapshot JsonObject through HasExplicitPermission and
 * IsTruthyRoleClaim, and the static name arrays at the end say which permissions each stream
 * needs.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Shared.Authorization;
using System.Security.Principal;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Parses the body as an operational identity inquiry and copies its operation id, idempotency
    /// key and envelope SHA-256 into a journal lookup. It returns false only when Parse throws
    /// InvalidDataException or ArgumentException; any other exception propagates to the caller.
    /// </summary>
    private static bool TryParseOperationalIdentityStatusLookup(
        byte[] body,
        out HybridEdgeCommandJournalV2OperationalIdentityLookup? lookup)
    {
        // Assigned before the try so that every false return leaves the out value null.
        lookup = null;
        try
        {
            var inquiry = HybridEdgeOperationalIdentityInquiryV1.Parse(body);
            lookup = new HybridEdgeCommandJournalV2OperationalIdentityLookup(
                inquiry.OperationId,
                inquiry.IdempotencyKey,
                inquiry.OperationalEnvelopeSha256);
            return true;
        }
        catch (Exception exception)
            when (exception is InvalidDataException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when every check still passes against the values captured when the
    /// connection was authorised; any false means the stored authorisation is stale.
    /// publicationFenceAlreadyHeld is passed through to the runtime availability check, and
    /// authenticateConfiguredAccessToken decides whether the access token is validated again.
    /// </summary>
    private async Task<bool> RevalidateRealtimeAuthorizationAsync(
        string? accessToken,
        LocalNodeDeviceLeaseValidationResult? authorizedLease,
        int? authorizedBusinessId,
        string authorizedNodeId,
        long authorizedConfigurationRevision,
        IReadOnlySet<string> requestedStreamNames,
        IReadOnlySet<string> authorizedStreamNames,
        string authorizedPermissionStamp,
        CancellationToken cancellationToken,
        bool publicationFenceAlreadyHeld = false,
        bool authenticateConfiguredAccessToken = true)
    {
        // Binding comes first, so a reconciling runtime, a changed configuration or an expired or
        // replaced lease rejects the connection before any permission work is done.
        if (!await RevalidateRealtimeLeaseBindingAsync(
                accessToken,
                authorizedLease,
                authorizedBusinessId,
                authorizedNodeId,
                authorizedConfigurationRevision,
                cancellationToken,
                publicationFenceAlreadyHeld,
                authenticateConfiguredAccessToken).ConfigureAwait(false))
            return false;

        // With offline user authentication present, the resolved access must be Allowed and carry
        // a valid effective lease. That lease must match the authorised one in identity, role and
        // permissions, and must expire no earlier.
        if (_hybridEdgeOfflineUserAuthenticationService is not null
            && authorizedLease is { IsValid: true })
        {
            var authorization = await _hybridEdgeOfflineUserAuthenticationService
                .ResolveOperationalAuthorizationAsync(
                    authorizedLease,
                    cancellationToken).ConfigureAwait(false);
            if (authorization.State != HybridEdgeOfflineUserOperationalAccessStateV1.Allowed
                || authorization.EffectiveLease is not { IsValid: true } effective
                || !OfflineEffectiveScopeRemainsCurrent(effective, authorizedLease))
                return false;
        }
        // This point is reached without a valid lease only when the lease is null and the loopback
        // bypass applied, because the binding check returns false for every other lease lacking
        // IsValid. With no snapshot, the requested streams must equal the granted set.
        if (authorizedLease is not { IsValid: true })
            return requestedStreamNames.SetEquals(authorizedStreamNames);

        // A missing authoritative snapshot fails closed rather than keeping the old grant.
        var permissionSnapshot = await ResolveAuthoritativePermissionSnapshotAsync(
                authorizedLease,
                cancellationToken)
            .ConfigureAwait(false);
        if (permissionSnapshot is null) return false;
        // Recomputes which of the originally requested streams the current snapshot still allows,
        // using a case-insensitive set. Example: a user who held only CanViewKitchen and requested
        // order and kitchen had both. Once that permission is lost, both drop out, the set is
        // empty and the comparison fails.
        var currentStreams = requestedStreamNames
            .Where(streamName => CanReadRealtimeStream(permissionSnapshot, streamName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The stamp comparison also catches permission changes that leave the stream set
        // unchanged, such as a gained or lost permission that still maps to the same streams.
        return currentStreams.SetEquals(authorizedStreamNames)
            && string.Equals(
                CreateRealtimePermissionStamp(permissionSnapshot),
                authorizedPermissionStamp,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks, in order, runtime reconciliation, configuration binding, then the lease path:
    /// loopback bypass, offline transport lease, managed LAN session, or access-token validation.
    /// Each path returns its own result without falling through to later ones.
    /// </summary>
    private async Task<bool> RevalidateRealtimeLeaseBindingAsync(
        string? accessToken,
        LocalNodeDeviceLeaseValidationResult? authorizedLease,
        int? authorizedBusinessId,
        string authorizedNodeId,
        long authorizedConfigurationRevision,
        CancellationToken cancellationToken,
        bool publicationFenceAlreadyHeld = false,
        bool authenticateConfiguredAccessToken = true)
    {
        // While the runtime is reconciling, no realtime authorisation is kept.
        if ((await GetRuntimeAvailabilityAsync(
                cancellationToken,
                publicationFenceAlreadyHeld).ConfigureAwait(false)).IsReconciling) return false;

        // Business id, node id and configuration revision must all equal the captured values. A
        // revision bump after reconfiguration therefore ends every existing stream, and a null
        // captured business id matches only a null binding business id.
        var configurationBinding = _configurationService.GetRealtimeConfigurationBinding();
        if (configurationBinding.BusinessId != authorizedBusinessId ||
            !string.Equals(configurationBinding.NodeId, authorizedNodeId, StringComparison.Ordinal) ||
            configurationBinding.Revision != authorizedConfigurationRevision)
            return false;
        if (authorizedLease is not { IsValid: true })
        {
            // Explicit loopback test bypass has no lease.
            return CanUseExplicitLoopbackTestBypass(authorizedLease);
        }
        // A valid offline transport lease takes precedence over the outer lease's own session
        // binding and expiry.
        var offlineTransportLease = authorizedLease.OfflineAuthenticationTransportLease;
        if (offlineTransportLease is { IsValid: true })
        {
            // For a LAN-session-bound transport lease, currency is decided by the session resolver
            // alone.
            if (offlineTransportLease.ManagedLanSessionBinding is { } offlineSession)
                return _lanPrincipalSessionResolver.IsCurrent(offlineSession);
            // Without token authentication the transport lease only has to be unexpired.
            if (!authenticateConfiguredAccessToken)
                return offlineTransportLease.LeaseExpiresAtUtc is { } offlineExpiresAtUtc
                       && offlineExpiresAtUtc > DateTimeOffset.UtcNow;
            // The token is validated again and compared with the transport lease, not the outer
            // lease; a missing lease service or blank token fails.
            return _deviceLeaseService is not null
                   && !string.IsNullOrWhiteSpace(accessToken)
                   && RealtimeAuthorizationScopeRemainsCurrent(
                       await _deviceLeaseService.ValidateAccessTokenAsync(
                           accessToken,
                           cancellationToken).ConfigureAwait(false),
                       offlineTransportLease);
        }
        // A managed LAN session on the outer lease is likewise decided only by the resolver.
        if (authorizedLease.ManagedLanSessionBinding is { } managedSession)
            return _lanPrincipalSessionResolver.IsCurrent(managedSession);
        // Fails closed unless a lease service, a non-blank token, a business id and a future
        // expiry all exist; an expiry equal to the current time counts as expired.
        if (_deviceLeaseService is null ||
            string.IsNullOrWhiteSpace(accessToken) ||
            !authorizedBusinessId.HasValue ||
            authorizedLease.LeaseExpiresAtUtc is not { } leaseExpiresAtUtc ||
            leaseExpiresAtUtc <= DateTimeOffset.UtcNow)
            return false;
        // The token itself is authenticated again at each publication step.
        if (!authenticateConfiguredAccessToken)
            return true;

        // Leases without an explicit LAN session are validated again through their access token
        // before a long realtime connection is allowed to keep its old authorisation.
        return RealtimeAuthorizationScopeRemainsCurrent(
            await _deviceLeaseService.ValidateAccessTokenAsync(accessToken, cancellationToken)
                .ConfigureAwait(false),
            authorizedLease);
    }
    /// <summary>
    /// Compares a freshly validated lease with the authorised one. Node, device and user ids pass
    /// through NormalizeProtectedLeaseIdentity before an ordinal comparison. Neither lease may
    /// carry a principal deny reason, and role version, role snapshot JSON and permissions hash
    /// must match exactly. Neither the local lease nor the principal lease may have been issued
    /// earlier or expire sooner.
    /// </summary>
    private static bool RealtimeAuthorizationScopeRemainsCurrent(
        LocalNodeDeviceLeaseValidationResult currentLease,
        LocalNodeDeviceLeaseValidationResult authorizedLease)
    {
        return currentLease is { IsValid: true }
               && currentLease.PrincipalLeaseDenyReason is null
               && authorizedLease.PrincipalLeaseDenyReason is null
               && string.Equals(
                   NormalizeProtectedLeaseIdentity(currentLease.NodeId),
                   NormalizeProtectedLeaseIdentity(authorizedLease.NodeId),
                   StringComparison.Ordinal)
               && currentLease.BusinessId == authorizedLease.BusinessId
               && string.Equals(
                   NormalizeProtectedLeaseIdentity(currentLease.DeviceId),
                   NormalizeProtectedLeaseIdentity(authorizedLease.DeviceId),
                   StringComparison.Ordinal)
               && string.Equals(
                   NormalizeProtectedLeaseIdentity(currentLease.UserId),
                   NormalizeProtectedLeaseIdentity(authorizedLease.UserId),
                   StringComparison.Ordinal)
               && RealtimeLocalLeaseWasNotReplacedOrShortened(currentLease, authorizedLease)
               && currentLease.RoleVersion == authorizedLease.RoleVersion
               && string.Equals(
                   currentLease.RoleSnapshotJson,
                   authorizedLease.RoleSnapshotJson,
                   StringComparison.Ordinal)
               && string.Equals(
                   currentLease.PermissionsHash,
                   authorizedLease.PermissionsHash,
                   StringComparison.Ordinal)
               && RealtimePrincipalLeaseWasNotReplacedOrShortened(
                   currentLease,
                   authorizedLease);
    }

    /// <summary>
    /// Checks the offline effective lease against the authorised one. Ids are compared as they are,
    /// without normalisation, and role version, snapshot and hash must match. Both expiries must be
    /// present, with the current one not earlier, so a lease extended from 10:00 to 12:00 passes
    /// while one shortened to 09:30 fails.
    /// </summary>
    private static bool OfflineEffectiveScopeRemainsCurrent(
        LocalNodeDeviceLeaseValidationResult current,
        LocalNodeDeviceLeaseValidationResult authorized)
    {
        return current is { IsValid: true }
               && authorized is { IsValid: true }
               && current.BusinessId == authorized.BusinessId
               && current.RoleVersion == authorized.RoleVersion
               && string.Equals(
                   current.NodeId,
                   authorized.NodeId,
                   StringComparison.Ordinal)
               && string.Equals(
                   current.DeviceId,
                   authorized.DeviceId,
                   StringComparison.Ordinal)
               && string.Equals(
                   current.UserId,
                   authorized.UserId,
                   StringComparison.Ordinal)
               && string.Equals(
                   current.RoleSnapshotJson,
                   authorized.RoleSnapshotJson,
                   StringComparison.Ordinal)
               && string.Equals(
                   current.PermissionsHash,
                   authorized.PermissionsHash,
                   StringComparison.Ordinal)
               && current.LeaseExpiresAtUtc is { } currentExpiry
               && authorized.LeaseExpiresAtUtc is { } authorizedExpiry
               && currentExpiry >= authorizedExpiry;
    }

    /// <summary>
    /// All four timestamps must be present; a missing one returns false. Example: authorised issued
    /// 08:00 and expiring 10:00, current issued 09:00 and expiring 11:00 passes; a current lease
    /// issued at 07:00 fails.
    /// </summary>
    private static bool RealtimeLocalLeaseWasNotReplacedOrShortened(
        LocalNodeDeviceLeaseValidationResult currentLease,
        LocalNodeDeviceLeaseValidationResult authorizedLease)
    {
        return currentLease.LeaseIssuedAtUtc is { } currentIssuedAtUtc &&
               authorizedLease.LeaseIssuedAtUtc is { } authorizedIssuedAtUtc &&
               currentLease.LeaseExpiresAtUtc is { } currentExpiresAtUtc &&
               authorizedLease.LeaseExpiresAtUtc is { } authorizedExpiresAtUtc &&
               // A lease issued earlier than the authorised one, or expiring sooner, no longer
               // carries the scope the stream was opened with.
               currentIssuedAtUtc >= authorizedIssuedAtUtc &&
               currentExpiresAtUtc >= authorizedExpiresAtUtc;
    }

    /// <summary>
    /// Both principal tokens must be non-blank and both expiries present. The token strings
    /// themselves are not compared, only whether the current expiry is no earlier than the
    /// authorised one.
    /// </summary>
    private static bool RealtimePrincipalLeaseWasNotReplacedOrShortened(
        LocalNodeDeviceLeaseValidationResult currentLease,
        LocalNodeDeviceLeaseValidationResult authorizedLease)
    {
        // PC LAN uses the same principal-token lifetime rule as HTTP commands.
        return !string.IsNullOrWhiteSpace(currentLease.PrincipalLeaseToken) &&
               !string.IsNullOrWhiteSpace(authorizedLease.PrincipalLeaseToken) &&
               currentLease.PrincipalLeaseExpiresAtUtc is { } currentPrincipalExpiry &&
               authorizedLease.PrincipalLeaseExpiresAtUtc is { } authorizedPrincipalExpiry &&
               currentPrincipalExpiry >= authorizedPrincipalExpiry;
    }

    /// <summary>
    /// A non-null lease that is invalid never qualifies, even when no broker is configured.
    /// </summary>
    private bool CanUseExplicitLoopbackTestBypass(
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        // A configured lease broker fails closed on missing/invalid leases. The bypass exists
        // only when no broker is configured and loopback leases are not required.
        return lease is null && _deviceLeaseService is null && !_requireDeviceLeaseOnLoopback;
    }

    /// <summary>
    /// The header value is trimmed and compared case-insensitively with bool.TrueString, so " true
    /// " is accepted while "1" or "yes" are refused. A missing header is refused, and whether the
    /// header name matches case-insensitively depends on the dictionary's comparer.
    /// </summary>
    private static bool HasExplicitSupportExportConsent(
        IReadOnlyDictionary<string, string> headers)
    {
        return headers.TryGetValue(SupportExportConsentHeader, out var value) &&
               value.Trim().Equals(
                   bool.TrueString,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each role claim is checked in both camelCase and PascalCase spelling, so either form in the
    /// snapshot grants the export.
    /// </summary>
    private static bool CanCreateSupportExport(JsonObject permissionSnapshot)
    {
        // Reuse the cloud's administrator/owner semantics, then also accept the
        // business-settings permission.
        return IsTruthyRoleClaim(permissionSnapshot, "isSuperAdmin") ||
               IsTruthyRoleClaim(permissionSnapshot, "IsSuperAdmin") ||
               IsTruthyRoleClaim(permissionSnapshot, "isBusinessOwner") ||
               IsTruthyRoleClaim(permissionSnapshot, "IsBusinessOwner") ||
               HasExplicitPermission(
                   permissionSnapshot,
                   "CanManageBusinessSettings");
    }

    /// <summary>
    /// The role override grants the command-status stream and the four domain streams, and nothing
    /// else. Without it, each stream needs one of its listed permissions, and any unknown name is
    /// refused.
    /// </summary>
    private static bool CanReadRealtimeStream(JsonObject permissionSnapshot, string streamName)
    {
        if (HasExplicitPermission(permissionSnapshot, LocalNodeRoleOverridePermission))
            return streamName.Equals(
                       HybridEdgeCommandStatusRealtimeStream,
                       StringComparison.OrdinalIgnoreCase) ||
                   LocalNodeDomainRealtimeStreams.Contains(streamName);
        // The name is lowercased before matching, so a case label only matches if its constant is
        // itself lowercase. The order stream accepts any order, inventory, customer-account
        // transfer, kitchen or delivery permission.
        return streamName.ToLowerInvariant() switch
        {
            HybridEdgeCommandStatusRealtimeStream =>
                HasAnyExplicitPermission(
                    permissionSnapshot,
                    CommandStatusRealtimePermissionNames),
            "order" => HasAnyExplicitPermission(permissionSnapshot, OrderRealtimePermissionNames) ||
                       HasAnyExplicitPermission(
                           permissionSnapshot,
                           InventoryAvailabilityRealtimePermissionNames) ||
                       HasAnyExplicitPermission(
                           permissionSnapshot,
                           OrderCustomerAccountTransferRealtimePermissionNames) ||
                       HasAnyExplicitPermission(permissionSnapshot, KitchenRealtimePermissionNames) ||
                       HasAnyExplicitPermission(permissionSnapshot, DeliveryRealtimePermissionNames),
            "kitchen" => HasAnyExplicitPermission(
                permissionSnapshot,
                KitchenRealtimePermissionNames),
            "delivery" => HasAnyExplicitPermission(
                permissionSnapshot,
                DeliveryRealtimePermissionNames),
            "operation" => HasAnyExplicitPermission(
                permissionSnapshot,
                OperationRealtimePermissionNames),
            _ => false
        };
    }

    /// <summary>
    /// An empty permission list yields false.
    /// </summary>
    private static bool HasAnyExplicitPermission(
        JsonObject permissionSnapshot,
        IEnumerable<string> permissions)
    {
        return permissions.Any(permission => HasExplicitPermission(permissionSnapshot, permission));
    }

    /// <summary>
    /// Collects, in an ordinal set, every realtime permission the snapshot grants, plus the
    /// role-override permission when it is held, so later checks can run without the snapshot.
    /// </summary>
    private static IReadOnlySet<string> CreateAuthorizedRealtimePermissionNames(
        JsonObject permissionSnapshot)
    {
        var permissions = RealtimePermissionNames
            .Where(permission => HasExplicitPermission(permissionSnapshot, permission))
            .ToHashSet(StringComparer.Ordinal);
        if (HasExplicitPermission(permissionSnapshot, LocalNodeRoleOverridePermission))
            permissions.Add(LocalNodeRoleOverridePermission);
        return permissions;
    }

    /// <summary>
    /// Holding the role override satisfies any requirement; otherwise at least one required name
    /// must be present, so an empty requirement without the override is refused.
    /// </summary>
    private static bool HasAnyAuthorizedRealtimePermission(
        IReadOnlySet<string> permissions,
        IEnumerable<string> required)
    {
        return permissions.Contains(LocalNodeRoleOverridePermission) ||
               required.Any(permissions.Contains);
    }

    /// <summary>
    /// Builds a newline-separated stamp: a role-override flag line, then each granted realtime
    /// permission in RealtimePermissionNames order. Example: without the override, holding
    /// CanCreateNewOrder and CanViewKitchen gives
    /// "no-role-override\nCanCreateNewOrder\nCanViewKitchen". Because the order is fixed, equal
    /// permissions always give equal stamps.
    /// </summary>
    private static string CreateRealtimePermissionStamp(JsonObject permissionSnapshot)
    {
        var permissions = RealtimePermissionNames
            .Where(permission => HasExplicitPermission(permissionSnapshot, permission));
        return
            (HasExplicitPermission(
                 permissionSnapshot,
                 LocalNodeRoleOverridePermission)
                 ? "role-override"
                 : "no-role-override")
            + "\n"
            + string.Join('\n', permissions);
    }

    /// <summary>
    /// True only for a cash-shift entity with the cash-shift.lifecycle operation, no operational
    /// envelope yet, and a classifier requirement of ActiveShift or RegisterOpen. Names compare
    /// ordinally, and a null request or configuration throws.
    /// </summary>
    private static bool CanBootstrapBranchAuthorityEnvelope(
        HybridEdgeOperationIntakeRequestV2 request,
        Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(configuration);
        if (!request.EntityType.Equals(
                "cash-shift",
                StringComparison.Ordinal)
            || !request.OperationType.Equals(
                "cash-shift.lifecycle",
                StringComparison.Ordinal))
        {
            return false;
        }

        // A request that already carries an operational envelope never qualifies.
        if (request.OperationalEnvelope is not null)
            return false;

        var requirement = HybridEdgeFullOfflineAuthorityClassifierV1.Classify(
            configuration,
            request);

        return requirement is
            HybridEdgeFullOfflineAuthorityRequirementV1.ActiveShift
            or HybridEdgeFullOfflineAuthorityRequirementV1.RegisterOpen;
    }

    /// <summary>
    /// Method and path are compared exactly and case-sensitively.
    /// </summary>
    private static bool IsBridgeUpdateApplyRequest(LocalNodeHttpRequest request)
    {
        return request.Method == "POST" && request.Path == BridgeUpdateApplyPath;
    }

    /// <summary>
    /// Applies a waiting bridge update on behalf of a paired screen and writes the outcome as JSON.
    /// </summary>
    private async Task HandleBridgeUpdateApplyAsync(
        Stream stream,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken ct)
    {
        // The lease must be valid, with a positive business id (the pattern also rejects null) and
        // a non-blank node id; otherwise a 401 with a failed result is written.
        if (lease is not { IsValid: true } ||
            lease.BusinessId is not > 0 ||
            string.IsNullOrWhiteSpace(lease.NodeId))
        {
            await WriteBridgeUpdateResultAsync(
                stream,
                401,
                "Unauthorized",
                new(false, "failed", null,
                    "Bridge oturumu açık değil; bu cihazı Bridge'e yeniden bağlayın."),
                ct).ConfigureAwait(false);
            return;
        }

        BridgeUpdateApplyNowResultV1 result;
        try
        {
            // When no update provider is wired or it returns null, the answer is a "none" result
            // rather than an error.
            result = _bridgeUpdate?.Invoke()?.ApplyWaitingUpdateNow()
                ?? new BridgeUpdateApplyNowResultV1(
                    false, "none", null, "Bekleyen bir Bridge güncellemesi yok.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failures other than cancellation become a failed result that is still sent;
            // cancellation propagates.
            _logger.LogWarning(exception, "A paired screen's Bridge update confirmation failed");
            result = new BridgeUpdateApplyNowResultV1(
                false, "failed", null,
                "Güncelleme şimdi başlatılamadı; Bridge uygun ilk anda kendiliğinden güncellenir.");
        }
        // Logged for every outcome that reaches this point, including the none and failed results.
        _logger.LogInformation(
            "A paired screen of business {BusinessId} confirmed the waiting Bridge update {Version}: {State}",
            lease.BusinessId,
            result.Version,
            result.State);
        // Once the lease check passes, the status is always 200 and success or failure is carried
        // in the result body.
        await WriteBridgeUpdateResultAsync(
            stream,
            200,
            "OK",
            result,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the waiting update for health output; any failure other than cancellation yields null,
    /// so the health read itself does not fail.
    /// </summary>
    private BridgeWaitingUpdateV1? ReadBridgeUpdateForHealth()
    {
        try
        {
            var update = _bridgeUpdate?.Invoke()?.ReadWaitingUpdate();
            // The downtime provider is only invoked when an update exists, and its value is copied
            // onto a new record by the with expression.
            return update is null
                ? null
                : update with { LastUpdateDowntimeSeconds = _bridgeUpdateDowntimeSeconds?.Invoke() };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "The waiting Bridge update could not be read for health");
            return null;
        }
    }

    /// <summary>
    /// Serialises the result with the shared JsonOptions and writes it with the given status.
    /// </summary>
    private Task WriteBridgeUpdateResultAsync(
        Stream stream,
        int statusCode,
        string reasonPhrase,
        BridgeUpdateApplyNowResultV1 result,
        CancellationToken ct)
    {
        return WriteResponseAsync(
            stream,
            statusCode,
            reasonPhrase,
            JsonSerializer.Serialize(result, JsonOptions),
            ct,
            true);
    }

    /// <summary>
    /// Returns false without writing anything when the intake service is absent or the adapter does
    /// not match the request, so the caller can try other handlers; returns true once a response
    /// has been written.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosCashMovementAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosCashMovementCommandIntakeServiceV2 == null
            || !HybridEdgePosCashMovementHostAdapterV2.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgePosCashMovementCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // The adapter maps the intake result to the HTTP status and reason phrase.
        var (statusCode, reasonPhrase) =
            HybridEdgePosCashMovementHostAdapterV2.Resolve(result);

        // Definitive rejections keep their non-200 status and are flagged as permanent so the
        // caller does not keep retrying them.
        var permanentRejection = statusCode is 400 or 403 or 409 or 422;
        // The operation id is echoed only for accepted requests. The status path is the receipt id
        // escaped between the prefix and suffix, for example a receipt id "a b" becomes prefix +
        // "a%20b" + suffix, and it is null without a receipt id.
        await WriteResponseAsync(
            stream,
            statusCode,
            reasonPhrase,
            JsonSerializer.Serialize(new
            {
                accepted = result.IsAccepted,
                permanentRejection,
                reason = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null,
                receiptId = result.ReceiptId,
                localSequence = result.LocalSequence,
                resultSha256 = result.ResultSha256,
                commandStatusPath = string.IsNullOrEmpty(result.ReceiptId)
                    ? null
                    : HybridEdgeCommandStatusPathPrefix
                        + Uri.EscapeDataString(result.ReceiptId)
                        + HybridEdgeCommandStatusPathSuffix
            }, JsonOptions),
            cancellationToken,
            true).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns true when nothing needs prewarming, because no acquisition service exists or the
    /// principal may not read the cash bundle. Returns false when trusted time is missing, the
    /// request cannot be built or is invalid for the bundle, or the bundle is unavailable.
    /// </summary>
    private async Task<bool> PrewarmCashReadBaseAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken,
        bool queueRepair = true)
    {
        if (_edgeBundleAcquisition == null || !CanReadCashReadBase(lease))
            return true;
        // Without trusted clock time no acquisition request is built.
        var trustedUtc = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!trustedUtc.HasValue
            || !TryCreateEdgeBundleAcquisitionRequest(
                lease,
                trustedUtc.Value,
                out var request,
                out var failureReason)
            || request == null)
        {
            return false;
        }
        // A request not valid for the cash read bundle type is refused before any acquisition.
        if (!request.IsValidForBundleType(
                "pos-cash-read-v1"))
        {
            return false;
        }
        // Stamps the request with the trusted time obtained above before acquisition.
        request = request.WithTrustedRequestUtc(trustedUtc.Value);
        var result = await _edgeBundleAcquisition
            .AcquireCachedAsync(
                "pos-cash-read-v1",
                request,
                cancellationToken)
            .ConfigureAwait(false);
        // Any other unavailable result returns false; only the reason checked next also queues a
        // refresh.
        if (result.IsAvailable)
            return true;
        // Only a verified cache that cannot supply this principal's read needs a repair refresh.
        if (queueRepair
            && string.Equals(
                result.Reason,
                "edge_bundle_verified_cache_unavailable",
                StringComparison.Ordinal))
        {
            QueueNormalEdgeBundleCacheMissRefresh(
                request,
                "pos-cash-read-v1",
                lease,
                result,
                false);
        }
        return false;
    }

    /// <summary>
    /// The snapshot must first pass integrity validation against the lease's hash, business, user
    /// and role version; a failed or null snapshot refuses the read.
    /// </summary>
    private static bool CanReadCashReadBase(LocalNodeDeviceLeaseValidationResult lease)
    {
        return LocalNodeRoleSnapshotIntegrity.TryValidate(
                   lease.RoleSnapshotJson,
                   lease.PermissionsHash,
                   lease.BusinessId,
                   lease.UserId,
                   lease.RoleVersion,
                   out var snapshot)
               && snapshot is not null
               && CanReadHybridEdgeOperationalRead(
                   snapshot,
                   "pos-cash-read-v1");
    }

    /// <summary>
    /// Parses a second-approval request, asks the approval service to authorise it against the
    /// lease, and writes the response: 200 when approved, 401 when not, 400 for a bad body and 503
    /// when the service or its dependencies are unavailable.
    /// </summary>
    private async Task HandleHybridEdgeCashShiftSecondApprovalAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // A missing approval service answers 503 before the body is read.
        if (_hybridEdgeCashShiftSecondApprovalService is null)
        {
            await WriteCashShiftSecondApprovalAsync(
                stream,
                503,
                "Service Unavailable",
                new HybridEdgeCashShiftSecondApprovalResponseV1(
                    false,
                    "cash_shift_second_approval_unavailable"),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            HybridEdgeCashShiftSecondApprovalRequestV1? approvalRequest = null;
            var bodyLength = request.Body.Length;
            // Bodies that are empty or longer than 8192 bytes are not deserialised and get the
            // same 400 as a JSON null literal.
            if (bodyLength > 0 && bodyLength <= 8192)
            {
                approvalRequest = JsonSerializer.Deserialize<HybridEdgeCashShiftSecondApprovalRequestV1>(
                    request.Body,
                    CashShiftSecondApprovalJsonOptions);
            }
            if (approvalRequest is null)
            {
                await WriteCashShiftSecondApprovalAsync(
                    stream,
                    400,
                    "Bad Request",
                    new HybridEdgeCashShiftSecondApprovalResponseV1(
                        false,
                        "cash_shift_second_approval_request_invalid"),
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            // A refusal from the service is returned as 401 with the service's own response body.
            var response = await _hybridEdgeCashShiftSecondApprovalService
                .AuthorizeAsync(approvalRequest, lease, cancellationToken)
                .ConfigureAwait(false);
            await WriteCashShiftSecondApprovalAsync(
                stream,
                response.Approved ? 200 : 401,
                response.Approved ? "OK" : "Unauthorized",
                response,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            await WriteCashShiftSecondApprovalAsync(
                stream,
                400,
                "Bad Request",
                new HybridEdgeCashShiftSecondApprovalResponseV1(
                    false,
                    "cash_shift_second_approval_request_invalid"),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is HybridEdgeOfflineUserStoreUnavailableException
                or HybridEdgeBundleClockUnavailableException
                or IOException
                or UnauthorizedAccessException
                or CryptographicException)
        {
            // Store, clock, I/O, access and cryptographic failures are logged and reported as 503
            // rather than 400; any other exception propagates.
            _logger.LogWarning(exception, "Cash-shift second approval is unavailable.");
            await WriteCashShiftSecondApprovalAsync(
                stream,
                503,
                "Service Unavailable",
                new HybridEdgeCashShiftSecondApprovalResponseV1(
                    false,
                    "cash_shift_second_approval_unavailable"),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serialises the approval response with the shared JsonOptions and writes it with the given
    /// status.
    /// </summary>
    private static Task WriteCashShiftSecondApprovalAsync(
        Stream stream,
        int statusCode,
        string reasonPhrase,
        HybridEdgeCashShiftSecondApprovalResponseV1 response,
        CancellationToken cancellationToken)
    {
        return WriteResponseAsync(
            stream,
            statusCode,
            reasonPhrase,
            JsonSerializer.Serialize(response, JsonOptions),
            cancellationToken,
            false);
    }

    /// <summary>
    /// Skips starting when there is no poller, no cloud-behind marks, or the host is in
    /// recovery-only mode. A start failure other than out-of-memory, stack overflow or access
    /// violation is logged and the host continues.
    /// </summary>
    private void StartOrderHeadPoller(CancellationToken hostCancellationToken)
    {
        var poller = _orderHeadPoller;
        if (poller is null || _cloudBehindMarks is null
            || _hybridEdgePreActivationRecoveryState?.IsRecoveryOnly == true)
            return;
        try
        {
            poller.Start(hostCancellationToken);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
        {
            // Poller olmadan da her şey çalışır; yavaş kanallar hâlâ getirir.
            _logger.LogWarning(
                exception,
                "Order heads: the poller did not start; other devices' changes arrive by the slower channels.");
        }
    }

    /// <summary>
    /// Matches POST or GET case-insensitively, with the path compared exactly.
    /// </summary>
    internal static bool IsCloudBehindRequest(LocalNodeHttpRequest request)
    {
        return (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
                || request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
               && request.Path.Equals(CloudBehindPath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Loads cloud-behind marks before intake opens. A failure other than cancellation or the fatal
    /// runtime exceptions is logged and intake proceeds without the marks, while cancellation
    /// propagates.
    /// </summary>
    private async Task LoadCloudBehindMarksBeforeIntakeAsync(CancellationToken cancellationToken)
    {
        var marks = _cloudBehindMarks;
        // Onay bekleyen şema göçü girişi hâlâ kapalıyken bu toplu okuma yapılmaz.
        if (marks is null || _hybridEdgePreActivationRecoveryState?.IsRecoveryOnly == true)
            return;
        try
        {
            await marks.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException
                and not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
        {
            _logger.LogWarning(
                exception,
                "Cloud-behind marks were not loaded; intake opens without them.");
        }
    }

    /// <summary>
    /// Strict reading of the second-approval body: exact camelCase names, unknown members and
    /// numbers given as strings are refused.
    /// </summary>
    private static readonly JsonSerializerOptions CashShiftSecondApprovalJsonOptions = new(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Streams that carry domain events (everything but command status).
    /// </summary>
    private static readonly IReadOnlySet<string> LocalNodeDomainRealtimeStreams =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "order", "kitchen", "delivery", "operation" };

    /// <summary>
    /// Any one of these lets a principal read command status; two of them also appear in the
    /// operation list, and RealtimePermissionNames removes such duplicates.
    /// </summary>
    private static readonly string[] CommandStatusRealtimePermissionNames =
    [
        "CanCreateNewOrder", "CanTakePayments", "CanCancelOrder", "CanIssueRefund", "CanMoveTable",
        "CanGiveComplimentary", "CanManageKitchen", "CanManageDelivery", "CanManageCashShift",
        "CanManageExpenses", "CanAdjustInventory", "CanManagePurchasing", "CanManageCustomerBalance",
    ];

    /// <summary>
    /// Shares the order read permission list with the rest of the authorisation code instead of
    /// defining its own.
    /// </summary>
    private static readonly string[] OrderRealtimePermissionNames = PermissionReadAccess.OrderReadPermissions;

    /// <summary>
    /// Any of these also opens the order stream.
    /// </summary>
    private static readonly string[] InventoryAvailabilityRealtimePermissionNames =
        ["CanViewInventory", "CanAdjustInventory", "CanManageProducts"];

    /// <summary>
    /// Customer account and balance permissions also open the order stream.
    /// </summary>
    private static readonly string[] OrderCustomerAccountTransferRealtimePermissionNames =
        ["CanViewCustomerAccounts", "CanManageCustomerBalance"];

    /// <summary>
    /// Kitchen permissions open both the kitchen and the order stream.
    /// </summary>
    private static readonly string[] KitchenRealtimePermissionNames = ["CanViewKitchen", "CanManageKitchen"];

    /// <summary>
    /// Delivery permissions open both the delivery and the order stream.
    /// </summary>
    private static readonly string[] DeliveryRealtimePermissionNames = ["CanViewDelivery", "CanManageDelivery"];

    /// <summary>
    /// Cash, expense and report permissions open the operation stream.
    /// </summary>
    private static readonly string[] OperationRealtimePermissionNames =
        ["CanManageCashShift", "CanManageExpenses", "CanViewFinancialReports", "CanViewBasicReports"];

    /// <summary>
    /// Every realtime permission once, in a fixed order; the permission stamp lists them in this
    /// order.
    /// </summary>
    private static readonly string[] RealtimePermissionNames = CommandStatusRealtimePermissionNames
        .Concat(OrderRealtimePermissionNames)
        .Concat(InventoryAvailabilityRealtimePermissionNames)
        .Concat(OrderCustomerAccountTransferRealtimePermissionNames)
        .Concat(KitchenRealtimePermissionNames)
        .Concat(DeliveryRealtimePermissionNames)
        .Concat(OperationRealtimePermissionNames)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The shared operational-read policy applied to a role snapshot: owners, super admins and the
    /// role override read every bundle; others need the bundle's permissions.
    /// </summary>
    private static bool CanReadHybridEdgeOperationalRead(JsonObject permissionSnapshot, string bundleType)
    {
        // The role override, or either spelling of the super-admin or business-owner claim, makes
        // the principal privileged.
        var privileged = HasExplicitPermission(permissionSnapshot, LocalNodeRoleOverridePermission) ||
            IsTruthyRoleClaim(permissionSnapshot, "isSuperAdmin") ||
            IsTruthyRoleClaim(permissionSnapshot, "IsSuperAdmin") ||
            IsTruthyRoleClaim(permissionSnapshot, "isBusinessOwner") ||
            IsTruthyRoleClaim(permissionSnapshot, "IsBusinessOwner");
        // The shared policy decides using the privilege flag and, for non-privileged principals, a
        // per-permission lookup into the same snapshot.
        return HybridEdgeOperationalReadAccessPolicy.CanRead(
            bundleType,
            privileged,
            permission => HasExplicitPermission(permissionSnapshot, permission));
    }
}
