// Stand-in for the DraviLin cloud backend's signed bundles and offline capability leases. A bundle
// is its type's payload file from the bundle folder, filled in for the asking user and signed for
// that user's scope (the same signed copy again while its filled payload is unchanged); a lease is
// signed for the command the Bridge names, under the user's principal lease and the writer grant
// the Bridge holds.
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class BundleRoutes
{
    internal const string BundlePathPrefix = "/api/bridge/hybrid-edge/bundles/";
    internal const string CapabilityLeasePath = "/api/bridge/hybrid-edge/offline-capability-leases";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal static void MapBundleRoutes(this WebApplication app, CloudState cloud)
    {
        // The last bundle signed for each type, user scope and terminal, with the payload it was signed over.
        var lastSigned = new Dictionary<(string BundleType, string UserScope, string NodeId, string LocalDeviceId), SignedBundle>();
        app.MapGet(BundlePathPrefix + "{segment}", (HttpRequest http, string segment) =>
        {
            if (FindLease(cloud, http) is not { } found)
            {
                return Results.Unauthorized();
            }

            var (device, lease) = found;
            // The register snapshot is signed for the asking terminal: its Bridge's register, fenced by the writer grant,
            // issued five seconds back as the bundles below are, so that the one a cash lease then brings is newer.
            if (segment == "pos-cash-shift-lifecycle-snapshot")
            {
                if (device.WriterGrant is not { } grant || grant.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                {
                    return Results.Conflict(new { error = "writer_grant_required" });
                }

                var lifecycleAuthority = CloudSigning.CreateCapabilityLeaseScope(
                    HybridEdgePosCommandRegistryV2.Require("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
                    cloud.BusinessId, lease.NodeId, lease.LocalDeviceId, lease.CloudDeviceId, lease.BridgeTokenId, lease.User.UserId,
                    lease.User.RoleVersion, lease.LeaseId, lease.ExpiresAtUtc, CloudSigning.ParentAuthority(grant, device.PolicyRevision),
                    DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5));
                return Results.Bytes(CashRoutes.ServeLifecycleSnapshot(
                    cloud.SigningKey, cloud.BusinessId, lifecycleAuthority, grant.FencingEpoch).GetCanonicalResponseJsonUtf8(), "application/json");
            }

            if (!EdgeBundleRouteSegments.TryResolveCurrentBundleType(segment, out var bundleType)
                || PayloadFile(cloud, bundleType) is not { } file)
            {
                return Results.NotFound();
            }

            var key = (bundleType, lease.User.UserScopeSha256, lease.NodeId, lease.LocalDeviceId);
            var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
            lock (lastSigned)
            {
                // A cloud issues one generation at an instant: the last one is served again while its payload, filled
                // anew at its issue time, is unchanged and half its fresh time is left; a changed one is issued after it.
                if (lastSigned.TryGetValue(key, out var last)
                    && last.IssuedAt + CloudSigning.BundleFreshFor / 2 > now
                    && Payload(file, cloud, device, lease, last.IssuedAt).AsSpan().SequenceEqual(last.Payload))
                {
                    return Results.Bytes(last.Response, "application/json");
                }

                var issuedAt = last is null || last.IssuedAt < now ? now : last.IssuedAt.AddSeconds(1);
                var json = Payload(file, cloud, device, lease, issuedAt);
                // The cloud's form of a snapshot version: the bundle type and the first 32 hex of the filled payload's canonical SHA-256.
                var snapshotVersion = bundleType + "-" + CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(json))[..32];
                var response = CloudSigning.SignBundle(
                    cloud.SigningKey, bundleType, cloud.BusinessId, lease.User.UserScopeSha256, lease.User.RoleVersion,
                    snapshotVersion, issuedAt, json);
                lastSigned[key] = new SignedBundle(issuedAt, json, response);
                return Results.Bytes(response, "application/json");
            }
        });

        app.MapPost(CapabilityLeasePath, (HttpRequest http, CapabilityLeaseRequest request) =>
        {
            HybridEdgePosCommandDescriptorV2 descriptor;
            try
            {
                descriptor = HybridEdgePosCommandRegistryV2.Require(
                    request.CommandType ?? string.Empty, request.CommandContractVersion, request.EngineVersion ?? string.Empty);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or KeyNotFoundException)
            {
                return Results.NotFound();
            }

            return IssueLease(cloud, http, descriptor, default);
        });

        // The typed leases: each names its command by its route, and the permissions it needs by its body.
        app.MapPost(CapabilityLeasePath + "/order-item-quantity", (HttpRequest http, HybridEdgeOrderItemQuantityLeaseRequestV2 request) =>
            IssueLease(cloud, http, HybridEdgePosCommandRegistryV2.Require("order.item-quantity-updated", 1, "pos-kernel-v8"),
                HybridEdgeOrderItemQuantityLeaseBindingV2.Require(request.Direction).RequiredUserPermissions));
        app.MapPost(CapabilityLeasePath + "/inventory-order-lifecycle", (HttpRequest http, ActionLeaseRequest request) =>
            IssueLease(cloud, http,
                HybridEdgePosCommandRegistryV2.Require("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
                HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(request.Action ?? string.Empty).RequiredUserPermissions));
        app.MapPost(CapabilityLeasePath + "/low-stock-acknowledgement", (HttpRequest http, ActionLeaseRequest request) =>
            IssueLease(cloud, http,
                HybridEdgePosCommandRegistryV2.Require("low-stock.acknowledgement", 1, "low-stock-acknowledgement-kernel-v1"),
                HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(request.Action ?? string.Empty).RequiredUserPermissions));
        app.MapPost(CapabilityLeasePath + "/delivery-courier", (HttpRequest http) =>
            IssueLease(cloud, http, HybridEdgePosCommandRegistryV2.Require("delivery.lifecycle", 2, "pos-delivery-lifecycle-kernel-v1"),
                HybridEdgePosDeliveryCourierLeaseV1.RequiredUserPermissions));
        // A table move, merge or table state names its command in its body, beside the tables it binds.
        app.MapPost(CapabilityLeasePath + "/order-table", (HttpRequest http, CapabilityLeaseRequest request) =>
            request.CommandType is "order.table-move-requested" or "order.table-merge-requested" or "table.operational-state-changed"
                ? IssueLease(cloud, http, HybridEdgePosCommandRegistryV2.Require(
                    request.CommandType, request.CommandContractVersion, request.EngineVersion ?? string.Empty), default)
                : Results.NotFound());
    }

    /// <summary>
    /// A lease for one command under the terminal's principal lease and the writer grant its
    /// Bridge holds, when the user holds the permissions it needs (an owner holds all).
    /// </summary>
    private static IResult IssueLease(
        CloudState cloud, HttpRequest http, HybridEdgePosCommandDescriptorV2 descriptor, ImmutableArray<string> requiredUserPermissions)
    {
        if (FindLease(cloud, http) is not { } found)
        {
            return Results.Unauthorized();
        }

        var (device, lease) = found;
        if (descriptor.OfflineLeaseScopeKey is null)
        {
            return Results.NotFound();
        }

        var needed = requiredUserPermissions.IsDefault ? [descriptor.RequiredLeasePermission] : requiredUserPermissions;
        if (!lease.User.IsBusinessOwner && !needed.All(permission => lease.User.Permissions.Contains(permission, StringComparer.Ordinal)))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        if (device.WriterGrant is not { } grant || grant.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return Results.Conflict(new { error = "writer_grant_required" });
        }

        var scope = CloudSigning.CreateCapabilityLeaseScope(
            descriptor, cloud.BusinessId, lease.NodeId, lease.LocalDeviceId, lease.CloudDeviceId, lease.BridgeTokenId,
            lease.User.UserId, lease.User.RoleVersion, lease.LeaseId, lease.ExpiresAtUtc,
            CloudSigning.ParentAuthority(grant, device.PolicyRevision),
            DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), requiredUserPermissions);
        var signed = CloudSigning.SignCapabilityLease(cloud.SigningKey, scope);
        var openShift = CashRoutes.FindOpenLifecycleShift(lease.CloudDeviceId.ToString("D"), lease.User.UserId.ToString("D"));
        // A fenced cash payment lease comes with the open fence and the snapshot of its register,
        // and only while a shift is open there.
        if (descriptor.RequiredBundleTypes.Contains(CashPaymentLeaseSigning.FenceBundleType, StringComparer.Ordinal))
        {
            return openShift is null
                ? Results.Conflict(new { error = "cash_shift_not_open" })
                : Results.Json(CashPaymentLeaseSigning.Sign(cloud.SigningKey, cloud.BusinessId, signed, grant.FencingEpoch, openShift), Web);
        }

        // A cash-shift lifecycle or cash movement lease comes with the signed snapshot of its register.
        return descriptor.CommandType is not ("cash-shift.lifecycle" or "cash-movement.created")
            ? Results.Json(signed, Web)
            : Results.Json(new
            {
                contractVersion = 2,
                lease = signed,
                cashShiftLifecycleSnapshot = CashRoutes.SignLifecycleSnapshot(
                    cloud.SigningKey, cloud.BusinessId, signed.Scope, grant.FencingEpoch, openShift),
            }, Web);
    }

    /// <summary>The bundle types the payload folder holds: what a principal lease may read.</summary>
    internal static IReadOnlyList<string> ServedBundleTypes(CloudState cloud) =>
        cloud.BundleFolder is { } folder && Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>().Order(StringComparer.Ordinal).ToArray()
            : [];

    /// <summary>The device and principal lease a terminal's request carries, both issued by this cloud.</summary>
    internal static (CloudDevice Device, CloudPrincipalLease Lease)? FindLease(CloudState cloud, HttpRequest http) =>
        cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is { } device
        && cloud.FindPrincipalLease(
            device, http.Headers[HybridEdgeTransportHeaders.PrincipalLease], http.Headers[HybridEdgeTransportHeaders.LocalDeviceId]) is { } lease
            ? (device, lease)
            : null;

    private static string? PayloadFile(CloudState cloud, string bundleType)
    {
        var file = cloud.BundleFolder is null ? null : Path.Combine(cloud.BundleFolder, bundleType + ".json");
        return file is not null && File.Exists(file) ? file : null;
    }

    /// <summary>A bundle type's payload file filled in for its user at an issue time.</summary>
    private static byte[] Payload(string file, CloudState cloud, CloudDevice device, CloudPrincipalLease lease, DateTimeOffset issuedAt) =>
        JsonSerializer.SerializeToUtf8Bytes(Seal(Fill(JsonNode.Parse(File.ReadAllText(file)), cloud, device, lease, issuedAt)));

    /// <summary>
    /// Fills a payload for its user: each string value naming a field (<c>$businessId</c>,
    /// <c>$userId</c>, <c>$userScopeSha256</c>, <c>$roleVersion</c>, <c>$isBusinessOwner</c>,
    /// <c>$permissions</c>, <c>$nodeId</c>, <c>$bridgeDeviceId</c>, <c>$localDeviceId</c>, <c>$inventoryDeviceIdentity</c>,
    /// <c>$capturedAtUtc</c>, <c>$capturedAtTicks</c>, <c>$validUntilUtc</c>, <c>$staleUntilUtc</c>, <c>$paymentSnapshotId</c>, <c>$offlineUsers</c>)
    /// becomes that value.
    /// </summary>
    private static JsonNode? Fill(JsonNode? node, CloudState cloud, CloudDevice device, CloudPrincipalLease lease, DateTimeOffset issuedAt)
    {
        switch (node)
        {
            case JsonObject item:
                foreach (var (name, child) in item.ToArray())
                {
                    item[name] = Fill(child?.DeepClone(), cloud, device, lease, issuedAt);
                }

                return item;
            case JsonArray list:
                return new JsonArray(list.Select(child => Fill(child?.DeepClone(), cloud, device, lease, issuedAt)).ToArray());
            case JsonValue value when value.TryGetValue<string>(out var text) && text.StartsWith('$'):
                return Value(text, cloud, device, lease, issuedAt) ?? value;
            default:
                return node;
        }
    }

    private static JsonNode? Value(string name, CloudState cloud, CloudDevice device, CloudPrincipalLease lease, DateTimeOffset issuedAt)
    {
        var user = lease.User;
        var capturedAt = DateTimeOffset.FromUnixTimeSeconds(issuedAt.ToUnixTimeSeconds());
        return name switch
        {
            "$businessId" => cloud.BusinessId,
            "$userId" => user.UserId.ToString("D"),
            "$userScopeSha256" => user.UserScopeSha256,
            "$roleVersion" => user.RoleVersion,
            "$isBusinessOwner" => user.IsBusinessOwner,
            "$permissions" => new JsonArray(user.Permissions.Order(StringComparer.Ordinal).Select(permission => (JsonNode?)permission).ToArray()),
            "$nodeId" => device.NodeId,
            "$bridgeDeviceId" => device.DeviceId.ToString("D"),
            "$localDeviceId" => lease.LocalDeviceId,
            "$inventoryDeviceIdentity" => PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(lease.NodeId, lease.LocalDeviceId),
            "$capturedAtUtc" => Timestamp(capturedAt),
            "$validUntilUtc" => Timestamp(capturedAt.AddHours(8)),
            "$staleUntilUtc" => Timestamp(capturedAt + CloudSigning.BundleStaleAfter),
            "$capturedAtTicks" => capturedAt.Ticks,
            "$paymentSnapshotId" => cloud.PaymentSnapshotId.ToString("D"),
            "$offlineUsers" => JsonSerializer.SerializeToNode(OfflineUsers(cloud, capturedAt), Web),
            _ => null,
        };
    }

    /// <summary>The business's users as the offline user set of a bootstrap, valid eight hours.</summary>
    private static PosOfflineUserSetV1 OfflineUsers(CloudState cloud, DateTimeOffset capturedAt)
    {
        var users = cloud.Users
            .Select(user => OfflineAuthRoutes.ProvisionedPrincipal(user) ?? new PosOfflineUserPrincipalV1(
                user.UserScopeSha256, user.RoleVersion, user.IsBusinessOwner, user.Position, false,
                [Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(user.ProofToken)))],
                [.. user.Permissions.Order(StringComparer.Ordinal)]))
            .OrderBy(user => user.UserScopeSha256, StringComparer.Ordinal)
            .ToImmutableArray();
        return new PosOfflineUserSetV1(
            cloud.BusinessId, cloud.BusinessId, capturedAt, capturedAt.AddHours(8),
            PosOfflineUserSetV1.ComputeRosterVersionSha256(cloud.BusinessId, cloud.BusinessId, users), users);
    }

    /// <summary>
    /// Sets the digest a payload carries over its own content (<c>"generationSha256":
    /// "$generationSha256"</c> of an inventory authority or lifecycle catalog) once the rest is filled.
    /// </summary>
    private static JsonNode? Seal(JsonNode? payload)
    {
        if (payload is not JsonObject item || item["generationSha256"]?.GetValue<string>() != "$generationSha256")
        {
            return payload;
        }

        var issuedAt = item["issuedAtUtc"].Deserialize<DateTimeOffset>(Web);
        var expiresAt = item["expiresAtUtc"].Deserialize<DateTimeOffset>(Web);
        item["generationSha256"] = item["bundleType"]?.GetValue<string>() == "pos-inventory-authority-v1"
            ? PosInventoryAuthorityPayloadV1.ComputeGenerationSha256(
                item["scope"].Deserialize<PosInventoryAuthorityScopeV1>(Web)!, issuedAt, expiresAt,
                item["items"].Deserialize<ImmutableArray<PosInventoryAuthorityItemV1>>(Web))
            : PosInventoryOrderLifecycleCatalogPayloadV2.ComputeGenerationSha256(
                item["scope"].Deserialize<PosInventoryOrderLifecycleCatalogScopeV2>(Web)!, issuedAt, expiresAt,
                item["entities"].Deserialize<ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2>>(Web),
                item["components"].Deserialize<ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2>>(Web),
                item["canonicalOperations"].Deserialize<ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2>>(Web));
        return payload;
    }

    private static string Timestamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private sealed record SignedBundle(DateTimeOffset IssuedAt, byte[] Payload, byte[] Response);

    private sealed record CapabilityLeaseRequest(int ContractVersion, string? CommandType, int CommandContractVersion, string? EngineVersion);

    private sealed record ActionLeaseRequest(int ContractVersion, string? Action);
}
