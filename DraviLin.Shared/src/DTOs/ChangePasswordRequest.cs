/*
 * Carries the current password, the new password and its confirmation. Data-annotation validation
 * caps each of the three fields at 128 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Password change request
/// </summary>
public class ChangePasswordRequest
{
    /// <summary>
    /// 128 karakter DoS sınırı BCrypt'ten önce uygulanır.
    /// </summary>
    [StringLength(128,
        ErrorMessage = "Şifre en fazla 128 karakter olabilir.")]
    public string CurrentPassword { get; set; } = string.Empty;
    [StringLength(128,
        ErrorMessage = "Şifre en fazla 128 karakter olabilir.")]
    public string NewPassword { get; set; } = string.Empty;
    /// <summary>
    /// StringLength here sets only an upper bound. It does not check that this value matches
    /// NewPassword.
    /// </summary>
    [StringLength(128,
        ErrorMessage = "Şifre en fazla 128 karakter olabilir.")]
    public string ConfirmPassword { get; set; } = string.Empty;
}
