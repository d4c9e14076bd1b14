/*
 * Decides which current-user permission set may accompany a POS command, and its SHA-256 evidence.
 * A quantity lease request carries a version and a direction, and the binding maps each direction
 * to a fixed, ordinally sorted permission array and the digest of its JSON form. RequireExact
 * first confirms the descriptor is the registry's own instance. It then either falls back to the
 * descriptor's single permission or demands a canonical array that matches what that descriptor
 * allows. RequireExactSha256 reaches the same answer from the digest alone, by hashing each
 * allowed candidate and comparing. Quantity, inventory-lifecycle and low-stock descriptors have
 * several candidate arrays, and delivery lifecycle also admits the courier lease set.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Issues only narrow per-item quantity-direction evidence.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HybridEdgeOrderItemQuantityLeaseRequestV2
{
    /// <summary>
    /// The constructor rejects every other value, so a request carrying version 1 or 3 fails.
    /// </summary>
    public const int CurrentContractVersion = 2;

    /// <summary>Allows either direction while still denying every other permission.</summary>
    public HybridEdgeOrderItemQuantityLeaseRequestV2(
        int contractVersion,
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction)
    {
        if (contractVersion != CurrentContractVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion), "The item-quantity lease request version is invalid.");
        }
        // Used only to validate the direction: any value outside Increase, Decrease and Mixed,
        // such as a cast 99, throws here, and the binding is discarded.
        HybridEdgeOrderItemQuantityLeaseBindingV2.Require(direction);
        ContractVersion = contractVersion;
        Direction = direction;
    }

    /// <summary>Exact current quantity-lease request version.</summary>
    public int ContractVersion { get; }

    /// <summary>Allowed quantity-delta direction, not a resulting command intent.</summary>
    public HybridEdgeOrderItemQuantityLeaseDirectionV2 Direction { get; }

    /// <summary>Redacts local permission evidence.</summary>
    public override string ToString() => nameof(HybridEdgeOrderItemQuantityLeaseRequestV2) + " { Direction = [REDACTED] }";
}

/// <summary>Canonical smallest current-user permission-set binding.</summary>
public sealed record HybridEdgeOrderItemQuantityLeaseBindingV2
{
    /// <summary>
    /// Private, so only Require creates instances, and each binding holds one of three fixed
    /// arrays. The digest is computed once, at construction.
    /// </summary>
    private HybridEdgeOrderItemQuantityLeaseBindingV2(
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
        ImmutableArray<string> requiredUserPermissions)
    {
        Direction = direction;
        RequiredUserPermissions = requiredUserPermissions;
        // For example, ["CanCancelOrder","CanCreateNewOrder"] is serialized to UTF-8 JSON and
        // hashed to 64 lowercase hex characters.
        RequiredUserPermissionsSha256 = HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredUserPermissions);
    }

    /// <summary>Direction whose exact permission set is represented.</summary>
    public HybridEdgeOrderItemQuantityLeaseDirectionV2 Direction { get; }

    /// <summary>Current-user permission set used by this direction boundary.</summary>
    public ImmutableArray<string> RequiredUserPermissions { get; }

    /// <summary>Digest of the Core JSON array form of <see cref="RequiredUserPermissions"/>.</summary>
    public string RequiredUserPermissionsSha256 { get; }

    /// <summary>Returns only the bounded, registry-known direction permissions.</summary>
    public static HybridEdgeOrderItemQuantityLeaseBindingV2 Require(
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction)
    {
        // The Mixed pair is listed in ordinal order ('a' < 'r' after "CanC"), which is the order
        // RequireExact's canonical check demands.
        HybridEdgeOrderItemQuantityLeaseBindingV2 binding = direction switch
        {
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Increase => new(
                direction, ImmutableArray.Create("CanCreateNewOrder")),
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Decrease => new(
                direction, ImmutableArray.Create("CanCancelOrder")),
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Mixed => new(
                direction, ImmutableArray.Create("CanCancelOrder", "CanCreateNewOrder")),
            _ => throw new ArgumentOutOfRangeException(
                nameof(direction), "The item-quantity lease direction is invalid.")
        };
        return binding;
    }

    /// <summary>Redacts permission-name transport bytes.</summary>
    public override string ToString() => nameof(HybridEdgeOrderItemQuantityLeaseBindingV2) + " { Authority = [REDACTED] }";
}

/// <summary>Core-canonical permission arrays and their SHA-256 evidence.</summary>
public static class HybridEdgeRequiredUserPermissionsV2
{
    /// <summary>Resolves descriptor absence narrowly and otherwise requires an exact set.</summary>
    public static ImmutableArray<string> RequireExact(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ImmutableArray<string> requiredUserPermissions,
        bool allowDescriptorDefault = false)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // The descriptor must be the very instance the registry returns for its type, contract
        // version and engine version, so an equal copy built elsewhere fails this reference check.
        if (!ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    descriptor.CommandType, descriptor.CommandContractVersion, descriptor.EngineVersion),
                descriptor))
        {
            throw new InvalidDataException("The permission set descriptor is not registered.");
        }
        // A default (uninitialized) array means "absent" and is kept apart from an empty one. The
        // fallback to the descriptor's single permission applies only when the caller opts in and
        // the descriptor is not action-scoped.
        if (requiredUserPermissions.IsDefault)
        {
            if (!allowDescriptorDefault || IsActionScopedDescriptor(descriptor))
            {
                throw new InvalidDataException("An exact current-user permission set is required.");
            }
            return ImmutableArray.Create(descriptor.RequiredPermission);
        }
        // Canonical means 1 to 2 entries, none blank or padded, no duplicates, in ordinal
        // ascending order. ["CanCreateNewOrder","CanCancelOrder"] fails the sort test, and ["
        // CanCancelOrder"] fails the trim test. The default case was handled above, so only an
        // empty array is caught by the first test here.
        if (requiredUserPermissions.IsDefaultOrEmpty || requiredUserPermissions.Length > 2
            || requiredUserPermissions.Any(string.IsNullOrWhiteSpace)
            || requiredUserPermissions.Any(static permission =>
                !string.Equals(permission, permission.Trim(), StringComparison.Ordinal))
            || requiredUserPermissions.Distinct(StringComparer.Ordinal).Count()
                != requiredUserPermissions.Length
            || !requiredUserPermissions.SequenceEqual(
                requiredUserPermissions.Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidDataException("The current-user permission set is not canonical.");
        }
        if (!IsActionScopedDescriptor(descriptor))
        {
            // Only a one-element array passes this branch, so the courier alternative can match
            // only when it also has a single element.
            if (requiredUserPermissions.Length != 1
                || (!string.Equals(requiredUserPermissions[0], descriptor.RequiredPermission, StringComparison.Ordinal)
                    && !IsDeliveryCourierSet(descriptor, requiredUserPermissions)))
            {
                throw new InvalidDataException(
                    "The current-user permission set does not match its descriptor.");
            }
            return requiredUserPermissions;
        }
        // An action-scoped set must equal one candidate exactly. For the quantity descriptor,
        // ["CanCancelOrder","CanCreateNewOrder"] matches the Mixed array.
        foreach (ImmutableArray<string> candidate in PermissionCandidates(descriptor))
        {
            if (requiredUserPermissions.SequenceEqual(candidate, StringComparer.Ordinal))
            {
                return requiredUserPermissions;
            }
        }
        throw new InvalidDataException("The action-scoped current-user permission set is invalid.");
    }

    /// <summary>Returns exact Core lease-array candidates allowed for one descriptor.</summary>
    private static IEnumerable<ImmutableArray<string>> PermissionCandidates(
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Both callers reach here only for action-scoped descriptors, so the final branch serves
        // the quantity descriptor.
        if (IsInventoryOrderLifecycleDescriptor(descriptor))
        {
            // One registered reservation/action descriptor, two Core leases.
            return
            [
                ImmutableArray.Create("CanCancelOrder"),
                ImmutableArray.Create("CanCreateNewOrder")
            ];
        }
        if (IsLowStockAcknowledgementDescriptor(descriptor))
        {
            // Each inventory permission is a candidate on its own, and the pair is not a
            // candidate, so ["CanAdjustInventory","CanViewInventory"] is rejected.
            return
            [
                ImmutableArray.Create("CanAdjustInventory"),
                ImmutableArray.Create("CanViewInventory")
            ];
        }
        // The three direction arrays come from the binding, so the quantity candidates stay
        // identical to what lease requests produce.
        return
        [
            HybridEdgeOrderItemQuantityLeaseBindingV2.Require(
                HybridEdgeOrderItemQuantityLeaseDirectionV2.Increase).RequiredUserPermissions,
            HybridEdgeOrderItemQuantityLeaseBindingV2.Require(
                HybridEdgeOrderItemQuantityLeaseDirectionV2.Decrease).RequiredUserPermissions,
            HybridEdgeOrderItemQuantityLeaseBindingV2.Require(
                HybridEdgeOrderItemQuantityLeaseDirectionV2.Mixed).RequiredUserPermissions
        ];
    }

    /// <summary>Computes evidence for the already-canonical Core JSON array.</summary>
    public static string ComputeSha256(ImmutableArray<string> requiredUserPermissions)
    {
        // Digests are never produced for an empty or absent array.
        if (requiredUserPermissions.IsDefaultOrEmpty)
        {
            throw new ArgumentException("The current-user permission set is required.", nameof(requiredUserPermissions));
        }
        // The digest depends on these exact bytes, e.g. ["CanCancelOrder"] in compact JSON, so any
        // change in serialization changes every digest compared by RequireExactSha256.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(requiredUserPermissions);
        try
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        }
        finally
        {
            // The serialized bytes are wiped in the finally block, even when hashing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>Accepts only a lowercase fixed 64-hex digest.</summary>
    public static bool IsCanonicalSha256([NotNullWhen(true)] string? value)
    {
        // Uppercase hex and null both fail. This matches the lowercase output of ComputeSha256,
        // which lets the later string comparison be ordinal.
        return value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>Matches one exact action-scoped candidate; no union or subset exists.</summary>
    public static ImmutableArray<string> RequireExactSha256(
        HybridEdgePosCommandDescriptorV2 descriptor,
        string? requiredUserPermissionsSha256)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // The format is checked before any hashing, so malformed evidence never reaches candidate
        // comparison.
        if (!IsCanonicalSha256(requiredUserPermissionsSha256))
        {
            throw new InvalidDataException("The current-user permission evidence is invalid.");
        }
        IEnumerable<ImmutableArray<string>> candidates;
        if (!IsActionScopedDescriptor(descriptor))
        {
            // For a non-action-scoped descriptor the only candidate is its own permission, and
            // delivery lifecycle adds the courier lease set as a second one.
            candidates = IsDeliveryLifecycleDescriptor(descriptor)
                ? [
                    ImmutableArray.Create(descriptor.RequiredPermission),
                    HybridEdgePosDeliveryCourierLeaseV1.RequiredUserPermissions
                ]
                : [ImmutableArray.Create(descriptor.RequiredPermission)];
        }
        else
        {
            candidates = PermissionCandidates(descriptor);
        }
        // The first candidate whose recomputed digest equals the evidence is returned. Candidates
        // are hashed again on every call.
        foreach (ImmutableArray<string> candidate in candidates)
        {
            if (string.Equals(
                    ComputeSha256(candidate), requiredUserPermissionsSha256, StringComparison.Ordinal))
            {
                return candidate;
            }
        }
        throw new InvalidDataException("The current-user permission evidence does not match its descriptor.");
    }

    /// <summary>Recognizes the item-quantity descriptor without generalizing other actions.</summary>
    private static bool IsQuantityDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // An exact, case-sensitive match on the command type string; the same holds for the
        // descriptor checks below.
        return string.Equals(
            descriptor.CommandType, "order.item-quantity-updated", StringComparison.Ordinal);
    }

    /// <summary>Recognizes the single registered inventory order reservation action.</summary>
    private static bool IsInventoryOrderLifecycleDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        return string.Equals(
            descriptor.CommandType, "inventory.order-stock-lifecycle", StringComparison.Ordinal);
    }

    /// <summary>Accepts only the three Core action-scoped permission-array descriptors.</summary>
    private static bool IsActionScopedDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // These three command types are the only ones whose permission set is chosen from several
        // candidate arrays.
        return IsQuantityDescriptor(descriptor)
            || IsInventoryOrderLifecycleDescriptor(descriptor)
            || IsLowStockAcknowledgementDescriptor(descriptor);
    }

    /// <summary>Recognizes only the one validated low-stock acknowledgement action.</summary>
    private static bool IsLowStockAcknowledgementDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        return string.Equals(
            descriptor.CommandType, "low-stock.acknowledgement", StringComparison.Ordinal);
    }

    /// <summary>Recognizes only the one delivery lifecycle descriptor.</summary>
    private static bool IsDeliveryLifecycleDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        return string.Equals(descriptor.CommandType, "delivery.lifecycle", StringComparison.Ordinal);
    }

    /// <summary>Accepts only the exact courier-assignment delivery lease set.</summary>
    private static bool IsDeliveryCourierSet(
        HybridEdgePosCommandDescriptorV2 descriptor, ImmutableArray<string> requiredUserPermissions)
    {
        // Holds only for the delivery lifecycle descriptor, and only when the array equals the
        // courier lease set element for element, in order.
        return IsDeliveryLifecycleDescriptor(descriptor)
            && requiredUserPermissions.SequenceEqual(
                HybridEdgePosDeliveryCourierLeaseV1.RequiredUserPermissions, StringComparer.Ordinal);
    }
}
