/*
 * Declares the contract an engine meets to check, install, upgrade, remove and report on one
 * embedded service described by an EmbeddedServiceData. Checks return bool and actions that can
 * fail return Error. Init is the only member that takes the unzip callback, the stop event and the
 * sender ID.
 */
using System;
using System.Threading;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using FenbeRex.SAInfrastructure.Error;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines
{
    /// <summary>
    /// Callback that receives a file path and reports its outcome as an Error.
    /// </summary>
    public delegate Error UnZipDlegate(string a_FilePath);

    public interface IEmbeddedServicesEngine : IDisposable
    {
        void Init(UnZipDlegate a_UnZipDlegate, AutoResetEvent a_StopEvent, string a_SenderID);
        bool IsEmbeddedServiceInstalled(EmbeddedServiceData a_EmbeddedServiceData);
        bool IsEmbeddedServiceInstalledByFenbeRex(EmbeddedServiceData a_EmbeddedServiceData);
        Error InstallEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath);
        Error UnInstallEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData);
        bool IsNeedtoUpgrade(EmbeddedServiceData a_EmbeddedServiceData);
        Error Upgrade(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath);
        Error AddExtraData(EmbeddedServiceData a_EmbeddedServiceData, EmbeddedServicesResult a_EmbeddedServicesResult);
        string GetCurrrentVersion(EmbeddedServiceData a_EmbeddedServiceData);
    }
}
