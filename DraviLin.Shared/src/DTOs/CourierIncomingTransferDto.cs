namespace DraviLin.Shared.DTOs;

/// <summary>
/// A delivery transfer offered to the courier. Nothing in this program reads its fields, so none are held.
/// </summary>
public class CourierIncomingTransferDto
{
}
