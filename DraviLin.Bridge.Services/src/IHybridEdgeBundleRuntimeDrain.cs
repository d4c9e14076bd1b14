/*
 * Retires a bundle runtime and drains it asynchronously.
 */
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleRuntimeDrain
{
    void Retire();
    Task DrainAsync();
}
