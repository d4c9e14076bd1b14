/*
 * Immutable records for showcase entries under moderation, with status, optional decision time and
 * decider, wrapped in a read-only list.
 */
namespace DraviLin.Shared.DTOs;

public sealed record ShowcaseModerationItemDto(
    Guid Id,
    int BusinessId,
    string BusinessName,
    string Status,
    string Quote,
    int? Rating,
    string PersonName,
    string? PersonRole,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DecidedAt,
    string? DecidedBy);

public sealed record ShowcaseModerationListDto(
    IReadOnlyList<ShowcaseModerationItemDto> Items);
