namespace DraviLin.Shared.Models;

/// <summary>
/// An image kept in the business image library. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class ImageLibraryAsset
{
    public int Id { get; set; }
}
