namespace DraviLin.Shared.Models;

/// <summary>
/// A user's consent to one legal document version. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class UserConsent
{
    public int Id { get; set; }
}
