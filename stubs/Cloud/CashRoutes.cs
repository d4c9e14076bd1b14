// Stand-in for the DraviLin cloud backend's cash routes: the local cash ingest, which applies each
// uploaded cash command to the cloud's copy of the node's shifts and answers with that shift's
// state (the report of cash commands a Bridge gave up is kept by UploadRoutes.cs); and the
// conditional register-open permits, signed for the scope the permit request and its principal
// lease name; and the signed snapshot of a terminal's register with the shift held open there,
// which a cash lease comes with and the bundle route serves when asked.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class CashRoutes
{
    internal const string IngestPath = "/api/v1/hybrid-edge/local-current/cash";
    internal const string PermitsPath = "/api/bridge/hybrid-edge/full-offline-register-open-permits";

    /// <summary>
    /// The cloud's copy of every shift a Bridge uploaded, by shift id, at its version as the node
    /// counts it: 1 when opened, one more for each command applied to it since.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (HybridEdgeLocalCurrentCashShiftStateV1 State, long Version)> Shifts =
        new(StringComparer.Ordinal);
    private static long _lifecycleSnapshotVersion;

    /// <summary>The last register snapshot signed for each terminal's user, with the lease and shift it names.</summary>
    private static readonly ConcurrentDictionary<(string NodeId, string LocalDeviceId, Guid UserId), SignedLifecycleSnapshot> LastSnapshots =
        new();

    internal static void MapCashRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapPost(IngestPath, async (HttpRequest http) =>
        {
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is null)
            {
                return Results.Unauthorized();
            }

            var body = await JsonNode.ParseAsync(http.Body) as JsonObject;
            cloud.Keep(IngestPath, http.Headers[BridgeRoutes.DeviceTokenHeader], body);
            if (Ingest(body) is not { } answer)
            {
                return Results.BadRequest(new { reasonCode = "local_current_cash_body_invalid" });
            }

            app.Logger.LogInformation("Local cash {CommandType} {Disposition} ({Reason}).", body!["commandType"], answer.Disposition, answer.ReasonCode);
            return Results.Text(Encoding.UTF8.GetString(answer.ToJsonUtf8()), "application/json");
        });

        app.MapPost(PermitsPath, async (HttpRequest http) =>
        {
            var request = await JsonDocument.ParseAsync(http.Body);
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is not { } device ||
                cloud.FindPrincipalLease(device, http.Headers["X-RenbeVex-Edge-Principal-Lease"],
                    request.RootElement.GetProperty("sourceRequest").GetProperty("localDeviceId").GetString()) is not { } principal)
            {
                return Results.Json(new { reasonCode = "full_offline_register_open_authority_forbidden" }, statusCode: StatusCodes.Status403Forbidden);
            }

            app.Logger.LogInformation("Signed register-open permits for {LocalDeviceId}.", principal.LocalDeviceId);
            return Results.Ok(RegisterOpenPermitSigning.SignPermits(cloud.SigningKey, request.RootElement, principal.User.UserId, principal.User.RoleVersion,
                principal.BridgeTokenId, principal.LeaseId, cloud.BusinessId));
        });
    }

    /// <summary>
    /// The answer to one uploaded cash command, applied to the cloud's copy of its shift; null when
    /// the body names no payload or operation (the tests' loopback cloud answers through it too).
    /// </summary>
    internal static HybridEdgeLocalCurrentCashIngestResponseV1? Ingest(JsonObject? body)
    {
        if (body?["payload"] is not JsonObject payload || body["operationId"]?.GetValue<string>() is not { } operationId)
        {
            return null;
        }

        var (disposition, reason, shift) = Apply(
            body["commandType"]?.GetValue<string>(), payload, body["userId"]?.GetValue<string>(),
            body["occurredAtUtc"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.UtcNow);
        return new HybridEdgeLocalCurrentCashIngestResponseV1(
            1, operationId, body["idempotencyKey"]?.GetValue<string>() ?? operationId, disposition, reason,
            disposition == "rejected" ? null : Guid.NewGuid().ToString("D"), shift);
    }

    /// <summary>
    /// Holds one shift open on the cloud's side from the start, as one opened online at another
    /// till (`--open-shift on`), with 100 in its drawer.
    /// </summary>
    internal static void OpenShiftAtStart()
    {
        var shiftId = Guid.NewGuid().ToString("D");
        Shifts[shiftId] = (new HybridEdgeLocalCurrentCashShiftStateV1(shiftId, true, DateTimeOffset.UtcNow, null, 100m, 100m, null, null), 1);
    }

    /// <summary>
    /// The signed snapshot of the register a cash-shift lifecycle lease comes with: the register
    /// (the lease's Bridge, at the writer's fencing epoch), the lease's authority, and the shift
    /// the cloud holds open on it, if any, captured when the lease is issued, after the last one
    /// signed for the terminal's user. Each snapshot is newer than the last.
    /// </summary>
    internal static EdgeBundleEnvelopeV1 SignLifecycleSnapshot(
        ECDsa signingKey, int businessId, HybridEdgeOfflineCapabilityLeaseScopeV2 lease, long registerEpoch,
        PosCashShiftLifecycleStateV1? activeShift)
    {
        lock (LastSnapshots)
        {
            var capturedAt = lease.IssuedAtUtc;
            // The Bridge keeps one snapshot for the terminal's user and refuses another captured at the same instant.
            if (LastSnapshots.TryGetValue((lease.NodeId, lease.LocalDeviceId, lease.UserId), out var last) && last.CapturedAtUtc >= capturedAt)
            {
                capturedAt = last.CapturedAtUtc.AddMilliseconds(1);
            }

            var version = Interlocked.Increment(ref _lifecycleSnapshotVersion);
            var register = new PosCashShiftLifecycleRegisterV1(
                lease.CloudBridgeDeviceId.ToString("D"), "TRY", true, registerEpoch, lease.IssuedAtUtc, lease.ExpiresAtUtc);
            var payload = new PosCashShiftLifecycleSnapshotPayloadV1(
                new PosCashRegisterFenceScopeV2(businessId, null, lease.NodeId, lease.LocalDeviceId,
                    lease.CloudBridgeDeviceId.ToString("D"), lease.BridgeTokenId.ToString("D"), lease.UserId.ToString("D"),
                    lease.UserScopeSha256, lease.RoleVersion),
                Guid.NewGuid().ToString("D"), version, capturedAt, lease.ExpiresAtUtc, register,
                new PosCashShiftLifecycleAuthorityV1(new string('a', 64), lease.LeaseId.ToString("D"), lease.RequiredUserPermissions[0],
                    lease.Capability, lease.CommandType, lease.EngineVersion, false, lease.FencingEpoch, lease.FencingEpoch,
                    lease.IssuedAtUtc, lease.NotBeforeUtc, lease.ExpiresAtUtc),
                activeShift, false, false, 0m, ImmutableArray<PosCashShiftSecondApprovalCandidateV1>.Empty);
            var snapshot = EdgeBundleEnvelopeV1.CreateSigned(
                "pos-cash-shift-lifecycle-snapshot-v1", businessId, null, lease.UserScopeSha256, lease.RoleVersion,
                version.ToString(System.Globalization.CultureInfo.InvariantCulture),
                capturedAt, lease.ExpiresAtUtc, lease.ExpiresAtUtc, signingKey,
                JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            LastSnapshots[(lease.NodeId, lease.LocalDeviceId, lease.UserId)] =
                new SignedLifecycleSnapshot(lease, registerEpoch, activeShift, capturedAt, snapshot);
            return snapshot;
        }
    }

    /// <summary>
    /// The register snapshot a terminal asks for as its bundle: its Bridge's register at the
    /// writer's fencing epoch, with the shift the cloud holds open there (none when none is), under
    /// the authority of the last cash lease signed for the terminal's user, or of
    /// <paramref name="lifecycleAuthority"/> (a cash-shift lifecycle lease scope under the terminal's
    /// principal lease) when there is none, it fenced another epoch or it is past half its time. It
    /// is captured when that authority is issued, and after the last one signed for the terminal's
    /// user (which the Bridge keeps under one scope); the last snapshot is served again while the
    /// shift is unchanged.
    /// </summary>
    internal static EdgeBundleEnvelopeV1 ServeLifecycleSnapshot(
        ECDsa signingKey, int businessId, HybridEdgeOfflineCapabilityLeaseScopeV2 lifecycleAuthority, long registerEpoch)
    {
        var activeShift = FindOpenLifecycleShift(
            lifecycleAuthority.CloudBridgeDeviceId.ToString("D"), lifecycleAuthority.UserId.ToString("D"));
        lock (LastSnapshots)
        {
            if (!LastSnapshots.TryGetValue(
                    (lifecycleAuthority.NodeId, lifecycleAuthority.LocalDeviceId, lifecycleAuthority.UserId), out var last)
                || last.RegisterEpoch != registerEpoch
                || last.Lease.ExpiresAtUtc - DateTimeOffset.UtcNow < (last.Lease.ExpiresAtUtc - last.Lease.IssuedAtUtc) / 2)
            {
                return SignLifecycleSnapshot(signingKey, businessId, lifecycleAuthority, registerEpoch, activeShift);
            }

            return Equals(last.ActiveShift, activeShift)
                ? last.Snapshot
                : SignLifecycleSnapshot(signingKey, businessId, last.Lease, registerEpoch, activeShift);
        }
    }

    /// <summary>
    /// The shift the cloud holds open, at its version, as the register's lifecycle snapshot names it
    /// (opened by <paramref name="userId"/> unless the upload named who opened it); null when none is
    /// open.
    /// </summary>
    internal static PosCashShiftLifecycleStateV1? FindOpenLifecycleShift(string registerStableSyncId, string userId) =>
        Shifts.Values.Where(static held => held.State.IsOpen).OrderByDescending(static held => held.State.OpenedAtUtc)
            .Select(held => new PosCashShiftLifecycleStateV1(
                held.State.CashShiftSyncId, registerStableSyncId, held.Version, held.State.OpenedByUserId ?? userId, "TRY", true,
                held.State.OpeningAmount, held.State.ExpectedClosingAmount, 0m,
                DateTimeOffset.FromUnixTimeSeconds(held.State.OpenedAtUtc.ToUnixTimeSeconds()), null))
            .FirstOrDefault();

    /// <summary>
    /// The shift the cloud holds open, with the number the cloud gives it (drawn from its sync id),
    /// at its version; null when none is open.
    /// </summary>
    internal static (int CashShiftId, Guid CashShiftSyncId, long Version)? FindOpenShift() =>
        Shifts.Values.Where(static held => held.State.IsOpen).OrderByDescending(static held => held.State.OpenedAtUtc)
            .Select(static held => (Id: Guid.Parse(held.State.CashShiftSyncId), held.Version))
            .Select(static shift => ((BitConverter.ToInt32(shift.Id.ToByteArray()) & 0x3FFFFFFF) + 1, shift.Id, shift.Version))
            .Cast<(int, Guid, long)?>().FirstOrDefault();

    /// <summary>
    /// Applies one cash command to the cloud's copy of its shift: an open starts it, a movement
    /// that moves the drawer changes the expected amount, a close settles it; each applied command
    /// after the open advances the shift's version by one. A command on a shift the cloud does not
    /// hold, or on one it closed, is refused with the shift's state.
    /// </summary>
    private static (string Disposition, string Reason, HybridEdgeLocalCurrentCashShiftStateV1? Shift) Apply(
        string? commandType, JsonObject payload, string? userId, DateTimeOffset occurredAtUtc)
    {
        var shiftId = payload["cashShiftStableSyncId"]?.GetValue<string>() ?? string.Empty;
        Shifts.TryGetValue(shiftId, out var held);
        var shift = held.State;
        switch (commandType, payload["operation"]?.GetValue<string>())
        {
            case ("cash-shift.lifecycle", "Open"):
                if (shift is not null)
                {
                    return ("replayed", "local_current_cash_shift_opened", shift);
                }

                var opening = payload["openingAmount"]!.GetValue<decimal>();
                shift = new HybridEdgeLocalCurrentCashShiftStateV1(shiftId, true, occurredAtUtc, null, opening, opening, null, userId);
                Shifts[shiftId] = (shift, 1);
                return ("applied", "local_current_cash_shift_opened", shift);
            case ("cash-shift.lifecycle", "Close"):
                if (shift is not { IsOpen: true })
                {
                    return ("rejected", shift is null ? "local_current_cash_shift_unknown" : "local_current_cash_shift_already_closed", shift);
                }

                shift = shift with
                {
                    IsOpen = false,
                    ClosedAtUtc = occurredAtUtc,
                    ActualClosingAmount = payload["actualClosingAmount"]!.GetValue<decimal>(),
                    ClosedByUserId = userId,
                };
                Shifts[shiftId] = (shift, held.Version + 1);
                return ("applied", "local_current_cash_shift_closed", shift);
            case ("cash-movement.created", _):
                if (shift is not { IsOpen: true })
                {
                    return ("rejected", shift is null ? "local_current_cash_shift_unknown" : "local_current_cash_shift_closed", shift);
                }

                var amount = payload["amount"]!.GetValue<decimal>();
                if (payload["affectsCashDrawer"]?.GetValue<bool>() != false)
                {
                    var outgoing = payload["movementType"]?.GetValue<string>() is "CashOut" or "Expense";
                    shift = shift with { ExpectedClosingAmount = shift.ExpectedClosingAmount + (outgoing ? -amount : amount) };
                }

                Shifts[shiftId] = (shift, held.Version + 1);
                return ("applied", "local_current_cash_movement_applied", shift);
            default:
                return ("rejected", "local_current_cash_command_unsupported", shift);
        }
    }

    private sealed record SignedLifecycleSnapshot(
        HybridEdgeOfflineCapabilityLeaseScopeV2 Lease, long RegisterEpoch, PosCashShiftLifecycleStateV1? ActiveShift,
        DateTimeOffset CapturedAtUtc, EdgeBundleEnvelopeV1 Snapshot);
}
