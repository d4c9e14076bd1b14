/*
 * Result of publishing a menu: each part sent with its item count, action id and state, plus keys
 * and the menu.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformMenuPublishPartDto(
    string What,
    int ItemCount,
    int ActionId,
    string State,
    string? Text);

public sealed record PlatformMenuPublishResponse(
    string Message,
    IReadOnlyList<PlatformMenuPublishPartDto> Parts,
    IReadOnlyList<string> Keys,
    PlatformMenuResponse Menu);
