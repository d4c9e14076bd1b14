// Stand-in for the DraviLin cloud backend's branch reconciliation: for a fenced Bridge authority,
// under a terminal user's principal lease, it prepares a reconciliation snapshot descriptor (the
// cloud's authority one epoch past the Bridge's source, a proposed next Bridge epoch, the journal
// it applied from this device, and the bundle generations its bundle folder serves), and takes the
// Bridge's reconciliation receipt, verified with the admission key the Bridge registered. It signs
// no branch authority envelope, so a receipt it accepts leaves the activation pending.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

/// <summary>
/// Two routes share the Snapshots map, so a receipt can only follow a prepare from the same device
/// token. Prepare finds the caller's principal lease, checks the body's device, business and
/// contract version, and pins one generation for each served bundle type (at most 32). It counts
/// this device's uploads under the commands path as the applied journal high water, then stores the
/// descriptor under its snapshot id. The receipt route parses the receipt and accepts it only if it
/// names a stored snapshot of the same device and the same proposed epoch, carries the registered
/// key generation, verifies under the registered admission key, and is current.
/// </summary>
internal static class ReconciliationRoutes
{
    internal const string PreparePath = "/api/bridge/hybrid-edge/branch-authority/reconciliation-snapshots/prepare";
    internal const string ReceiptPath = "/api/bridge/hybrid-edge/branch-authority/reconciliation-receipts";

    /// <summary>The snapshots prepared, by id, with the device token they were prepared for.</summary>
    private static readonly ConcurrentDictionary<Guid, (string DeviceToken, HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 Descriptor)> Snapshots = new();

    internal static void MapReconciliationRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapPost(PreparePath, async (HttpRequest http) =>
        {
            if (BundleRoutes.FindLease(cloud, http) is not { } found)
            {
                return Results.Json(new { disposition = "reconciliation_snapshot_principal_invalid" }, statusCode: 401);
            }

            var (device, lease) = found;
            using var body = await JsonDocument.ParseAsync(http.Body);
            var root = body.RootElement;
            if (root.GetProperty("bridgeDeviceId").GetString() != device.DeviceId.ToString("D")
                || root.GetProperty("businessId").GetInt32() != cloud.BusinessId
                || root.GetProperty("contractVersion").GetInt32() != 1)
            {
                return Results.Json(new { disposition = "reconciliation_snapshot_request_invalid" }, statusCode: 409);
            }

            var sourceEpoch = root.GetProperty("sourceBridgeAuthorityEpoch").GetInt64();
            var sourceDigest = root.GetProperty("sourceBridgeStateDigestSha256").GetString()!;
            int? branchId = root.GetProperty("branchId").ValueKind == JsonValueKind.Number ? root.GetProperty("branchId").GetInt32() : null;
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var bundles = PinnedBundles(cloud, lease, issuedAt);
            if (bundles.Count == 0)
            {
                return Results.Json(new { disposition = "reconciliation_bundle_snapshot_unavailable" }, statusCode: 409);
            }

            var appliedJournal = cloud.Uploads.Count(upload => upload.DeviceToken == device.DeviceToken
                && upload.Path.StartsWith("/api/hybrid-edge/commands", StringComparison.Ordinal));
            var descriptor = Describe(
                cloud.BusinessId, branchId, lease.NodeId, device.DeviceId, lease.LocalDeviceId, lease.User.UserScopeSha256,
                lease.User.RoleVersion, sourceEpoch, sourceDigest, appliedJournal, ChangedAt(device, issuedAt), issuedAt, bundles);
            Snapshots[descriptor.SnapshotId] = (device.DeviceToken, descriptor);
            app.Logger.LogInformation(
                "Prepared the branch reconciliation snapshot {SnapshotId} for the Bridge authority epoch {Epoch} on node {NodeId}.",
                descriptor.SnapshotId, sourceEpoch, lease.NodeId);
            return Results.Json(PreparedAnswer(descriptor), statusCode: 201);
        });

