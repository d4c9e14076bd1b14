namespace DraviLin.Shared.Models;

/// <summary>
/// A business (tenant) that owns the other entities. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Business
{
    public int Id { get; set; }
}
