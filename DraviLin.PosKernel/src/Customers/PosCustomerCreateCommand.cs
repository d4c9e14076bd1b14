/*
 * Data for creating a customer, with the version the caller expects.
 */
namespace DraviLin.PosKernel.Customers;

public sealed record PosCustomerCreateCommand(
    string CustomerStableSyncId,
    long ExpectedCustomerVersion,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    bool IsActive);
