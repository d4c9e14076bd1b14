/*
 * Preparation outcome for a local current payment. NotHandled comes first, so it is the default
 * value 0.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentPreparationDisposition
{
    NotHandled,
    Ready,
    Missing,
    Stale,
    Incomplete,
    MigrationPending
}
