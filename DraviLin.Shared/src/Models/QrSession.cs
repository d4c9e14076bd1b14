namespace DraviLin.Shared.Models;

/// <summary>
/// A guest session opened by scanning a QR code. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class QrSession
{
    public int Id { get; set; }
}
