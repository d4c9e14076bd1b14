/*
 * Value record of one catalog entity's revision, digest and flags; sold-out defaults to false.
 */
namespace DraviLin.PosKernel.Inventory;

public sealed record PosInventoryCatalogEntityRevisionV2(string StableSyncId, long Revision, string CanonicalDigestSha256, bool IsActive, bool IsExplicitlySoldOut = false);
