namespace DraviLin.Shared.DTOs;

/// <summary>
/// One insight of a report insights response. Nothing in this program reads its fields, so none are held.
/// </summary>
public class InsightCard
{
}
