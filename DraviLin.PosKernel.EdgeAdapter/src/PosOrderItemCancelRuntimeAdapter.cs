/*
 * Checks a POS item-cancellation request against a signed bootstrap snapshot and a floor snapshot
 * hash, then passes the command to PosOrderItemCancelKernel.Evaluate. All three Execute overloads
 * end in ExecuteCore. The overloads that take a separate current state first clear a stale
 * campaign-history flag and normalize that state through PosOrderItemNoteRuntimeAdapter.
 * ExecuteCore runs its checks in a fixed order and returns a Rejected result with a reason code at
 * the first failure. Full-order cancellations are rewritten into a batch command first, and the
 * kernel receives a hash that binds both snapshot versions and hashes.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.PosKernel;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderItemCancelRuntimeAdapter
{
    /// <summary>
    /// Compared ordinally against the bootstrap's granted permissions. Business owners skip this
    /// check.
    /// </summary>
    public const string RequiredPermission = "CanCancelOrder";
    /// <summary>
    /// Upper bound on the length of both snapshot version strings accepted by
    /// IsValidSnapshotVersion.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Number of lowercase hex characters after a bundle prefix. A floor version with the
    /// 13-character prefix must be exactly 45 characters long, and a bootstrap version with the
    /// 17-character prefix must be 49.
    /// </summary>
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapBundlePrefix = "pos-bootstrap-v1-";
    private const string FloorBundlePrefix = "pos-floor-v2-";

    /// <summary>
    /// The floor snapshot supplies both the floor hash and the current state. It goes straight to
    /// ExecuteCore without WithActiveCampaignHistory or normalization.
    /// </summary>
    public static PosOrderItemCancelResult Execute(
        PosOrderItemCancelRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemCancelSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);
        return ExecuteCore(request, bootstrap, floor.SnapshotHash, floor);
    }

    /// <summary>
    /// Only the floor's SnapshotHash is read here. currentState supplies the order that is
    /// evaluated, and it is routed through the string overload so that it gets adjusted and
    /// normalized.
    /// </summary>
    public static PosOrderItemCancelResult Execute(
        PosOrderItemCancelRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemCancelSnapshot floor,
        PosOrderItemCancelSnapshot currentState)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);
        ArgumentNullException.ThrowIfNull(currentState);
        return Execute(request, bootstrap, floor.SnapshotHash, currentState);
    }

    /// <summary>
    /// Takes the floor hash as a string. The current state is passed through
    /// WithActiveCampaignHistory and then NormalizeCurrentState before the core checks run.
    /// </summary>
    public static PosOrderItemCancelResult Execute(
        PosOrderItemCancelRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256,
        PosOrderItemCancelSnapshot currentState)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(verifiedFloorPayloadSha256);
        ArgumentNullException.ThrowIfNull(currentState);
        return ExecuteCore(
            request,
            bootstrap,
            verifiedFloorPayloadSha256,
            PosOrderItemNoteRuntimeAdapter.NormalizeCurrentState(WithActiveCampaignHistory(currentState)));
    }

    /// <summary>
    /// Returns the input unchanged unless the order has campaign history and a zero discount. For
    /// example, HasCampaignHistory true with DiscountAmount 0m gives a copy with the flag cleared,
    /// while DiscountAmount 5m leaves the state as it is. The record `with` expressions build new
    /// instances and never touch the originals.
    /// </summary>
    internal static PosOrderItemCancelSnapshot WithActiveCampaignHistory(
        PosOrderItemCancelSnapshot currentState)
    {
        if (!currentState.Order.HasCampaignHistory
            || currentState.Order.DiscountAmount != 0m)
        {
            return currentState;
        }

        return currentState with
        {
            Order = currentState.Order with
            {
                HasCampaignHistory = false
            }
        };
    }

    private static PosOrderItemCancelResult ExecuteCore(
        PosOrderItemCancelRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256,
        PosOrderItemCancelSnapshot currentState)
    {
        // These checks repeat the callers' checks because the first Execute overload reaches this
        // method directly.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(verifiedFloorPayloadSha256);
        ArgumentNullException.ThrowIfNull(currentState);

        // Any non-null BranchId is rejected, including an empty string.
        if (request.BranchId is not null)
        {
            return Reject(
                "runtime-branch-unsupported",
                "POS item-cancel runtime v1 reserves branch scope.");
        }
        // Both format checks run before the generation checks, so HasExactBundleGeneration never
        // receives a null value.
        if (!IsValidSnapshotVersion(request.BootstrapSnapshotVersion)
            || !IsValidSnapshotVersion(request.FloorSnapshotVersion))
        {
            return Reject(
                "runtime-snapshot-version-invalid",
                "Signed snapshot versions must be bounded canonical values.");
        }
        if (!HasExactBundleGeneration(
                request.BootstrapSnapshotVersion,
                BootstrapBundlePrefix))
        {
            return Reject(
                "runtime-bootstrap-v1-required",
                "Item cancellation requires an exact pos-bootstrap-v1 generation.");
        }
        if (!HasExactBundleGeneration(
                request.FloorSnapshotVersion,
                FloorBundlePrefix))
        {
            return Reject(
                "runtime-floor-v2-required",
                "Item cancellation requires an exact pos-floor-v2 generation.");
        }
        // Both hashes must be 64 lowercase hex characters. An uppercase digest fails here.
        if (!IsLowercaseSha256(bootstrap.SnapshotHash)
            || !IsLowercaseSha256(verifiedFloorPayloadSha256))
        {
            return Reject(
                "runtime-snapshot-hash-invalid",
                "Trusted snapshot hashes must be canonical SHA-256 values.");
        }
        // IsDefault catches an uninitialized ImmutableArray, which would throw when Contains is
        // called below.
        if (bootstrap.Policy is null || bootstrap.GrantedPermissions.IsDefault)
        {
            return Reject(
                "runtime-bootstrap-invalid",
                "The signed bootstrap kernel snapshot is incomplete.");
        }
        // The request needs a positive business id, a positive role version and a well-formed user
        // scope hash. All three must also equal the bootstrap's values, and the scope hash is
        // compared ordinally.
        if (request.BusinessId <= 0
            || request.RoleVersion <= 0
            || !IsLowercaseSha256(request.UserScopeSha256)
            || bootstrap.BusinessId != request.BusinessId
            || bootstrap.RoleVersion != request.RoleVersion
            || !string.Equals(
                bootstrap.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return Reject(
                "runtime-snapshot-scope-mismatch",
                "The signed bootstrap snapshot does not match the runtime scope.");
        }
        if (!bootstrap.IsBusinessOwner
            && !bootstrap.GrantedPermissions.Contains(
                RequiredPermission,
                StringComparer.Ordinal))
        {
            return Reject(
                "permission-denied",
                "The signed principal cannot cancel POS order items.");
        }

        var batchCommand = request.Command;
        // The batch adapter checks a full-order command against currentState. When it accepts, its
        // command replaces the original for the kernel call.
        if (batchCommand.IsFullOrderCancellation)
        {
            var batch = PosFullOrderCancellationBatchAdapter.Adapt(
                new PosFullOrderCancellationBatchRequest(
                    request.OperationId,
                    request.IdempotencyKey,
                    batchCommand),
                currentState);
            // An Accepted disposition with a null command still rejects, so the kernel never receives
            // a null command.
            if (batch.Disposition != PosFullOrderCancellationBatchDisposition.Accepted
                || batch.Command is null)
            {
                // Uses a generic reason code when the adapter supplies none.
                return Reject(
                    batch.ReasonCode ?? "full-order-boundary-invalid",
                    "The full-order cancellation batch does not match the signed floor.");
            }

            batchCommand = batch.Command;
        }

        // The binding is computed only after every check has passed, so rejected requests never
        // hash anything.
        var snapshotHash = ComputeSnapshotBinding(
            request,
            bootstrap,
            verifiedFloorPayloadSha256);
        // The scope was matched above. The context carries a null branch, fixed kernel
        // identifiers, a null user scope and role version 0 rather than the request's values.
        return PosOrderItemCancelKernel.Evaluate(
            new PosKernelExecutionContext(
                request.BusinessId,
                BranchId: null,
                request.NodeId,
                request.DeviceId,
                request.UserId,
                "pos-kernel-v7",
                "pos-order-item-cancel-v1",
                snapshotHash,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc,
                bootstrap.Policy,
                UserScopeSha256: null,
                RoleVersion: 0),
            batchCommand,
            currentState);
    }

    /// <summary>
    /// Serializes an anonymous object, whose properties keep their declared order, into JSON. It
    /// wraps that JSON in DeterministicPayloadV1 and returns its Sha256Hex. Changing either version
    /// or either hash changes the binding.
    /// </summary>
    private static string ComputeSnapshotBinding(
        PosOrderItemCancelRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(
            new
            {
                kernel = "pos-order-item-cancel-v1",
                bootstrap = new
                {
                    type = "pos-bootstrap-v1",
                    version = request.BootstrapSnapshotVersion,
                    hash = bootstrap.SnapshotHash
                },
                floor = new
                {
                    type = "pos-floor-v2",
                    version = request.FloorSnapshotVersion,
                    hash = verifiedFloorPayloadSha256
                }
            })).Sha256Hex;
    }

    private static bool IsValidSnapshotVersion(string? value)
    {
        // Rejects null, empty, longer than 256 characters, whitespace-only, values with leading or
        // trailing whitespace, and values containing any control character.
        return value is { Length: > 0 and <= MaximumSnapshotVersionLength }
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }

    private static bool HasExactBundleGeneration(string value, string prefix)
    {
        // Checking the length first guarantees that the slice below is exactly 32 characters.
        if (value.Length != prefix.Length + SnapshotGenerationHashLength
            || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var hash = value.AsSpan(prefix.Length);
        foreach (var character in hash)
        {
            // Only the digits 0 to 9 and the letters a to f pass. Uppercase letters fail.
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLowercaseSha256(string? value)
    {
        // A null value fails the property pattern, so All is never called on it.
        return value is { Length: 64 }
            && value.All(character =>
                character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    /// <summary>
    /// Builds a Rejected result in which every hash, the status and the order are null, every
    /// amount and version is zero, and every intent array is empty.
    /// </summary>
    private static PosOrderItemCancelResult Reject(string code, string message)
    {
        return new PosOrderItemCancelResult(
            PosOrderItemCancelDisposition.Rejected,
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
            CancelledLines: ImmutableArray<PosOrderItemCancelledLineResult>.Empty,
            StockRestoreIntents: ImmutableArray<PosInventoryRestoreIntent>.Empty,
            AuditIntents: ImmutableArray<PosOrderItemCancellationAuditIntent>.Empty,
            KitchenCancellationIntents: ImmutableArray<PosKitchenCancellationIntent>.Empty,
            TableReleaseIntents: ImmutableArray<PosTableReleaseIntent>.Empty,
            ResultingOrder: null);
    }
}

/// <summary>
/// BranchId must currently be null. Both snapshot versions must carry their exact bundle prefix
/// followed by 32 lowercase hex characters.
/// </summary>
public sealed record PosOrderItemCancelRuntimeRequest(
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
    PosOrderItemCancelCommand Command);
