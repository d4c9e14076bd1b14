/*
 * Checks that a cloud runtime request for a customer balance adjustment matches the bootstrap and
 * customer snapshots, then hands it to the balance adjustment kernel. Execute rejects the request
 * if it names a branch, has malformed snapshot version strings, has non-positive ids or a bad
 * scope hash, or disagrees with the bootstrap scope. Otherwise it rebuilds the customer snapshot's
 * enablement and authority from bootstrap data. It hashes both snapshot identities into a
 * conformance value and evaluates the command. The private predicates only validate version and
 * hash string formats.
 */
using System.Collections.Immutable;
using DraviLin.Determinism;
using DraviLin.PosKernel.Customers;

namespace DraviLin.PosKernel.EdgeAdapter.Customers;

/// <summary>Cloud-only runtime request.</summary>
public sealed record PosCustomerBalanceAdjustmentRuntimeRequest(
    int BusinessId,
    string BranchId,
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
    PosCustomerBalanceAdjustmentCommand Command);

public static class PosCustomerBalanceAdjustmentRuntimeAdapter
{
    public const string RequiredPermission = "CanViewCustomerAccounts";
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Wire-format versions must end in exactly this many lowercase hex characters after their
    /// prefix.
    /// </summary>
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapBundlePrefix = "pos-bootstrap-v1-";
    private const string CustomerBundlePrefix = "pos-customer-read-v1-";
    private const string LegacyBootstrapPrefix = "bootstrap-v1:";
    private const string LegacyCustomerPrefix = "operational-read-v1:";

    /// <summary>
    /// All scope checks run before the kernel is called, so a mismatched request never reaches
    /// evaluation and gets one shared rejection code.
    /// </summary>
    public static PosCustomerBalanceAdjustmentResult Execute(PosCustomerBalanceAdjustmentRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap, PosCustomerBalanceAdjustmentSnapshot customer)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(customer);
        // Reject branch-scoped requests, malformed snapshot versions and snapshots from another scope.
        if (request.BranchId is not null || !AcceptedGeneration(request.BootstrapSnapshotVersion, BootstrapBundlePrefix,
                LegacyBootstrapPrefix) || !AcceptedGeneration(request.CustomerSnapshotVersion,
                CustomerBundlePrefix, LegacyCustomerPrefix) || request.BusinessId <= 0 ||
            request.RoleVersion <= 0 || !IsSha(request.UserScopeSha256) ||
            bootstrap.BusinessId != request.BusinessId || bootstrap.RoleVersion != request.RoleVersion ||
            !string.Equals(bootstrap.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal))
                return Rejected("runtime-snapshot-scope-mismatch");

        // The owner remains authoritative even if cached booleans were corrupted.
        var authoritative = customer with
        {
            CustomerManagementEnabled = bootstrap.CustomerManagementEnabled,
            Authority = new PosCustomerBalanceAdjustmentAuthoritySnapshot(bootstrap.IsBusinessOwner ||
                bootstrap.GrantedPermissions.Contains(RequiredPermission, StringComparer.Ordinal))
        };
        // The conformance hash covers the exact JSON shape, so renaming or reordering these
        // properties changes the value passed to the kernel.
        var conformance = DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
        {
            bundle = "pos-customer-balance-adjustment-v1",
            bootstrap = new { version = request.BootstrapSnapshotVersion, snapshotHash = bootstrap.SnapshotHash },
            customer = new { version = request.CustomerSnapshotVersion, snapshotHash = customer.SnapshotHash }
        })).Sha256Hex;
        // The branch argument is null, which is consistent with the earlier rejection of any
        // request that carries a BranchId.
        return PosCustomerBalanceAdjustmentKernel.Evaluate(new PosKernelExecutionContext(request.BusinessId, null,
            request.NodeId, request.DeviceId, request.UserId, "pos-customer-balance-adjustment-kernel-v1",
            "pos-customer-balance-adjustment-v1", conformance, request.OperationId, request.IdempotencyKey,
            request.CreatedAtUtc, bootstrap.Policy, request.UserScopeSha256, request.RoleVersion), request.Command, authoritative);
    }

    /// <summary>
    /// A value with leading or trailing whitespace fails because Trim returns a different string,
    /// so " pos-bootstrap-v1-…" is rejected before any prefix test.
    /// </summary>
    private static bool AcceptedGeneration(string? value, string wirePrefix, string legacyPrefix)
        => value is not null && value.Length is > 0 and <= MaximumSnapshotVersionLength &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl) &&
           (HasWireGeneration(value, wirePrefix) || HasLegacyGeneration(value, legacyPrefix));

    private static bool HasWireGeneration(string value, string prefix)
    {
        // For the bootstrap prefix (17 characters) the value must be exactly 49 characters long,
        // and every character after the prefix must be lowercase hex.
        if (value.Length != prefix.Length + SnapshotGenerationHashLength ||
            !value.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var suffix = value.AsSpan(prefix.Length);
        for (var i = 0; i < suffix.Length; i++)
            if (!IsLowercaseHex(suffix[i])) return false;
        return true;
    }

    /// <summary>
    /// Legacy versions need only a non-empty remainder after the prefix. For example,
    /// "bootstrap-v1:x" passes, while "bootstrap-v1:" alone does not.
    /// </summary>
    private static bool HasLegacyGeneration(string value, string prefix)
        => value.StartsWith(prefix, StringComparison.Ordinal) && value.Length > prefix.Length;

    private static bool IsLowercaseHex(char character)
        => character is (>= '0' and <= '9') or (>= 'a' and <= 'f');

    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so an uppercase digest or a null value fails.
    /// </summary>
    private static bool IsSha(string? value) => value?.Length == 64 && value.All(character =>
        character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Every rejection uses the same message, with the supplied code as the only difference. The
    /// remaining fields are null, zero or empty.
    /// </summary>
    private static PosCustomerBalanceAdjustmentResult Rejected(string code) => new(
        PosCustomerBalanceAdjustmentDisposition.Rejected, code,
        "Customer balance runtime binding is invalid.", null, null, null, 0, 0, null, null, null,
        ImmutableArray<PosSideEffectIntent>.Empty);
}
