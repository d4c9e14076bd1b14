namespace DraviLin.Shared.Models;

/// <summary>
/// A product category. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Category
{
    public int Id { get; set; }
}
