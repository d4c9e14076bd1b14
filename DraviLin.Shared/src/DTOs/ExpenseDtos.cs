/*
 * Defines the shapes for showing, creating and updating expenses and expense categories. Create
 * needs an account and an amount between 0.01 and 10,000,000. Update makes every field nullable,
 * so only the fields that are sent carry a value.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Harcama görüntüleme DTO'su
/// </summary>
public class ExpenseDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public Guid? TransferGroupId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string? CreatedByUserName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Yeni harcama oluşturma DTO'su
/// </summary>
public class CreateExpenseDto
{
    [Required(ErrorMessage = "Hesap seçimi zorunludur")]
    public int AccountId { get; set; }

    public int? CategoryId { get; set; }

    /// <summary>
    /// Required never fails on a non-nullable decimal, so the Range lower bound of 0.01 is what
    /// rejects an omitted or zero amount.
    /// </summary>
    [Required(ErrorMessage = "Tutar zorunludur")]
    [Range(typeof(decimal), "0.01", "10000000", ErrorMessage = "Tutar 0 ile 10.000.000 TL arasında olmalı")]
    public decimal Amount { get; set; }

    [StringLength(500, ErrorMessage = "Açıklama en fazla 500 karakter olabilir")]
    public string? Description { get; set; }

    /// <summary>
    /// The default is taken when the object is built, so a request without Date gets the UTC time
    /// at which it was deserialized.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Harcama güncelleme DTO'su
/// </summary>
public class UpdateExpenseDto
{
    public int? AccountId { get; set; }

    public int? CategoryId { get; set; }

    /// <summary>
    /// A null Amount passes Range, so leaving it out validates, but a value that is sent must still
    /// be at least 0.01.
    /// </summary>
    [Range(typeof(decimal), "0.01", "10000000", ErrorMessage = "Tutar 0 ile 10.000.000 TL arasında olmalı")]
    public decimal? Amount { get; set; }

    [StringLength(500, ErrorMessage = "Açıklama en fazla 500 karakter olabilir")]
    public string? Description { get; set; }

    public DateTime? Date { get; set; }
}

/// <summary>
/// Gider kategorisi DTO'su
/// </summary>
public class ExpenseCategoryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}
