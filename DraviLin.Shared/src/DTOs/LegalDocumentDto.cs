namespace DraviLin.Shared.DTOs;

/// <summary>
/// A current public legal document. Nothing in this program reads its fields, so none are held.
/// </summary>
public class LegalDocumentDto
{
}
