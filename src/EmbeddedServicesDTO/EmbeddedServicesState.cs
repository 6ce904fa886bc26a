/*
 * Outcome states for an embedded service: installed, absent, or a failed install, upgrade or
 * uninstall.
 */
namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO
{
    public enum EmbeddedServicesState
    {
        Installed,
        InstalledFailed,
        NotExists,
        UpgradeFailed,
        UninstallFailed
    }
}
