/*
 * Carries waiter calls between the client and the API. CreateWaiterCallRequest holds what a
 * customer submits, UpdateWaiterCallRequest holds staff changes, and WaiterCallDto returns a call
 * with display names and flags. The create request's attributes restrict call type and priority to
 * fixed lowercase sets, and its defaults match WaiterCallDto's defaults.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Waiter çağrı bilgileri. API response'unda kullanılır.
/// </summary>
public record WaiterCallDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }

    // Kaynak bilgileri
    public int? QrSessionId { get; set; }
    public int? QrCodeId { get; set; }
    public int? TableId { get; set; }
    public string? TableName { get; set; }
    public string? QrCodeName { get; set; }

    // Çağrı bilgileri
    public string CallType { get; set; } = "waiter";
    public string? CallTypeDisplayName { get; set; }
    public string? AskText { get; set; }
    public string Status { get; set; } = "pending";
    public string? StatusDisplayName { get; set; }
    public string? Notes { get; set; }

    // Öncelik
    public string Priority { get; set; } = "normal";
    public string? PriorityDisplayName { get; set; }

    // Müşteri
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }

    // Yönetici
    public Guid? AcknowledgedByUserId { get; set; }
    public string? AcknowledgedByUserName { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
    public Guid? CompletedByUserId { get; set; }
    public string? CompletedByUserName { get; set; }
    public DateTime? CompletedAt { get; set; }

    // Zaman
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Hesaplanmış
    public double WaitingMinutes { get; set; }
    public bool IsPending { get; set; }
    public bool IsAcknowledged { get; set; }
    public bool IsCompleted { get; set; }
}

/// <summary>
/// Waiter çağrı oluşturma isteği.
/// </summary>
public record CreateWaiterCallRequest
{
    /// <summary>
    /// QR oturum token'ı — 24 saatlik device-id-hash'lenmiş token.
    /// Client tarafı müşterinin localStorage'ında saklıyor; customer call anında
    /// bu token'ı BusinessId/QrSessionId/TableId çözümlemesi için gönderiyor.
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string SessionToken { get; set; } = string.Empty;

    /// <summary>
    /// The regex is anchored at both ends, so "Waiter" or "bill " fails; only these five exact
    /// lowercase words pass.
    /// </summary>
    [Required]
    [MaxLength(20)]
    [RegularExpression("^(waiter|bill|water|menu|other)$",
        ErrorMessage = "Geçerli bir çağrı tipi giriniz.")]
    public string CallType { get; set; } = "waiter";

    /// <summary>
    /// MaxLength only bounds non-null strings, so null and empty notes both pass.
    /// </summary>
    [MaxLength(500)]
    public string? Notes { get; set; }

    /// <summary>
    /// Ten characters is more than the longest allowed word, "urgent" (6), so in practice the regex
    /// alone decides validity.
    /// </summary>
    [Required]
    [MaxLength(10)]
    [RegularExpression("^(low|normal|high|urgent)$",
        ErrorMessage = "Geçerli bir öncelik seviyesi giriniz.")]
    public string Priority { get; set; } = "normal";

    [MaxLength(100)]
    public string? CustomerName { get; set; }
}

/// <summary>
/// Waiter çağrı güncelleme isteği.
/// </summary>
public record UpdateWaiterCallRequest
{
    /// <summary>
    /// Neither property has attributes, so model validation lets null and any string through
    /// unchanged.
    /// </summary>
    public string? Status { get; set; }
    public string? StaffNotes { get; set; }
}
