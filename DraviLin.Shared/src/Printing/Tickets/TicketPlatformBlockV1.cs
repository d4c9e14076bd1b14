namespace DraviLin.Shared.Printing.Tickets;

/// <summary>platformInfo 빌드 원천 — 주문 코드, 접수/수락 시각, 배달·결제 정보, 고객 정보, 메모.
/// <c>Settle</c> 불투명 정산 헤더(Collect/Amount/Method/Hint/PaidText).</summary>
public sealed record TicketPlatformBlockV1(
    string Code, DateTimeOffset? PlacedAt, DateTimeOffset? AcceptedAt,
    string? Delivery, string? Payment, string? CustomerName,
    string? CustomerPhone, string? Address, string? DeliveryNote, string? OrderNote,
    // 선택 확장 필드 — 기본값 null.
    TicketSettleV1? Settle = null, string? Scheduled = null, string? Estimate = null);

/// <summary>불투명 정산 데이터 — Collect:수금여부, Amount:금액, Method:수금방법,
/// Hint:수금안내, PaidText:수금완료 메시지.</summary>
public sealed record TicketSettleV1(bool Collect, decimal? Amount, string? Method, string? Hint, string? PaidText);
