/*
 * Installs, checks, upgrades and removes a TeamViewer host service as an embedded service of the
 * agent, and reports its client id back. A run of install writes an OEM id both into the
 * TeamViewer registry key (through the silent setup) and into the agent config file;
 * IsEmbeddedServiceInstalledByFenbeRex treats the service as its own only when those two copies
 * are present and equal. m_ExtraData is shared state: InstallEmbeddedService and AddExtraData fill
 * it from the request's extra data before RunSetup and the token lookup read the OEM_ID and Token
 * keys from it. Dispose, reached directly or from the finalizer, releases the COM wrapper and then
 * stops the service if it is installed and carries the matching mark.
 */
namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines
{
    using Microsoft.Win32;
    using SAAgentCommon;
    using FenbeRex.SAInfrastructure.AgentConfiguration;
    using FenbeRex.SAInfrastructure.Error;
    using FenbeRex.SAInfrastructure.UnmanagedInterface;
    using SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Each public operation returns an Error or a plain value and never lets an exception escape;
    /// failures are logged and folded into the result, with goto function_return used to skip the
    /// remaining steps.
    /// </summary>
    public class TeamViewerEmbeddedServicesEngine : AbstractServiceEngines
    {
        #region Methods

        #region Public methods

        /// <summary>
        /// Construction fails with an exception when the feature switch is off, so callers must be
        /// ready to get no engine at all.
        /// </summary>
        public TeamViewerEmbeddedServicesEngine()
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            string l_RegistryValueName = "EnableTeamViewer";
            // Reads EnableTeamViewer from the EmbeddedServicesHandler section of the agent
            // configuration, using 0 when the value is absent, so the engine is off unless the
            // setting is present and non-zero.
            int l_EnableTeamViewer = ConfigurationHelper.GetPropertiesValueAsNumber(CSingleton<AgentConfig>.CreateInstance(),
                "EmbeddedServicesHandler",
                l_RegistryValueName, 0);

            if (0 == l_EnableTeamViewer)
            {
                // .NET still runs the finalizer of an object whose constructor threw, and the
                // finalizer calls Dispose, which would touch the service; suppressing it here
                // keeps a refused engine from doing that.
                GC.SuppressFinalize(this);
                throw new Exception("The embedded services team viewer is not enable");
            }
            Log4cplus.DEBUG_LogMessage("Leave");
        }

        /// <summary>
        /// The finalizer runs the same Dispose logic, so garbage collection alone can stop the
        /// service and set its start type to Auto, unless Dispose has already run.
        /// </summary>
        ~TeamViewerEmbeddedServicesEngine()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Dispose();
            Log4cplus.DEBUG_LogMessage("Leave");
        }
        /// <summary>
        /// The function check if team viewer is installed on the machine
        /// </summary>
        /// <param name="a_EmbeddedServiceData">Embedded Service Data</param>
        /// <returns> True/False services is installed </returns>
        public override bool IsEmbeddedServiceInstalled(EmbeddedServiceData a_EmbeddedServiceData)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_ServiceInstalled = false;
            Error l_Err = new Error();

            try
            {
                // Only the service named "TeamViewer" is checked; the passed service data is not
                // used, which is why Dispose can pass an empty instance.
                l_ServiceInstalled = ExternalCallServiceControlInterface.ServiceIsInstalled("TeamViewer");

                if (!l_ServiceInstalled)
                {
                    Log4cplus.INFO_LogMessage("The Team Viewer is not found in the machine");
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_ServiceInstalled;
        }

        /// <summary>
        /// Checks if embedded service installed by FenbeRex
        /// </summary>
        /// <param name="a_EmbeddedServiceData">Embedded services data</param>
        /// <returns>True of false service installed by FenbeRex</returns>
        public override bool IsEmbeddedServiceInstalledByFenbeRex(EmbeddedServiceData a_EmbeddedServiceData)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_ServiceInstalledByFenbeRex = false;
            Error l_Err = new Error();
            string l_OemIDFromRegistry = string.Empty;
            string l_OemIDFromConfigFile = string.Empty;

            try
            {
                // Both ids must be non-empty and equal for a true result; for example a registry
                // OEMID of "ABC" with "ABC" in the config file gives true, while "ABC" against
                // "abc" gives false because the comparison is an exact string match.
                l_Err = GetOemIDFromRegistry(ref l_OemIDFromRegistry);
                if (!l_Err.Success || l_OemIDFromRegistry == string.Empty)
                {
                    Log4cplus.INFO_LogMessage("The team viewer was not install by FenbeRex");
                    l_ServiceInstalledByFenbeRex = false;
                }
                else
                {
                    // Reached only when the registry holds an id, so a missing or empty
                    // TeamViewerHandler/OemID setting, as left by UnInstallEmbeddedService, is
                    // enough to report the service as not installed by the agent.
                    l_Err = GetOemIDFromAgentConfigFile(ref l_OemIDFromConfigFile);
                    if (!l_Err.Success || l_OemIDFromConfigFile == string.Empty)
                    {
                        Log4cplus.INFO_LogMessage("The team viewer was not install by FenbeRex");
                        l_ServiceInstalledByFenbeRex = false;
                    }
                    else if (l_OemIDFromConfigFile != l_OemIDFromRegistry)
                    {
                        Log4cplus.ERROR_LogMessage("The oem id are from registry and agent config file are difference");
                        l_ServiceInstalledByFenbeRex = false;
                    }
                    else
                    {
                        Log4cplus.INFO_LogMessage("The team viewer was install by FenbeRex");
                        l_ServiceInstalledByFenbeRex = true;
                    }
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                l_ServiceInstalledByFenbeRex = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_ServiceInstalledByFenbeRex;
        }

        /// <summary>
        /// Steps run in a fixed order and stop at the first hard failure; setting the start type
        /// and writing the registry features only log a warning, while a missing Token fails the
        /// call even though setup has already run.
        /// </summary>
        public override Error InstallEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_Token = null;

            try
            {
                // m_ExtraData must be filled before RunSetup, which reads OEM_ID from it rather
                // than from the request.
                l_Err = ConvertExtraDataToDictionary(a_EmbeddedServiceData.ExtData,
                                                     ref m_ExtraData);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to convert extra data to dictionary object");
                    goto function_return;
                }

                // RunSetup has already rejected a missing or malformed OEM_ID, so the direct
                // indexer at the OEM id step below cannot throw for a missing key once this step
                // succeeds.
                l_Err = RunSetup(a_EmbeddedServiceData, a_SeupFolderPath);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to run team viewer setup fie");
                    goto function_return;
                }
                // Appends the agent's text to the service description after setup has created the
                // service; it has no effect on the installed-by check, which relies on the OEM id.
                l_Err = SetFenbeRexSignature();
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to set fenberex signature");
                    goto function_return;
                }

                // Stores the same OEM id that setup wrote to the registry, giving
                // IsEmbeddedServiceInstalledByFenbeRex its second, matching copy.
                l_Err = SetOemIDInAgentConfigFile(m_ExtraData["OEM_ID"]);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to set oem id in agent config file");
                    goto function_return;
                }

                // Reset turns this failure into success so a start-type problem alone does not
                // report the install as failed.
                l_Err = ExternalCallServiceControlInterface.SetServiceStartType("TeamViewer",
                                                                                ExternalCallServiceControlInterface.eServiceStartType.Auto);
                if (!l_Err.Success)
                {
                    Log4cplus.WARN_LogMessage("Failed to set service startup type");
                    l_Err.Reset(); //prevent from failed install
                }

                // Runs after setup because the TeamViewer registry key has to exist before
                // OpenTeamViewerRegistry can open it.
                l_Err = DisableTeamViewerFeatures();
                if (!l_Err.Success)
                {
                    Log4cplus.WARN_LogMessage("Failed to disable teamviewer auto update");
                    l_Err.Reset();//prevent fail install
                }

                // The token is checked only now, so a request without one leaves TeamViewer
                // installed and marked yet returns an error.
                if (!m_ExtraData.ContainsKey("Token"))
                {
                    l_Err.SetError(0, "The token id value is missing");
                    Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                    goto function_return;
                }
                l_Token = m_ExtraData["Token"];

                // Initialises the COM wrapper with the token; AddExtraData later uses the same
                // field to read the client id.
                l_Err = InitTeamViewerComWrapper(l_Token);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to init team viewer com wrapper");
                    goto function_return;
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
        // Every early exit and the catch block arrive here, so the returned Error is whichever
        // step last set it.
        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Finds the uninstaller next to the service executable, runs it silently, then clears the
        /// stored OEM id; if the uninstaller fails the config id is left in place.
        /// </summary>
        public override Error UnInstallEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_TeamViewerBinPath = null;
            string l_TeamViewerUninstallPath = null;

            try
            {
                #region Get team viewer data

                // The service's binary path comes from the service configuration and may be
                // wrapped in quotes.
                l_Err = ExternalCallServiceControlInterface.GetServiceBinPath("TeamViewer",
                                                                                          ref l_TeamViewerBinPath);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to get service bin path {0}", "TeamViewer"));
                    goto function_return;
                }

                l_TeamViewerBinPath = l_TeamViewerBinPath.Replace('\"', ' ').Trim();
                l_TeamViewerUninstallPath = Path.Combine(Path.GetDirectoryName(l_TeamViewerBinPath), "uninstall.exe");

                #endregion

                l_Err = RunUninstall(l_TeamViewerUninstallPath);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to run Uninstall process");
                    goto function_return;
                }

                // Clearing the stored id makes IsEmbeddedServiceInstalledByFenbeRex return false
                // from now on, even if the uninstall left registry values behind.
                l_Err = SetOemIDInAgentConfigFile(string.Empty);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to set empty oem id in agent config file");
                    goto function_return;
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Compares the requested version with the installed file's product version part by part as
        /// integers, from left to right, and returns true only when the first differing part is
        /// higher in the request.
        /// </summary>
        public override bool IsNeedtoUpgrade(EmbeddedServiceData a_EmbeddedServiceData)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            const int l_Zero = 0;
            bool l_UpgradeNeeded = false;
            Error l_Err = new Error();
            string l_TeamViewerProductVersion = null;
            string[] l_AssemblyVersion = null;
            string[] l_TeamViewerVersion = null;

            try
            {
                l_Err = GetTeamViewerVersion(a_EmbeddedServiceData, ref l_TeamViewerProductVersion);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to get Team Viewer Version");
                    l_UpgradeNeeded = false;
                    goto function_return;
                }

                // Both strings are split on dots; any part that int.Parse cannot read throws,
                // which the catch turns into false.
                l_AssemblyVersion = a_EmbeddedServiceData.EmbeddedServiceVersion.Split('.');
                l_TeamViewerVersion = l_TeamViewerProductVersion.Split('.');

                // The loop runs over the requested parts only; for "15.2.3" against "15.1.9" index
                // 0 is equal and index 1 has 2 > 1, so the result is true.
                for (int l_Counter = l_Zero; l_Counter < l_AssemblyVersion.Length; ++l_Counter)
                {

                    // Parts beyond the installed version's length are skipped, so "15.2.1" against
                    // "15.2" compares only 15 and 2 and returns false.
                    if (l_Counter >= l_TeamViewerVersion.Length)
                    {
                        continue;
                    }

                    int l_AssemblyVersionNumber = int.Parse(l_AssemblyVersion[l_Counter]);
                    int l_TeamViewerVersionNumber = int.Parse(l_TeamViewerVersion[l_Counter]);

                    if (l_AssemblyVersionNumber > l_TeamViewerVersionNumber)
                    {
                        l_UpgradeNeeded = true;
                        break;
                    }

                    // A lower requested part ends the comparison with false, so "14.9" against
                    // "15.0" stops at index 0.
                    if (l_AssemblyVersionNumber < l_TeamViewerVersionNumber)
                    {
                        break;
                    }
                }
            }
            catch (Exception l_e)
            {
                // A parse failure or missing version is reported as no upgrade rather than as an
                // error, since the method returns only a bool.
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                l_UpgradeNeeded = false;
            }
        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_UpgradeNeeded;
        }

        /// <summary>
        /// Upgrade is a full uninstall followed by a fresh install from the setup folder, so the
        /// OEM id, signature and registry settings are all written again.
        /// </summary>
        public override Error Upgrade(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                // If the uninstall fails the install is not attempted, leaving the old version in
                // place.
                l_Err = UnInstallEmbeddedService(a_EmbeddedServiceData);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to Uninstall the team viewer");
                    goto function_return;
                }

                // The new install reruns the whole InstallEmbeddedService sequence, including the
                // token check and COM initialisation.
                l_Err = InstallEmbeddedService(a_EmbeddedServiceData, a_SeupFolderPath);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to install the team viewer");
                    goto function_return;
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Reads the TeamViewer client id through the COM wrapper and places it in the result; it
        /// refills m_ExtraData itself, so it does not depend on an earlier install in the same
        /// instance.
        /// </summary>
        public override Error AddExtraData(EmbeddedServiceData a_EmbeddedServiceData,
            EmbeddedServicesResult a_EmbeddedServicesResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_Token = null;
            int l_TeamViewerClientID = 0;

            try
            {
                // Replaces m_ExtraData with the dictionary built from this request, overwriting
                // any values left by a previous call.
                l_Err = ConvertExtraDataToDictionary(a_EmbeddedServiceData.ExtData,
                                                     ref m_ExtraData);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to convert extra data to dictionary object");
                    goto function_return;
                }

                if (!m_ExtraData.ContainsKey("Token"))
                {
                    l_Err.SetError(0, "The token id value is missing");
                    Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                    goto function_return;
                }
                l_Token = m_ExtraData["Token"];

                // The wrapper must be initialised with the token before GetTeamViewerClientID can
                // be called on it.
                l_Err = InitTeamViewerComWrapper(l_Token);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to init team viewer com wrapper");
                    goto function_return;
                }

                l_Err = m_TeamViewerComWrapper.GetTeamViewerClientID(ref l_TeamViewerClientID);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to get viewer client id");
                    goto function_return;
                }

                // Any ExtData already on the result is replaced by a one-element array; a client
                // id of 123456789 is sent as the pair ("TeamViewerClientID", "123456789").
                a_EmbeddedServicesResult.ExtData = new KeyValuePair<string, string>[1];
                a_EmbeddedServicesResult.ExtData[0] = new KeyValuePair<string, string>("TeamViewerClientID",
                                                                                       l_TeamViewerClientID.ToString());
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Returns the installed service file's product version string, or null when the service
        /// path or version cannot be read.
        /// </summary>
        public override string GetCurrrentVersion(EmbeddedServiceData a_EmbeddedServiceData)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_EmbeddedServiceVersion = null;

            try
            {
                // On failure l_EmbeddedServiceVersion keeps its null start value, so the caller
                // sees null rather than a partial string.
                l_Err = GetTeamViewerVersion(a_EmbeddedServiceData, ref l_EmbeddedServiceVersion);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to get team viewer version");
                    goto function_return;
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                l_EmbeddedServiceVersion = null;
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_EmbeddedServiceVersion;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the silent setup command from the OEM id and, when configured, the agent's proxy
        /// settings, then starts the setup from the given folder and blocks until it exits.
        /// </summary>
        protected Error RunSetup(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_OemID = null;
            const string cs_TeamViewerSetupName = "TeamViewer_Host_Setup.exe";
            ProcessStartInfo l_TeamViewerSetupProcessStartInfo = null;
            Process l_TeamViewerSetupProcess = null;
            AgentConfig l_AgentConfig = null;
            ExamineProxyAvailabilityHelper l_ExamineProxyAvailabilityHelper = null;
            string l_Password = null;

            try
            {
                // OEM_ID must come from the request's extra data; without it setup is not started.
                if (!m_ExtraData.ContainsKey("OEM_ID"))
                {
                    l_Err.SetError(0, "The extra data was not contained the OEM id");
                    Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                    goto function_return;
                }

                l_OemID = m_ExtraData["OEM_ID"];
                // The id is checked before it is put on the command line, where a space or quote
                // would split or end the /OEMID= argument.
                l_Err = IsOemIdValid(l_OemID);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("The oem id is not valid");
                    goto function_return;
                }

                string l_TeamViewerSetupFullPath = Path.Combine(a_SeupFolderPath,
                                                                cs_TeamViewerSetupName);

                l_AgentConfig = CSingleton<AgentConfig>.CreateInstance();
                l_ExamineProxyAvailabilityHelper = new ExamineProxyAvailabilityHelper();
                l_TeamViewerSetupProcessStartInfo = new ProcessStartInfo(l_TeamViewerSetupFullPath);
                // With an OEM id of AB12 the arguments start as "/S /OEMID=AB12 /InstallAPI".
                l_TeamViewerSetupProcessStartInfo.Arguments =
                    string.Format("/S /OEMID={0} /InstallAPI",
                                  l_OemID);

                if (!string.IsNullOrEmpty(l_AgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters.ProxyAddress))
                {
                    l_TeamViewerSetupProcessStartInfo.Arguments += string.Format(" /ProxyIP={0}:{1}",
                                                                        l_AgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters.ProxyAddress,
                                                                        l_AgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters.ProxyPort);

                    // Credentials are passed only when a proxy user name is set; the stored
                    // password must be decrypted first, and a decryption failure stops the setup
                    // from running.
                    if (!string.IsNullOrEmpty(l_AgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters.ProxyUserName))
                    {
                        l_Err = l_ExamineProxyAvailabilityHelper.DecryptProxyPassword(l_AgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters.ProxyPassword,
                                                                                      ref l_Password);
                        if (!l_Err.Success)
                        {
                            Log4cplus.ERROR_LogMessage("Failed to decrypt proxy user password");
                            goto function_return;
                        }

                        l_TeamViewerSetupProcessStartInfo.Arguments += string.Format(" /ProxyUser={0} /ProxyPassword={1}",
                            l_AgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters.ProxyUserName,
                            l_Password.Trim());
                    }
                }

                // UseShellExecute false is what lets ProcessStartInfo start the executable
                // directly with CreateNoWindow honoured.
                l_TeamViewerSetupProcessStartInfo.CreateNoWindow = true;
                l_TeamViewerSetupProcessStartInfo.LoadUserProfile = true;
                l_TeamViewerSetupProcessStartInfo.UseShellExecute = false;

                // WaitForExit makes the install synchronous, so the service exists before
                // SetFenbeRexSignature reads its description.
                using (l_TeamViewerSetupProcess = Process.Start(l_TeamViewerSetupProcessStartInfo))
                {
                    l_TeamViewerSetupProcess.WaitForExit();
                    Log4cplus.Persistent_LogMessage("The Team Viewer setup have been completed");
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Rejects an id that contains "null" or "error" as a case-sensitive substring, any space,
        /// tab, CR or LF, or a double quote; for example "AB12" passes and "AB 12" fails.
        /// </summary>
        protected Error IsOemIdValid(string a_OemID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            const string cs_NullString = "null";
            const string cs_Error = "error";

            try
            {
                // IndexOf with a string argument compares using the current culture, and a null id
                // throws here, which the catch below turns into an error.
                if (((a_OemID.IndexOf(cs_NullString) != -1) ||
                     (a_OemID.IndexOf(cs_Error) != -1) ||
                     (a_OemID.IndexOfAny(new char[] { ' ', '\t', '\r', '\n', '"' }) != -1)))
                {
                    l_Err.SetError(0, string.Format("Invalid oem id received {0}", a_OemID));
                    Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Runs the given uninstaller silently and waits for it to exit; the Error reports only
        /// whether the process could be started and awaited.
        /// </summary>
        protected Error RunUninstall(string l_TeamViewerUninstallPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            Process l_TeamViewerUninstallProcess = null;

            try
            {
                // "/S" requests a silent uninstall, and the settings match RunSetup so no window
                // appears.
                ProcessStartInfo l_TeamViewerUninstallProcessStartInfo = new ProcessStartInfo(l_TeamViewerUninstallPath)
                {
                    Arguments = "/S",
                    CreateNoWindow = true,
                    LoadUserProfile = true,
                    UseShellExecute = false
                };

                using (l_TeamViewerUninstallProcess = Process.Start(l_TeamViewerUninstallProcessStartInfo))
                {
                    l_TeamViewerUninstallProcess.WaitForExit();
                    Log4cplus.Persistent_LogMessage("The Team Viewer Uninstall have been completed");
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Reads the current TeamViewer service description and writes it back with " Provided by
        /// FenbeRex" appended.
        /// </summary>
        protected Error SetFenbeRexSignature()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_TeamViewerServiceDescriptionValue = null;

            try
            {
                l_Err = ExternalCallServiceControlInterface.GetServiceDescription("TeamViewer",
                                                                                  ref l_TeamViewerServiceDescriptionValue);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to get team viewer service description");
                    goto function_return;
                }

                // Each call appends the text again, so running this twice on the same service
                // leaves the phrase in the description twice.
                l_TeamViewerServiceDescriptionValue = string.Format("{0} {1}", l_TeamViewerServiceDescriptionValue, "Provided by FenbeRex");
                l_Err = ExternalCallServiceControlInterface.SetServiceDescription("TeamViewer",
                                                                                  l_TeamViewerServiceDescriptionValue);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to set service description");
                    goto function_return;
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Creates the COM wrapper on first use and keeps it in m_TeamViewerComWrapper; Init is
        /// called with the token on every call, including when the wrapper already exists.
        /// </summary>
        protected Error InitTeamViewerComWrapper(string a_Token)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                if (m_TeamViewerComWrapper == null)
                {
                    Log4cplus.WARN_LogMessage("The team viewer com wrapper already initialized");
                    m_TeamViewerComWrapper = new TeamViewerComWrapper();
                }

                // Init is called whether or not the wrapper was just created, so the same instance
                // is reinitialised by install and AddExtraData.
                l_Err = m_TeamViewerComWrapper.Init(a_Token);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to init team viewer com wrapper");
                    goto function_return;
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Locates the service executable from the service configuration and reads its file product
        /// version into a_ProductVersion, which is left unchanged on failure.
        /// </summary>
        protected Error GetTeamViewerVersion(EmbeddedServiceData a_EmbeddedServiceData, ref string a_ProductVersion)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_TeamViewerBinPath = null;

            try
            {
                l_Err = ExternalCallServiceControlInterface.GetServiceBinPath("TeamViewer",
                                                                              ref l_TeamViewerBinPath);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to get service {0} bin path value: {0}",
                                                              "TeamViewer"));
                    goto function_return;
                }

                // Quotes are stripped the same way as in UnInstallEmbeddedService, since
                // FileVersionInfo needs a plain file path.
                l_TeamViewerBinPath = l_TeamViewerBinPath.Replace('"', ' ').Trim();
                // ProductVersion comes from the file's version resource and may be null if the
                // file has none, in which case IsNeedtoUpgrade fails on Split and returns false.
                FileVersionInfo l_TeamViewerFileVersionInfo = FileVersionInfo.GetVersionInfo(l_TeamViewerBinPath);
                a_ProductVersion = l_TeamViewerFileVersionInfo.ProductVersion;

                Log4cplus.INFO_LogMessage(string.Format("The {0} product version are: {1}",
                                                        a_EmbeddedServiceData.Name, a_ProductVersion));
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Passing an empty id clears the stored value. This is what uninstall uses to drop the
        /// FenbeRex mark.
        /// </summary>
        protected Error SetOemIDInAgentConfigFile(string a_OemID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            AgentConfig l_AgentConfig = null;

            try
            {
                l_AgentConfig = CSingleton<AgentConfig>.CreateInstance();

                // When the config file does not exist and the id is being cleared there is nothing
                // to clear, so the call succeeds without creating the file.
                if ((!File.Exists(AgentConfig.GetFilePath())) && (string.IsNullOrEmpty(a_OemID)))
                {
                    Log4cplus.INFO_LogMessage("The uninstall is currently running not need to set the oem id in the agent config file");
                    goto function_return;
                }

                // Writes TeamViewerHandler/OemID, the value GetOemIDFromAgentConfigFile reads back
                // for the installed-by check.
                l_Err = ConfigurationHelper.SetPropertiesValues(l_AgentConfig,
                                                                "TeamViewerHandler",
                                                                "OemID",
                                                                a_OemID);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to save OEM ID in agent config file");
                    goto function_return;
                }

            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        protected Error GetOemIDFromAgentConfigFile(ref string a_OemID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                // Reads the TeamViewerHandler/OemID setting; a_OemID keeps whatever the caller
                // passed in if the read fails.
                l_Err = ConfigurationHelper.GetPropertiesValue(CSingleton<AgentConfig>.CreateInstance(),
                                                               "TeamViewerHandler",
                                                               "OemID",
                                                               ref a_OemID);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to get OEM ID in agent config file");
                    goto function_return;
                }

            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Opens SOFTWARE\TeamViewer under the local machine hive and hands the open key to the
        /// caller, who owns it and must close it, as GetOemIDFromRegistry and
        /// DisableTeamViewerFeatures do in their finally blocks.
        /// </summary>
        protected Error OpenTeamViewerRegistry(ref RegistryKey a_TeamViewerRegistry)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                // On a 64-bit OS the key is opened through ExternalCallRegistry.OpenRegistryWow,
                // and its result is taken from the returned Error.
                if (Wow64Utilities.IsRuningIn64OS())
                {
                    l_Err = ExternalCallRegistry.OpenRegistryWow("SOFTWARE\\TeamViewer", ref a_TeamViewerRegistry);
                    if (!l_Err.Success)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Failed to open registry key {0}", "SOFTWARE\\TeamViewer"));
                        goto function_return;
                    }
                }
                else //the operating system is 32 bit
                {
                    // On a 32-bit OS the key is opened writable, because DisableTeamViewerFeatures
                    // writes values through it; a missing key returns null and is turned into an
                    // error.
                    a_TeamViewerRegistry = Registry.LocalMachine.OpenSubKey("SOFTWARE\\TeamViewer", true);
                    if (a_TeamViewerRegistry == null)
                    {
                        l_Err.SetError(0,
                        string.Format("Failed to open registry key {0}", "SOFTWARE\\TeamViewer"));
                        Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                        goto function_return;
                    }
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Reads the OEMID value that the setup's /OEMID argument is expected to leave under the
        /// TeamViewer key; a missing value yields an empty string and still succeeds.
        /// </summary>
        protected Error GetOemIDFromRegistry(ref string a_OemID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            RegistryKey l_TeamViewerRegistry = null;

            try
            {
                l_Err = OpenTeamViewerRegistry(ref l_TeamViewerRegistry);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to open teamviewer registry");
                    goto function_return;
                }

                // The cast throws if OEMID is stored as a non-string type, and the catch then
                // reports an error.
                a_OemID = (string)l_TeamViewerRegistry.GetValue("OEMID", string.Empty);
                if (a_OemID == string.Empty)
                {
                    Log4cplus.INFO_LogMessage("No value found for the team viewer oem id in the registry");
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
            finally
            {
                // The finally block runs on every exit from the try, including the goto taken when
                // the key could not be opened.
                if (l_TeamViewerRegistry != null)
                {
                    l_TeamViewerRegistry.Close();
                }
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// Writes two DWORD values into the TeamViewer registry key; the install treats a failure
        /// here as a warning only.
        /// </summary>
        protected Error DisableTeamViewerFeatures()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            RegistryKey l_TeamViewerRegistry = null;

            try
            {
                l_Err = OpenTeamViewerRegistry(ref l_TeamViewerRegistry);
                if (!l_Err.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to open teamviewer registry");
                    goto function_return;
                }

                // Both values are written as DWORDs through the key opened for writing; if the
                // first write throws, the second is not attempted.
                l_TeamViewerRegistry.SetValue(
                        "UpdateCheckInterval",
                        2,
                        RegistryValueKind.DWord);

                Log4cplus.INFO_LogMessage("The teamviewer auto update is disabled");

                l_TeamViewerRegistry.SetValue(
                        "UnattendedAccessWizardShown",
                        1,
                        RegistryValueKind.DWord);

                Log4cplus.INFO_LogMessage("The teamviewer unattended access wizard is disabled");
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
            finally
            {
                if (l_TeamViewerRegistry != null)
                {
                    l_TeamViewerRegistry.Close();
                }
            }

        function_return:

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// The COM wrapper is released first. Service handling is only attempted for an installed
        /// service that carries a matching FenbeRex OEM id.
        /// </summary>
        public override void Dispose()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            string l_ErrorMessage = null;
            EmbeddedServiceData l_EmbeddedServiceData = null;
            // Suppressing the finalizer first means an explicit Dispose call prevents the
            // finalizer from running this logic a second time.
            GC.SuppressFinalize(this);

            try
            {
                if (m_TeamViewerComWrapper != null)
                {
                    m_TeamViewerComWrapper.Dispose();
                    m_TeamViewerComWrapper = null;
                }

                // Both checks ignore their argument, so an empty EmbeddedServiceData is enough
                // here.
                l_EmbeddedServiceData = new EmbeddedServiceData();
                if (IsEmbeddedServiceInstalled(l_EmbeddedServiceData) && IsEmbeddedServiceInstalledByFenbeRex(l_EmbeddedServiceData))
                {
                    // A failed stop is logged but does not prevent the start type from being set
                    // below.
                    if (!ExternalCallServiceControlInterface.StopService("TeamViewer", true, ref l_ErrorMessage))
                    {
                        l_Err.SetError(Marshal.GetLastWin32Error(), l_ErrorMessage);
                        Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                    }

                    // The start type is set back to Auto after the stop, so the service is
                    // configured to start again at the next boot.
                    l_Err = ExternalCallServiceControlInterface.SetServiceStartType("TeamViewer",
                                                                                    ExternalCallServiceControlInterface.eServiceStartType.Auto);
                    if (!l_Err.Success)
                    {
                        Log4cplus.WARN_LogMessage("Failed to set service startup type");
                        l_Err.Reset(); //prevent from failed dispose
                    }
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
        }
        #endregion

        #endregion

        #region Members
        /// <summary>
        /// Filled from the request's extra data by InstallEmbeddedService and AddExtraData;
        /// RunSetup and the install flow read the OEM_ID and Token keys from it.
        /// </summary>
        protected Dictionary<string, string> m_ExtraData = null;
        /// <summary>
        /// Created lazily by InitTeamViewerComWrapper and released and set to null by Dispose, so a
        /// later call builds a new wrapper.
        /// </summary>
        protected TeamViewerComWrapper m_TeamViewerComWrapper = null;
        #endregion
    }
}
