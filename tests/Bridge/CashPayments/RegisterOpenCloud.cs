using System.Collections.Immutable;
using System.Net;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The cloud's side of a full-offline register open: the cash-shift lifecycle lease comes with
/// the signed snapshot of the register, captured when the lease is issued (with the shift the
/// caller names open on it, or none), and the conditional register-open permits
/// are signed, as the cloud stand-in signs them, for the scope the permit request names.
/// </summary>
internal static class RegisterOpenCloud
{
    internal const string PermitsPath = "/api/bridge/hybrid-edge/full-offline-register-open-permits";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static long _snapshotVersion;

    internal static (HttpStatusCode Status, object? Body)? Answer(
        PairedLocalNode node, LoopbackCloudRequest request, PosCashShiftLifecycleStateV1? activeShift = null)
    {
        if (request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath &&
            request.Body.GetProperty("commandType").GetString() == "cash-shift.lifecycle")
        {
            var lease = JsonSerializer.Deserialize<HybridEdgeOfflineCapabilityLeaseResponseV2>(
                JsonSerializer.SerializeToElement(node.IssueCapabilityLease(request), Web), Web)!;
            return (HttpStatusCode.OK, new
            {
                contractVersion = 2,
                lease,
                cashShiftLifecycleSnapshot = Snapshot(node, lease.Scope, activeShift),
            });
        }

        return request.Path == PermitsPath ? (HttpStatusCode.OK, Permits(node, request.Body)) : null;
    }

    private static EdgeBundleEnvelopeV1 Snapshot(
        PairedLocalNode node, HybridEdgeOfflineCapabilityLeaseScopeV2 lease, PosCashShiftLifecycleStateV1? activeShift)
    {
        // Each lease brings a newer snapshot of the register.
        var version = Interlocked.Increment(ref _snapshotVersion);
        var register = new PosCashShiftLifecycleRegisterV1(
            PairedLocalNode.CloudDeviceId.ToString("D"), "TRY", true, PairedLocalNode.WriterFencingEpoch,
            lease.IssuedAtUtc, lease.ExpiresAtUtc);
        var payload = new PosCashShiftLifecycleSnapshotPayloadV1(
            new PosCashRegisterFenceScopeV2(PairedLocalNode.BusinessId, null, lease.NodeId, lease.LocalDeviceId,
                lease.CloudBridgeDeviceId.ToString("D"), lease.BridgeTokenId.ToString("D"), lease.UserId.ToString("D"),
                lease.UserScopeSha256, lease.RoleVersion),
            Guid.NewGuid().ToString("D"), version, lease.IssuedAtUtc, lease.ExpiresAtUtc, register,
            new PosCashShiftLifecycleAuthorityV1(new string('a', 64), lease.LeaseId.ToString("D"), lease.RequiredUserPermissions[0],
                lease.Capability, lease.CommandType, lease.EngineVersion, false, lease.FencingEpoch, lease.FencingEpoch,
                lease.IssuedAtUtc, lease.NotBeforeUtc, lease.ExpiresAtUtc),
            activeShift, false, false, 0m, ImmutableArray<PosCashShiftSecondApprovalCandidateV1>.Empty);
        return EdgeBundleEnvelopeV1.CreateSigned(
            "pos-cash-shift-lifecycle-snapshot-v1", PairedLocalNode.BusinessId, null, lease.UserScopeSha256, lease.RoleVersion,
            version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            lease.IssuedAtUtc, lease.ExpiresAtUtc, lease.ExpiresAtUtc, node.Host.TrustKey,
            JsonSerializer.SerializeToUtf8Bytes(payload, Web));
    }

    private static object Permits(PairedLocalNode node, JsonElement body)
    {
        var token = body.GetProperty("sourceRequest").GetProperty("principalLeaseToken").GetString()!;
        var claims = JsonDocument.Parse(Base64UrlDecode(token.Split('.')[1])).RootElement;
        return RegisterOpenPermitSigning.SignPermits(
            node.Host.TrustKey, body, Guid.Parse(claims.GetProperty("sub").GetString()!), PairedLocalNode.RoleVersion,
            Guid.Parse(claims.GetProperty("bridge_token_id").GetString()!), Guid.Parse(claims.GetProperty("jti").GetString()!),
            PairedLocalNode.BusinessId);
    }

    internal static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
