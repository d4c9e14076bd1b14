namespace DraviLin.Shared.Constants;

/// <summary>
/// Table status constants
/// </summary>
public static class TableStatusConstants
{
    public const string Free = "Free"; // Masa boş
    public const string Occupied = "Occupied"; // Masa dolu
    public const string Reserved = "Reserved"; // Masa rezerve edilmiş
    public const string Admin = "Admin"; // Admin
    public const string Takeaway = "Takeaway"; // Takeaway/delivery order
    public const string Closed = "Closed"; // Masa kapalı
    /// <summary>
    /// "Available" has no TableStatus member, so ToEnum turns it into Free, and IsAvailable returns
    /// false for it.
    /// </summary>
    public const string Available = "Available"; // Masa müsait
}
