/*
 * Immutable records describing a customer balance adjustment request, an optional reversal it can
 * carry, and a snapshot of the customer's account state together with the viewer's authority.
 */
namespace DraviLin.PosKernel.Customers;

/// <summary>
/// Reversal defaults to null, so callers may leave it out entirely.
/// </summary>
public sealed record PosCustomerBalanceAdjustmentCommand(
    string CustomerStableSyncId,
    long ExpectedCustomerVersion,
    string AdjustmentType,
    decimal Amount,
    string Description,
    string PaymentMethod,
    string Reference,
    PosCustomerBalanceReversal? Reversal = null);

public sealed record PosCustomerBalanceReversal(
    long? LedgerTransactionId,
    string SourceOperationId);

public sealed record PosCustomerBalanceAdjustmentAuthoritySnapshot(
    bool CanViewCustomerAccounts);

/// <summary>
/// The latest account transaction id and its UTC ticks are nullable and may be absent.
/// </summary>
public sealed record PosCustomerBalanceAdjustmentSnapshot(
    string SnapshotHash,
    bool CustomerManagementEnabled,
    int? CustomerId,
    string CustomerStableSyncId,
    long CustomerRevision,
    decimal CurrentBalance,
    bool IsOpenAccount,
    int AccountTransactionCount,
    long? LatestAccountTransactionId,
    long? LatestAccountTransactionUtcTicks,
    bool AccountLedgerIncluded,
    PosCustomerBalanceAdjustmentAuthoritySnapshot Authority);
