/*
 * Request body that sets a category's active state, with a separate flag for activating its
 * products.
 */
namespace DraviLin.Shared.DTOs.Categories.Requests;

public class ToggleCategoryStatusRequest
{
    public bool IsActive { get; set; }
    public bool ActivateProducts { get; set; }
}
