using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// Muhasebeci paketi gönderim kaydı: gönderim <see cref="Status"/>
/// <c>Sending</c> olarak başlar, sonucu <see cref="CompletedAt"/> ve
/// <see cref="Error"/> ile tutulur.
/// </summary>
public sealed class AccountantPackageDispatch : ITenantScopedEntity
{
    /// <summary>
    /// The dispatch stays "Sending" until CompletedAt is set; Error is filled only when sending
    /// fails.
    /// </summary>
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public string PeriodKind { get; set; } = "Day";
    public DateOnly PeriodStart { get; set; }
    public string RecipientEmail { get; set; } = string.Empty;
    public string Trigger { get; set; } = "Manual";
    /// <summary>Gönderimi tetikleyen işlemin kimliği.</summary>
    public string SourceOperationId { get; set; } = string.Empty;
    public string Status { get; set; } = "Sending";
    public string? ProviderMessageId { get; set; }
    public string? Error { get; set; }
    public Guid? SentByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
