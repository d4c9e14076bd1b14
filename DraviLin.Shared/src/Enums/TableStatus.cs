namespace DraviLin.Shared.Enums;

/// <summary>
/// Table status enum
/// </summary>
public enum TableStatus
{
    /// <summary>Masa boş - Table is free</summary>
    Free = 0,

    /// <summary>Masa dolu - Table is occupied</summary>
    Occupied,

    /// <summary>Masa rezerve edilmiş - Table is reserved</summary>
    Reserved,

    /// <summary>Admin - Administrative use</summary>
    Admin,

    /// <summary>Takeaway - Takeaway/delivery order</summary>
    Takeaway,

    /// <summary>Masa kapalı - Table is closed</summary>
    Closed
}
