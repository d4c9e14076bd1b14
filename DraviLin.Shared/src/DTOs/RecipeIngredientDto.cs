namespace DraviLin.Shared.DTOs;

/// <summary>
/// One ingredient line of a recipe. Nothing in this program reads its fields, so none are held.
/// </summary>
public class RecipeIngredientDto
{
}
