/*
 * Declares a four-valued enum nested in the partial projection class, giving kitchen evidence a
 * fixed set of states.
 */
using DraviLin.PosKernel;
using DraviLin.Shared.Purchasing;
using System.Text.Json.Nodes;
namespace DraviLin.Bridge.Services;
internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
 internal enum KitchenEvidenceState { NoKitchen, Cloud, MissingWithRows, MissingWithoutRows }
}
