namespace DraviLin.Shared.DTOs;

/// <summary>
/// A legal document version the user still has to consent to. Nothing in this program reads its fields, so none are held.
/// </summary>
public class PendingReconsentDto
{
}
