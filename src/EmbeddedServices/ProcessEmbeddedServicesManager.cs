/*
 * Runs deploy and undeploy tasks for embedded services and hands the machine-specific work to an
 * IEmbeddedServicesEngine. Each call reports its outcome through an Error return value and an
 * EmbeddedServicesResult passed by reference. Init stores the unzip delegate and stop event; later
 * calls pass these to the engine, the downloader and the extraction step, so Init must run first.
 * A deploy checks whether the service is present, then either upgrades it or downloads a versioned
 * install.zip, extracts it and installs from its folder, and finally records the installed version
 * and the engine's extra data. A failed deploy starts a rollback that uninstalls the service and,
 * when it had been present before, installs it again.
 */
using System;
using System.IO;
using FenbeRex.SAInfrastructure.Error;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using System.Threading;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using System.Reflection;
using FenbeRex.SAAgentCommon;
using FenbeRex.SAInfrastructure.TransactionFileHelper;
using FenbeRex.SAInfrastructure.SystemCallFactory;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServices
{
    /// <summary>
    /// Keeps no per-task state apart from the two fields set by Init. The install and uninstall
    /// paths each build a new result object, but every task run by one instance shares the same
    /// delegate and stop event.
    /// </summary>
    public class ProcessEmbeddedServicesManager
    {
        /// <summary>
        /// Extraction callback supplied by Init. It receives the full path of a downloaded
        /// install.zip and returns an Error. DownloadAndInstallEmbeddedService checks it for null
        /// before downloading anything.
        /// </summary>
        protected UnZipDlegate m_UnZipDlegate;
        /// <summary>
        /// Stop event from Init. It is passed to the engine on each task and to the transaction
        /// file manager that performs downloads.
        /// </summary>
        protected AutoResetEvent m_StopEvent;

        /// <summary>
        /// Only stores the two callbacks. It must be called before ProcessEmbeddedServicesTask,
        /// which passes both fields to the engine; the download and extraction steps also read them
        /// directly. Calling it again replaces them for all later tasks.
        /// </summary>
        public void Init(UnZipDlegate a_UnZipDlegate, AutoResetEvent a_StopEvent)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            m_UnZipDlegate = a_UnZipDlegate;
            m_StopEvent = a_StopEvent;
            Log4cplus.DEBUG_LogMessage("Leave");
        }

        /// <summary>
        /// Process the provide embedded services data
        /// </summary>
        /// <param name="a_EmbeddedServiceData">The embedded services data</param>
        public Error ProcessEmbeddedServicesTask(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, int a_LogId, string a_SenderID, ref EmbeddedServicesResult a_EmbeddedServicesResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error objError = null;
            bool WasInstalled = false;
            try
            {
                objError = new Error();
                // The engine is initialized again on every task, with the shared fields and this
                // task's sender, before any action runs against it.
                a_IEmbeddedServicesEngine.Init(m_UnZipDlegate, m_StopEvent, a_SenderID);
                // Any action other than Deploy or Undeploy falls through untouched, leaving
                // objError as a fresh Error, so the task is logged and returned as a success.
                switch (a_EmbeddedServiceData.Action)
                {
                    case eEmbeddedServiceAction.Deploy:
                        {
                            // WasInstalled comes back true only when the installed check found the
                            // service present and accepted by the engine's own-installation check.
                            // The rollback below uses it to decide whether to install again.
                            objError = InstallEmbeddedService(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_LogId, a_SenderID, ref a_EmbeddedServicesResult, ref WasInstalled);
                            if (!objError.Success)
                            {
                                // The rollback's own Error is discarded, so the task still returns
                                // the original install failure. The rollback may still replace
                                // a_EmbeddedServicesResult with its reinstall's outcome. Example:
                                // an upgrade fails on a present service, so WasInstalled is true;
                                // the rollback uninstalls it and then installs the requested
                                // version again.
                                PerformRollback(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_LogId, a_SenderID, ref a_EmbeddedServicesResult, WasInstalled);
                            }
                            break;
                        }
                    case eEmbeddedServiceAction.Undeploy:
                        {
                            // Undeploy has no rollback. A failed removal leaves UninstallFailed
                            // and its description in the result returned to the caller.
                            objError = UnInstallEmbeddedService(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_LogId, a_SenderID, ref a_EmbeddedServicesResult);
                            break;
                        }
                }

                if (objError.Success)
                {
                    // The action succeeded
                    Log4cplus.INFO_LogMessage(string.Format("The embedded service {0} have been {1} successfully", a_EmbeddedServiceData.Name, Enum.GetName(typeof(eEmbeddedServiceAction), a_EmbeddedServiceData.Action)));
                }
                else
                {
                    // The action failed
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to {0} the embedded service {1}", Enum.GetName(typeof(eEmbeddedServiceAction), a_EmbeddedServiceData.Action), a_EmbeddedServiceData.Name));
                }
            }
            catch (Exception ex)
            {
                // objError is created first in the try block, so the exception is recorded on it
                // here. Any result state the inner calls had already written is left unchanged.
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }

        /// <summary>
        /// Undoes a failed deploy in two stages. First it uninstalls into a throwaway result so the
        /// caller's result is not overwritten. Then, only when the service existed before the
        /// deploy, it installs again into the caller's result. If the reinstall fails, it runs one
        /// more uninstall into the throwaway result. The returned Error is that of the last
        /// uninstall or install step whose result it kept.
        /// </summary>
        protected Error PerformRollback(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, int a_ServerLogID, string a_SenderID, ref EmbeddedServicesResult a_EmbeddedServicesResult, bool a_WasInstalled)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;
            EmbeddedServicesResult objTmpEmbeddedServicesResult = null;
            bool WasInstalled = false;

            try
            {
                objError = new Error();
                // objTmpEmbeddedServicesResult starts null and is replaced inside
                // UnInstallEmbeddedService, so the uninstall state never reaches the caller. If
                // the deploy failed because a copy from another source exists, this uninstall
                // fails too, and that copy is left in place.
                objError = UnInstallEmbeddedService(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_ServerLogID, a_SenderID, ref objTmpEmbeddedServicesResult);
                if (!objError.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to uninstall embedded service as part of the rollback");
                }

                // a_WasInstalled is the value from the failed deploy's check. The local
                // WasInstalled only receives the reinstall's own check, which finds nothing if the
                // uninstall above removed the service and then takes the fresh download path.
                if (!(a_WasInstalled))
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to install embedded service {0} perform rollback", a_EmbeddedServiceData.Name));
                }
                else
                {
                    Log4cplus.INFO_LogMessage("The current embedded service is not responding try to reinstall it as rollback");
                    // The reinstall writes into the caller's result and replaces the failed
                    // deploy's state and description with the outcome of this attempt.
                    objError = InstallEmbeddedService(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_ServerLogID, a_SenderID, ref a_EmbeddedServicesResult, ref WasInstalled);
                    if (!objError.Success)
                    {
                        // This cleanup writes into the throwaway result and its Error is ignored,
                        // so objError still holds the reinstall failure.
                        UnInstallEmbeddedService(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_ServerLogID, a_SenderID, ref objTmpEmbeddedServicesResult);
                        Log4cplus.ERROR_LogMessage("Failed to install embedded service as part of the rollback");
                    }
                }
            }
            catch (Exception ex)
            {
                // objError was created first in the try block, so the exception is recorded on it
                // rather than lost.
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }

        /// <summary>
        /// Install the provide embedded service
        /// </summary>
        /// <param name="a_IEmbeddedServicesEngine">The embedded service implement</param>
        /// <param name="a_EmbeddedServiceData">The embedded service data</param>
        /// <param name="a_ServerLogID">The log id to write</param>
        /// <param name="a_SenderID">The embedded sender id that start the embedded services</param>
        /// <param name="a_EmbeddedServicesResult">Out parameter Return the embedded services result</param>
        /// <returns>Error objet hold the result of the method invocation</returns>
        protected Error InstallEmbeddedService(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, int a_ServerLogID, string a_SenderID, ref EmbeddedServicesResult a_EmbeddedServicesResult, ref bool a_WasInstalled)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;

            try
            {
                objError = new Error();
                // A new result object replaces whatever the caller passed in, so no state from an
                // earlier attempt carries over. Name and ServerLogID tie it to this task.
                a_EmbeddedServicesResult = new EmbeddedServicesResult();
                a_EmbeddedServicesResult.Name = a_EmbeddedServiceData.Name;
                a_EmbeddedServicesResult.ServerLogID = a_ServerLogID;

                // Set Account in the result object
                objError = SetAccountInResultFile(a_EmbeddedServicesResult, a_SenderID);
                // If the account cannot be read, no install or upgrade is tried. The result then
                // keeps the values of a freshly created object, and only the Error reports the
                // failure.
                if (!objError.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to set account and asset ID in the Embedded task result file");
                }
                else
                {
                    // Check if the service is already installed - if installed notify the result for update
                    objError = IsEmbeddedServiceInstalled(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_EmbeddedServicesResult, a_ServerLogID, ref a_WasInstalled);
                    // A failed check, such as a copy not installed through FenbeRex, skips both
                    // install and upgrade; the check has already set the result state and
                    // description.
                    if (objError.Success)
                    {
                        // The service is installed - try to perform upgrade if needed
                        if (a_WasInstalled)
                        {
                            // PerformUpgrade decides for itself whether the installed copy needs
                            // replacing. When it does not, it only marks the result Installed at
                            // its current version.
                            objError = PerformUpgrade(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_EmbeddedServicesResult, a_ServerLogID);
                            if (!objError.Success)
                            {
                                Log4cplus.ERROR_LogMessage(string.Format("Failed to Perform Upgrade on the Embedded Service {0}", a_EmbeddedServiceData.Name));
                            }
                        }
                        else
                        {
                            // The service is not installed - download and install the service
                            objError = DownloadAndInstallEmbeddedService(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_EmbeddedServicesResult, a_ServerLogID);
                            if (!objError.Success)
                            {
                                Log4cplus.ERROR_LogMessage(string.Format("Failed to download and install the embedded service {0}", a_EmbeddedServiceData.Name));
                            }
                        }

                        if (objError.Success)
                        {
                            // The version is asked from the engine after the step has finished
                            // rather than copied from a_EmbeddedServiceData. This runs for a fresh
                            // install and for an upgrade alike.
                            a_EmbeddedServicesResult.EmbeddedServiceVersion = a_IEmbeddedServicesEngine.GetCurrrentVersion(a_EmbeddedServiceData);
                            // A null or empty version counts as a failed install even though the
                            // install or upgrade step reported success. The failure is recorded on
                            // objError, which is what ProcessEmbeddedServicesTask checks to decide
                            // on a rollback.
                            if (String.IsNullOrEmpty(a_EmbeddedServicesResult.EmbeddedServiceVersion))
                            {
                                a_EmbeddedServicesResult.State = EmbeddedServicesState.InstalledFailed;
                                a_EmbeddedServicesResult.ErrorDescription = String.Format("Failed to get version for the {0}", a_EmbeddedServiceData.Name);
                                objError.SetError(0, a_EmbeddedServicesResult.ErrorDescription);
                            }
                            else
                            {
                                // Extra data is added only when a version was found. A failure
                                // here becomes the method's failure too, so the caller rolls back
                                // a service that had otherwise installed.
                                objError = a_IEmbeddedServicesEngine.AddExtraData(a_EmbeddedServiceData, a_EmbeddedServicesResult);
                                if (!objError.Success)
                                {
                                    Log4cplus.ERROR_LogMessage(string.Format("Failed to add extra data to result object for embedded service {0}", a_EmbeddedServiceData.Name));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // objError was created first in the try block, so it is set here rather than
                // dereferenced as null. a_WasInstalled keeps whatever the installed check had
                // already written before the exception.
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }

        /// <summary>
        /// Removes the service if it is installed through FenbeRex; when it is already absent the
        /// result is still NotExists and the call succeeds, so repeating an uninstall is harmless.
        /// </summary>
        protected Error UnInstallEmbeddedService(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, int a_ServerLogID, string a_SenderID, ref EmbeddedServicesResult a_EmbeddedServicesResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;
            bool IsInstalled = false;

            try
            {
                objError = new Error();
                // As on the install path, a new result replaces the caller's reference.
                // PerformRollback relies on this when it passes a throwaway reference that starts
                // as null.
                a_EmbeddedServicesResult = new EmbeddedServicesResult();
                a_EmbeddedServicesResult.Name = a_EmbeddedServiceData.Name;
                a_EmbeddedServicesResult.ServerLogID = a_ServerLogID;

                // Set Account in the result object
                objError = SetAccountInResultFile(a_EmbeddedServicesResult, a_SenderID);
                if (!objError.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to set account and asset ID in the Embedded task result file");
                }
                else
                {
                    Log4cplus.INFO_LogMessage(string.Format("Start to uninstall embedded service {0}", a_EmbeddedServiceData.Name));
                    // Check if the service is already installed - if installed notify the result for update
                    objError = IsEmbeddedServiceInstalled(a_IEmbeddedServicesEngine, a_EmbeddedServiceData, a_EmbeddedServicesResult, a_ServerLogID, ref IsInstalled);
                    // The installed check fails only for an exception or for a copy not installed
                    // through FenbeRex; in that case the foreign copy is left in place and that
                    // error is returned.
                    if (!objError.Success)
                    {
                        Log4cplus.INFO_LogMessage(string.Format("The embedded service {0} not exists on the machine", a_EmbeddedServiceData.Name));
                    }
                    else
                    {
                        if (IsInstalled)
                        {
                            // Reached only for a copy the installed check accepted as installed
                            // through the agent. The engine performs the removal itself.
                            objError = a_IEmbeddedServicesEngine.UnInstallEmbeddedService(a_EmbeddedServiceData);
                            if (!objError.Success)
                            {
                                Log4cplus.ERROR_LogMessage(string.Format("Failed to uninstall the Embedded Service {0}", a_EmbeddedServiceData.Name));
                                a_EmbeddedServicesResult.State = EmbeddedServicesState.UninstallFailed;
                                a_EmbeddedServicesResult.ErrorDescription = String.Format("The Embedded Service {0} uninstall have failed, Description {1}", a_EmbeddedServiceData.Name, objError.FenbeRexErrorDescription);
                            }
                            else
                            {
                                Log4cplus.Persistent_LogMessage(string.Format("The embedded service {0} uninstalled Successfully", a_EmbeddedServiceData.Name));
                            }
                        }
                        // Success here covers two cases: a removal that worked and a service that
                        // was never present. After a failed removal, the UninstallFailed state set
                        // above is kept.
                        if (objError.Success)
                        {
                            a_EmbeddedServicesResult.State = EmbeddedServicesState.NotExists;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // objError was created first in the try block, so the exception is recorded on it
                // before the result is marked failed below.
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
                // If the exception happened before the new result was created, it may still be the
                // caller's original reference, which can be null.
                a_EmbeddedServicesResult.State = EmbeddedServicesState.UninstallFailed;
                a_EmbeddedServicesResult.ErrorDescription = string.Format("Failed to uninstall {0}, Description {1}", a_EmbeddedServiceData.Name, ex.Message);
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }


        /// <summary>
        /// Sets a_installed true only when the service exists and was installed through FenbeRex. A
        /// service that is absent is a success with false; a service present from another source is
        /// an error with false, and the result is marked InstalledFailed.
        /// </summary>
        protected Error IsEmbeddedServiceInstalled(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, EmbeddedServicesResult a_EmbeddedServicesResult, int a_ServerLogID, ref bool a_installed)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;
            // Cleared before the try block, so an exception from the engine leaves the caller with
            // false together with the returned error.
            a_installed = false;

            try
            {
                objError = new Error();
                // Presence is checked first. The ownership check is asked only about a service
                // that exists, and an absent service returns success with false.
                if (!a_IEmbeddedServicesEngine.IsEmbeddedServiceInstalled(a_EmbeddedServiceData))
                {
                    a_installed = false;
                }
                else if (!a_IEmbeddedServicesEngine.IsEmbeddedServiceInstalledByFenbeRex(a_EmbeddedServiceData))
                {
                    // This error makes InstallEmbeddedService skip both upgrade and install, and
                    // makes UnInstallEmbeddedService skip removal. A copy from another source is
                    // therefore not changed by any path in this class.
                    objError.SetError(0, string.Format("The embedded service {0} already exists on the machine but it was not installed through FenbeRex", a_EmbeddedServiceData.Name));
                    Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
                    a_EmbeddedServicesResult.State = EmbeddedServicesState.InstalledFailed;
                    a_EmbeddedServicesResult.ErrorDescription = string.Format("FenbeRex agent failed to install {0} - TeamViewer host has already been installed", a_EmbeddedServiceData.Name);
                }
                else
                {
                    a_installed = true;
                }
            }
            catch (Exception ex)
            {
                // An exception from either engine check leaves the result state untouched; only
                // the returned Error and the log report it.
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }


        /// <summary>
        /// Copies the account from the shared agent configuration, and the sender ID, onto the
        /// result. Any exception is returned as the Error instead of being thrown, and both install
        /// and uninstall stop when this fails.
        /// </summary>
        public Error SetAccountInResultFile(EmbeddedServicesResult a_EmbeddedServicesResult, string a_SenderID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = new Error();
            AgentConfig agentConfig = null;

            try
            {
                // The agent configuration comes from the same CSingleton helper that
                // DownloadEmbeddedService also uses for it.
                agentConfig = CSingleton<AgentConfig>.CreateInstance();
                a_EmbeddedServicesResult.Account = agentConfig.m_AgentCommunication.m_oAgentHttpConfig.Account;
                a_EmbeddedServicesResult.SenderID = a_SenderID;
            }
            catch (Exception ex)
            {
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }

        /// <summary>
        /// Download embedded services
        /// </summary> 
        /// <param name="a_EmbeddedServiceData">The embedded service data</param>
        /// <param name="a_EmbeddedServiceSetupPath">Out parameter return the file name to save the downloaded file</param>
        /// <returns>Error objet hold the result of the method invocation</returns>
        protected Error DownloadEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData, ref string a_EmbeddedServiceSetupPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;
            string executionPath = null;
            string relativePath = null;
            TransactionFileCommand transactionFileCommand = default(TransactionFileCommand);
            AgentConfig agentConfig = null;
            ISystemCall systemCall = null;

            try
            {
                objError = new Error();
                systemCall = CSingleton<SystemCallFactory>.CreateInstance().CreateInstance();
                // The zip is stored under the folder of the running assembly, so the download
                // location follows where the agent itself is installed.
                executionPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Example: Name Svc and version 2.1 give EmbeddedServices\Svc\2.1\install.zip
                // under that folder. The version folder keeps downloads of different versions
                // apart.
                relativePath = string.Format("{0}\\{1}\\{2}\\{3}", "EmbeddedServices",
                                                                   a_EmbeddedServiceData.Name,
                                                                   a_EmbeddedServiceData.EmbeddedServiceVersion,
                                                                   "install.zip");
                // The out path is set before any download step. Even when the download fails, the
                // caller knows which file to clean up, and DownloadAndInstallEmbeddedService
                // deletes it in its finally block.
                a_EmbeddedServiceSetupPath = Path.Combine(executionPath, relativePath);
                // The folder is created first, so it exists before the download is asked to write
                // into it.
                if (!systemCall.DirectoryExists(Path.GetDirectoryName(a_EmbeddedServiceSetupPath)))
                {
                    systemCall.CreateDirectory(Path.GetDirectoryName(a_EmbeddedServiceSetupPath));
                }
                // A zip left by an earlier attempt for the same name and version is removed before
                // the new download.
                if (systemCall.FileExists(a_EmbeddedServiceSetupPath))
                {
                    systemCall.FileDelete(a_EmbeddedServiceSetupPath);
                }
                agentConfig = CSingleton<AgentConfig>.CreateInstance();
                transactionFileCommand.ActionType = TransactionFileCommand.eActionType.EmbeddedServices;
                // Retry count, timeout, account and both sets of network parameters all come from
                // the HTTP section of the agent configuration.
                transactionFileCommand.DownloadFileRetries = agentConfig.m_AgentCommunication.m_oAgentHttpConfig.DownloadFileRetries;
                transactionFileCommand.DownloadFileTimeOut = agentConfig.m_AgentCommunication.m_oAgentHttpConfig.DownloadFileTimeOut;
                transactionFileCommand.FileName = string.Empty;
                transactionFileCommand.m_AccountId = agentConfig.m_AgentCommunication.m_oAgentHttpConfig.Account;
                transactionFileCommand.EmbeddedServiceInformation = new EmbeddedServiceInformation();
                transactionFileCommand.EmbeddedServiceInformation.Name = a_EmbeddedServiceData.Name;
                transactionFileCommand.EmbeddedServiceInformation.EmbeddedServiceVersion = a_EmbeddedServiceData.EmbeddedServiceVersion;
                transactionFileCommand.ProgressChangedEvent = null;
                transactionFileCommand.FenbeRexRdsNetworkParameters = agentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexRdsNetworkParameters;
                transactionFileCommand.FenbeRexServerNetworkParameters = agentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters;
                transactionFileCommand.TargetPath = a_EmbeddedServiceSetupPath;
                transactionFileCommand.UploadUrlParameters = null;
                transactionFileCommand.UseFlippingMechanism = true;
                // The x64 package is requested only when the service offers one and the operating
                // system is 64-bit. For example, a 64-bit system with HasX64Installation false
                // still downloads the x86 package.
                if ((a_EmbeddedServiceData.HasX64Installation) && (Wow64Utilities.IsRuningIn64OS()))
                {
                    transactionFileCommand.EmbeddedServicePlatformType = TransactionFileCommand.eEmbeddedServicePlatformType.x64;
                }
                else
                {
                    transactionFileCommand.EmbeddedServicePlatformType = TransactionFileCommand.eEmbeddedServicePlatformType.x86;
                }
                // The download receives the stop event stored by Init together with the command.
                // Its Error becomes this method's result.
                objError = CSingleton<TransactionFileFactory>.CreateInstance().CreateInstance().TransactionFileManager(m_StopEvent, transactionFileCommand);
                if (!objError.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to download {0} embedded services", a_EmbeddedServiceData.Name));
                }
            }
            catch (Exception ex)
            {
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }

        /// <summary>
        /// Download and install the service
        /// </summary>
        /// <param name="a_IEmbeddedServicesEngine">The embedded service engine object</param>
        /// <param name="a_EmbeddedServiceData">The embedded service data</param>
        /// <param name="a_EmbeddedServicesResult">Out parameter return the embedded services result</param>
        /// <param name="a_ServerLogID">The log id to write</param>
        /// <returns>Error object hold the result of the method invocation</returns>
        protected Error DownloadAndInstallEmbeddedService(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, EmbeddedServicesResult a_EmbeddedServicesResult, int a_ServerLogID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;
            string embeddedServiceSetup = null;
            ISystemCall systemCall = null;

            try
            {
                // systemCall is created before anything else so the finally block can use it. If
                // this creation throws, embeddedServiceSetup is still null and the finally block
                // skips the delete.
                systemCall = CSingleton<SystemCallFactory>.CreateInstance().CreateInstance();
                objError = new Error();
                // Without an unzip delegate nothing is downloaded and the result state is left as
                // it was; only the Error reports the problem.
                if (m_UnZipDlegate == null)
                {
                    objError.SetError(0, "The uzip method was not provide");
                    Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
                }
                else
                {
                    // embeddedServiceSetup receives the full zip path. Its folder is later passed
                    // to the engine as the installation source.
                    objError = DownloadEmbeddedService(a_EmbeddedServiceData, ref embeddedServiceSetup);
                    if (!objError.Success)
                    {
                        a_EmbeddedServicesResult.State = EmbeddedServicesState.InstalledFailed;
                        a_EmbeddedServicesResult.ErrorDescription = string.Format("Failed to download {0} installation , Description {1}",
                                                                    a_EmbeddedServiceData.Name, objError.FenbeRexErrorDescription);
                        Log4cplus.ERROR_LogMessage(a_EmbeddedServicesResult.ErrorDescription);
                    }
                    else
                    {
                        // The delegate is given the zip path. The engine install below receives
                        // that zip's folder, so extraction and install share one folder for each
                        // name and version.
                        objError = m_UnZipDlegate(embeddedServiceSetup);
                        if (!objError.Success)
                        {
                            a_EmbeddedServicesResult.State = EmbeddedServicesState.InstalledFailed;
                            a_EmbeddedServicesResult.ErrorDescription = string.Format("Failed to unzip the {0} file {1} , Description {2}",
                                                                        a_EmbeddedServiceData.Name, embeddedServiceSetup, objError.FenbeRexErrorDescription);
                            Log4cplus.ERROR_LogMessage(a_EmbeddedServicesResult.ErrorDescription);
                        }
                        else
                        {
                            objError = a_IEmbeddedServicesEngine.InstallEmbeddedService(a_EmbeddedServiceData, Path.GetDirectoryName(embeddedServiceSetup));
                            if (!objError.Success)
                            {
                                a_EmbeddedServicesResult.State = EmbeddedServicesState.InstalledFailed;
                                a_EmbeddedServicesResult.ErrorDescription = string.Format("Failed to install {0} , Description: {1}",
                                                                        a_EmbeddedServiceData.Name, objError.FenbeRexErrorDescription);
                                Log4cplus.ERROR_LogMessage(a_EmbeddedServicesResult.ErrorDescription);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objError.SetError(ex);
                // An exception also marks the result InstalledFailed, so the reported state
                // matches the returned error.
                a_EmbeddedServicesResult.State = EmbeddedServicesState.InstalledFailed;
                a_EmbeddedServicesResult.ErrorDescription = string.Format("Failed to install embedded service Description {0}", ex.Message);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }
            finally
            {
                // The zip is deleted whether the steps succeeded or failed, including after a
                // failed download. A failure to delete is only logged and does not change the
                // returned Error.
                try
                {
                    // Delete the zip file after zip extracted
                    if (!String.IsNullOrEmpty(embeddedServiceSetup))
                    {
                        if (systemCall.FileExists(embeddedServiceSetup))
                        {
                            systemCall.FileDelete(embeddedServiceSetup);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Exception Occurred, System Description {0}", ex.Message));
                }
            }
            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }

        /// <summary>
        /// Perform upgrade action
        /// </summary>
        /// <param name="a_IEmbeddedServicesEngine">The embedded service engine object</param>
        /// <param name="a_EmbeddedServiceData">The embedded service data</param>
        /// <param name="a_EmbeddedServicesResult">Out parameter return the embedded services result</param>
        /// <param name="a_ServerLogID">The log id to write</param>
        /// <returns>Error object hold the result of the method invocation</returns>
        protected Error PerformUpgrade(IEmbeddedServicesEngine a_IEmbeddedServicesEngine, EmbeddedServiceData a_EmbeddedServiceData, EmbeddedServicesResult a_EmbeddedServicesResult, int a_ServerLogID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error objError = null;
            string embeddedServiceSetup = null;
            string currentVersion = null;

            try
            {
                objError = new Error();
                // The current version is read before any change, so the failure message can show
                // both ends, for example upgrading from 1.0 to the requested 2.0.
                currentVersion = a_IEmbeddedServicesEngine.GetCurrrentVersion(a_EmbeddedServiceData);
                // When the engine reports that no upgrade is needed, nothing is downloaded and the
                // service is reported Installed at its current version.
                if (!a_IEmbeddedServicesEngine.IsNeedtoUpgrade(a_EmbeddedServiceData))
                {
                    Log4cplus.INFO_LogMessage(string.Format("The embedded service {0} updated", a_EmbeddedServiceData.Name));
                    a_EmbeddedServicesResult.State = EmbeddedServicesState.Installed;
                    a_EmbeddedServicesResult.EmbeddedServiceVersion = currentVersion;
                }
                else
                {
                    // The same download path as a fresh install is used, so an existing zip for
                    // this name and version is replaced first.
                    objError = DownloadEmbeddedService(a_EmbeddedServiceData, ref embeddedServiceSetup);
                    if (!objError.Success)
                    {
                        a_EmbeddedServicesResult.State = EmbeddedServicesState.UpgradeFailed;
                        a_EmbeddedServicesResult.ErrorDescription = string.Format("Failed to download latest {0} installation , Description {1}",
                                                                    a_EmbeddedServiceData.Name, objError.FenbeRexErrorDescription);
                        Log4cplus.ERROR_LogMessage(a_EmbeddedServicesResult.ErrorDescription);
                    }
                    else
                    {
                        Log4cplus.INFO_LogMessage(string.Format("The embedded service {0} need be upgrade", a_EmbeddedServiceData.Name));
                        // As for a fresh install, the zip is extracted into its folder and the engine
                        // upgrades from there; the downloaded file is not deleted afterwards.
                        objError = m_UnZipDlegate(embeddedServiceSetup);
                        if (objError.Success)
                        {
                            // The upgrade runs only after a successful extraction. A failure in
                            // either step falls into the single check below and marks the result
                            // UpgradeFailed.
                            objError = a_IEmbeddedServicesEngine.Upgrade(a_EmbeddedServiceData, Path.GetDirectoryName(embeddedServiceSetup));
                        }
                        if (!objError.Success)
                        {
                            Log4cplus.ERROR_LogMessage(string.Format("Failed to upgrade the embedded service {0}", a_EmbeddedServiceData.Name));
                            a_EmbeddedServicesResult.State = EmbeddedServicesState.UpgradeFailed;
                            a_EmbeddedServicesResult.ErrorDescription = string.Format("FenbeRex agent failed to upgrades {0} from {1} to {2}, Description {3}",
                                                                       a_EmbeddedServiceData.Name, currentVersion, a_EmbeddedServiceData.EmbeddedServiceVersion, objError.FenbeRexErrorDescription);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves the result state as it stood before the exception; only
                // the returned Error and the log record it.
                objError.SetError(ex);
                Log4cplus.ERROR_LogMessage(objError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return objError;
        }
    }
}
