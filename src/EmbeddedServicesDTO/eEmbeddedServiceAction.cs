/*
 * The two actions that can be requested for an embedded service: undeploy or deploy.
 */
namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO
{
    public enum eEmbeddedServiceAction
    {
        Undeploy,
        Deploy,
    }
}
