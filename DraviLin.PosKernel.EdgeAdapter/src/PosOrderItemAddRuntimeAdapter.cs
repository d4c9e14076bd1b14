/*
 * Applies the same gate as order creation to adding items to an open order, with a third input,
 * the floor snapshot. The floor's version and hash are validated alongside those of the bootstrap
 * and catalog, and also join the binding payload. The optional campaign ledger is not checked here
 * and goes to PosOrderItemAddKernel.AddItems unchanged, together with the floor and catalog.
 * Checks run in a fixed order, and the first failure returns a fully populated Rejected result.
 * The context is built and the kernel called only when every check passes.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Validates signed bootstrap, catalog, floor, and order-amendment trust inputs before invoking the intent-only item-add kernel.
/// </summary>
public static class PosOrderItemAddRuntimeAdapter
{
    /// <summary>
    /// Same permission string as order creation, so any principal allowed to create orders may also
    /// add items.
    /// </summary>
    public const string RequiredPermission = "CanCreateNewOrder";
    private const int MaximumSnapshotVersionLength = 256;

    /// <summary>
    /// Rejects malformed or mismatched trust inputs before invoking the pure item-add kernel.
    /// </summary>
    public static PosOrderItemAddResult Execute(
        PosOrderItemAddRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosCatalogSnapshot catalog,
        PosOpenOrderSnapshot floor,
        PosOrderCampaignLedgerSnapshot? campaignLedger = null)
    {
        // campaignLedger is left out of these guards because it is optional and may be null.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(floor);

        if (request.BranchId is not null)
        {
            return Reject(
                "runtime-branch-unsupported",
                "POS item-add runtime v1 reserves branch scope.");
        }

        // All three versions must pass; a failure in any one yields the same code without saying
        // which version failed.
        if (!IsValidSnapshotVersion(request.BootstrapSnapshotVersion) ||
            !IsValidSnapshotVersion(request.CatalogSnapshotVersion) ||
            !IsValidSnapshotVersion(request.FloorSnapshotVersion))
        {
            return Reject(
                "runtime-snapshot-version-invalid",
                "Signed snapshot versions must be bounded canonical values.");
        }

        // The floor hash is held to the same 64-character lowercase hex rule as the other two.
        if (!IsLowercaseSha256(bootstrap.SnapshotHash) ||
            !IsLowercaseSha256(catalog.SnapshotHash) ||
            !IsLowercaseSha256(floor.SnapshotHash))
        {
            return Reject(
                "runtime-snapshot-hash-invalid",
                "Trusted snapshot hashes must be canonical SHA-256 values.");
        }

        // The IsDefault guard must precede the Contains call in the permission check, which would
        // throw on a default array.
        if (bootstrap.Policy is null || bootstrap.GrantedPermissions.IsDefault)
        {
            return Reject(
                "runtime-bootstrap-invalid",
                "The signed bootstrap kernel snapshot is incomplete.");
        }

        // Scope is matched only against the bootstrap; the floor and catalog snapshots carry no
        // business or role that is compared here.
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

        // Owners bypass the lookup; for everyone else the match is ordinal and case-sensitive.
        if (!bootstrap.IsBusinessOwner &&
            !bootstrap.GrantedPermissions.Contains(
                RequiredPermission,
                StringComparer.Ordinal))
        {
            return Reject(
                "permission-denied",
                "The signed principal cannot amend POS orders.");
        }

        // The binding covers all three snapshots, so a different floor hash or version gives a
        // different binding even when bootstrap and catalog are unchanged.
        var snapshotBinding = ComputeSnapshotBinding(
            request,
            bootstrap,
            catalog,
            floor);
        // The contract literal here is written again, not shared through a constant, as
        // CommandContractVersion in the binding payload.
        var context = new PosKernelExecutionContext(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-kernel-v13",
            "pos-order-item-add-v1",
            snapshotBinding,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            bootstrap.Policy,
            null,
            0L);

        // The campaign ledger is passed through as received, null included.
        return PosOrderItemAddKernel.AddItems(
            context,
            request.Command,
            floor,
            catalog,
            campaignLedger);
    }

    private static string ComputeSnapshotBinding(
        PosOrderItemAddRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosCatalogSnapshot catalog,
        PosOpenOrderSnapshot floor)
    {
        // Compared with order creation, this payload differs in its command contract label and
        // adds a Floor section, so the two adapters never produce the same binding for the same
        // bootstrap and catalog.
        var payload = new
        {
            CommandContractVersion = "pos-order-item-add-v1",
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
            },
            Floor = new
            {
                ContractVersion = "pos-floor-v1",
                request.FloorSnapshotVersion,
                floor.SnapshotHash
            }
        };

        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(payload)).Sha256Hex;
    }

    /// <summary>
    /// Same rule as order creation: 1 to 256 characters, already trimmed, and free of control
    /// characters.
    /// </summary>
    private static bool IsValidSnapshotVersion(string? value) =>
        value is
        {
            Length: > 0 and <= MaximumSnapshotVersionLength
        } &&
        !string.IsNullOrWhiteSpace(value) &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Exactly 64 characters from 0-9 and a-f; uppercase hex is rejected.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } &&
        value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Builds a Rejected result with null references, zero counts and amounts, and empty rather
    /// than default arrays, so callers can enumerate lines, stock intents and side effects on a
    /// rejection without a default-array check.
    /// </summary>
    private static PosOrderItemAddResult Reject(string code, string message) =>
        new(
            PosOrderItemAddDisposition.Rejected,
            code,
            message,
            null,
            null,
            null,
            0L,
            0L,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            null,
            ImmutableArray<PosOrderItemAddLineResult>.Empty,
            ImmutableArray<PosStockMovementIntent>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty,
            null);
}

/// <summary>
/// Carries item-add transport scope, trust hashes, and replay/correlation fields into the pure item-add kernel.
/// </summary>
public sealed record PosOrderItemAddRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string CatalogSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemAddCommand Command);
