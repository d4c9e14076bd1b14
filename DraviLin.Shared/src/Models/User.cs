namespace DraviLin.Shared.Models;

/// <summary>
/// A staff user account; its id is a Guid. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class User
{
    public Guid Id { get; set; }
}
