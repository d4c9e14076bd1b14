/*
 * Checks a table-move request against signed bootstrap and floor snapshots before handing it to
 * the table-move kernel, and separately parses the command's JSON payload. ExecuteWithContext runs
 * its checks in a fixed order: branch scope, snapshot version strings, snapshot hashes, bootstrap
 * completeness, scope match, permission, then descriptor lookup and match. The first check that
 * fails returns a rejected result carrying a code and message. Once every check passes, it hashes
 * a canonical description of the descriptor and both snapshots into a binding string, builds an
 * execution context and passes it, the command and the floor to PosOrderTableMoveKernel.Evaluate.
 * The parser accepts only an exact seven-property JSON object and throws JsonException on any
 * deviation.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderTableMoveRuntimeAdapter
{
    public const string RequiredPermission = "CanMoveTable";
    /// <summary>
    /// Bounds only legacy version strings; current-generation strings must be exactly prefix length
    /// plus SnapshotGenerationHashLength.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;
    private const int SnapshotGenerationHashLength = 32;

    /// <summary>
    /// Current prefixes end in a hyphen and legacy ones in a colon, so one value cannot match both
    /// forms; for example, a current floor version is 13 prefix characters plus 32 hex digits, 45
    /// in all.
    /// </summary>
    private const string BootstrapBundlePrefix = "pos-bootstrap-v1-";
    private const string LegacyBootstrapBundlePrefix = "pos-bootstrap-v1:";
    private const string FloorBundlePrefix = "pos-floor-v3-";
    private const string LegacyFloorBundlePrefix = "pos-floor-v3:";

    /// <summary>
    /// Same checks as ExecuteWithContext, but returns only the kernel or rejection result and drops
    /// the context.
    /// </summary>
    public static PosOrderTableMoveResult Execute(PosOrderTableMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap, PosOrderTableMoveSnapshot floor)
        => ExecuteWithContext(request, bootstrap, floor).Result;

    public static PosOrderTableMoveRuntimeResult ExecuteWithContext(PosOrderTableMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap, PosOrderTableMoveSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(request.Command);
        ArgumentNullException.ThrowIfNull(bootstrap); ArgumentNullException.ThrowIfNull(floor);
        // Any non-null branch is rejected, which is why the success path builds its context with a
        // null branch.
        if (request.BranchId != null)
            return RejectedRuntime(request, bootstrap, floor, "runtime-branch-unsupported",
                "The typed table-move runtime reserves branch scope.");
        if (!HasExactBundleGeneration(request.BootstrapSnapshotVersion, BootstrapBundlePrefix,
                LegacyBootstrapBundlePrefix)
            || !HasExactBundleGeneration(request.FloorSnapshotVersion, FloorBundlePrefix,
                LegacyFloorBundlePrefix))
            return RejectedRuntime(request, bootstrap, floor, "runtime-snapshot-version-invalid",
                "The table move requires exact bootstrap-v1 and floor-v3 generations.");
        if (!IsLowercaseSha256(bootstrap.SnapshotHash) || !IsLowercaseSha256(floor.SnapshotHash))
            return RejectedRuntime(request, bootstrap, floor, "runtime-snapshot-hash-invalid",
                "Trusted snapshot hashes must be canonical SHA-256 values.");
        // A default ImmutableArray would throw on the Contains call below, so it is rejected here
        // first.
        if (bootstrap.Policy is null || bootstrap.GrantedPermissions.IsDefault)
            return RejectedRuntime(request, bootstrap, floor, "runtime-bootstrap-invalid",
                "The signed bootstrap snapshot is incomplete.");
        // Scope identifiers must be positive and must equal the bootstrap's values exactly; the
        // user scope hash is compared ordinally after checking that it has canonical form.
        if (request.BusinessId <= 0 || request.RoleVersion <= 0 || !IsLowercaseSha256(request.UserScopeSha256)
            || bootstrap.BusinessId != request.BusinessId || bootstrap.RoleVersion != request.RoleVersion
            || !string.Equals(bootstrap.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal))
            return RejectedRuntime(request, bootstrap, floor, "runtime-snapshot-scope-mismatch",
                "The signed bootstrap snapshot does not match the runtime scope.");
        // A business owner passes without holding CanMoveTable; every other principal must hold
        // that exact, case-sensitive permission.
        if (!bootstrap.IsBusinessOwner
            && !bootstrap.GrantedPermissions.Contains(RequiredPermission, StringComparer.Ordinal))
            return RejectedRuntime(request, bootstrap, floor, "permission-denied",
                "The signed principal cannot move table orders.");

        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // Only InvalidDataException from the registry becomes a rejection; any other exception
            // propagates to the caller.
            descriptor = HybridEdgePosCommandRegistryV2.Require("order.table-move-requested", 1,
                "pos-order-table-move-kernel-v1");
        }
        catch (InvalidDataException)
        {
            return RejectedRuntime(request, bootstrap, floor, "runtime-descriptor-invalid",
                "The typed table-move descriptor is unavailable.");
        }
        // Rechecks every descriptor field the kernel depends on, so a registry entry returned
        // under this key but with different contents is still refused.
        if (!HasExactDescriptor(descriptor))
            return RejectedRuntime(request, bootstrap, floor, "runtime-descriptor-invalid",
                "The typed table-move descriptor does not match the kernel boundary.");

        // On success the context carries this combined binding; rejected contexts carry only the
        // floor snapshot hash instead.
        var snapshotBinding = ComputeSnapshotBinding(request, bootstrap, floor, descriptor);
        var context = new PosKernelExecutionContext(request.BusinessId, null, request.NodeId, request.DeviceId,
            request.UserId, "pos-order-table-move-kernel-v1",
            "pos-order-table-move-v1", snapshotBinding, request.OperationId,
            request.IdempotencyKey, request.CreatedAtUtc, bootstrap.Policy, request.UserScopeSha256,
            request.RoleVersion);
        return new PosOrderTableMoveRuntimeResult(context,
            PosOrderTableMoveKernel.Evaluate(context, request.Command, floor));
    }

    private static bool HasExactDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        if (!string.Equals(descriptor.CommandType, "order.table-move-requested", StringComparison.Ordinal)
            || descriptor.CommandContractVersion != 1
            || !string.Equals(descriptor.EngineVersion, "pos-order-table-move-kernel-v1",
                StringComparison.Ordinal)
            || !string.Equals(descriptor.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(descriptor.RequiredPermission, RequiredPermission, StringComparison.Ordinal)
            || descriptor.RequiredAggregateClaims.Length != 3)
            return false;

        // Claims are matched by position, so the descriptor must list source-order, source-table
        // and target-table in exactly this order, each requiring an expected version.
        var expected = new[]
        {
            ("source-order", "order"),
            ("source-table", "table"),
            ("target-table", "table")
        };
        return descriptor.RequiredAggregateClaims.Select((claim, index) => new { claim, index })
            .All(item => item.claim is not null && item.claim.RequiresExpectedVersion
                && string.Equals(item.claim.ClaimName, expected[item.index].Item1, StringComparison.Ordinal)
                && string.Equals(item.claim.AggregateType, expected[item.index].Item2, StringComparison.Ordinal));
    }

    private static string ComputeSnapshotBinding(PosOrderTableMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap, PosOrderTableMoveSnapshot floor,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // The property names and their order define the serialized JSON and therefore the binding
        // hash; renaming or reordering a member changes every binding produced.
        var canonical = new
        {
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion,
            Bootstrap = new { Kind = "pos-bootstrap-v1", Version = request.BootstrapSnapshotVersion,
                bootstrap.SnapshotHash },
            Floor = new { Kind = "pos-floor-v3", Version = request.FloorSnapshotVersion, floor.SnapshotHash },
            descriptor.RequiredAggregateClaims
        };
        // The binding is the Sha256Hex of the deterministic payload built from that JSON text.
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(canonical)).Sha256Hex;
    }

    private static bool HasExactBundleGeneration(string? value, string currentPrefix, string legacyPrefix)
        => HasExactCurrentGeneration(value, currentPrefix) || HasLegacyGeneration(value, legacyPrefix);

    private static bool HasExactCurrentGeneration(string? value, string prefix)
    {
        // Rejects null, wrong length, a missing prefix, leading or trailing whitespace and control
        // characters before the digit scan below.
        if (value is null || value.Length != prefix.Length + SnapshotGenerationHashLength
            || !value.StartsWith(prefix, StringComparison.Ordinal)
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
            return false;
        // Only lowercase hex may follow the prefix; uppercase A-F, for example, fails the check.
        foreach (var character in value.AsSpan(prefix.Length))
            if (character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                return false;
        return true;
    }

    /// <summary>
    /// Legacy values need at least one character after the prefix and at most 256 characters in
    /// total, with no outer whitespace or control characters; the suffix content itself is not
    /// otherwise checked.
    /// </summary>
    private static bool HasLegacyGeneration(string? value, string prefix)
        => value is not null && value.Length <= MaximumSnapshotVersionLength && value.Length > prefix.Length
            && value.StartsWith(prefix, StringComparison.Ordinal)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so a null value or any uppercase digit fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Apart from the disposition, code and message, every field is null, empty or zero.
    /// </summary>
    private static PosOrderTableMoveResult Reject(string code, string message)
        => new(PosOrderTableMoveDisposition.Rejected, code, message, null, null, null,
            ImmutableArray<byte>.Empty, null, 0, 0, ImmutableArray<PosTableOccupancyTransition>.Empty, null);

    /// <summary>
    /// Unlike the success path, this context keeps the request's BranchId and uses the floor
    /// snapshot hash as its binding.
    /// </summary>
    private static PosOrderTableMoveRuntimeResult RejectedRuntime(PosOrderTableMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap, PosOrderTableMoveSnapshot floor, string code, string message)
        => new(new PosKernelExecutionContext(request.BusinessId, request.BranchId, request.NodeId, request.DeviceId,
            request.UserId, "pos-order-table-move-kernel-v1",
            "pos-order-table-move-v1", floor.SnapshotHash, request.OperationId,
            request.IdempotencyKey, request.CreatedAtUtc, bootstrap.Policy!, request.UserScopeSha256,
            request.RoleVersion), Reject(code, message));
}

public static class PosOrderTableMoveCommandPayloadParser
{
    /// <summary>
    /// The exact set of property names a payload must contain, no more and no fewer.
    /// </summary>
    private static readonly string[] Properties =
    [
        "expectedFloorSha256", "expectedOrderVersion", "expectedSourceTableOccupancyVersion",
        "expectedTargetTableOccupancyVersion", "orderSyncId", "sourceTableSyncId", "targetTableSyncId"
    ];

    public static PosOrderTableMoveCommand Parse(ReadOnlyMemory<byte> payload)
    {
        // Malformed JSON throws JsonException here, the same exception type every later check
        // throws.
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        RequireExactShape(root);
        var command = new PosOrderTableMoveCommand(
            RequiredId(root, "orderSyncId"),
            Positive(root, "expectedOrderVersion"),
            RequiredId(root, "sourceTableSyncId"),
            Positive(root, "expectedSourceTableOccupancyVersion"),
            RequiredId(root, "targetTableSyncId"),
            Positive(root, "expectedTargetTableOccupancyVersion"),
            RequiredHash(root, "expectedFloorSha256"));
        // Because RequiredId accepts only canonical lowercase GUID text, an ordinal comparison is
        // enough to detect the same table written twice.
        if (string.Equals(command.SourceTableStableSyncId, command.TargetTableStableSyncId, StringComparison.Ordinal))
            throw new JsonException("The table-move source and target identities must differ.");
        return command;
    }

    private static void RequireExactShape(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("The table-move payload must be an object.");
        var names = root.EnumerateObject().Select(property => property.Name).ToArray();
        // A repeated name fails the Distinct count even when the total is seven, so a duplicated
        // property cannot stand in for a missing one.
        if (names.Length != Properties.Length || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || names.Any(name => !Properties.Contains(name, StringComparer.Ordinal)))
            throw new JsonException("The table-move payload shape is not canonical.");
    }

    private static string RequiredId(JsonElement root, string name)
    {
        // The text must round-trip through the hyphenated "D" format unchanged, so uppercase,
        // braced or empty GUIDs all throw.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } text || !Guid.TryParseExact(text, "D", out var identifier)
            || identifier == Guid.Empty || text != identifier.ToString("D"))
            throw new JsonException($"Invalid {name}.");
        return text;
    }

    private static long Positive(JsonElement root, string name)
    {
        // Fractions and values outside the range of long fail TryGetInt64, and zero or negative
        // versions throw as well.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var result) || result <= 0)
            throw new JsonException($"Invalid {name}.");
        return result;
    }

    private static string RequiredHash(JsonElement root, string name)
    {
        // The expected floor hash must be 64 lowercase hex characters, matching the form required
        // of snapshot hashes in the runtime adapter.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { Length: 64 } hash
            || hash.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new JsonException($"Invalid {name}.");
        return hash;
    }
}
