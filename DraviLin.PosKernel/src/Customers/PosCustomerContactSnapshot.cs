/*
 * Customer contact data keyed by stable sync id; active unless stated otherwise.
 */
namespace DraviLin.PosKernel.Customers;

public sealed record PosCustomerContactSnapshot(
    string CustomerStableSyncId,
    string? PhoneSearchKey,
    string? EmailSearchKey,
    bool IsActive = true);
