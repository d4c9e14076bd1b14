namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>One order line in the customer's receipt — name, quantity, line total and any options.</summary>
public sealed record OnlineOrderStatusLineDto(string Name, int Quantity, decimal TotalPrice, IReadOnlyList<string> Options);
