/*
 * Validates a request to change an order item's quantity against a signed bootstrap snapshot and a
 * verified floor snapshot hash, then hands it to PosOrderItemQuantityKernel.Evaluate. The three
 * Execute overloads all funnel into ExecuteCore, which runs a fixed chain of checks and returns a
 * Rejected result with an empty payload on the first failure. Once every check passes, it derives
 * increase and decrease authority from the bootstrap permissions. It then builds the quantity
 * snapshot with campaign entries put into a fixed order, and binds both snapshot generations and
 * hashes into one SHA-256 carried by the execution context.
 */
using System.Linq;
using System.Text.Json;
using DeterministicPayloadV1 = DraviLin.Determinism.DeterministicPayloadV1;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderItemQuantityRuntimeAdapter
{
    /// <summary>
    /// A business owner, or a holder of this permission, gets increase authority;
    /// DecreaseRequiredPermission below plays the same role for decreases. Both are matched with
    /// ordinal, case-sensitive comparison.
    /// </summary>
    public const string IncreaseRequiredPermission = "CanCreateNewOrder";
    public const string DecreaseRequiredPermission = "CanCancelOrder";
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Number of lowercase hex characters that must follow a bundle prefix, so a valid bootstrap
    /// version is 17 + 32 = 49 characters and a valid floor version is 13 + 32 = 45.
    /// </summary>
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapBundlePrefix = "pos-bootstrap-v1-";
    private const string FloorBundlePrefix = "pos-floor-v2-";

    public static PosOrderItemQuantityResult Execute(
        PosOrderItemQuantityRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemCancelSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);
        // Uses the floor itself as the current state, passing it straight to ExecuteCore without
        // NormalizeCurrentState and without campaign repricing.
        return ExecuteCore(request, bootstrap, floor.SnapshotHash, floor, null);
    }

    public static PosOrderItemQuantityResult Execute(
        PosOrderItemQuantityRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemCancelSnapshot floor,
        PosOrderItemCancelSnapshot currentState,
        PosOrderItemQuantityCampaignRepricingSnapshot? campaignRepricing = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);
        ArgumentNullException.ThrowIfNull(currentState);
        // The floor contributes only its hash here; the order state that gets evaluated comes from
        // currentState.
        return Execute(
            request,
            bootstrap,
            floor.SnapshotHash,
            currentState,
            campaignRepricing);
    }

    public static PosOrderItemQuantityResult Execute(
        PosOrderItemQuantityRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256,
        PosOrderItemCancelSnapshot currentState,
        PosOrderItemQuantityCampaignRepricingSnapshot? campaignRepricing = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(verifiedFloorPayloadSha256);
        ArgumentNullException.ThrowIfNull(currentState);
        // The current state goes through PosOrderItemNoteRuntimeAdapter.NormalizeCurrentState
        // before evaluation, while the floor hash is taken as already verified by the caller.
        return ExecuteCore(
            request,
            bootstrap,
            verifiedFloorPayloadSha256,
            PosOrderItemNoteRuntimeAdapter.NormalizeCurrentState(currentState),
            campaignRepricing);
    }

    private static PosOrderItemQuantityResult ExecuteCore(
        PosOrderItemQuantityRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256,
        PosOrderItemCancelSnapshot currentState,
        PosOrderItemQuantityCampaignRepricingSnapshot? campaignRepricing = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(verifiedFloorPayloadSha256);
        ArgumentNullException.ThrowIfNull(currentState);

        // Checks run in a fixed order and the first failure wins, so a request with both a branch
        // and a bad version reports only runtime-branch-unsupported.
        if (request.BranchId is not null)
        {
            return Reject(
                "runtime-branch-unsupported",
                "POS item-quantity runtime v1 reserves branch scope.");
        }

        // This bound check must come before HasExactBundleGeneration, which reads Length without a
        // null test. It also rejects empty values, values with leading or trailing whitespace, and
        // values containing control characters.
        if (!IsValidSnapshotVersion(request.BootstrapSnapshotVersion) ||
            !IsValidSnapshotVersion(request.FloorSnapshotVersion))
        {
            return Reject(
                "runtime-snapshot-version-invalid",
                "Signed snapshot versions must be bounded canonical values.");
        }

        if (!HasExactBundleGeneration(
                request.BootstrapSnapshotVersion,
                BootstrapBundlePrefix) ||
            !HasExactBundleGeneration(
                request.FloorSnapshotVersion,
                FloorBundlePrefix))
        {
            return Reject(
                "runtime-exact-generation-required",
                "Item quantity changes require exact bootstrap-v1 and floor-v2 generations.");
        }

        // Both hashes must be exactly 64 characters drawn from 0-9 and a-f, so uppercase hex is
        // rejected.
        if (!IsLowercaseSha256(bootstrap.SnapshotHash) ||
            !IsLowercaseSha256(verifiedFloorPayloadSha256))
        {
            return Reject(
                "runtime-snapshot-hash-invalid",
                "Trusted snapshot hashes must be canonical SHA-256 values.");
        }

        // IsDefault is tested here so the Contains calls on GrantedPermissions further down never
        // run against an uninitialized array.
        if (bootstrap.Policy is null || bootstrap.GrantedPermissions.IsDefault)
        {
            return Reject(
                "runtime-bootstrap-invalid",
                "The signed bootstrap kernel snapshot is incomplete.");
        }

        // Non-positive ids or role versions are rejected outright, and the user scope hash is
        // compared ordinally, so it must match character for character.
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

        // The first flag allows increases and the second allows decreases; a business owner gets
        // both regardless of granted permissions.
        var authority = new PosOrderItemQuantityAuthoritySnapshot(
            bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(
                IncreaseRequiredPermission,
                StringComparer.Ordinal),
            bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(
                DecreaseRequiredPermission,
                StringComparer.Ordinal));
        var snapshot = new PosOrderItemQuantitySnapshot(
            currentState.SnapshotHash,
            currentState.Order,
            authority,
            currentState.HasDiscountHistory,
            currentState.HasCommissionHistory,
            currentState.StockReversalProofs)
        {
            CampaignRepricing = NormalizeCampaignRepricing(campaignRepricing)
        };

        // Branch is passed as null, matching the earlier rejection of any branch scope.
        var context = new PosKernelExecutionContext(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-kernel-v8",
            "pos-order-item-quantity-v1",
            ComputeSnapshotBinding(
                request,
                bootstrap,
                verifiedFloorPayloadSha256),
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            bootstrap.Policy);

        return PosOrderItemQuantityKernel.Evaluate(
            context,
            request.Command,
            snapshot);
    }

    /// <summary>
    /// Sorts campaign ledger entries ordinally by CampaignStableSyncId, then by SourceOperationId,
    /// so the same set of entries yields the same snapshot whatever order it arrived in. For
    /// example, entries (b,1), (a,2), (a,1) become (a,1), (a,2), (b,1). A null snapshot, null
    /// ledger, default Campaigns array or any null entry returns the input unchanged. Otherwise a
    /// copy is made with `with`, leaving the input unmodified.
    /// </summary>
    public static PosOrderItemQuantityCampaignRepricingSnapshot?
        NormalizeCampaignRepricing(
            PosOrderItemQuantityCampaignRepricingSnapshot? snapshot)
    {
        var ledger = snapshot?.Ledger;
        if (ledger is null ||
            ledger.Campaigns.IsDefault ||
            !ledger.Campaigns.All(entry => entry is not null))
        {
            return snapshot;
        }

        return snapshot with
        {
            Ledger = ledger with
            {
                Campaigns = [..ledger.Campaigns
                    .OrderBy(
                        entry => entry.CampaignStableSyncId,
                        StringComparer.Ordinal)
                    .ThenBy(
                        entry => entry.SourceOperationId,
                        StringComparer.Ordinal)]
            }
        };
    }

    /// <summary>
    /// Changing either generation string or either hash changes the resulting digest, so the kernel
    /// sees a different binding whenever any of the four inputs differs.
    /// </summary>
    private static string ComputeSnapshotBinding(
        PosOrderItemQuantityRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            kernel = "pos-order-item-quantity-v1",
            bootstrap = new
            {
                kind = "pos-bootstrap-v1",
                generation = request.BootstrapSnapshotVersion,
                hash = bootstrap.SnapshotHash
            },
            floor = new
            {
                kind = "pos-floor-v2",
                generation = request.FloorSnapshotVersion,
                hash = verifiedFloorPayloadSha256
            }
        })).Sha256Hex;

    private static bool IsValidSnapshotVersion(string? value)
        => value is { Length: > 0 and <= MaximumSnapshotVersionLength } &&
           !string.IsNullOrWhiteSpace(value) &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           !value.Any(char.IsControl);

    /// <summary>
    /// Assumes value is non-null, because ExecuteCore only calls it after IsValidSnapshotVersion.
    /// For pos-floor-v2- the value must be 45 characters with a 32-character suffix of lowercase
    /// hex, so 'A' through 'F' fail.
    /// </summary>
    private static bool HasExactBundleGeneration(string value, string prefix)
    {
        if (value.Length != prefix.Length + SnapshotGenerationHashLength ||
            !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var suffix = value.AsSpan(prefix.Length);
        foreach (var character in suffix)
        {
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(static character
            => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Every amount and version is zero, the hashes and order are null, and all intent lists are
    /// empty, so a rejection carries no state for the caller to apply.
    /// </summary>
    private static PosOrderItemQuantityResult Reject(string code, string message)
        => new(
            PosOrderItemQuantityDisposition.Rejected,
            code,
            message,
            CommandSha256: null,
            PreStateSha256: null,
            ResultSha256: null,
            OrderStableSyncId: null,
            PreviousOrderVersion: 0,
            ResultingOrderVersion: 0,
            TotalAmount: 0m,
            DiscountAmount: 0m,
            TaxAmount: 0m,
            FinalAmount: 0m,
            AmountPaid: 0m,
            AmountDue: 0m,
            ChangeAmount: 0m,
            Status: null,
            UpdatedLines: [],
            StockIntents: [],
            AuditIntents: [],
            SideEffectIntents: [],
            ResultingOrder: null);
}

/// <summary>
/// BranchId must be null; any value makes ExecuteCore reject the request.
/// </summary>
public sealed record PosOrderItemQuantityRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemQuantityCommand Command);
