/*
 * Reports whether validation passed; ErrorMessage defaults to empty, not null.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.Models
{
    public class ManagerValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
