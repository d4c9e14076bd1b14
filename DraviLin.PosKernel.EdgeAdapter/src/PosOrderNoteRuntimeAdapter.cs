/*
 * Runs the order-note kernel after checking that a request's snapshot generations and user scope
 * match a signed bootstrap snapshot. CreateCurrentSnapshot produces the note snapshot for the
 * order's present state: it reuses the verified floor when nothing changed and hashes the new
 * fields otherwise. Execute replaces the floor's authority with one derived from the bootstrap
 * permissions and binds both generations and hashes into one SHA-256 in the execution context. It
 * then calls PosOrderNoteKernel.Evaluate, and any failed check returns a Rejected result with a
 * fixed message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DeterministicPayloadV1 = DraviLin.Determinism.DeterministicPayloadV1;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderNoteRuntimeAdapter
{
    public const string RequiredPermission = "CanCreateNewOrder";

    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapSnapshotGenerationPrefix = "pos-bootstrap-v1-";
    private const string FloorSnapshotGenerationPrefix = "pos-floor-v2-";

    public static PosOrderNoteSnapshot CreateCurrentSnapshot(
        string orderStableSyncId,
        long version,
        string status,
        string notes,
        PosOrderNoteSnapshot verifiedFloor)
    {
        // Authority is carried over from the floor, or set to false when no floor is given, and it
        // also feeds the hash computed below.
        var authority = verifiedFloor?.Authority ?? new PosOrderNoteAuthoritySnapshot(false);
        // When all four fields equal the floor's, the floor object and its hash are returned as
        // they are; any one differing field forces a fresh hash.
        if (verifiedFloor is not null
            && verifiedFloor.OrderStableSyncId == orderStableSyncId
            && verifiedFloor.Version == version
            && verifiedFloor.Status == status
            && verifiedFloor.Notes == notes)
        {
            return verifiedFloor;
        }

        // The hash covers the order id, version, status, notes and authority, so two states that
        // differ only in authority get different hashes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { orderStableSyncId, version, status, notes, authority });
        try
        {
            return new PosOrderNoteSnapshot(
                Convert.ToHexStringLower(SHA256.HashData(payload)),
                orderStableSyncId,
                version,
                status,
                notes,
                authority);
        }
        finally
        {
            // The serialized bytes are cleared whether or not the snapshot construction throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static PosOrderNoteResult Execute(
        PosOrderNoteRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderNoteSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);

        if (request.BranchId is not null)
        {
            return Reject("runtime-branch-unsupported");
        }

        // Each version must be its prefix followed by exactly 32 lowercase hex characters, for
        // example 17 + 32 = 49 characters for the bootstrap generation.
        if (!ExactGeneration(request.BootstrapSnapshotVersion, BootstrapSnapshotGenerationPrefix) ||
            !ExactGeneration(request.FloorSnapshotVersion, FloorSnapshotGenerationPrefix))
        {
            return Reject("runtime-exact-generation-required");
        }

        if (request.BusinessId <= 0 ||
            request.RoleVersion <= 0 ||
            bootstrap.BusinessId != request.BusinessId ||
            bootstrap.RoleVersion != request.RoleVersion ||
            !IsSha(request.UserScopeSha256) ||
            !string.Equals(
                bootstrap.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return Reject("runtime-snapshot-scope-mismatch");
        }

        // Only a business owner or a holder of CanCreateNewOrder gets authority, and whatever
        // authority the floor carried is replaced on the next line.
        var authority = new PosOrderNoteAuthoritySnapshot(
            bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(
                RequiredPermission,
                StringComparer.Ordinal));
        var snapshot = floor with { Authority = authority };
        // Binds the kernel name together with both generations and both hashes, so a change in any
        // of them yields a different binding.
        var bundleBinding = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            kernel = "pos-order-note-v1",
            bootstrap = new
            {
                generation = request.BootstrapSnapshotVersion,
                hash = bootstrap.SnapshotHash
            },
            floor = new
            {
                generation = request.FloorSnapshotVersion,
                hash = floor.SnapshotHash
            }
        })).Sha256Hex;
        var context = new PosKernelExecutionContext(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-kernel-v10",
            "pos-order-note-v1",
            bundleBinding,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            bootstrap.Policy);

        return PosOrderNoteKernel.Evaluate(context, request.Command, snapshot);
    }

    /// <summary>
    /// Unlike the item-quantity adapter's check, this one tests for null itself, because Execute
    /// calls it without a prior bound check.
    /// </summary>
    private static bool ExactGeneration(string? value, string prefix)
    {
        if (value is null ||
            value.Length != prefix.Length + SnapshotGenerationHashLength ||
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

    private static bool IsSha(string? value)
        => value is { Length: 64 } && value.All(static character
            => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// All rejections share one message, so only the code tells which check failed.
    /// </summary>
    private static PosOrderNoteResult Reject(string code)
        => new(
            PosOrderNoteDisposition.Rejected,
            code,
            "Runtime binding is invalid.",
            null,
            null,
            null,
            null,
            0,
            0,
            null,
            null,
            [],
            []);
}

public sealed record PosOrderNoteRuntimeRequest(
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
    PosOrderNoteCommand Command);
