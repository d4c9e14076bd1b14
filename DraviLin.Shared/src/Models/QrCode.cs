namespace DraviLin.Shared.Models;

/// <summary>
/// A QR code placed on a table or elsewhere. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class QrCode
{
    public int Id { get; set; }
}
