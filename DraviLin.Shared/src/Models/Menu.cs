namespace DraviLin.Shared.Models;

/// <summary>
/// A set menu that order items can belong to. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Menu
{
    public int Id { get; set; }
}
