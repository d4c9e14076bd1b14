namespace DraviLin.Shared.Models;

/// <summary>
/// A service package bought by a customer. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class CustomerPackage
{
    public int Id { get; set; }
}
