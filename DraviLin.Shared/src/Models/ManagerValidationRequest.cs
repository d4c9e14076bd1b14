/*
 * Carries a manager's username and password for a check; validation fails when either is null,
 * empty or whitespace-only, with Turkish messages.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Yönetici doğrulama isteği.
    /// </summary>
    public class ManagerValidationRequest
    {
        [Required(ErrorMessage = "Yönetici kullanıcı adı gereklidir")]
        public string Username { get; set; } = string.Empty;

        [Required(ErrorMessage = "Yönetici şifresi gereklidir")]
        public string Password { get; set; } = string.Empty;
    }
}
