namespace DraviLin.Shared.Models;

/// <summary>
/// A customer of a business. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Customer
{
    public int Id { get; set; }
}
