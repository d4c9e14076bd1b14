using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reports non-terminal command work as present whenever the durable pairing
/// state does not allow a new pairing request.
/// </summary>
internal sealed class HybridEdgeNonTerminalCommandProbe
{
    private readonly LocalNodeDatabaseService _database;

    /// <summary>
    /// Throws ArgumentNullException when database is null.
    /// </summary>
    public HybridEdgeNonTerminalCommandProbe(
        LocalNodeDatabaseService database)
    {
        _database = database
            ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Pending work is inferred rather than counted: any durable pairing state that forbids a new
    /// pairing request reports true.
    /// </summary>
    internal async Task<bool> HasAnyAsync(
        CancellationToken cancellationToken)
    {
        var state = await _database
            .GetUnpairedPairingDurableStateAsync(cancellationToken)
            .ConfigureAwait(false);
        return !state.AllowsPairingRequest;
    }
}
