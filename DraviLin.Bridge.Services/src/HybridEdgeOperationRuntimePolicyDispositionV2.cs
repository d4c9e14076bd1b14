/*
 * Runtime policy disposition for an operation: not registered, admitted, or denied. NotRegistered
 * is the default value 0.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeOperationRuntimePolicyDispositionV2
{
    NotRegistered,
    Admitted,
    Denied,
}
