/*
 * Carries one permission flag: whether customer accounts may be viewed.
 */
namespace DraviLin.PosKernel.Customers;

public sealed record PosCustomerCreateAuthoritySnapshot(bool CanViewCustomerAccounts);
