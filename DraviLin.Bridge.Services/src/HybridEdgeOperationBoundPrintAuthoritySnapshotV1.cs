/*
 * Builds an immutable print-authority snapshot for one scope. Create null-checks its inputs,
 * validates the scope and both bundle pins, and sorts each collection into a fixed order, cloning
 * route templates on the way. It then checks how routes, assignments, mappings and product
 * policies refer to each other, and hashes a canonical JSON of everything into ProofSha256 before
 * calling the private constructor. Sorting comes before hashing, so the proof does not depend on
 * the order the caller supplied. Invalid data throws before any hash is computed.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Immutable, fail-closed print authority for one exact operation scope.
/// </summary>
internal sealed class HybridEdgeOperationBoundPrintAuthoritySnapshotV1
{
    /// <summary>
    /// Written into the proof payload as "v", so changing it changes every proof hash.
    /// </summary>
    internal const int ContractVersion = 1;
    // Bounds the temporary byte[] created only for the canonical JSON
    // used to compute the proof hash inside CreateProofSha256.
    internal const int MaximumCanonicalProofBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Web defaults serialize the pin, policy and collection members with camelCase property names,
    /// and those names become part of the hashed payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only Create calls this constructor, after validation and hashing, so every instance holds
    /// sorted, checked data and a proof computed from exactly that data.
    /// </summary>
    private HybridEdgeOperationBoundPrintAuthoritySnapshotV1(
        int businessId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 identityPin,
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 printerPin,
        HybridEdgeOperationBoundPrintPolicyV1 policy,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterRouteV1> routes,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterGroupAssignmentV1> assignments,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductGroupMappingV1> productMappings,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundCategoryGroupMappingV1> categoryMappings,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductPrintPolicyV1> productPolicies,
        string proofSha256)
    {
        BusinessId = businessId;
        NodeId = nodeId;
        LocalDeviceId = localDeviceId;
        CloudBridgeDeviceId = cloudBridgeDeviceId;
        UserId = userId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        IdentityPin = identityPin;
        PrinterPin = printerPin;
        Policy = policy;
        Routes = routes;
        Assignments = assignments;
        ProductMappings = productMappings;
        CategoryMappings = categoryMappings;
        ProductPolicies = productPolicies;
        ProofSha256 = proofSha256;
    }

    internal int BusinessId { get; }
    internal string NodeId { get; }
    internal string LocalDeviceId { get; }
    internal Guid CloudBridgeDeviceId { get; }
    internal string UserId { get; }
    internal string UserScopeSha256 { get; }
    internal int RoleVersion { get; }
    internal HybridEdgeOperationBoundPrintAuthorityBundlePinV1 IdentityPin { get; }
    internal HybridEdgeOperationBoundPrintAuthorityBundlePinV1 PrinterPin { get; }
    internal HybridEdgeOperationBoundPrintPolicyV1 Policy { get; }
    /// <summary>
    /// Sorted ordinally by RouteKey, then by PrinterId, with each Template replaced by its Clone
    /// result.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterRouteV1> Routes { get; }
    internal System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterGroupAssignmentV1> Assignments
    {
        get;
    }

    internal System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductGroupMappingV1>
        ProductMappings
    {
        get;
    }

    internal System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundCategoryGroupMappingV1>
        CategoryMappings
    {
        get;
    }

    internal System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductPrintPolicyV1>
        ProductPolicies
    {
        get;
    }

    /// <summary>
    /// Hash of the canonical JSON of the scope, both pins, the policy and all five sorted
    /// collections.
    /// </summary>
    internal string ProofSha256 { get; }

    internal static HybridEdgeOperationBoundPrintAuthoritySnapshotV1 Create(
        int businessId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 identityPin,
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 printerPin,
        HybridEdgeOperationBoundPrintPolicyV1 policy,
        IEnumerable<HybridEdgeOperationBoundPrinterRouteV1> routes,
        IEnumerable<HybridEdgeOperationBoundPrinterGroupAssignmentV1> assignments,
        IEnumerable<HybridEdgeOperationBoundProductGroupMappingV1> productMappings,
        IEnumerable<HybridEdgeOperationBoundCategoryGroupMappingV1> categoryMappings,
        IEnumerable<HybridEdgeOperationBoundProductPrintPolicyV1> productPolicies)
    {
        // Null arguments are rejected here, before any collection is enumerated.
        ArgumentNullException.ThrowIfNull(identityPin);
        ArgumentNullException.ThrowIfNull(printerPin);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(assignments);
        ArgumentNullException.ThrowIfNull(productMappings);
        ArgumentNullException.ThrowIfNull(categoryMappings);
        ArgumentNullException.ThrowIfNull(productPolicies);

        // Scope is checked first, then each pin against its fixed bundle type, so swapping the
        // identity and printer pins throws.
        ValidateScope(businessId, nodeId, localDeviceId, cloudBridgeDeviceId, userId, userScopeSha256, roleVersion);
        ValidatePin(identityPin, "pos-identity-settings-read-v1");
        ValidatePin(printerPin, "pos-printer-settings-read-v1");

        // A null route element throws in CloneRoute. Routes given as ("b",2), ("a",5), ("a",3)
        // come out as ("a",3), ("a",5), ("b",2) whatever the input order, though duplicate keys
        // are rejected later.
        var normalizedRoutes = routes
            .Select(CloneRoute)
            .OrderBy(static value => value.RouteKey, StringComparer.Ordinal)
            .ThenBy(static value => value.PrinterId)
            .ToImmutableArray();
        var normalizedAssignments = assignments
            .OrderBy(static value => value.AssignmentId)
            .ToImmutableArray();
        var normalizedProductMappings = productMappings
            .OrderBy(static value => value.ProductSyncId)
            .ThenBy(static value => value.GroupId)
            .ToImmutableArray();
        var normalizedCategoryMappings = categoryMappings
            .OrderBy(static value => value.CategorySyncId)
            .ThenBy(static value => value.GroupId)
            .ToImmutableArray();
        var normalizedProductPolicies = productPolicies
            .OrderBy(static value => value.ProductSyncId)
            .ToImmutableArray();

        // Validation runs on the sorted arrays. The same checks apply in any input order; only
        // which duplicate is reported first can differ.
        ValidateRouting(
            cloudBridgeDeviceId,
            normalizedRoutes,
            normalizedAssignments,
            normalizedProductMappings,
            normalizedCategoryMappings,
            normalizedProductPolicies);
        // The proof is built from the normalized arrays, so the same content given in a different
        // order produces the same hash.
        var proof = CreateProofSha256(
            businessId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            userId,
            userScopeSha256,
            roleVersion,
            identityPin,
            printerPin,
            policy,
            normalizedRoutes,
            normalizedAssignments,
            normalizedProductMappings,
            normalizedCategoryMappings,
            normalizedProductPolicies);
        return new HybridEdgeOperationBoundPrintAuthoritySnapshotV1(
            businessId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            userId,
            userScopeSha256,
            roleVersion,
            identityPin,
            printerPin,
            policy,
            normalizedRoutes,
            normalizedAssignments,
            normalizedProductMappings,
            normalizedCategoryMappings,
            normalizedProductPolicies,
            proof);
    }

    /// <summary>
    /// The with expression copies the route record and puts the result of Template.Clone() in the
    /// copy. A null Template stays null.
    /// </summary>
    private static HybridEdgeOperationBoundPrinterRouteV1 CloneRoute(
        HybridEdgeOperationBoundPrinterRouteV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value with { Template = value.Template?.Clone() };
    }

    private static void ValidateScope(
        int businessId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        string userId,
        string userScopeSha256,
        int roleVersion)
    {
        // userId must parse as a non-empty GUID in "D" form and match its own ToString("D") output
        // exactly. An uppercase GUID parses but fails that lowercase round-trip comparison.
        if (businessId <= 0 ||
            !IsBoundedIdentity(nodeId, 128) ||
            !IsBoundedIdentity(localDeviceId, 128) ||
            cloudBridgeDeviceId == Guid.Empty ||
            !Guid.TryParseExact(userId, "D", out var userGuid) ||
            userGuid == Guid.Empty ||
            !string.Equals(userId, userGuid.ToString("D"), StringComparison.Ordinal) ||
            !IsSha256(userScopeSha256) ||
            roleVersion <= 0)
        {
            // Every failing check throws this same exception without naming the field.
            throw new ArgumentException("The operation-bound print authority scope is invalid.");
        }
    }

    private static void ValidatePin(
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 pin,
        string expectedBundleType)
    {
        // The bundle type must match exactly, GenerationId and PayloadSha256 must each be 64
        // lowercase hex characters, and SnapshotVersion must be a bounded identity of up to 128
        // characters.
        if (!string.Equals(pin.BundleType, expectedBundleType, StringComparison.Ordinal) ||
            !IsSha256(pin.GenerationId) ||
            !IsBoundedIdentity(pin.SnapshotVersion, 128) ||
            !IsSha256(pin.PayloadSha256))
        {
            throw new ArgumentException("The operation-bound print authority bundle pin is invalid.");
        }
    }

    private static void ValidateRouting(
        Guid cloudBridgeDeviceId,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterRouteV1> routes,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterGroupAssignmentV1> assignments,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductGroupMappingV1> productMappings,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundCategoryGroupMappingV1> categoryMappings,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductPrintPolicyV1> productPolicies)
    {
        // routeKeys and printerIds enforce uniqueness across routes. printerIds is reused below so
        // that each assignment must point at a routed printer.
        var routeKeys = new HashSet<string>(StringComparer.Ordinal);
        var printerIds = new HashSet<long>();
        foreach (var route in routes)
        {
            // PaperWidth must be between 40 and 120 inclusive, so 80 passes and 39 throws. Every
            // route must also belong to the snapshot's cloud bridge device.
            if (!IsBoundedIdentity(route.RouteKey, 512) ||
                route.PrinterId <= 0 ||
                !IsBoundedIdentity(route.TargetPrinterName, 512) ||
                !IsBoundedIdentity(route.JobType, 64) ||
                route.PaperWidth is < 40 or > 120 ||
                route.DeviceId != cloudBridgeDeviceId ||
                !routeKeys.Add(route.RouteKey) ||
                !printerIds.Add(route.PrinterId))
            {
                throw new InvalidDataException("Printer routes must have unique exact identities.");
            }
        }
        var assignmentIds = new HashSet<long>();
        foreach (var assignment in assignments)
        {
            // An assignment's PrinterId must appear among the routes. Its GroupId is only required
            // to be positive.
            if (assignment.AssignmentId <= 0 ||
                assignment.PrinterId <= 0 ||
                assignment.GroupId <= 0 ||
                !assignmentIds.Add(assignment.AssignmentId) ||
                !printerIds.Contains(assignment.PrinterId))
            {
                throw new InvalidDataException("Printer group assignments are not exact.");
            }
        }

        // Maps each product sync id to its policy, so product mappings can require a matching
        // policy.
        var productsBySyncId = new Dictionary<Guid,
            HybridEdgeOperationBoundProductPrintPolicyV1>();
        var productIds = new HashSet<int>();
        foreach (var policy in productPolicies)
        {
            // CategoryId and CategorySyncId must be both null or both set, and a null CategoryId
            // passes the <= 0 test. CategoryId 7 with a null CategorySyncId throws.
            if (policy.ProductId <= 0 ||
                policy.ProductSyncId == Guid.Empty ||
                policy.CategoryId is <= 0 ||
                (policy.CategoryId is null) != (policy.CategorySyncId is null) ||
                policy.CategorySyncId == Guid.Empty ||
                !productIds.Add(policy.ProductId) ||
                !productsBySyncId.TryAdd(policy.ProductSyncId, policy))
            {
                throw new InvalidDataException("Product print policies require unique stable IDs.");
            }
        }

        // Uniqueness by ProductId and by ProductSyncId gives each product at most one group, and
        // its ProductSyncId must be present among the product policies.
        var productMappingsBySyncId = new Dictionary<Guid, long>();
        var mappedProductIds = new HashSet<int>();
        foreach (var mapping in productMappings)
        {
            if (mapping.ProductId <= 0 ||
                mapping.ProductSyncId == Guid.Empty ||
                mapping.GroupId <= 0 ||
                !mappedProductIds.Add(mapping.ProductId) ||
                !productMappingsBySyncId.TryAdd(mapping.ProductSyncId, mapping.GroupId) ||
                !productsBySyncId.ContainsKey(mapping.ProductSyncId))
            {
                throw new InvalidDataException("Product printer mappings require unique stable IDs.");
            }
        }

        // Category mappings are also unique by both ids, giving at most one group per category.
        var categoryMappingsBySyncId = new Dictionary<Guid, long>();
        var mappedCategoryIds = new HashSet<int>();
        foreach (var mapping in categoryMappings)
        {
            if (mapping.CategoryId <= 0 ||
                mapping.CategorySyncId == Guid.Empty ||
                mapping.GroupId <= 0 ||
                !mappedCategoryIds.Add(mapping.CategoryId) ||
                !categoryMappingsBySyncId.TryAdd(mapping.CategorySyncId, mapping.GroupId))
            {
                throw new InvalidDataException("Category printer mappings require unique stable IDs.");
            }
        }
    }

    private static string CreateProofSha256(
        int businessId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 identityPin,
        HybridEdgeOperationBoundPrintAuthorityBundlePinV1 printerPin,
        HybridEdgeOperationBoundPrintPolicyV1 policy,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterRouteV1> routes,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundPrinterGroupAssignmentV1> assignments,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductGroupMappingV1> productMappings,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundCategoryGroupMappingV1> categoryMappings,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOperationBoundProductPrintPolicyV1> productPolicies)
    {
        // The anonymous type fixes the payload's shape, and the cloud bridge device id is written
        // in its "D" string form.
        var request = new
        {
            v = ContractVersion,
            scope = new
            {
                businessId,
                nodeId,
                localDeviceId,
                cloudBridgeDeviceId = cloudBridgeDeviceId.ToString("D"),
                userId,
                userScopeSha256,
                roleVersion
            },
            identityPin,
            printerPin,
            policy,
            routes,
            assignments,
            productMappings,
            categoryMappings,
            productPolicies
        };
        // The serialized bytes are canonicalized before hashing.
        var payload = JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions);
        byte[]? canonical = null;
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // The limit is checked after canonicalization: anything over 12,582,912 bytes throws
            // InvalidDataException and yields no proof.
            if (canonical.Length > MaximumCanonicalProofBytes)
            {
                throw new InvalidDataException(
                    "The operation-bound print authority proof is too large.");
            }
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            // Both buffers are zeroed whether hashing succeeds or throws. canonical is still null
            // if canonicalization itself threw.
            CryptographicOperations.ZeroMemory(payload);
            if (canonical is not null)
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }

    /// <summary>
    /// A value passes only if it is non-null, 1 to maximumLength characters long, has no leading or
    /// trailing whitespace, and has no control characters. " A" fails because Trim changes it.
    /// </summary>
    private static bool IsBoundedIdentity(string? value, int maximumLength) =>
        value is { Length: > 0 } &&
        value.Length <= maximumLength &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Exactly 64 characters from 0-9 and a-f. Uppercase hex is rejected.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Only BusinessId and RoleVersion appear. Every other member is replaced by a fixed
    /// placeholder.
    /// </summary>
    public override string ToString() =>
        nameof(HybridEdgeOperationBoundPrintAuthoritySnapshotV1) + " { " +
        $"{nameof(BusinessId)} = {BusinessId}, " +
        $"{nameof(RoleVersion)} = {RoleVersion}, " +
        "Authority = [PROTECTED] }";
}
