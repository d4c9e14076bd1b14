using System.Net;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The cloud's side of a full-offline register open, signed as the cloud stand-in signs it: the
/// cash-shift lifecycle lease comes with the signed snapshot of the register (with the shift the
/// caller names open on it, or none), and the conditional register-open permits are signed for
/// the scope the permit request names.
/// </summary>
internal static class RegisterOpenCloud
{
    internal const string PermitsPath = "/api/bridge/hybrid-edge/full-offline-register-open-permits";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal static (HttpStatusCode Status, object? Body)? Answer(
        PairedLocalNode node, LoopbackCloudRequest request, PosCashShiftLifecycleStateV1? activeShift = null)
    {
        if (request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath &&
            request.Body.GetProperty("commandType").GetString() == "cash-shift.lifecycle")
        {
            return LeaseWithSnapshot(node, request, _ => activeShift);
        }

        return request.Path == PermitsPath ? (HttpStatusCode.OK, Permits(node, request.Body)) : null;
    }

    /// <summary>
    /// The lease the request asks for, with the signed snapshot of its register and the shift
    /// <paramref name="activeShift"/> finds open for the lease's scope.
    /// </summary>
    internal static (HttpStatusCode Status, object? Body) LeaseWithSnapshot(
        PairedLocalNode node, LoopbackCloudRequest request,
        Func<HybridEdgeOfflineCapabilityLeaseScopeV2, PosCashShiftLifecycleStateV1?> activeShift)
    {
        var lease = JsonSerializer.Deserialize<HybridEdgeOfflineCapabilityLeaseResponseV2>(
            JsonSerializer.SerializeToElement(node.IssueCapabilityLease(request), Web), Web)!;
        return (HttpStatusCode.OK, new
        {
            contractVersion = 2,
            lease,
            cashShiftLifecycleSnapshot = CashRoutes.SignLifecycleSnapshot(
                node.Host.TrustKey, PairedLocalNode.BusinessId, lease.Scope, PairedLocalNode.WriterFencingEpoch, activeShift(lease.Scope)),
        });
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
