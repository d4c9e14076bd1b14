namespace DraviLin.Shared.DTOs;

/// <summary>
/// Aktif/Pasif durumu değiştirme request DTO'su
/// </summary>
public class ToggleActiveRequest
{
    /// <summary>
    /// Sets an absolute value instead of flipping the current state, so sending the same request
    /// twice gives the same result.
    /// </summary>
    public bool IsActive { get; set; }
}
