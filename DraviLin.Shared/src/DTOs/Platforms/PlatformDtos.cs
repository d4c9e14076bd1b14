namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// One queued status action sent back to a platform for an order. Nullable InboundOrderId and
/// ExternalOrderId allow an action with no linked local or external order. Attempts,
/// NextAttemptAtUtc and CompletedAtUtc are null-free except CompletedAtUtc, which stays null until
/// the action finishes.
/// </summary>
public sealed record PlatformOutboundActionDto(
    int Id,
    int? InboundOrderId,
    string? ExternalOrderId,
    int Sequence,
    string ActionType,
    string ActionText,
    string State,
    string StateText,
    int Attempts,
    DateTime CreatedAtUtc,
    DateTime OccurredAtUtc,
    DateTime NextAttemptAtUtc,
    DateTime? CompletedAtUtc,
    string Result,
    string? ReasonCode = null,
    string? ReasonText = null);

/// <summary>
/// Wraps the list in an object so the reply shape can grow without breaking clients.
/// </summary>
public sealed record PlatformOutboundActionListResponse(IReadOnlyList<PlatformOutboundActionDto> Actions);

/// <summary>
/// Webhook endpointi javobi — payload saqlanganini yoki takror (idempotent) qaytarganini bildiradi.
/// </summary>
public sealed record PlatformWebhookResponse(
    bool Received,
    string Outcome,
    int? InboundOrderId);

/// <summary>
/// Provayder bo'yicha credential maydoni — admin UI dinamik forma uchun.
/// <paramref name="Secret"/> masalan token uchun true (password ko'rinishi); apiBaseUrl/webhookBaseUrl uchun false.
/// </summary>
public sealed record PlatformCredentialFieldDto(
    string Name,
    string Label,
    bool Secret,
    string? Hint = null);

/// <summary>
/// Provayder qobiliyat 1 elementi — supported → yashil ✓, aks holda kulrang '—'.
/// Group → admin UI dagi spoiler kartasiga mos.
/// </summary>
public sealed record PlatformCapabilityDto(
    string Key,
    string Group,
    string Name,
    bool Supported,
    string Note);
