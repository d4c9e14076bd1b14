/*
 * Supplies the cloud API URL as a string.
 */
namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleCloudEndpointProvider
{
    string GetApiUrl();
}
