/*
 * Carries login credentials; validation fails on a null, empty or whitespace-only username or
 * password, with Turkish messages.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.Models
{
    public class LoginRequest
    {
        [Required(ErrorMessage = "Kullanıcı adı gereklidir")]
        public string Username { get; set; } = string.Empty;
        
        [Required(ErrorMessage = "Şifre gereklidir")]
        public string Password { get; set; } = string.Empty;
    }
}
