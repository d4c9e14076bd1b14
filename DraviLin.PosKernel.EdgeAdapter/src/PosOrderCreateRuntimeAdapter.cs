/*
 * Runs a POS order-create request through a fixed series of checks on the request and two
 * snapshots, bootstrap and catalog. It returns a rejection result at the first check that fails,
 * and only otherwise calls PosOrderCreateKernel.CreateOrder. The checks run in this order: branch
 * scope, version strings, hash format, bootstrap completeness, scope match, then permission. An
 * input with several faults therefore reports only the first code. The snapshot binding hash is
 * computed, and the execution context built, only after every check passes.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Validates scope, snapshot versions, and snapshot hashes before constructing the deterministic context consumed by PosOrderCreateKernel.
/// </summary>
public static class PosOrderCreateRuntimeAdapter
{
    /// <summary>
    /// Used both as the context's contract version and as CommandContractVersion inside the binding
    /// payload, so changing it changes every binding hash this adapter produces.
    /// </summary>
    public const string ContractVersion = "pos-order-create-v1";
    public const string RequiredPermission = "CanCreateNewOrder";
    /// <summary>
    /// Upper bound, in characters, for each snapshot version string: 256 passes and 257 is
    /// rejected.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;

    public static PosOrderCreateResult Execute(
        PosOrderCreateRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosCatalogSnapshot catalog)
    {
        // Null arguments throw rather than producing a rejection result; only malformed contents
        // come back as rejections.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(catalog);

        // Any non-null branch is rejected, including an empty string.
        if (request.BranchId is not null)
        {
            return Reject(
                "runtime-branch-unsupported",
                "POS runtime v1 reserves branch scope.");
        }

        if (!IsValidSnapshotVersion(request.BootstrapSnapshotVersion) ||
            !IsValidSnapshotVersion(request.CatalogSnapshotVersion))
        {
            return Reject(
                "runtime-snapshot-version-invalid",
                "Signed snapshot versions must be bounded canonical values.");
        }

        // Hashes are read from the snapshot objects while versions come from the request; both
        // pairs feed the binding below.
        if (!IsLowercaseSha256(bootstrap.SnapshotHash) ||
            !IsLowercaseSha256(catalog.SnapshotHash))
        {
            return Reject(
                "runtime-snapshot-hash-invalid",
                "Trusted snapshot hashes must be canonical SHA-256 values.");
        }

        // Checking IsDefault here keeps the Contains call below from enumerating a default
        // ImmutableArray, which would throw.
        if (bootstrap.Policy is null || bootstrap.GrantedPermissions.IsDefault)
        {
            return Reject(
                "runtime-bootstrap-invalid",
                "The signed bootstrap kernel snapshot is incomplete.");
        }

        // The request hash must be 64 lowercase hex characters and ordinally equal to the
        // bootstrap's, so an uppercase copy of the same hash fails; zero or negative ids fail even
        // when the bootstrap carries the same values.
        if (request.BusinessId <= 0 ||
            request.RoleVersion <= 0 ||
            !IsLowercaseSha256(request.UserScopeSha256) ||
            bootstrap.BusinessId != request.BusinessId ||
            bootstrap.RoleVersion != request.RoleVersion ||
            !string.Equals(
                bootstrap.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return Reject(
                "runtime-snapshot-scope-mismatch",
                "The signed bootstrap snapshot does not match the runtime scope.");
        }

        // Business owners skip the permission lookup; others need an exact ordinal match, so
        // "cancreateneworder" grants nothing.
        if (!bootstrap.IsBusinessOwner &&
            !bootstrap.GrantedPermissions.Contains(
                RequiredPermission,
                StringComparer.Ordinal))
        {
            return Reject(
                "permission-denied",
                "The signed principal cannot create POS orders.");
        }

        var snapshotBinding = ComputeSnapshotBinding(
            request,
            bootstrap,
            catalog);

        var context = new PosKernelExecutionContext(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-kernel-v12",
            ContractVersion,
            snapshotBinding,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            bootstrap.Policy,
            null,
            0L);

        // The kernel receives the catalog itself alongside the context that carries only its hash
        // through the binding.
        return PosOrderCreateKernel.CreateOrder(context, request.Command, catalog);
    }

    private static string ComputeSnapshotBinding(
        PosOrderCreateRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosCatalogSnapshot catalog)
    {
        // Request versions are paired with snapshot hashes under fixed contract labels;
        // System.Text.Json writes anonymous-type properties in declaration order, so renaming or
        // reordering any member changes the serialized text and therefore the binding.
        var payload = new
        {
            CommandContractVersion = ContractVersion,
            Bootstrap = new
            {
                ContractVersion = "pos-bootstrap-v1",
                request.BootstrapSnapshotVersion,
                bootstrap.SnapshotHash
            },
            Catalog = new
            {
                ContractVersion = "pos-catalog-v1",
                request.CatalogSnapshotVersion,
                catalog.SnapshotHash
            }
        };

        // The binding is the Sha256Hex of a DeterministicPayloadV1 built from that JSON text.
        return DeterministicPayloadV1.Create(
            JsonSerializer.Serialize(payload)).Sha256Hex;
    }

    /// <summary>
    /// Accepts 1 to 256 characters with no leading or trailing whitespace and no control
    /// characters: "v7" passes, "v7 " fails because Trim changes it, and "v\t7" fails the
    /// control-character test.
    /// </summary>
    private static bool IsValidSnapshotVersion(string? value)
    {
        return value is
        {
            Length: > 0 and <= MaximumSnapshotVersionLength
        } &&
            !string.IsNullOrWhiteSpace(value) &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            !value.Any(char.IsControl);
    }

    /// <summary>
    /// Requires exactly 64 characters, each 0-9 or a-f; any uppercase letter, or a length of 63 or
    /// 65, is rejected.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } &&
        value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every rejection from this adapter passes null as the third argument of
    /// PosOrderCreateResult.Reject.
    /// </summary>
    private static PosOrderCreateResult Reject(string code, string message) =>
        PosOrderCreateResult.Reject(code, message, null);
}

/// <summary>
/// Carries the business, terminal, user scope, snapshot versions, and replay fields needed by PosOrderCreateKernel.
/// </summary>
public sealed record PosOrderCreateRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string CatalogSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderCreateCommand Command);