        app.MapPost(ReceiptPath, async (HttpRequest http) =>
        {
            if (BundleRoutes.FindLease(cloud, http) is not { } found)
            {
                return Results.Json(new { disposition = "reconciliation_snapshot_principal_invalid" }, statusCode: 401);
            }

            var (device, _) = found;
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            HybridEdgeBranchReconciliationReceiptV1 receipt;
            try
            {
                receipt = HybridEdgeBranchReconciliationReceiptV1.Parse(body.ToArray());
            }
            catch (InvalidDataException)
            {
                return Results.Json(new { disposition = "reconciliation_receipt_rejected" }, statusCode: 409);
            }

            using var admissionKey = ECDsa.Create();
            if (!AdmissionRoutes.Keys.TryGetValue(device.DeviceToken, out var registered)
                || !Snapshots.TryGetValue(receipt.CloudSnapshotId, out var prepared)
                || prepared.DeviceToken != device.DeviceToken
                || receipt.BridgeDeviceId != device.DeviceId
                || receipt.ProposedBridgeAuthorityEpoch != prepared.Descriptor.ProposedBridgeAuthorityEpoch
                || receipt.KeyGeneration != registered.KeyGeneration
                || !Verify(admissionKey, registered, receipt)
                || !receipt.IsCurrentAt(DateTimeOffset.UtcNow))
            {
                return Results.Json(new { disposition = "reconciliation_receipt_rejected" }, statusCode: 409);
            }

            app.Logger.LogInformation(
                "Accepted the branch reconciliation receipt {ReceiptId} of snapshot {SnapshotId} (proposed Bridge authority epoch {Epoch}).",
                receipt.ReceiptId, receipt.CloudSnapshotId, receipt.ProposedBridgeAuthorityEpoch);
            return Results.Json(new { disposition = "reconciliation_authority_activation_pending" }, statusCode: 202);
        });
    }

    /// <summary>
    /// The snapshot of a Bridge authority source: the cloud's authority one epoch past it, the next
    /// Bridge epoch proposed, current five minutes.
    /// </summary>
    internal static HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 Describe(
        int businessId, int? branchId, string nodeId, Guid bridgeDeviceId, string localDeviceId, string userScopeSha256,
        int roleVersion, long sourceEpoch, string sourceDigest, long appliedJournalHighWater, DateTimeOffset changedAt,
        DateTimeOffset issuedAt, IEnumerable<HybridEdgeBranchReconciliationBundleGenerationV1> bundles)
    {
        var snapshotId = Guid.NewGuid();
        var cloudDigest = Convert.ToHexStringLower(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{businessId}:{bridgeDeviceId:D}:{sourceEpoch + 1}:{sourceDigest}")));
        return new HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1(
            snapshotId, businessId, branchId, nodeId, bridgeDeviceId, localDeviceId, userScopeSha256, roleVersion,
            sourceEpoch, sourceDigest, sourceEpoch + 1, cloudDigest, changedAt, sourceEpoch + 2, appliedJournalHighWater, 0,
            "snapshot:" + snapshotId.ToString("D"), issuedAt, issuedAt.AddMinutes(5), bundles);
    }

    /// <summary>The prepare answer: the canonical descriptor with its digest and the facts it binds.</summary>
    internal static object PreparedAnswer(HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 descriptor)
    {
        var canonical = descriptor.GetCanonicalJsonUtf8();
        return new
        {
            canonicalDescriptorBase64 = Convert.ToBase64String(canonical),
            canonicalDescriptorSha256 = Convert.ToHexStringLower(SHA256.HashData(canonical)),
            cloudAuthorityEpoch = descriptor.CloudAuthorityEpoch,
            disposition = "reconciliation_snapshot_prepared",
            expiresAtUtc = descriptor.ExpiresAtUtc,
            proposedBridgeAuthorityEpoch = descriptor.ProposedBridgeAuthorityEpoch,
            snapshotId = descriptor.SnapshotId.ToString("D"),
        };
    }

    /// <summary>The cloud's authority changed when it last gave this device its writer grant.</summary>
    private static DateTimeOffset ChangedAt(CloudDevice device, DateTimeOffset issuedAt) =>
        device.WriterGrant is { } grant && grant.IssuedAtUtc <= issuedAt
            ? DateTimeOffset.FromUnixTimeSeconds(grant.IssuedAtUtc.ToUnixTimeSeconds())
            : issuedAt;

    private static bool Verify(ECDsa key, RegisteredAdmissionKey registered, HybridEdgeBranchReconciliationReceiptV1 receipt)
    {
        key.ImportSubjectPublicKeyInfo(registered.SubjectPublicKeyInfo, out _);
        return receipt.Verify(key);
    }

    /// <summary>One pinned generation for each bundle type the folder serves, for the lease's user.</summary>
    private static List<HybridEdgeBranchReconciliationBundleGenerationV1> PinnedBundles(
        CloudState cloud, CloudPrincipalLease lease, DateTimeOffset issuedAt)
    {
        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(cloud.SigningKey);
        return BundleRoutes.ServedBundleTypes(cloud).Take(32).Select(bundleType =>
        {
            var file = Path.Combine(cloud.BundleFolder!, bundleType + ".json");
            var payload = File.ReadAllBytes(file);
            // The bundle route's form of the snapshot version: the bundle type and a 32-hex generation of the payload file.
            var snapshotVersion = bundleType + "-" + Convert.ToHexStringLower(SHA256.HashData(payload))[..32];
            return new HybridEdgeBranchReconciliationBundleGenerationV1(
                bundleType,
                Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    $"{bundleType}:{snapshotVersion}:{lease.User.UserScopeSha256}"))),
                snapshotVersion, Convert.ToHexStringLower(SHA256.HashData(payload)), keyId,
                lease.User.UserScopeSha256, lease.User.RoleVersion,
                issuedAt, issuedAt + CloudSigning.BundleFreshFor, issuedAt + CloudSigning.BundleStaleAfter);
        }).ToList();
    }
}
