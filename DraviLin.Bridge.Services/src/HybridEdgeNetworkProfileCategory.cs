/*
 * Public network profile categories. Unknown comes first, so it is the default value 0.
 */
namespace DraviLin.Bridge.Services;

public enum HybridEdgeNetworkProfileCategory
{
    Unknown,
    Public,
    Private,
    DomainAuthenticated,
}
