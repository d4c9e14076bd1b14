namespace DraviLin.Shared.Models;

/// <summary>
/// A supplier that purchases are made from. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Supplier
{
    public int Id { get; set; }
}
