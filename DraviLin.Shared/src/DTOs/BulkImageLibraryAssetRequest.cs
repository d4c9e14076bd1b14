/*
 * Groups several asset requests into one record as a read-only list.
 */
namespace DraviLin.Shared.DTOs;

public sealed record BulkImageLibraryAssetRequest(
    IReadOnlyList<ImageLibraryAssetRequest> Assets);
