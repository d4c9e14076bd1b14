/*
 * Immutable record that carries one image library asset id.
 */
namespace DraviLin.Shared.DTOs;

public sealed record AssignImageLibraryAssetRequest(int AssetId);
