/*
 * Disposition of registering an operation admission key: activated or disabled.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeOperationAdmissionKeyRegistrationDispositionV3
{
    Activated,
    Disabled,
}
