/*
 * Runs an order-item cancellation under a fixed cloud node and device identity instead of a branch
 * device. Execute first checks the request boundary and returns a rejected result with zero
 * amounts and empty intent lists when any check fails. Otherwise it hashes the business id, role
 * version, current snapshot hash and policy into a policy hash. It then builds a kernel execution
 * context with no branch and passes the command and snapshot to the cancel kernel, whose result is
 * returned unchanged. No state is kept between calls.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderItemCancelCloudRuntimeAdapter
{
    private const string CloudNodeId = "cloud-authoritative";
    private const string CloudDeviceId = "cloud-api";

    public static PosOrderItemCancelResult Execute(PosOrderItemCancelCloudRuntimeRequest request, PosOrderItemCancelSnapshot currentSnapshot)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentSnapshot);
        // A cloud request must carry no branch. The key must be 1–256 characters, with no
        // surrounding whitespace and no control characters, so " key" fails the trim comparison.
        // The timestamp must have zero offset.
        if (request.BranchId is not null || request.BusinessId <= 0 || request.RoleVersion <= 0
            || request.Policy is null || request.Command is null
            || !TryCanonicalGuid(request.UserId) || !TryCanonicalGuid(request.OperationId)
            || string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length > 256 || !string.Equals(request.IdempotencyKey, request.IdempotencyKey.Trim(), StringComparison.Ordinal) || request.IdempotencyKey.Any(char.IsControl)
            || request.CreatedAtUtc == default || request.CreatedAtUtc.Offset != TimeSpan.Zero) return RejectBoundary();
        // The schema string is part of the hashed payload, so changing it, or any of the other
        // hashed values, yields a different policy hash.
        var policyHash = DraviLin.Determinism.DeterministicPayloadV1.Create(JsonSerializer.Serialize(
            new { schema = "pos-order-item-cancel-cloud-v1", request.BusinessId, request.RoleVersion, currentSnapshot.SnapshotHash, request.Policy }))
            .Sha256Hex;
        var context = new PosKernelExecutionContext(
            request.BusinessId, null, CloudNodeId, CloudDeviceId, request.UserId,
            "pos-kernel-v7", "pos-order-item-cancel-v1", policyHash,
            request.OperationId, request.IdempotencyKey, request.CreatedAtUtc, request.Policy, null, request.RoleVersion);
        return PosOrderItemCancelKernel.Evaluate(context, request.Command, currentSnapshot);
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated form and rejects Guid.Empty. An uppercase GUID parses
    /// but fails the ordinal comparison with ToString("D").
    /// </summary>
    private static bool TryCanonicalGuid(string? value)
        => value is not null && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Every boundary failure yields this same code and message, giving no hint of which check
    /// failed.
    /// </summary>
    private static PosOrderItemCancelResult RejectBoundary()
        => new(
            PosOrderItemCancelDisposition.Rejected,
            "cloud-authority-boundary-invalid",
            "The cloud-authoritative cancellation boundary is invalid.",
            null,
            null,
            null,
            null,
            0,
            0,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            null,
            ImmutableArray<PosOrderItemCancelledLineResult>.Empty,
            ImmutableArray<PosInventoryRestoreIntent>.Empty,
            ImmutableArray<PosOrderItemCancellationAuditIntent>.Empty,
            ImmutableArray<PosKitchenCancellationIntent>.Empty,
            ImmutableArray<PosTableReleaseIntent>.Empty,
            null);
}

public sealed record PosOrderItemCancelCloudRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string UserId,
    int RoleVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosKernelBusinessPolicy Policy,
    PosOrderItemCancelCommand Command);
