namespace DraviLin.Shared.Models;

/// <summary>
/// A recipe of a product. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Recipe
{
    public int Id { get; set; }
}
