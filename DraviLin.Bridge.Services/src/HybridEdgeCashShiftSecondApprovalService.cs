/*
 * Issues and looks up short-lived second-approver proofs for closing a cash shift. AuthorizeAsync
 * checks the request's shape, verifies the approver's password through the offline authentication
 * service against the cashier's device lease, and stores a proof keyed by operation id. That proof
 * expires after two minutes or when the credential does, whichever comes first.
 * FindForCommandAsync later returns the proof only when the POS command and payload match every
 * bound field. Both methods share one in-memory dictionary under a single lock, prune expired
 * entries on each call, and take the time from GetTrustedUtcNowAsync; a proof must be authorized
 * before it can be found.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Host-private evidence contract authorizing one closed cash shift by an ActorKey-bound second approver.
/// </summary>
internal sealed record HybridEdgeCashShiftSecondApprovalRequestV1(
    string OperationId,
    string CashShiftStableSyncId,
    long ExpectedCashShiftVersion,
    decimal ActualClosingAmount,
    string SecondApproverUserId,
    string SecondApproverPassword)
{
    /// <summary>
    /// Replaces the record's generated ToString so logging a request prints the password as
    /// [REDACTED], while every other field prints as-is.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCashShiftSecondApprovalRequestV1)} {{ " +
        $"OperationId = {OperationId}, CashShiftStableSyncId = {CashShiftStableSyncId}, " +
        $"ExpectedCashShiftVersion = {ExpectedCashShiftVersion}, ActualClosingAmount = {ActualClosingAmount}, " +
        $"SecondApproverUserId = {SecondApproverUserId}, SecondApproverPassword = [REDACTED] }}";
}

/// <summary>
/// Host-private neutral authorization result. It never contains the supplied password.
/// </summary>
internal sealed record HybridEdgeCashShiftSecondApprovalResponseV1(bool Approved, string Reason);

/// <summary>
/// Short-lived in-memory evidence bound to the cashier ActorKey, approver, operation, cash shift and amount.
/// </summary>
internal sealed record HybridEdgeCashShiftSecondApprovalProofV1(
    string OperationId,
    int BusinessId,
    string NodeId,
    string DeviceId,
    string ActorUserId,
    int ActorRoleVersion,
    string CashShiftStableSyncId,
    long ExpectedCashShiftVersion,
    decimal ActualClosingAmount,
    string ApproverUserId,
    int ApproverRoleVersion,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Cash agreement cannot rely on device actor services. This narrow component reuses the hardened offline
/// credential verifier and keeps proofs as ephemeral process state rather than adding a second SQLite store.
/// </summary>
internal sealed class HybridEdgeCashShiftSecondApprovalService
{
    /// <summary>
    /// Caps distinct stored operation ids; once reached, new ids are refused but an existing id can
    /// still be re-authorized.
    /// </summary>
    private const int MaximumProofCount = 128;
    /// <summary>
    /// Upper bound on a proof's life; the credential's own ValidUntilUtc can shorten it further.
    /// </summary>
    private static readonly TimeSpan ProofLifetime = TimeSpan.FromMinutes(2);

    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgeOfflineUserAuthenticationService _offlineAuthentication;
    /// <summary>
    /// Guards every read and write of _proofs, since both public methods can run concurrently and
    /// Dictionary is not thread-safe.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by OperationId with ordinal comparison; validation only admits lowercase canonical
    /// GUIDs, so one operation cannot occupy two keys through casing.
    /// </summary>
    private readonly Dictionary<string, HybridEdgeCashShiftSecondApprovalProofV1> _proofs =
        new(StringComparer.Ordinal);

    public HybridEdgeCashShiftSecondApprovalService(
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgeOfflineUserAuthenticationService offlineAuthentication)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _offlineAuthentication = offlineAuthentication ??
            throw new ArgumentNullException(nameof(offlineAuthentication));
    }

    internal async Task<HybridEdgeCashShiftSecondApprovalResponseV1> AuthorizeAsync(
        HybridEdgeCashShiftSecondApprovalRequestV1 request,
        LocalNodeDeviceLeaseValidationResult actorLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Malformed requests are rejected before the password is ever passed to the verifier.
        if (!IsValidRequest(request))
            return Denied("cash_shift_second_approval_request_invalid");

        var credential = await _offlineAuthentication.VerifySecondApproverAsync(
            request.SecondApproverUserId,
            request.SecondApproverPassword,
            actorLease,
            cancellationToken).ConfigureAwait(false);
        // A missing credential and a credential for a different approver give the same reason, so
        // the response does not reveal which check failed.
        if (credential is null || !string.Equals(
            credential.ApproverUserId,
            request.SecondApproverUserId,
            StringComparison.Ordinal))
        {
            return Denied("cash_shift_second_approval_credentials_unavailable");
        }

        var currentTime = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // The cashier's identity comes from the verified credential's ActorKey, not from the
        // request, so the proof is bound to the lease holder.
        var proof = new HybridEdgeCashShiftSecondApprovalProofV1(
            request.OperationId,
            credential.ActorKey.BusinessId,
            credential.ActorKey.NodeId,
            credential.ActorKey.DeviceId,
            credential.ActorKey.UserId,
            credential.ActorRoleVersion,
            request.CashShiftStableSyncId,
            request.ExpectedCashShiftVersion,
            request.ActualClosingAmount,
            credential.ApproverUserId,
            credential.ApproverRoleVersion,
            Minimum(currentTime.Add(ProofLifetime), credential.ValidUntilUtc));
        // For example, if the credential's ValidUntilUtc is already in the past, Minimum selects
        // it, the expiry is not after now, and the request is denied rather than stored.
        if (proof.ExpiresAtUtc <= currentTime)
            return Denied("cash_shift_second_approval_credentials_unavailable");

        lock (_gate)
        {
            // Pruning first stops stale proofs from counting toward the cap.
            RemoveExpired(currentTime);
            // With 128 live proofs a new operation id is denied, while a repeat of a stored id
            // still passes and replaces its proof.
            if (!_proofs.ContainsKey(proof.OperationId) && _proofs.Count >= MaximumProofCount)
                return Denied("cash_shift_second_approval_unavailable");
            _proofs[proof.OperationId] = proof;
        }

        return new HybridEdgeCashShiftSecondApprovalResponseV1(
            true,
            "cash_shift_second_approval_authorized");
    }

    internal async ValueTask<HybridEdgeCashShiftSecondApprovalProofV1?> FindForCommandAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosCashShiftLifecyclePayloadV1 payload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(payload);
        // A payload without a second approver never needs a proof, so this returns before reading
        // the clock.
        if (payload.SecondApproverUserId is null)
            return null;

        var currentTime = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            RemoveExpired(currentTime);
            // The proof is not removed on a match and can be found again until it expires. Decimal
            // equality compares values, so 10.5 matches 10.50.
            return _proofs.TryGetValue(command.OperationId, out var proof) &&
                proof.ExpiresAtUtc > currentTime &&
                proof.BusinessId == command.BusinessId &&
                string.Equals(proof.NodeId, command.NodeId, StringComparison.Ordinal) &&
                string.Equals(proof.DeviceId, command.DeviceId, StringComparison.Ordinal) &&
                string.Equals(proof.ActorUserId, command.UserId, StringComparison.Ordinal) &&
                proof.ActorRoleVersion == command.RoleVersion &&
                string.Equals(proof.CashShiftStableSyncId, payload.CashShiftStableSyncId, StringComparison.Ordinal) &&
                proof.ExpectedCashShiftVersion == payload.ExpectedCashShiftVersion &&
                proof.ActualClosingAmount == payload.ActualClosingAmount &&
                string.Equals(
                    proof.ApproverUserId,
                    payload.SecondApproverUserId,
                    StringComparison.Ordinal)
                    ? proof
                    : null;
        }
    }

    private static HybridEdgeCashShiftSecondApprovalResponseV1 Denied(string reason) =>
        new(false, reason);

    /// <summary>
    /// The version must lie in 1..long.MaxValue-1. The scale (bits 16–23 of the flags word) is
    /// capped at 2, so 12.30 passes but 12.345 fails.
    /// </summary>
    private static bool IsValidRequest(HybridEdgeCashShiftSecondApprovalRequestV1 request) =>
        IsCanonicalGuid(request.OperationId) &&
        IsCanonicalGuid(request.CashShiftStableSyncId) &&
        IsCanonicalGuid(request.SecondApproverUserId) &&
        request.ExpectedCashShiftVersion is > 0 and < long.MaxValue &&
        request.ActualClosingAmount >= 0m &&
        request.ActualClosingAmount <= 9999999.99m &&
        (decimal.GetBits(request.ActualClosingAmount)[3] >> 16 & 127) <= 2;

    private void RemoveExpired(DateTimeOffset nowUtc)
    {
        // Keys are copied to an array first because removing from a Dictionary while enumerating
        // it throws.
        foreach (var key in _proofs.Where(pair => pair.Value.ExpiresAtUtc <= nowUtc).Select(pair => pair.Key).ToArray())
            _proofs.Remove(key);
    }

    /// <summary>
    /// The parsed value must format back to the exact input, so uppercase hex is rejected even
    /// though it parses.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// On a tie the left value is returned; both are equal, so the result is the same.
    /// </summary>
    private static DateTimeOffset Minimum(DateTimeOffset left, DateTimeOffset right) =>
        left <= right ? left : right;
}
