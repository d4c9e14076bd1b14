/*
 * Password change request in which only NewPassword is validated: it is required and must be 6 to
 * 128 characters, while CurrentPassword may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.Models;

public class ChangePasswordDto
{
    public string? CurrentPassword { get; set; }

    [Required(ErrorMessage = "Yeni şifre zorunludur.")]
    [StringLength(128, MinimumLength = 6, ErrorMessage = "Şifre 6-128 karakter arasında olmalıdır.")]
    public string NewPassword { get; set; } = string.Empty;
}
