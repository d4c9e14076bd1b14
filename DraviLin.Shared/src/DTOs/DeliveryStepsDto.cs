namespace DraviLin.Shared.DTOs;

/// <summary>
/// The delivery steps of one order. Nothing in this program reads its fields, so none are held.
/// </summary>
public class DeliveryStepsDto
{
}
