namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// An order received from a delivery platform. Nothing in this program reads its fields, so none are held.
/// </summary>
public class PlatformInboundOrderDto
{
}
