namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// One item of a QR order. Nothing in this program reads its fields, so none are held.
/// </summary>
public class QrOrderItemDto
{
}
