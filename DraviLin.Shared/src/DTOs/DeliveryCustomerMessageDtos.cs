using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Kurye ekranından müşteriye mesaj gönderim isteği.
/// </summary>
public class DeliveryCustomerMessageRequest
{
    /// <summary>
    /// OrderId and OrderStableSyncId are both nullable, so the order can be named by either
    /// identifier.
    /// </summary>
    public int? OrderId { get; set; }

    public Guid? OrderStableSyncId { get; set; }

    public string Channel { get; set; } = default!;

    /// <summary>
    /// WithLink and WithCode default to false, so a request that omits them asks for neither.
    /// </summary>
    public bool WithLink { get; set; } = false;

    public bool WithCode { get; set; } = false;
}

/// <summary>
/// Mesaj gönderim sonucu.
/// </summary>
public class DeliveryCustomerMessageResponse
{
    public int OrderId { get; set; }

    /// <summary>
    /// EventId is nullable, so a response can carry no event id.
    /// </summary>
    public int? EventId { get; set; }

    public DateTime AtUtc { get; set; }

    /// <summary>
    /// İstek daha önce kaydedilmiş bir event'in tekrarı mı?
    /// </summary>
    public bool Replayed { get; set; }
}
