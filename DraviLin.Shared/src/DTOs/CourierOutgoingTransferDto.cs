namespace DraviLin.Shared.DTOs;

/// <summary>
/// A delivery transfer the courier offered to another. Nothing in this program reads its fields, so none are held.
/// </summary>
public class CourierOutgoingTransferDto
{
}
