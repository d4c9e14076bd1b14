namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Search-engine meta data of a prerendered page. Nothing in this program reads its fields, so none are held.
/// </summary>
public class SeoMetaDto
{
}
