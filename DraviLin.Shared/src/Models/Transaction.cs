namespace DraviLin.Shared.Models;

/// <summary>
/// A money movement on an account. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class Transaction
{
    public int Id { get; set; }
}
