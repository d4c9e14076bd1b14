/*
 * Holds three helpers for an edge transport: reason-code checks that mark a reconciliation failure
 * as recoverable, the header names and device-id rule used on requests, and a byte-exact JSON form
 * for a typed V2 POS command. Serialize writes every member in one fixed order, passes the bytes
 * through CanonicalJsonV1 and caps the result at 917,504 bytes. Parse checks the JSON shape and
 * rebuilds the command through the registry descriptor. It then serializes that command again and
 * accepts the input only when the bytes match exactly. Both paths zero their temporary buffers
 * when they finish.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeReconciliationFailureV2
{
    /// <summary>
    /// A reason counts as recoverable when it is a kernel evidence failure, a historical authority
    /// failure, or one of the exact codes listed here. Matching is exact and case-sensitive, so a
    /// null reason or an unknown code returns false.
    /// </summary>
    public static bool IsRecoverableEvidenceFailure(string? reason) =>
        IsKernelEvidenceFailure(reason)
        || IsHistoricalAuthorityFailure(reason)
        || reason is "edge_pos_payment_refund_evidence_drift"
            or "edge_pos_order_refund_commit_rejected"
            or "edge_pos_pinned_artifact_temporal_invalid"
            or "edge_pos_payment_manual_pinned_artifact_temporal_invalid"
            or "edge_pos_order_discount_pinned_artifact_temporal_invalid"
            or "edge_pos_payment_reversal_artifact_temporal_invalid"
            or "edge_pos_order_discount_pinned_artifact_payload_invalid"
            or "edge_pos_order_item_options_artifact_temporal_invalid"
            or "edge_customer_balance_exact_artifact_temporal_invalid"
            or "edge_pos_order_state_artifact_temporal_invalid"
            or "edge_pos_table_state_artifact_temporal_invalid"
            or "edge_customer_create_exact_artifact_temporal_invalid"
            or "edge_customer_update_exact_artifact_temporal_invalid"
            or "edge_customer_transfer_exact_artifact_temporal_invalid";
    /// <summary>
    /// Recognises authority failures in two ways: a fixed list of exact codes, or a
    /// "&lt;mutation&gt;_current_&lt;cause&gt;" code where both the mutation prefix and the cause
    /// suffix come from closed lists.
    /// </summary>
    private static bool IsHistoricalAuthorityFailure(string? reason)
    {
        if (reason is null)
        {
            return false;
        }
        // These codes are matched whole. Codes such as "inventory_current_user_unavailable"
        // contain "_current_" but their "inventory" prefix is not in the mutation list, so they
        // are only caught here.
        if (reason is "edge_pos_cash_shift_current_authority_rejected"
            or "pos_delivery_lifecycle_permission_revoked"
            or "pos_delivery_lifecycle_module_disabled"
            or "inventory_current_user_unavailable"
            or "inventory_current_role_conflict"
            or "inventory_current_authority_rejected"
            or "inventory_current_stock_module_unavailable")
        {
            return true;
        }
        // Only the first "_current_" splits the code. For example,
        // "edge_pos_table_move_current_permission_revoked" gives prefix "edge_pos_table_move" and
        // suffix "permission_revoked", which returns true.
        var currentIndex = reason.IndexOf("_current_", StringComparison.Ordinal);
        if (currentIndex < 0)
        {
            return false;
        }
        var prefix = reason[..currentIndex];
        var mutationFailure =
            prefix
                is "edge_pos_order_create"
                    or "edge_pos_order_item_add"
                    or "edge_pos_payment_manual"
                    or "edge_pos_order_discount"
                    or "edge_pos_order_item_cancel"
                    or "edge_pos_order_item_note"
                    or "edge_pos_order_item_quantity"
                    or "edge_pos_table_move"
                    or "edge_pos_table_merge";
        // A known cause after an unlisted prefix is still rejected. For example,
        // "edge_pos_payment_refund_current_permission_revoked" returns false.
        if (!mutationFailure)
        {
            return false;
        }
        // The suffix must equal a listed cause exactly, so trailing text such as "user_inactive_x"
        // makes the match fail.
        var suffix = reason[(currentIndex + "_current_".Length)..];
        return suffix
            is "role_version_stale"
                or "permission_revoked"
                or "user_inactive"
                or "business_inactive"
                or "takeaway_disabled"
                or "pos_module_disabled"
                or "dine_in_disabled"
                or "increase_permission_revoked"
                or "decrease_permission_revoked";
    }
    /// <summary>
    /// Any code ending in "_kernel_evidence_mismatch" matches, whatever its prefix. The "_invalid"
    /// variants match only for the five listed codes. A null reason yields null from EndsWith,
    /// which is not equal to true, so it falls through to the pattern, which null does not match.
    /// </summary>
    public static bool IsKernelEvidenceFailure(string? reason) =>
        reason?.EndsWith(
            "_kernel_evidence_mismatch",
            StringComparison.Ordinal) == true
        || reason is "edge_pos_table_move_kernel_evidence_invalid"
            or "edge_pos_table_merge_kernel_evidence_invalid"
            or "edge_pos_table_state_kernel_evidence_invalid"
            or "edge_pos_payment_reversal_kernel_evidence_invalid"
            or "edge_pos_payment_refund_kernel_evidence_invalid";
}

/// <summary>
/// Holds the header names and fixed header values exchanged between the edge and its peer. It also
/// holds the one check applied to the local device id header.
/// </summary>
public static class HybridEdgeTransportHeaders
{
    public const string InventoryStockHeadsVersion =
        "X-RenbeVex-Inventory-Stock-Heads-Version";
    public const string InventoryReconciliationOperation =
        "X-RenbeVex-Inventory-Reconciliation-Operation";
    public const string InventoryInclusionEffectVersion =
        "X-RenbeVex-Inventory-Inclusion-Effect-Version";
    public const string InventoryContentRevalidation =
        "X-RenbeVex-Inventory-Content-Revalidation";
    /// <summary>
    /// Flag values for the paired headers above. Each flag is sent as the literal "1".
    /// </summary>
    public const string InventoryContentRevalidationValue = "1";
    public const string LocalReversalRebaseVersion =
        "X-RenbeVex-Local-Reversal-Rebase-Version";
    public const string LocalReversalRebaseVersionValue = "1";
    public const string LocalReversalRebaseBehind =
        "X-RenbeVex-Local-Reversal-Rebase-Behind";
    public const string LocalReversalRebaseBehindValue = "1";
    public const string LocalPaymentRebaseVersion =
        "X-RenbeVex-Local-Payment-Rebase-Version";
    public const string LocalPaymentRebaseVersionValue = "1";
    /// <summary>
    /// Upper bound, inclusive, on the trimmed length of a local device id checked by
    /// TryNormalizeLocalDeviceId.
    /// </summary>
    public const int MaximumLocalDeviceIdLength = 128;
    public const string BridgeDeviceToken = "X-Bridge-Device-Token";
    public const string LocalDeviceId = "X-RenbeVex-Edge-Local-Device-Id";
    public const string PrincipalLease = "X-RenbeVex-Edge-Principal-Lease";
    public const string ManagedLanSessionId = "X-RenbeVex-Managed-Lan-Session-Id";
    public const string PrincipalLeaseRenewal =
        "X-RenbeVex-Edge-Principal-Lease-Renewal";
    public const string PrincipalLeaseRenewalExpiresAt =
        "X-RenbeVex-Edge-Principal-Lease-Renewal-Expires-At";
    public const string CommandResponseSha256 =
        "X-RenbeVex-Edge-Command-Response-Sha256";
    public const string CommandResponseSigningKeyId =
        "X-RenbeVex-Edge-Command-Response-Key-Id";
    public const string CommandResponseSignature =
        "X-RenbeVex-Edge-Command-Response-Signature";
    public const string CommandStatusInquiryResponseSha256 =
        "X-RenbeVex-Edge-Command-Status-Response-Sha256";
    public const string CommandStatusInquiryResponseSigningKeyId =
        "X-RenbeVex-Edge-Command-Status-Response-Key-Id";
    public const string CommandStatusInquiryResponseSignature =
        "X-RenbeVex-Edge-Command-Status-Response-Signature";
    public const string BranchAuthorityEpoch = "X-RenbeVex-Branch-Authority-Epoch";
    public const string BranchAuthorityStateDigest =
        "X-RenbeVex-Branch-Authority-State-Digest";
    /// <summary>
    /// Values for the bundle refresh header. "1" requests a refresh and "local-only" asks for the
    /// local-only mode.
    /// </summary>
    public const string BundleRefresh = "X-Hybrid-Edge-Bundle-Refresh";
    public const string BundleRefreshRequested = "1";
    public const string BundleLocalOnlyRequested = "local-only";

    /// <summary>
    /// Trims the value, then accepts it only when 1 to 128 characters remain and each character is
    /// an ASCII letter, a digit, or one of ". _ ~ -", which is the URI unreserved set. For example,
    /// "  pos-01 " normalizes to "pos-01". Null, whitespace-only input, or input containing "/"
    /// fails with an empty output.
    /// </summary>
    public static bool TryNormalizeLocalDeviceId(
        string? value,
        out string normalized)
    {
        var candidate = value?.Trim() ?? string.Empty;
        if (candidate.Length is < 1 or > MaximumLocalDeviceIdLength
            || candidate.Any(character =>
                !(character is >= 'A' and <= 'Z'
                    or >= 'a' and <= 'z'
                    or >= '0' and <= '9'
                    or '.'
                    or '_'
                    or '~'
                    or '-')))
        {
            normalized = string.Empty;
            return false;
        }
        normalized = candidate;
        return true;
    }
}

/// <summary>
/// Converts V2 POS commands to and from one canonical UTF-8 JSON encoding. Parse relies on
/// Serialize to decide whether its input is already canonical.
/// </summary>
internal static class HybridEdgeTypedPosCommandSerializerV2
{
    /// <summary>
    /// Writes the root members in the same order as RootProperties, so that the strict shape check
    /// in Parse accepts its own output.
    /// </summary>
    internal static byte[] Serialize(HybridEdgeTypedPosCommandV2 command)
    {
        ArgumentNullException.ThrowIfNull(command);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("aggregateId", command.AggregateId);
            writer.WriteString("aggregateType", command.AggregateType);
            // Null values are written as JSON null rather than left out, because Parse requires
            // every member to be present.
            WriteNullableInt64(writer, "branchId", command.BranchId);
            writer.WriteStartArray("bundlePins");
            foreach (var pin in command.BundlePins)
            {
                WritePin(writer, pin);
            }
            writer.WriteEndArray();
            writer.WriteNumber("businessId", command.BusinessId);
            writer.WriteNumber(
                "commandContractVersion",
                command.CommandContractVersion);
            writer.WriteString("commandType", command.CommandType);
            writer.WriteString(
                "createdAtUtc",
                HybridEdgePosOrderCommandTimestampV1.Format(command.CreatedAtUtc));
            writer.WriteString("deviceId", command.DeviceId);
            writer.WriteString("engineVersion", command.EngineVersion);
            WriteNullableInt64(
                writer,
                "expectedAggregateVersion",
                command.ExpectedAggregateVersion);
            writer.WriteNumber("fencingEpoch", command.FencingEpoch);
            writer.WriteString("idempotencyKey", command.IdempotencyKey);
            writer.WriteString("nodeId", command.NodeId);
            writer.WriteString(
                "offlineLeaseScopeKey",
                command.OfflineLeaseScopeKey);
            writer.WriteString("operationId", command.OperationId);
            writer.WritePropertyName("payload");
            // The payload bytes are inserted unchanged, and validation stays on, so a payload that
            // is not valid JSON throws here. The payload copy is zeroed whether or not the write
            // succeeds.
            var payload = command.GetCanonicalPayloadJsonUtf8();
            try
            {
                writer.WriteRawValue(payload, skipInputValidation: false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            writer.WriteString(
                "permissionLeaseId",
                command.PermissionLeaseId);
            writer.WriteString(
                "requiredCapability",
                command.RequiredCapability);
            writer.WriteString(
                "requiredLeasePermission",
                command.RequiredLeasePermission);
            writer.WriteString(
                "requiredPermission",
                command.RequiredPermission);
            writer.WriteNumber("roleVersion", command.RoleVersion);
            writer.WriteString("userId", command.UserId);
            writer.WriteString("userScopeSha256", command.UserScopeSha256);
            writer.WriteEndObject();
        }
        // The writer is disposed before this line, which flushes everything into the stream;
        // reading the stream earlier could miss buffered output.
        var raw = stream.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // 917,504 bytes is 896 × 1024. Parse uses the same limit, so any command that
            // serializes successfully stays within what Parse accepts.
            if (canonical.Length > 917_504)
            {
                throw new InvalidDataException("The canonical V2 POS command exceeds its size limit.");
            }
            // The result is handed out and the local variable is pointed at an empty array. The
            // finally block then zeroes only buffers that are not returned, and on an exception it
            // still wipes the canonical bytes.
            var result = canonical;
            canonical = [];
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Rejects empty or oversized input before any parsing. It works on a private copy so the copy
    /// can be zeroed afterwards.
    /// </summary>
    internal static HybridEdgeTypedPosCommandV2 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > 917_504)
        {
            throw new InvalidDataException("The V2 POS command is empty or oversized.");
        }
        var input = canonicalJsonUtf8.ToArray();
        var payloadUtf8 = Array.Empty<byte>();
        var canonicalUtf8 = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(input);
            var root = document.RootElement;
            // The shape check runs first, so the GetProperty calls below cannot miss a member.
            // Extra, missing, duplicate or reordered members are all rejected here.
            RequireExactObject(root, RootProperties);
            payloadUtf8 = System.Text.Encoding.UTF8.GetBytes(
                root.GetProperty("payload").GetRawText());
            // The command type, contract version and engine version select the registry
            // descriptor, and the command is built from that descriptor. aggregateType,
            // offlineLeaseScopeKey and the required-permission members are checked for presence
            // but not passed to Create.
            var commandType = RequiredString(root, "commandType");
            var commandContractVersion = root
                .GetProperty("commandContractVersion")
                .GetInt32();
            var descriptor = HybridEdgePosCommandRegistryV2.Require(
                commandType,
                commandContractVersion,
                RequiredString(root, "engineVersion"));
            var command = HybridEdgeTypedPosCommandV2.Create(
                descriptor,
                RequiredString(root, "operationId"),
                RequiredString(root, "idempotencyKey"),
                root.GetProperty("businessId").GetInt32(),
                OptionalInt64(root, "branchId"),
                RequiredString(root, "nodeId"),
                RequiredString(root, "deviceId"),
                RequiredString(root, "userId"),
                RequiredString(root, "userScopeSha256"),
                root.GetProperty("roleVersion").GetInt32(),
                RequiredString(root, "permissionLeaseId"),
                root.GetProperty("fencingEpoch").GetInt64(),
                ReadTimestamp(root, "createdAtUtc"),
                RequiredString(root, "aggregateId"),
                OptionalInt64(root, "expectedAggregateVersion"),
                payloadUtf8,
                ReadPins(root.GetProperty("bundlePins")));
            // Serializing the rebuilt command again and comparing bytes rejects any input that is
            // not in canonical form or that disagrees with the values the rebuilt command
            // produces, including the members not read above. FixedTimeEquals also returns false
            // when the lengths differ.
            canonicalUtf8 = Serialize(command);
            if (!CryptographicOperations.FixedTimeEquals(input, canonicalUtf8))
            {
                throw new InvalidDataException("The V2 POS command is not canonical.");
            }
            return command;
        }
        catch (Exception error) when (
            error is JsonException
                or ArgumentException
                or FormatException
                or InvalidOperationException
                or OverflowException)
        {
            throw new InvalidDataException("The V2 POS command is invalid.", error);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(payloadUtf8);
            CryptographicOperations.ZeroMemory(canonicalUtf8);
        }
    }

    /// <summary>
    /// Pins keep the order of the JSON array, which matters because re-serialization writes them
    /// back in that same order.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> ReadPins(
        System.Text.Json.JsonElement pins)
    {
        if (pins.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw new InvalidDataException("The V2 POS command bundle pins are invalid.");
        }
        return [.. pins.EnumerateArray().Select(ReadPin)];
    }

    private static HybridEdgeCommandDispatchBundlePinV2 ReadPin(
        System.Text.Json.JsonElement pin)
    {
        // Each pin must contain exactly the PinProperties names, in that order.
        RequireExactObject(pin, PinProperties);
        return new HybridEdgeCommandDispatchBundlePinV2(
            RequiredString(pin, "bundleType"),
            pin.GetProperty("businessId").GetInt32(),
            OptionalInt64(pin, "branchId"),
            RequiredString(pin, "userScopeSha256"),
            pin.GetProperty("roleVersion").GetInt32(),
            RequiredString(pin, "nodeId"),
            RequiredString(pin, "deviceId"),
            RequiredString(pin, "generationId"),
            RequiredString(pin, "snapshotVersion"),
            RequiredString(pin, "payloadSha256"));
    }

    /// <summary>
    /// Writes pin members in the same order as PinProperties, which keeps Serialize and ReadPin
    /// consistent with each other.
    /// </summary>
    private static void WritePin(
        Utf8JsonWriter writer,
        HybridEdgeCommandDispatchBundlePinV2 pin)
    {
        writer.WriteStartObject();
        WriteNullableInt64(writer, "branchId", pin.BranchId);
        writer.WriteString("bundleType", pin.BundleType);
        writer.WriteNumber("businessId", pin.BusinessId);
        writer.WriteString("deviceId", pin.DeviceId);
        writer.WriteString("generationId", pin.GenerationId);
        writer.WriteString("nodeId", pin.NodeId);
        writer.WriteString("payloadSha256", pin.PayloadSha256);
        writer.WriteNumber("roleVersion", pin.RoleVersion);
        writer.WriteString("snapshotVersion", pin.SnapshotVersion);
        writer.WriteString("userScopeSha256", pin.UserScopeSha256);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes a nullable number, producing JSON null when there is no value so the member is never
    /// omitted.
    /// </summary>
    private static void WriteNullableInt64(
        Utf8JsonWriter writer,
        string propertyName,
        long? value)
    {
        if (value.HasValue)
        {
            writer.WriteNumber(propertyName, value.Value);
        }
        else
        {
            writer.WriteNull(propertyName);
        }
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int64, or null. A fractional or out-of-range number, a
    /// string, or any other kind throws.
    /// </summary>
    private static long? OptionalInt64(System.Text.Json.JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        switch (value.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Number when value.TryGetInt64(out var result):
                return result;
            case System.Text.Json.JsonValueKind.Null:
                return null;
        }
        throw new InvalidDataException($"The V2 POS command '{name}' member is invalid.");
    }

    /// <summary>
    /// The timestamp must be a string that HybridEdgePosOrderCommandTimestampV1 can parse.
    /// Serialize uses the same type to format it, so only its formatted shape survives the byte
    /// comparison.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(
        System.Text.Json.JsonElement owner,
        string name)
    {
        if (!HybridEdgePosOrderCommandTimestampV1.TryParse(
            RequiredString(owner, name),
            out var result))
        {
            throw new InvalidDataException("The V2 POS command timestamp is invalid.");
        }
        return result;
    }

    /// <summary>
    /// Requires a JSON string. JSON null and other kinds are rejected, but an empty string is
    /// returned as it is.
    /// </summary>
    private static string RequiredString(
        System.Text.Json.JsonElement owner,
        string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == System.Text.Json.JsonValueKind.String
            && value.GetString() is { } result
                ? result
                : throw new InvalidDataException(
                    $"The V2 POS command '{name}' member is invalid.");
    }

    /// <summary>
    /// Compares the member names, in document order, with the expected list using ordinal
    /// comparison. For example, an object with the same names in a different order, or with one
    /// name repeated, fails.
    /// </summary>
    private static void RequireExactObject(
        System.Text.Json.JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new InvalidDataException("The V2 POS command object is invalid.");
        }
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != expected.Count || !names.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The V2 POS command shape is invalid.");
        }
    }

    /// <summary>
    /// The order of this list is part of the canonical form and must match the write order in
    /// Serialize.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "aggregateId",
        "aggregateType",
        "branchId",
        "bundlePins",
        "businessId",
        "commandContractVersion",
        "commandType",
        "createdAtUtc",
        "deviceId",
        "engineVersion",
        "expectedAggregateVersion",
        "fencingEpoch",
        "idempotencyKey",
        "nodeId",
        "offlineLeaseScopeKey",
        "operationId",
        "payload",
        "permissionLeaseId",
        "requiredCapability",
        "requiredLeasePermission",
        "requiredPermission",
        "roleVersion",
        "userId",
        "userScopeSha256"
    ];

    /// <summary>
    /// The order of this list must match the write order in WritePin.
    /// </summary>
    private static readonly string[] PinProperties =
    [
        "branchId",
        "bundleType",
        "businessId",
        "deviceId",
        "generationId",
        "nodeId",
        "payloadSha256",
        "roleVersion",
        "snapshotVersion",
        "userScopeSha256"
    ];
}
