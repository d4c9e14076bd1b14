/*
 * Defines the shapes for listing gift cards, creating them, loading and redeeming balance, and
 * reading each card's transactions. Range limits the money inputs on create, redeem and load to
 * 0.01 through 999999, and codes are limited to 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class GiftCardDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public decimal InitialBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public bool IsActive { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateGiftCardDto
{
    [Required(ErrorMessage = "Hediye kartı kodu zorunludur.")]
    [MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Range rejects 0 here, and an omitted balance also arrives as the decimal default of 0.
    /// </summary>
    [Range(0.01, 999999, ErrorMessage = "Bakiye 0.01 ile 999999 arasında olmalıdır.")]
    public decimal InitialBalance { get; set; }

    public int? CustomerId { get; set; }
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Kasaya giriş olarak kaydedilecek ödeme yöntemi (Nakit/Kart vb.)
    /// </summary>
    [MaxLength(30)]
    public string? PaymentMethod { get; set; }
}

public class GiftCardTransactionDto
{
    public int Id { get; set; }
    public string TransactionType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? OrderId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class RedeemGiftCardDto
{
    [Required(ErrorMessage = "Hediye kartı kodu zorunludur.")]
    [MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    [Range(0.01, 999999, ErrorMessage = "Tutar 0.01 ile 999999 arasında olmalıdır.")]
    public decimal Amount { get; set; }

    /// <summary>
    /// A redemption request is valid without an OrderId, since nothing requires it.
    /// </summary>
    public int? OrderId { get; set; }
}

public class LoadGiftCardDto
{
    [Range(0.01, 999999, ErrorMessage = "Tutar 0.01 ile 999999 arasında olmalıdır.")]
    public decimal Amount { get; set; }
    /// <summary>
    /// Notes has no length limit, unlike the code and payment method fields.
    /// </summary>
    public string? Notes { get; set; }

    [MaxLength(30)]
    public string? PaymentMethod { get; set; }
}
