namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Numbering starts at 1, so default(IngredientType), which is 0, is not a named member.
    /// </summary>
    public enum IngredientType
    {
        Normal = 1,   // Normal (schnitzel, meat, chicken)
        Removable = 2,   // Can be removed (lettuce, tomato, onion)
        Optional = 3    // Optional extra (extra cheese, mushroom)
    }
}
