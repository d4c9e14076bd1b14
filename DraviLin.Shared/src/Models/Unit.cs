namespace DraviLin.Shared.Models;

/// <summary>
/// A unit of measure for stock quantities. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Unit
{
    public int Id { get; set; }
}
