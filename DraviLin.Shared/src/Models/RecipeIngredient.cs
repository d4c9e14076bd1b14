namespace DraviLin.Shared.Models;

/// <summary>
/// One ingredient line of a recipe. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class RecipeIngredient
{
    public int Id { get; set; }
}
