/*
 * Defines two immutable, JSON-bound records for a POS inventory catalog: a caller's scope and one
 * catalog entity revision. Each constructor checks its arguments and throws on bad input, so an
 * instance that exists has passed every check. Text fields are set from the return values of
 * shared guard helpers rather than from the raw arguments. JSON input carrying members the record
 * does not declare is rejected.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Determinism = DraviLin.Determinism;
namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryOrderLifecycleCatalogScopeV2
{
    public int BusinessId { get; }
    public string? BranchId { get; }
    public string NodeId { get; }
    public string DeviceStableSyncId { get; }
    public string UserStableSyncId { get; }
    public string UserScopeSha256 { get; }
    public long RoleVersion { get; }
    public bool CanOperatePosInventory { get; }
    public PosInventoryOrderLifecycleCatalogScopeV2(int businessId, string? branchId, string nodeId, string deviceStableSyncId, string userStableSyncId, string userScopeSha256, long roleVersion, bool canOperatePosInventory)
    {
        // Both numbers must be at least 1, so a role version of 0 throws here too, though the
        // reported parameter name is always businessId.
        if (businessId <= 0 || roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        BusinessId = businessId;
        // Branch is the only optional identity in the scope.
        BranchId = PosInventoryOrderLifecycleCatalogGuardV2.OptionalIdentity(branchId, 256, nameof(branchId));
        NodeId = PosInventoryOrderLifecycleCatalogGuardV2.Identity(nodeId, 128, nameof(nodeId));
        DeviceStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(deviceStableSyncId, nameof(deviceStableSyncId));
        UserStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(userStableSyncId, nameof(userStableSyncId));
        UserScopeSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion; CanOperatePosInventory = canOperatePosInventory;
    }
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryCatalogEntityRevisionPayloadV2
{
    public string EntityKind { get; }
    public string StableSyncId { get; }
    public string? ParentProductStableSyncId { get; }
    public long Revision { get; }
    public string CanonicalDigestSha256 { get; }
    public bool IsActive { get; }
    public bool IsExplicitlySoldOut { get; }
    public bool IsDefault { get; }
    public PosInventoryCatalogEntityRevisionPayloadV2(string entityKind, string stableSyncId, string? parentProductStableSyncId, long revision, string canonicalDigestSha256, bool isActive, bool isExplicitlySoldOut, bool isDefault)
    {
        // Kind membership and a positive revision are checked before any field is set.
        if (!PosInventoryOrderLifecycleCatalogValuesV2.EntityKinds.Contains(entityKind) || revision <= 0) throw new ArgumentException("Catalog entity revision is invalid.");
        EntityKind = entityKind;
        StableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(stableSyncId, nameof(stableSyncId));
        // A null parent stays null without going through the guard.
        ParentProductStableSyncId = parentProductStableSyncId is null ? null : PosInventoryOrderLifecycleCatalogGuardV2.StableId(parentProductStableSyncId, nameof(parentProductStableSyncId));
        CanonicalDigestSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(canonicalDigestSha256, nameof(canonicalDigestSha256));
        Revision = revision; IsActive = isActive; IsExplicitlySoldOut = isExplicitlySoldOut; IsDefault = isDefault;
        // A Product must have no parent, a ProductOption may have one or not, and any other listed
        // kind needs one; for example, a Recipe with a null parent is invalid.
        var valid = entityKind switch { "Product" => ParentProductStableSyncId is null, "ProductOption" => true, _ => ParentProductStableSyncId is not null };
        // Only a Recipe may be marked default, so a default Product throws even when its parent
        // binding is valid.
        if (!valid || (isDefault && entityKind != "Recipe")) throw new ArgumentException("Catalog entity parent binding is invalid.");
    }
}
