/*
 * Input for attaching a photo to a customer; only PhotoUrl is marked Required, and PhotoType
 * defaults to "After" when left unset.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class CreateCustomerPhotoDto
{
    public int CustomerId { get; set; }
    
    [Required]
    public string PhotoUrl { get; set; } = string.Empty;
    
    public string? Title { get; set; }
    public string? Notes { get; set; }
    public string PhotoType { get; set; } = "After";
    public DateTime? TakenAt { get; set; }
}
