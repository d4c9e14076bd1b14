namespace DraviLin.Shared.Models;

/// <summary>
/// A courier who delivers orders. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Courier
{
    public int Id { get; set; }
}
