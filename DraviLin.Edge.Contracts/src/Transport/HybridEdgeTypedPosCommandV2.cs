/*
 * Builds and holds an immutable POS command envelope whose scope fields, identifiers, canonical
 * JSON payload and bundle pins have been checked against the registered command descriptor. Create
 * checks the descriptor against the registry, then range-checks the scope counters, branch and
 * timestamp. It copies the payload into an owned canonical buffer, validates that payload and the
 * pins, and normalizes identifiers into a new instance, zeroing the buffer if any step throws. The
 * payload bytes stay private: readers get a parsed clone or a copied array. Serialization, hashing
 * and parsing go through HybridEdgeTypedPosCommandSerializerV2, and ResolveRequiredBundleTypes
 * decides which pins a command must carry, in what order.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Instances come from Create, whose validations are the invariants every field relies on; the
/// descriptor-backed properties below read straight through to the registered descriptor.
/// </summary>
public sealed class HybridEdgeTypedPosCommandV2
{
    /// <summary>
    /// Upper bound enforced by RequireCanonicalPayload: 768 * 1024 = 786432 bytes; a payload of
    /// 786433 bytes is rejected before any parsing.
    /// </summary>
    public const int MaximumCommandPayloadBytes = 768 * 1024;
    public const int MaximumCanonicalPayloadBytes = 896 * 1024;

    /// <summary>
    /// Owned canonical payload buffer; it is never handed out directly, since Payload parses it and
    /// GetCanonicalPayloadJsonUtf8 copies it.
    /// </summary>
    private readonly byte[] canonicalPayloadJsonUtf8;

    private HybridEdgeTypedPosCommandV2(
        HybridEdgePosCommandDescriptorV2 descriptor,
        string operationId,
        string idempotencyKey,
        int businessId,
        long? branchId,
        string nodeId,
        string deviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        string permissionLeaseId,
        long fencingEpoch,
        DateTimeOffset createdAtUtc,
        string aggregateId,
        long? expectedAggregateVersion,
        byte[] canonicalPayloadJsonUtf8,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins)
    {
        Descriptor = descriptor;
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        BusinessId = businessId;
        BranchId = branchId;
        NodeId = nodeId;
        DeviceId = deviceId;
        UserId = userId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        PermissionLeaseId = permissionLeaseId;
        FencingEpoch = fencingEpoch;
        CreatedAtUtc = createdAtUtc;
        AggregateId = aggregateId;
        ExpectedAggregateVersion = expectedAggregateVersion;
        this.canonicalPayloadJsonUtf8 = canonicalPayloadJsonUtf8;
        BundlePins = bundlePins;
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }
    public string CommandType => Descriptor.CommandType;
    public int CommandContractVersion => Descriptor.CommandContractVersion;
    public string EngineVersion => Descriptor.EngineVersion;
    public string AggregateType => Descriptor.AggregateType;
    public string RequiredCapability => Descriptor.RequiredCapability;
    public string RequiredPermission => Descriptor.RequiredPermission;
    public string OfflineLeaseScopeKey => Descriptor.OfflineLeaseScopeKey;
    public string RequiredLeasePermission => Descriptor.RequiredLeasePermission;
    public string OperationId { get; }
    public string IdempotencyKey { get; }
    public int BusinessId { get; }
    // Branch scope stays explicit in the envelope, but its value is always null.
    public long? BranchId { get; }
    public string NodeId { get; }
    public string DeviceId { get; }
    public string UserId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
    public string PermissionLeaseId { get; }
    public long FencingEpoch { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public string AggregateId { get; }
    public long? ExpectedAggregateVersion { get; }
    public ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins { get; }
    public int PayloadSchemaVersion => Descriptor.PayloadSchemaVersion;

    /// <summary>
    /// The canonical payload as a detached JSON value; each read parses a fresh copy.
    /// </summary>
    public JsonElement Payload
    {
        get
        {
            // Clone lets the returned element outlive the disposed document, so every read costs a
            // full parse of the buffer.
            using var document = JsonDocument.Parse(canonicalPayloadJsonUtf8);
            return document.RootElement.Clone();
        }
    }

    public static HybridEdgeTypedPosCommandV2 Create(
        HybridEdgePosCommandDescriptorV2 descriptor,
        string operationId,
        string idempotencyKey,
        int businessId,
        long? branchId,
        string nodeId,
        string deviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        string permissionLeaseId,
        long fencingEpoch,
        DateTimeOffset createdAtUtc,
        string aggregateId,
        long? expectedAggregateVersion,
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Require looks the descriptor up by type, contract version and engine version; everything
        // below uses the registry's copy, so a caller-built descriptor that differs from it is
        // rejected.
        var relayDescriptor = HybridEdgePosCommandRegistryV2.Require(
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion);
        if (!Equals(relayDescriptor, descriptor))
        {
            throw new ArgumentException(
                "The command descriptor is not the registered descriptor.",
                nameof(descriptor));
        }

        // fencingEpoch must lie strictly between 0 and long.MaxValue, so 1 passes while 0 and
        // long.MaxValue both throw.
        if (businessId <= 0 ||
            roleVersion <= 0 ||
            fencingEpoch is <= 0 or >= long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(businessId),
                "The command scope counters must be within the supported monotonic range.");
        }
        if (branchId is not null)
        {
            throw new ArgumentException(
                "Hybrid Edge V2 reserves branch scope as null.",
                nameof(branchId));
        }
        // A default timestamp or any non-zero offset is refused, so a local time such as +02:00
        // must be converted to UTC before calling.
        if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The command creation time must be explicit UTC.",
                nameof(createdAtUtc));
        }
        // Only descriptors that require an expected aggregate version are checked here; others may
        // pass any value, including null, to the payload validator.
        if (relayDescriptor.RequiresExpectedAggregateVersion &&
            !HasValidExpectedAggregateVersion(
                relayDescriptor,
                expectedAggregateVersion))
        {
            throw new ArgumentOutOfRangeException(nameof(expectedAggregateVersion));
        }

        // The aggregate id is normalized before the try block, so a failure here throws before any
        // payload buffer exists to be zeroed.
        var normalizedAggregateId = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
            aggregateId,
            nameof(aggregateId));
        // From here on canonicalPayload is an owned array; on success it becomes the instance
        // field, otherwise the catch below wipes it.
        var canonicalPayload = RequireCanonicalPayload(canonicalPayloadJsonUtf8);
        try
        {
            HybridEdgePosCommandPayloadValidatorV2.Validate(
                relayDescriptor,
                canonicalPayload,
                normalizedAggregateId,
                expectedAggregateVersion);
            var pins = ValidatePins(
                relayDescriptor,
                canonicalPayload,
                bundlePins,
                businessId,
                branchId,
                userScopeSha256,
                roleVersion,
                nodeId,
                deviceId);
            // The identifier normalizations run inside the try, so a bad operation id, key or user
            // id also triggers the zeroing of the payload buffer.
            return new HybridEdgeTypedPosCommandV2(
                relayDescriptor,
                HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(
                    operationId,
                    nameof(operationId)),
                HybridEdgePosOrderCommandGuardV1.NormalizeIdempotencyKey(
                    idempotencyKey,
                    nameof(idempotencyKey)),
                businessId,
                branchId,
                HybridEdgePosOrderCommandGuardV1.NormalizeDurableIdentity(
                    nodeId,
                    nameof(nodeId)),
                HybridEdgePosOrderCommandGuardV1.NormalizeLocalDeviceId(
                    deviceId,
                    nameof(deviceId)),
                HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
                    userId,
                    nameof(userId)),
                HybridEdgePosOrderCommandGuardV1.NormalizeSha256(
                    userScopeSha256,
                    nameof(userScopeSha256)),
                roleVersion,
                HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
                    permissionLeaseId,
                    nameof(permissionLeaseId)),
                fencingEpoch,
                createdAtUtc,
                normalizedAggregateId,
                expectedAggregateVersion,
                canonicalPayload,
                pins);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
            throw;
        }
    }

    private static bool HasValidExpectedAggregateVersion(
        HybridEdgePosCommandDescriptorV2 descriptor,
        long? value)
    {
        // Creation-style commands must expect version 0, lifecycle and posting commands accept 0
        // up to long.MaxValue - 1, and any other type needs a positive value; null fails every
        // branch, since neither == 0 nor the patterns match null.
        return descriptor.CommandType switch
        {
            "order.created" or "customer.created" or "low-stock.acknowledgement" =>
                value == 0,
            "purchase-order.lifecycle" or "purchase-document.post" =>
                value is >= 0 and < long.MaxValue,
            "cash-shift.lifecycle" =>
                value is >= 0 and < long.MaxValue,
            _ => value is > 0
        };
    }

    public byte[] GetCanonicalPayloadJsonUtf8()
    {
        // Return a fresh copy per caller.
        return canonicalPayloadJsonUtf8.ToArray();
    }

    /// <summary>
    /// Produces the full serialized command, not just the payload, and each call returns a new
    /// array from the serializer.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        return HybridEdgeTypedPosCommandSerializerV2.Serialize(this);
    }

    // SHA-256 over the complete canonical command object. Neither the canonical
    // payload nor its hash is surfaced through ToString.
    public string ComputeCanonicalSha256()
    {
        // The envelope contains the payload, so the temporary array is zeroed in finally whether
        // or not hashing succeeds.
        var envelope = GetCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(envelope);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelope);
        }
    }

    public static HybridEdgeTypedPosCommandV2 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        return HybridEdgeTypedPosCommandSerializerV2.Parse(canonicalJsonUtf8);
    }

    public override string ToString()
    {
        // The protected business payload and all user or relay identifiers
        // are never surfaced through string conversion.
        return $"{nameof(HybridEdgeTypedPosCommandV2)} {{ " +
            $"CommandType = {CommandType}, " +
            $"CommandContractVersion = {CommandContractVersion}, " +
            $"EngineVersion = {EngineVersion}, " +
            $"Identity = [REDACTED], " +
            $"Payload = [PROTECTED] }}";
    }

    private static byte[] RequireCanonicalPayload(ReadOnlySpan<byte> value)
    {
        // Size is checked on the caller's span before any copy is made.
        if (value.IsEmpty || value.Length > MaximumCommandPayloadBytes)
        {
            throw new ArgumentException(
                "The command payload is empty or oversized.",
                nameof(value));
        }

        // The span is copied so parsing and the final wipe act on a buffer this method owns.
        var owned = value.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(owned);
            // Only an object root is accepted; a root array or scalar such as 42 is valid JSON but
            // rejected here.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException(
                    "The command payload must be a JSON object.",
                    nameof(value));
            }
            // Re-canonicalizing and comparing byte for byte means input must already be canonical;
            // FixedTimeEquals also returns false when the lengths differ.
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(owned);
            if (!CryptographicOperations.FixedTimeEquals(owned, canonical))
            {
                throw new ArgumentException(
                    "The command payload must already be canonical JSON.",
                    nameof(value));
            }
            // Swapping canonical for an empty array before returning keeps the finally block from
            // zeroing the buffer handed back to the caller.
            var result = canonical;
            canonical = Array.Empty<byte>();
            return result;
        }
        catch (JsonException error)
        {
            throw new ArgumentException(
                "The command payload is invalid JSON.",
                nameof(value),
                error);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(owned);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> ValidatePins(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins,
        int businessId,
        long? branchId,
        string userScopeSha256,
        int roleVersion,
        string nodeId,
        string deviceId)
    {
        // The required list may depend on the pin count and payload content, so it is resolved
        // before the count check below.
        var requiredTypes = ResolveRequiredBundleTypes(
            descriptor,
            canonicalPayloadJsonUtf8,
            pins);
        // Pins are matched by position: pin i must carry bundle type requiredTypes[i], so a
        // complete set in the wrong order still fails.
        if (pins.IsDefault || pins.Length != requiredTypes.Length)
        {
            throw new ArgumentException(
                "The command bundle pin set is incomplete.",
                nameof(pins));
        }

        // Copying into an array gives the loop and the returned ImmutableArray a snapshot the
        // caller's collection cannot change.
        var values = pins.ToArray();
        // Historical receipts keep their signed pin provenance instead of the
        // command's current role, user scope and device.
        var allowsHistoricalPayload = AllowsHistoricalProvenancePinScope(descriptor);
        // Every pin must match the command's exact business, branch and node scope.
        for (var i = 0; i < values.Length; i++)
        {
            // A null element is reported as an argument error instead of failing on the first
            // property read.
            var pin = values[i]
                ?? throw new ArgumentException("A command bundle pin is null.", nameof(pins));
            // Business, branch and node are checked for every pin; role version, user scope hash
            // and device are compared with the command only when historical provenance is not
            // allowed.
            if (!string.Equals(pin.BundleType, requiredTypes[i], StringComparison.Ordinal) ||
                pin.BusinessId != businessId ||
                pin.BranchId != branchId ||
                !string.Equals(pin.NodeId, nodeId, StringComparison.Ordinal) ||
                (!allowsHistoricalPayload &&
                    (pin.RoleVersion != roleVersion ||
                        !string.Equals(
                            pin.UserScopeSha256,
                            userScopeSha256,
                            StringComparison.Ordinal) ||
                        !string.Equals(pin.DeviceId, deviceId, StringComparison.Ordinal))))
            {
                throw new ArgumentException(
                    "A command bundle pin does not match its descriptor or scope.",
                    nameof(pins));
            }

            // Re-validate the pin fields after moving pins across assembly boundaries.
            HybridEdgeCommandTransportGuardV1.ValidateSha256(
                pin.UserScopeSha256,
                nameof(pin.UserScopeSha256));
            HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
                pin.NodeId,
                128,
                nameof(pin.NodeId));
            HybridEdgeCommandTransportGuardV1.ValidateDeviceId(
                pin.DeviceId,
                nameof(pin.DeviceId));
            HybridEdgeCommandTransportGuardV1.ValidateSha256(
                pin.GenerationId,
                nameof(pin.GenerationId));
            HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
                pin.SnapshotVersion,
                128,
                nameof(pin.SnapshotVersion));
            HybridEdgeCommandTransportGuardV1.ValidateSha256(
                pin.PayloadSha256,
                nameof(pin.PayloadSha256));
        }

        // With historical provenance, role, scope and device are not tied to the command, but
        // values[0] sets the values every other pin must repeat.
        if (allowsHistoricalPayload)
        {
            // Descriptor payload content is historical, but every pin belongs
            // to one coherent signed principal/device. Branch and business
            // were already constrained above.
            var provenance = values[0];
            if (values.Skip(1).Any(pin =>
                pin.RoleVersion != provenance.RoleVersion ||
                !string.Equals(
                    pin.UserScopeSha256,
                    provenance.UserScopeSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(pin.DeviceId, provenance.DeviceId, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "The historical provenance pin scope is not exact.",
                    nameof(pins));
            }
        }

        // Returns the validated copy, not the pins array the caller passed in.
        return ImmutableArray.Create(values);
    }

    private static bool AllowsHistoricalProvenancePinScope(
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // All three descriptor fields must match exactly; any other contract or engine version of
        // the receipt command gets the strict per-command pin check.
        return descriptor.CommandType == "receipt.print-requested" &&
            descriptor.CommandContractVersion == 2 &&
            descriptor.EngineVersion == "pos-receipt-print-kernel-v1";
    }

    /// <summary>
    /// Public so other code can compute the same ordered list Create enforces; this overload also
    /// looks at the pins being offered.
    /// </summary>
    public static ImmutableArray<string> ResolveRequiredBundleTypes(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        // Example: if the base list has two types and four pins are offered, four types are
        // required, ending with catalog then discount ledger; with three pins the list stays at
        // two and ValidatePins rejects the count.
        var required = ResolveRequiredBundleTypes(
            descriptor,
            canonicalPayloadJsonUtf8);
        // Quantity updates may carry two extra pins for the catalog and
        // discount ledger bundles.
        return descriptor.CommandType == "order.item-quantity-updated" &&
            !pins.IsDefault &&
            pins.Length == required.Length + 2
            ? required.Add("pos-catalog-v1").Add("pos-discount-ledger-v1")
            : required;
    }

    public static ImmutableArray<string> ResolveRequiredBundleTypes(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // For payment commands, a non-null customerFinancialMutation property adds the
        // customer-read bundle; if it is absent or null, the descriptor's own list is used.
        if (descriptor.CommandType is "payment.manual-created" or "payment.cash-created" or
            "payment.refunded" or "payment.reversed")
        {
            // The payload is copied so the parse works on a buffer that is wiped in finally,
            // including when the mutation fails to parse.
            var owned = canonicalPayloadJsonUtf8.ToArray();
            try
            {
                using var document = JsonDocument.Parse(owned);
                if (document.RootElement.TryGetProperty(
                        "customerFinancialMutation",
                        out var mutationElement) &&
                    mutationElement.ValueKind != JsonValueKind.Null)
                {
                    // A present but malformed mutation throws rather than falling back to the
                    // shorter bundle list.
                    if (!HybridEdgeCustomerFinancialMutationV1.TryParse(
                        mutationElement,
                        out _))
                    {
                        throw new ArgumentException(
                            "The customer financial mutation is invalid.",
                            nameof(canonicalPayloadJsonUtf8));
                    }
                    return descriptor.RequiredBundleTypes.Add("pos-customer-read-v1");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(owned);
            }
        }
        // Types other than payments with a mutation and order.created use the descriptor's fixed
        // list.
        if (!string.Equals(
            descriptor.CommandType,
            "order.created",
            StringComparison.Ordinal))
        {
            return descriptor.RequiredBundleTypes;
        }

        // For order.created the bundle list is derived from the parsed order by the release
        // admission rules instead of from the descriptor.
        var payload = HybridEdgePosOrderCreatePayloadV2.Parse(canonicalPayloadJsonUtf8);
        return HybridEdgePosOrderCreateReleasePayloadAdmissionV1.RequiredBundleTypes(
            payload.Order);
    }
}
