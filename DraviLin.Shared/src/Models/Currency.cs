namespace DraviLin.Shared.Models;

/// <summary>
/// A currency that payment types can be bound to. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Currency
{
    public int Id { get; set; }
}
