/*
 * Status of a principal lease rotation: none, valid, or invalid.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePrincipalLeaseRotationStatus
    {
        None,
        Valid,
        Invalid,
    }
