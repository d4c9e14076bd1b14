using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Ödeme iptal isteği DTO'su
/// </summary>
public class PaymentReversalRequest
{
    /// <summary>
    /// İptal nedeni
    /// </summary>
    public string? Reason { get; set; }
}

/// <summary>
/// Ödeme iptali için geriye uyumlu response
/// </summary>
public class CreatePaymentReversalResponse
{
    /// <summary>
    /// İşlem başarılı mı?
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Response mesajı
    /// </summary>
    public string? Message { get; set; }
    
    /// <summary>
    /// Oluşturulan ödeme iptal kaydı
    /// </summary>
    public PaymentReversal? Data { get; set; }
    
    /// <summary>
    /// Güncellenmiş sipariş durumu
    /// </summary>
    public Order? UpdatedOrder { get; set; }
    
    /// <summary>
    /// ReasonCode and ReturnedToTable carry no summaries, and older clients may ignore them.
    /// </summary>
    public string? ReasonCode { get; set; }
    public bool ReturnedToTable { get; set; }

    /// <summary>
    /// Default constructor for serialization
    /// </summary>
    public CreatePaymentReversalResponse()
    {
    }
}
