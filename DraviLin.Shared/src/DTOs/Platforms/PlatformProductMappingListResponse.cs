/*
 * Wraps a read-only list of platform product mapping records as one response.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformProductMappingListResponse(
    IReadOnlyList<PlatformProductMappingDto> Mappings);
