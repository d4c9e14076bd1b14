/*
 * Checks a customer-create request against the authenticated bootstrap snapshot, then passes it to
 * the customer-create kernel. Execute rejects the request if it names a branch, has a non-positive
 * business or role version, has a malformed snapshot generation or scope hash, or disagrees with
 * the bootstrap on business, role or scope. Otherwise it works out the create permission from
 * owner status or granted permissions. It then overwrites the customer snapshot's management flag
 * and authority with bootstrap-derived values. Finally it builds an execution context whose digest
 * binds both snapshot generations and their hashes.
 */
using System;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using System.Linq;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter.Customers;

/// <summary>
/// Live runtime evidence bound to one customer-create invocation. Scope, role, generations
/// and actor identity are supplied by the authenticated bootstrap/read session rather than
/// by DTO-owned trust fields.
/// </summary>
public sealed record PosCustomerCreateRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string CustomerSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosCustomerCreateCommand Command);

public static class PosCustomerCreateRuntimeAdapter
{
    public const string RequiredPermission = "CanViewCustomerAccounts";
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// The hex part after a wire prefix must be exactly this long, so "pos-bootstrap-v1-" (17
    /// characters) plus 32 gives a 49-character generation.
    /// </summary>
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapBundlePrefix = "pos-bootstrap-v1-";
    private const string CustomerBundlePrefix = "pos-customer-read-v1-";
    /// <summary>
    /// A legacy prefix accepts any non-empty suffix, with no check on the hash format.
    /// </summary>
    private const string LegacyBootstrapPrefix = "bootstrap-v1:";
    private const string LegacyCustomerPrefix = "operational-read-v1:";

    public static PosCustomerCreateResult Execute(
        PosCustomerCreateRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosCustomerCreateSnapshot customers)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(customers);
        // Every failed binding returns the same code, so the result does not say which check
        // failed. Any request that carries a branch is rejected here.
        if (request.BranchId is not null || !AcceptedGeneration(
                    request.BootstrapSnapshotVersion, BootstrapBundlePrefix,
                    LegacyBootstrapPrefix
                ) || !AcceptedGeneration(
                    request.CustomerSnapshotVersion, CustomerBundlePrefix,
                    LegacyCustomerPrefix
                ) || request.BusinessId <= 0
            || request.RoleVersion <= 0 || !IsSha(request.UserScopeSha256)
            || bootstrap.BusinessId != request.BusinessId
            || bootstrap.RoleVersion != request.RoleVersion
            || !string.Equals(bootstrap.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal)
        )
            return Rejected("runtime-snapshot-scope-mismatch");
        // A business owner skips the grant lookup. For anyone else, grant names are compared
        // ordinally, so case must match exactly.
        var hasPermission = bootstrap.IsBusinessOwner || HybridEdgeCommandUserGrantsV1.AllowsRequired(
            "customer.created",
            RequiredPermission,
            permission => bootstrap.GrantedPermissions.Contains(
                permission, StringComparer.Ordinal
            )
        );
        var authority = new PosCustomerCreateAuthoritySnapshot(hasPermission);
        // The with-copy replaces the snapshot's own management flag and authority, so whatever the
        // customer snapshot carried for these fields is ignored.
        var effectiveCustomers = customers with
        {
            CustomerManagementEnabled = bootstrap.CustomerManagementEnabled,
            Authority = authority
        };
        // The context digest is built from JSON holding both generations and snapshot hashes, so a
        // change to either snapshot changes it. BranchId is passed as null, which matches the
        // earlier rejection of branch-bound requests.
        return PosCustomerCreateKernel.Evaluate(
            new PosKernelExecutionContext(
                request.BusinessId,
                BranchId: null,
                request.NodeId,
                request.DeviceId,
                request.UserId,
                "pos-customer-create-kernel-v1",
                "pos-customer-create-v1",
                DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
                {
                    kernel = "pos-customer-create-v1",
                    bootstrap = new
                    {
                        generation = request.BootstrapSnapshotVersion,
                        digest = bootstrap.SnapshotHash
                    },
                    customers = new
                    {
                        generation = request.CustomerSnapshotVersion,
                        digest = customers.SnapshotHash
                    }
                })).Sha256Hex,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc,
                bootstrap.Policy,
                request.UserScopeSha256,
                request.RoleVersion),
            request.Command,
            effectiveCustomers);
    }

    private static bool AcceptedGeneration(
        string? value,
        string wirePrefix,
        string legacyPrefix)
    {
        // Null, empty, longer than 256 characters, padded with whitespace, or containing any
        // control character fails before prefix matching.
        if (value is null || value.Length is <= 0 or > MaximumSnapshotVersionLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
            return false;
        return HasWireGeneration(value, wirePrefix) || HasLegacyGeneration(value, legacyPrefix);
    }

    private static bool HasWireGeneration(string value, string prefix)
    {
        // Checking the length first makes the span after the prefix exactly the hash part. For
        // example, "pos-customer-read-v1-" (21 characters) requires 53 characters in total.
        if (value.Length != prefix.Length + SnapshotGenerationHashLength
            || !value.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        var hash = value.AsSpan(prefix.Length);
        // Uppercase hex digits fail, so the hash must be lowercase only.
        for (var index = 0; index < hash.Length; index++) if (!IsLowercaseHex(hash[index])) return false;
        return true;
    }

    /// <summary>
    /// "bootstrap-v1:" alone fails because the suffix must be non-empty, while "bootstrap-v1:x"
    /// passes.
    /// </summary>
    private static bool HasLegacyGeneration(string value, string prefix) =>
        value.StartsWith(prefix, StringComparison.Ordinal) && value.Length > prefix.Length;

    private static bool IsLowercaseHex(char character) =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f';

    /// <summary>
    /// Requires exactly 64 lowercase hex characters. Null, uppercase or any other length fails.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 }
        && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f'
        );

    /// <summary>
    /// Every rejection has the same fixed message, null details, zero counts and no side effects;
    /// only the code differs.
    /// </summary>
    private static PosCustomerCreateResult Rejected(string code) => new(
        PosCustomerCreateDisposition.Rejected, code,
        "Customer runtime binding is invalid.", null, null, null,
        0, 0, null, System.Collections.Immutable.ImmutableArray<PosSideEffectIntent>.Empty);
}
