/*
 * Checks that a table operational-state request agrees with its bootstrap and floor snapshots, and
 * only then passes it to PosTableOperationalStateKernel.Evaluate. ExecuteWithContext first runs
 * the binding checks on the request and snapshots. It then looks up and checks the command
 * descriptor, builds a digest of the inputs and creates the execution context. Any failed check
 * returns a Rejected result built by Rejected, with a specific code, and the kernel is not called.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosTableOperationalStateRuntimeRequest(
    int BusinessId, string? BranchId, string NodeId, string DeviceId, string UserId,
    string UserScopeSha256, int RoleVersion, string BootstrapSnapshotVersion, string FloorSnapshotVersion,
    string OperationId, string IdempotencyKey, DateTimeOffset CreatedAtUtc,
    PosTableOperationalStateCommand Command);
public sealed record PosTableOperationalStateRuntimeResult(PosKernelExecutionContext Context, PosTableOperationalStateResult Result);
public static class PosTableOperationalStateRuntimeAdapter
{
    public const string RequiredPermission = "CanMoveTable";
    public static PosTableOperationalStateRuntimeResult ExecuteWithContext(PosTableOperationalStateRuntimeRequest request, PosBootstrapKernelSnapshot bootstrap, PosTableOperationalStateSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(bootstrap); ArgumentNullException.ThrowIfNull(floor);
        // All binding checks are folded into one condition. BranchId must be null. Both snapshot
        // versions must match their generation format. Business and role values must be positive
        // and equal to the bootstrap's, the scope hash must match ordinally, and both snapshot
        // hashes must be 64-character lowercase hex. Business owners skip the CanMoveTable
        // permission check.
        if (request.BranchId is not null || !Generation(request.BootstrapSnapshotVersion, "pos-bootstrap-v1-", "pos-bootstrap-v1:") || !Generation(request.FloorSnapshotVersion, "pos-floor-v3-", "pos-floor-v3:") || request.BusinessId <= 0 || request.RoleVersion <= 0 || bootstrap.BusinessId != request.BusinessId || bootstrap.RoleVersion != request.RoleVersion || !string.Equals(bootstrap.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal) || !IsSha(bootstrap.SnapshotHash) || !IsSha(floor.SnapshotHash) || (!bootstrap.IsBusinessOwner && !bootstrap.GrantedPermissions.Contains(RequiredPermission, StringComparer.Ordinal))) return Rejected(request, bootstrap, floor, "runtime-table-state-binding-invalid");
        HybridEdgePosCommandDescriptorV2 descriptor;
        // Only InvalidDataException from Require is turned into a rejection; any other exception
        // propagates to the caller.
        try { descriptor = HybridEdgePosCommandRegistryV2.Require("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"); }
        catch (System.IO.InvalidDataException) { return Rejected(request, bootstrap, floor, "runtime-table-state-descriptor-invalid"); }
        // The descriptor must target the table aggregate, demand the same permission this adapter
        // checks, and declare exactly one aggregate claim.
        if (descriptor.AggregateType != "table" || descriptor.RequiredPermission != RequiredPermission || descriptor.RequiredAggregateClaims.Length != 1) return Rejected(request, bootstrap, floor, "runtime-table-state-descriptor-invalid");
        // The digest covers the descriptor identity and both snapshot versions and hashes, so a
        // change to any of them produces a different digest. The command itself is not part of it.
        string callerInputDigest = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { descriptor.CommandType, descriptor.CommandContractVersion, descriptor.EngineVersion, Bootstrap = new { Version = request.BootstrapSnapshotVersion, bootstrap.SnapshotHash }, Floor = new { Version = request.FloorSnapshotVersion, floor.SnapshotHash } })).Sha256Hex;
        // Branch is passed as null, which matches the earlier check that BranchId is null.
        var context = new PosKernelExecutionContext(request.BusinessId, null, request.NodeId, request.DeviceId, request.UserId, "pos-table-operational-state-kernel-v1", "pos-table-operational-state-v1", callerInputDigest, request.OperationId, request.IdempotencyKey, request.CreatedAtUtc, bootstrap.Policy, request.UserScopeSha256, request.RoleVersion);
        return new(context, PosTableOperationalStateKernel.Evaluate(context, request.Command, floor));
    }
    /// <summary>
    /// The rejected context carries floor.SnapshotHash where the accepted path puts the caller
    /// input digest. The result holds the given code, an empty byte payload, empty audit intents
    /// and false flags.
    /// </summary>
    private static PosTableOperationalStateRuntimeResult Rejected(PosTableOperationalStateRuntimeRequest request, PosBootstrapKernelSnapshot bootstrap, PosTableOperationalStateSnapshot floor, string code) => new(new(request.BusinessId, request.BranchId, request.NodeId, request.DeviceId, request.UserId, "pos-table-operational-state-kernel-v1", "pos-table-operational-state-v1", floor.SnapshotHash, request.OperationId, request.IdempotencyKey, request.CreatedAtUtc, bootstrap.Policy, request.UserScopeSha256, request.RoleVersion), new(PosTableOperationalStateDisposition.Rejected, code, "Runtime binding is invalid.", null, null, null, ImmutableArray<byte>.Empty, null, 0, 0, null, null, false, false, null, ImmutableArray<PosTableOperationalStateAuditIntent>.Empty));
    private static bool Generation(string? value, string currentPrefix, string legacyPrefix) => ExactGeneration(value, currentPrefix) || LegacyGeneration(value, legacyPrefix);
    /// <summary>
    /// Accepts the prefix followed by exactly 32 lowercase hex characters; for example
    /// "pos-floor-v3-" plus 32 such characters passes. The Trim comparison rejects leading or
    /// trailing whitespace.
    /// </summary>
    private static bool ExactGeneration(string? value, string prefix) => value is not null && value.Length == prefix.Length + 32 && value.StartsWith(prefix, StringComparison.Ordinal) && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl) && value.AsSpan(prefix.Length).ToArray().All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
    /// <summary>
    /// Accepts 1 to 256 characters that start with the prefix and have at least one character after
    /// it. The text after the prefix is otherwise unchecked apart from whitespace padding and
    /// control characters; for example "pos-floor-v3:abc" passes.
    /// </summary>
    private static bool LegacyGeneration(string? value, string prefix) => value is { Length: > 0 and <= 256 } && value.Length > prefix.Length && value.StartsWith(prefix, StringComparison.Ordinal) && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so uppercase hex and null both fail.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
}
