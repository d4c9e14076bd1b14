/*
 * Builds a readiness snapshot for LAN operation of the hybrid edge bridge, and tracks single-use
 * request proofs. Evaluate reads the current time from the injected TimeProvider, normalizes the
 * admission list, looks up the admission for the requested operation and checks whether the
 * principal session matches the gateway leader. ResolveState then picks a state and reason from an
 * ordered chain of checks. HybridEdgeLanReadProofWindow decides whether a request may use the host
 * window and records proof ids under one lock, with global and per-session caps, until the proofs
 * expire.
 */
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

public sealed class HybridEdgeLanReadinessService
{
    /// <summary>
    /// Source of "now" for admission expiry and the leader-match check, so tests can supply a fixed
    /// clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public HybridEdgeLanReadinessService(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public HybridEdgeLanReadinessV1 Evaluate(HybridEdgeLanReadinessContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var now = _timeProvider.GetUtcNow();
        var admissions = NormalizeAdmissions(context.Admissions, now);
        // Matching is ordinal after trimming. A blank request and an unmatched request both give
        // null, so ResolveState re-checks RequestedOperation to tell the two apart.
        var requested = string.IsNullOrWhiteSpace(context.RequestedOperation)
            ? null
            : admissions.FirstOrDefault(admission => string.Equals(
                admission.Operation,
                context.RequestedOperation.Trim(),
                StringComparison.Ordinal));
        // False when either the session or the leader is missing. In that case MatchesLeader is
        // never called.
        var sessionMatchesLeader = context.PrincipalSession is not null
                                   && context.Gateway.Leader is not null
                                   && HybridEdgeManagedLanClientClockPolicyV1.MatchesLeader(
                                       context.PrincipalSession,
                                       context.Gateway.Leader,
                                       now);
        var (state, reason) = ResolveState(context, admissions, requested, sessionMatchesLeader);
        // LanReachable needs LAN access and a leader-matched session. Negative counts are clamped
        // to 0. The context's own quarantine reason, trimmed, wins over the gateway's, which is
        // passed through untrimmed.
        return new HybridEdgeLanReadinessV1(
            State: state,
            Reason: reason,
            ManagedGatewayState: context.Gateway.State,
            CloudReachable: context.Cloud.IsReachable,
            LanReachable: context.Gateway.LanAccessEnabled && sessionMatchesLeader,
            LeaderNodeId: context.Gateway.Leader?.NodeId,
            LeaderFencingEpoch: context.Gateway.Leader?.FencingEpoch,
            PendingCount: Math.Max(0, context.PendingCount),
            AckUncertainCount: Math.Max(0, context.AckUncertainCount),
            LastCloudSuccessUtc: context.Cloud.LastSuccessUtc,
            LastCloudSyncUtc: context.LastCloudSyncUtc,
            IsReconciling: context.IsReconciling,
            QuarantineReason: Normalize(context.QuarantineReason) ?? context.Gateway.QuarantineReason,
            VersionCompatible: context.VersionCompatible,
            Session: context.PrincipalSession is null
                ? null
                : new HybridEdgeLanSessionScopeV1(
                    context.PrincipalSession.UserId,
                    context.PrincipalSession.BusinessId,
                    context.PrincipalSession.RoleVersion,
                    context.PrincipalSession.ClientDeviceId,
                    context.PrincipalSession.NodeId,
                    context.PrincipalSession.FencingEpoch,
                    context.PrincipalSession.ExpiresAtUtc),
            Admissions: admissions);
    }

    /// <summary>
    /// The first matching rule wins, so the order of these checks decides precedence. For example,
    /// a quarantined runtime reports RepairRequired even when the cloud is reachable.
    /// </summary>
    private static (string State, string Reason) ResolveState(
        HybridEdgeLanReadinessContext context,
        IReadOnlyList<HybridEdgeOperationAdmissionV1> admissions,
        HybridEdgeOperationAdmissionV1? requestedAdmission,
        bool sessionMatchesLeader)
    {
        // A quarantine reason made only of whitespace is ignored here, matching Normalize in
        // Evaluate.
        if (!context.VersionCompatible
            || !string.IsNullOrWhiteSpace(context.QuarantineReason)
            || !string.IsNullOrWhiteSpace(context.Gateway.QuarantineReason))
            return ("RepairRequired", "local_runtime_repair_required");
        // An operational authority failure blocks the LAN before cloud reachability is considered.
        // The returned reason is trimmed.
        if (!string.IsNullOrWhiteSpace(context.OperationalAuthorityFailureReason))
            return ("LanUnavailable", context.OperationalAuthorityFailureReason.Trim());
        // With the cloud reachable, the LAN session and admissions are not consulted. For example,
        // PendingCount 0 and AckUncertainCount 3 give SyncPending.
        if (context.Cloud.IsReachable)
            return context.PendingCount <= 0 && context.AckUncertainCount <= 0
                ? ("Online", "cloud_authority_reachable")
                : ("SyncPending", "cloud_reachable_sync_pending");

        // If the session matches but LAN access is disabled, the gateway's own reason is reported.
        // Otherwise the session requirement is the reason.
        if (!context.Gateway.LanAccessEnabled || !sessionMatchesLeader)
            return ("LanUnavailable", sessionMatchesLeader
                ? context.Gateway.Reason
                : "verified_device_bound_lan_session_required");
        // An operation was requested but has no admission entry after normalization.
        if (!string.IsNullOrWhiteSpace(context.RequestedOperation) && requestedAdmission is null)
            return ("OperationRequiresInternet", "offline_operation_not_admitted");
        // The reason comes from the admission, so an expired admission reports
        // "admission_expired".
        if (requestedAdmission is { Allowed: false })
            return ("OperationRequiresInternet", requestedAdmission.Reason);
        // Any denied entry, including expired, invalid or duplicate placeholders, downgrades the
        // whole node to a subset. An empty admission list does the same.
        if (context.IsReconciling || admissions.Count == 0
            || admissions.Any(admission => !admission.Allowed))
            return ("RestrictedOffline", context.IsReconciling
                ? "reconciliation_in_progress"
                : "offline_capability_subset_only");
        // Reached only with the LAN usable and all admissions allowed. Unsynced or unacknowledged
        // work still blocks the fully operational state.
        if (context.PendingCount > 0 || context.AckUncertainCount > 0)
            return ("SyncPending", "durable_operations_waiting_for_cloud");
        return ("LanOperational", "trusted_lan_operations_available");
    }

    /// <summary>
    /// Returns a new array sorted by operation, with one entry per operation name. Invalid, expired
    /// and duplicated entries are turned into denied entries rather than dropped.
    /// </summary>
    private static IReadOnlyList<HybridEdgeOperationAdmissionV1> NormalizeAdmissions(
        IReadOnlyList<HybridEdgeOperationAdmissionV1>? admissions,
        DateTimeOffset nowUtc)
    {
        if (admissions is null || admissions.Count == 0)
            return Array.Empty<HybridEdgeOperationAdmissionV1>();
        return admissions
            .Select((admission, index) =>
            {
                // Null or blank entries become denied placeholders keyed by their position, so the
                // third entry becomes "invalid-admission-2" and placeholders never merge with each
                // other.
                if (admission is null || string.IsNullOrWhiteSpace(admission.Operation)
                    || string.IsNullOrWhiteSpace(admission.Reason))
                    return new HybridEdgeOperationAdmissionV1(
                        $"invalid-admission-{index}",
                        false,
                        "invalid_admission_contract",
                        null);
                // A with-expression copy, so the caller's admission records are not changed.
                var normalized = admission with
                {
                    Operation = admission.Operation.Trim(),
                    Reason = admission.Reason.Trim()
                };
                // An admission expires at its ValidUntilUtc instant, not after it. An entry with
                // no ValidUntilUtc never expires.
                return normalized.ValidUntilUtc is { } validUntil && validUntil <= nowUtc
                    ? normalized with { Allowed = false, Reason = "admission_expired" }
                    : normalized;
            })
            .GroupBy(admission => admission.Operation, StringComparer.Ordinal)
            .Select(group =>
            {
                // Grouping happens after trimming, so " pay" and "pay" collide. Two or more
                // entries for one operation always yield a denied conflict, even if every one of
                // them was allowed.
                var items = group.ToArray();
                return items.Length == 1
                    ? items[0]
                    : new HybridEdgeOperationAdmissionV1(
                        group.Key,
                        false,
                        "duplicate_admission_conflict",
                        null);
            })
            .OrderBy(admission => admission.Operation, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Maps null, empty and whitespace to null, and trims everything else.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Tracks request proofs that have been used, so each proof id is accepted once within its age
/// window. The static helpers decide which requests qualify for this window.
/// </summary>
internal sealed class HybridEdgeLanReadProofWindow
{
    /// <summary>
    /// Upper bound on live proofs across all sessions.
    /// </summary>
    internal const int MaximumProofs = 32768;
    /// <summary>
    /// Upper bound on live proofs for one session, so one session cannot fill the global window.
    /// </summary>
    internal const int MaximumProofsPerSession = 2048;
    /// <summary>
    /// Guards all three collections, which must change together.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Maps each live proof id to its session, and is used for the replay check.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _sessionsByProof = new();

    /// <summary>
    /// Live proof count per session. A session's entry is removed when its count reaches zero.
    /// </summary>
    private readonly Dictionary<Guid, int> _sessionCounts = new();

    /// <summary>
    /// Min-heap of proof ids by expiry time, so expired proofs can be purged from the front.
    /// </summary>
    private readonly PriorityQueue<Guid, DateTimeOffset> _expiry = new();
    internal static bool CanUseHostWindow(string method, string pathAndQuery, ReadOnlySpan<byte> body)
    {
        // Requests without a body qualify only on a read-only route.
        if (body.IsEmpty) return IsReadOnlyRoute(method, pathAndQuery);
        // Requests with a body must use this exact method and path. A query string makes the
        // request fail this check.
        if (method != "POST" || pathAndQuery != "/local-node/operations") return false;
        try
        {
            // A malformed body that throws InvalidDataException counts as not eligible. Other
            // exception types propagate to the caller.
            var envelope = HybridEdgeOperationalCommandEnvelope.Parse(body);
            // All three checks must hold: Bridge operational mode, Bridge as writer, and a command
            // type from this fixed list.
            return envelope.Authority.Mode == "BridgeOperational"
                   && envelope.Authority.Writer == "Bridge"
                   && envelope.CommandType is "order.created"
                       or "order.item-added"
                       or "payment.reversed"
                       or "payment.refunded"
                       or "customer.created"
                       or "customer.updated"
                       or "order.item-cancelled"
                       or "order.status-changed"
                       or "payment.cash-created"
                       or "cash-shift.lifecycle"
                       or "order.customer-bound"
                       or "order.item-quantity-updated"
                       or "order.item-options-replaced"
                       or "order.table-merge-requested"
                       or "order.menu-amended"
                       or "order.note-updated"
                       or "delivery.lifecycle"
                       or "order.item-complimentary"
                       or "payment.change-confirmed"
                       or "inventory.stock-mutation"
                       or "purchase-order.lifecycle"
                       or "order.item-note-updated"
                       or "order.discount-reversed"
                       or "order.campaign-reversed"
                       or "order.completed"
                       or "order.operations-finalized"
                       or "order.table-move-requested"
                       or "order.item-status-changed"
                       or "low-stock.acknowledgement"
                       or "customer.balance-adjusted"
                       or "order.items-moved"
                       or "order.items-fired"
                       or "order.guest-count-set"
                       or "cash-movement.created"
                       or "kitchen.item-workflow"
                       or "table.operational-state-changed"
                       or "inventory.order-stock-lifecycle"
                       or "order.discount-applied"
                       or "order.campaign-applied"
                       or "payment.manual-created"
                       or "purchase-document.post"
                       or "order.customer-rebound"
                       or "order.refunded"
                       or "catalog.product-sold-out-set"
                       or "customer.balance-transferred"
                       or "order.customer-account-transferred"
                       or "order.customer-account-transfer-reversed";
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    internal static bool IsReadOnlyRoute(string method, string pathAndQuery)
    {
        // Method comparison is case-sensitive, so "get" is rejected.
        if (method is not ("GET" or "HEAD")) return false;
        // Keeps everything before the first '?', so "/healthz?x=1" matches "/healthz".
        var path = pathAndQuery.Split('?', 2)[0];
        return path is "/healthz" or "/local-node/health" or "/local-node/readiness"
                   or "/local-node/events/stream"
                   or "/local-node/hybrid-edge/payments/cash-context"
                   or "/local-node/hybrid-edge/payments/manual-authority-context"
                   or "/local-node/operations/cash-movement/context"
                   or "/local-node/hybrid-edge/operational-authority/current"
                   or "/local-node/hybrid-edge/inventory/availability"
                   or "/local-node/hybrid-edge/operational-read"
                   || path.StartsWith("/local-node/hybrid-edge/operational-read/", StringComparison.Ordinal)
                   || path.StartsWith("/local-node/bundles/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Purges expired proofs, rejects replays, enforces capacity, then records the proof. A
    /// rejected proof leaves no trace.
    /// </summary>
    internal HybridEdgeLanProofConsumptionResult TryConsume(
        Guid sessionId,
        Guid proofId,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset nowUtc)
    {
        // Empty ids are reported as Replayed rather than through a separate result.
        if (sessionId == Guid.Empty || proofId == Guid.Empty)
            return HybridEdgeLanProofConsumptionResult.Replayed;
        // With a 30-second maximum age, a proof issued at T expires at T+30s. It is still accepted
        // at exactly T+30s, because the comparison is strict.
        var expiresAt = issuedAtUtc + HybridEdgeLanAuthorityLimitsV1.MaximumRequestProofAge;
        if (expiresAt < nowUtc)
            return HybridEdgeLanProofConsumptionResult.Replayed;
        lock (_gate)
        {
            // The purge pops in expiry order and stops at the first proof that has not expired.
            // Proofs expiring exactly at nowUtc stay, which matches the strict check above.
            while (_expiry.TryPeek(out var expiredProof, out var proofExpiry)
                   && proofExpiry < nowUtc)
            {
                _expiry.Dequeue();
                // The guarded remove keeps the counts consistent even if a proof id is missing
                // from the map.
                if (_sessionsByProof.Remove(expiredProof, out var expiredSession))
                {
                    var remaining = _sessionCounts[expiredSession] - 1;
                    if (remaining == 0) _sessionCounts.Remove(expiredSession);
                    else _sessionCounts[expiredSession] = remaining;
                }
            }

            // Checked after the purge, so an expired proof id could be accepted again. Such a
            // proof has also failed the age check above.
            if (_sessionsByProof.ContainsKey(proofId))
                return HybridEdgeLanProofConsumptionResult.Replayed;
            var sessionCount = _sessionCounts.GetValueOrDefault(sessionId);
            // Reaching either cap rejects the proof until older proofs expire.
            if (_sessionsByProof.Count >= MaximumProofs || sessionCount >= MaximumProofsPerSession)
                return HybridEdgeLanProofConsumptionResult.CapacityExceeded;
            _sessionsByProof.Add(proofId, sessionId);
            _sessionCounts[sessionId] = sessionCount + 1;
            _expiry.Enqueue(proofId, expiresAt);
            return HybridEdgeLanProofConsumptionResult.Consumed;
        }
    }
}

/// <summary>
/// Result of registering a LAN session. Invalid carries only a reason and no session.
/// </summary>
internal sealed record HybridEdgeLanSessionRegistrationResult(
    bool IsValid,
    string Reason,
    HybridEdgeLanSessionGrantPayloadV1? Session)
{
    internal static HybridEdgeLanSessionRegistrationResult Invalid(string reason)
        => new(false, reason, null);
}

/// <summary>
/// Result of authorizing a LAN request. Denied carries only a reason and no session.
/// </summary>
internal sealed record HybridEdgeLanRequestAuthorization(
    bool IsAuthorized,
    string Reason,
    HybridEdgeLanSessionGrantPayloadV1? Session)
{
    internal static HybridEdgeLanRequestAuthorization Denied(string reason)
        => new(false, reason, null);
}
