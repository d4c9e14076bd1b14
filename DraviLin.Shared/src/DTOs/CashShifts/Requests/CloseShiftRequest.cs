/*
 * Request body for closing a cash shift: the counted closing amount, an optional note, and an
 * optional user id and password for a second staff member's approval.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.CashShifts.Requests;

public class CloseShiftRequest
{
    /// <summary>
    /// Both bounds are inclusive, so zero is accepted and negative amounts are rejected.
    /// </summary>
    [Range(0, 9999999.99, ErrorMessage = "Kapanış tutarı 0 ile 9,999,999.99 arasında olmalıdır")]
    public decimal ActualClosingAmount { get; set; }

    [MaxLength(500, ErrorMessage = "Not en fazla 500 karakter olabilir")]
    public string? Note { get; set; }

    /// <summary>
    /// Kasa kapanışı için ikinci-personel onayı.
    /// </summary>
    public Guid? SecondApproverUserId { get; set; }

    [MaxLength(200, ErrorMessage = "Onaylayan parolası en fazla 200 karakter olabilir")]
    public string? SecondApproverPassword { get; set; }
}
