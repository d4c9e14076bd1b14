/*
 * Public hook that initializes the bundle clock for a paired identity.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

public interface IHybridEdgeBundleClockPairingInitializer
{
    ValueTask InitializeForPairedIdentityAsync(CancellationToken cancellationToken);
}
