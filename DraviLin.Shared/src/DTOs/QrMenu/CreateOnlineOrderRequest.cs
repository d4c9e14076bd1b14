namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>One line of an order the customer is placing on their own phone.</summary>
/// <param name="ProductId">The catalogue entry to sell.</param>
/// <param name="Quantity">How many.</param>
/// <param name="OptionIds">
///   The option-template choices the customer ticked, if the product has any.
/// </param>
public sealed record CreateOnlineOrderItemRequest(int ProductId, int Quantity, List<int> OptionIds);

/// <summary>
/// What the customer submits when they tap "submit order" on the public ordering page.
/// </summary>
/// <param name="IdempotencyKey">
///   A fresh opaque id the storefront mints when the customer opens their basket. A re-sent
///   request carrying the SAME key identifies the same order.
/// </param>
/// <param name="Fulfilment">
///   How the customer wants the order: <c>"eat-in"</c>, <c>"takeaway"</c>, or <c>"delivery"</c>.
/// </param>
/// <param name="CustomerName">The name on the order.</param>
/// <param name="CustomerPhone">How the shop can reach the customer.</param>
/// <param name="Address">Used for <c>"delivery"</c> — the street row, typed free-hand.</param>
/// <param name="AddressNote">Optional, delivery only: doorbell, floor, landmark — anything that gets them the food.</param>
/// <param name="Note">Optional allergy / special-instructions note.</param>
/// <param name="PaymentMethod">
///   How the customer says they will pay — e.g. <c>cash</c>, <c>card</c>, <c>gift_card</c>,
///   or <c>online_card</c>.
/// </param>
/// <param name="Items">The basket lines.</param>
public sealed record CreateOnlineOrderRequest(
    string IdempotencyKey,
    string Fulfilment,
    string CustomerName,
    string CustomerPhone,
    string? Address,
    string? AddressNote,
    string? Note,
    string PaymentMethod,
    List<CreateOnlineOrderItemRequest> Items);
