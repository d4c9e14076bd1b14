namespace DraviLin.Shared.DTOs;

/// <summary>
/// An ingredient among the most used in recipes. Nothing in this program reads its fields, so none are held.
/// </summary>
public class TopIngredientUsageDto
{
}
