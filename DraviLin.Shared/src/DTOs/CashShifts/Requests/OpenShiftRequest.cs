/*
 * Request body that carries a shift's opening cash amount, validated to lie between 0 and
 * 9,999,999.99.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.CashShifts.Requests;

public class OpenShiftRequest
{
    [Range(0, 9999999.99, ErrorMessage = "Açılış tutarı 0 ile 9,999,999.99 arasında olmalıdır")]
    public decimal OpeningAmount { get; set; }
}
