namespace DraviLin.Shared.DTOs;

/// <summary>
/// A recent order shown on the dashboard overview. Nothing in this program reads its fields, so none are held.
/// </summary>
public class DashboardRecentOrderDto
{
}
