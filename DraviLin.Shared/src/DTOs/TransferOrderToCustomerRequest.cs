using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Belirli bir siparişe ait açık hesabı müşteriye aktarmak için gerekli istek verisi
/// </summary>
public class TransferOrderToCustomerRequest
{
    /// <summary>
    /// Açık hesabın aktarılacağı müşterinin kimliği
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Geçerli bir müşteri seçiniz.")]
    public int CustomerId { get; set; }
    
    /// <summary>
    /// İşlem notu (opsiyonel)
    /// </summary>
    [MaxLength(500)]
    public string? Notes { get; set; }

    /// <summary>
    /// Room for 128 characters, wider than the 36 allowed on RedeemPointsRequest.
    /// </summary>
    [MaxLength(128)]
    public string? SourceOperationId { get; set; }

    /// <summary>
    /// Range validation skips null, so this is checked only when a version is given, and then must
    /// be 1 or higher.
    /// </summary>
    [Range(1, long.MaxValue)]
    public long? ExpectedOrderVersion { get; set; }

    /// <summary>
    /// With typeof(decimal), the string bounds are parsed as decimal, which keeps cents exact.
    /// </summary>
    [Range(typeof(decimal), "0.01", "999999999.99")]
    public decimal? ExpectedTransferredAmount { get; set; }
}
