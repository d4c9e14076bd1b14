/*
 * Outcomes of provisioning the managed LAN certificate, including two retry kinds, refused and
 * busy. Failed is first, so it is the default value 0.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeManagedLanCertificateProvisioningOutcome
{
    Failed,
    Installed,
    RetryAfterIdentityConvergence,
    RetryLater,
    Refused,
    Busy,
}
