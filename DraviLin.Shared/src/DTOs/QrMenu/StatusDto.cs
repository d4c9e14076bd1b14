namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Problem reply for online ordering: a code and a message.
/// </summary>
public sealed record OnlineOrderProblemResponse(string Code, string Message);

/// <summary>
/// One day of online ordering hours: a human-readable text such as "09:00–23:00",
/// or <see cref="Closed"/>.
/// </summary>
public sealed record OnlineOrderingHoursDayDto(string Day, string Text, bool Closed);
