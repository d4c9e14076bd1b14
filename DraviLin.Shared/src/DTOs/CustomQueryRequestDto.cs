/*
 * Carries one SQL text, required and capped at 5000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class CustomQueryRequestDto
{
    [Required]
    [MaxLength(5000)]
    public string SqlQuery { get; set; } = string.Empty;
}
