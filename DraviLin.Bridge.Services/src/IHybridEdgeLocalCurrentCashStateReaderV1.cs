using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads current-session payment cash state from Bridge-side SQLite roots.
/// PosKernel remains pure domain logic; adapters own file/database access.
/// </summary>
internal interface IHybridEdgeLocalCurrentCashStateReaderV1
{
    /// <summary>
    /// Returns null when no current-session cash state can be read for this business, node, device,
    /// user and claim.
    /// </summary>
    Task<PosPaymentLocalCurrentCashState?> ReadAsync(
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        PosCashRegisterClaim claim,
        CancellationToken cancellationToken = default,
        LocalNodeDeviceLeaseValidationResult? protectedLease = null);

    /// <summary>
    /// Reads current-session cash state from a protected lease.
    /// </summary>
    public Task<PosPaymentLocalCurrentCashState?> ReadCurrentAsync(
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken = default)
        => Task.FromResult<PosPaymentLocalCurrentCashState?>(null);
}
