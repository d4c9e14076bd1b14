namespace DraviLin.Shared.Models;

/// <summary>
/// A plan of payments split into installments. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class InstallmentPlan
{
    public int Id { get; set; }
}
