namespace DraviLin.Shared.Models;

/// <summary>
/// A medical record of a pet, written at an appointment. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class MedicalRecord
{
    public int Id { get; set; }
}
