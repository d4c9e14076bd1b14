/*
 * Mutable image check result: a validity flag, optional error text, byte size and format.
 */
namespace DraviLin.Shared.DTOs;

public class ImageValidationResult
{
  public bool IsValid { get; set; }
  public string? ErrorMessage { get; set; }
  public long FileSizeBytes { get; set; }
  public string? FileFormat { get; set; }
}
