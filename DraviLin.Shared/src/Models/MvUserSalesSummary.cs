namespace DraviLin.Shared.Models;

/// <summary>
/// Per-user sales summary row of a sales report. Nothing in this program reads its fields, so none are held.
/// </summary>
public class MvUserSalesSummary
{
}
