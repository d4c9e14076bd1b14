namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// A language the QR menu can be shown in. Nothing in this program reads its fields, so none are held.
/// </summary>
public class SupportedLanguageDto
{
}
