namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>Sipariş durumu sorgulama yanıtı.</summary>
public sealed record OnlineOrderStatusResponse(
    string TrackingCode,
    string DisplayCode,
    string Fulfilment,
    string Step,
    string StepText,
    string Detail,
    bool Final,
    int? PrepMinutes,
    DateTime? ReadyAtUtc,
    DateTime PlacedAtUtc,
    decimal Total,
    string PaymentText,
    string CustomerName,
    string Address,
    string BusinessName,
    string BusinessPhone,
    IReadOnlyList<OnlineOrderStatusLineDto> Lines,
    string? DeliveryCode = null);
