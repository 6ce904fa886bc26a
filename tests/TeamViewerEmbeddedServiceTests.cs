/*
 * Each test starts from a machine with no host service, no host registry key and a fresh agent
 * configuration, then sends requests through TestMachine.Process, which runs them through the
 * manager the way the agent does. A test checks the result handed back and what is left behind:
 * the service record, the 32-bit registry key the installer writes, the agent's stored OEM ID and
 * the download folder. The installer used here requires /OEMID, writes a ClientID only when none
 * exists, and copies itself beside the service as uninstall.exe, which deletes the whole install
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FenbeRex.SAAgentCommon;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;
using Microsoft.Win32;
using Xunit;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.Tests
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    /// <summary>
    /// Deploy, upgrade and undeploy of TeamViewer Host through ProcessEmbeddedServicesTask, with the
    /// factory's engine, on the stand-ins of stubs/.
    /// </summary>
    public class TeamViewerEmbeddedServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a machine reset by the
        /// constructor and its own engine from the factory.
        /// </summary>
        private readonly IEmbeddedServicesEngine m_Engine;

        public TeamViewerEmbeddedServiceTests()
        {
            TestMachine.Reset();
            m_Engine = EmbeddedServicesFactory.GenerateEmbeddedServiceEngine("TeamViewerEmbedded");
        }

        public void Dispose()
        {
            m_Engine.Dispose();
        }

        /// <summary>
        /// Sends the two extra-data pairs a deploy needs, OEM_ID and Token. Tests that must leave
        /// one out call TestMachine.Process directly instead.
        /// </summary>
        private Error Deploy(string a_Version, out EmbeddedServicesResult a_Result, string a_OemID = "OEM1234")
        {
            return TestMachine.Process(m_Engine, eEmbeddedServiceAction.Deploy, a_Version, out a_Result, "OEM_ID", a_OemID, "Token", "token");
        }

        [Fact]
        public void DeployInstallsTeamViewerAndMarksItAsFenbeRexs()
        {
            EmbeddedServicesResult l_Result;
            Error l_Error = Deploy("15.2.1", out l_Result);

            Assert.True(l_Error.Success, l_Error.FenbeRexErrorDescription);
            Assert.Equal(EmbeddedServicesState.Installed, l_Result.State);
            Assert.Equal("15.2.1", l_Result.EmbeddedServiceVersion);
            // Account comes from the AgentHttpConfig written by TestMachine.Reset. SenderID and
            // ServerLogID are the "TestSender" and 77 that TestMachine.Process passes in.
            Assert.Equal("TestAccount", l_Result.Account);
            Assert.Equal("TestSender", l_Result.SenderID);
            Assert.Equal(77, l_Result.ServerLogID);
            Dictionary<string, string> l_Service = ServiceStore.Read(TestMachine.ServiceName);
            // The installer writes a different description and a Manual start type, so this suffix
            // and the Auto start type below can only come from the engine's work after the
            // install.
            Assert.EndsWith("Provided by FenbeRex", l_Service[ServiceStore.Description]);
            Assert.Equal("Auto", l_Service[ServiceStore.StartType]);
            using (RegistryKey l_Key = TestMachine.OpenTeamViewerKey())
            {
                // The installer picks a random ClientID, so the expected value is read back from
                // the registry. It must be the only extra-data pair returned.
                Assert.Equal(new KeyValuePair<string, string>("TeamViewerClientID", l_Key.GetValue("ClientID").ToString()), l_Result.ExtData.Single());
                // The installer writes neither value, so both come from the engine.
                Assert.Equal(2, l_Key.GetValue("UpdateCheckInterval"));
                Assert.Equal(1, l_Key.GetValue("UnattendedAccessWizardShown"));
            }
            Assert.Equal("OEM1234", TestMachine.GetAgentSetting("TeamViewerHandler", "OemID"));
            // Downloads go under ProgramFolder in EmbeddedServices, then the service name, then
            // the version. The setup program stays there and the downloaded archive is deleted
            // once it is unpacked.
            string l_DownloadFolder = Path.Combine(TestMachine.ProgramFolder, "EmbeddedServices", "TeamViewerEmbedded", "15.2.1");
            Assert.True(File.Exists(Path.Combine(l_DownloadFolder, "TeamViewer_Host_Setup.exe")));
            Assert.False(File.Exists(Path.Combine(l_DownloadFolder, "install.zip")));
        }

        [Fact]
        public void DeployHandsTheAgentsProxyToTheInstaller()
        {
            // The proxy is set on the singleton's network parameters, which TestMachine.Reset
            // replaced, so it does not carry over into later tests.
            NetworkParameters l_Server = CSingleton<AgentConfig>.CreateInstance().m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters;
            l_Server.ProxyAddress = "proxy.example";
            l_Server.ProxyPort = "8080";
            l_Server.ProxyUserName = "proxyuser";
            // The password is stored as base64 of LocalMachine-scoped DPAPI output. The plain
            // "secret" in the registry therefore shows that the engine unprotects it before
            // passing it to the installer.
            l_Server.ProxyPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine));
            EmbeddedServicesResult l_Result;

            Assert.True(Deploy("15.2.1", out l_Result).Success);
            using (RegistryKey l_Key = TestMachine.OpenTeamViewerKey())
            {
                // Address and port reach the installer as one "address:port" value. The installer
                // only writes the values it is given.
                Assert.Equal("proxy.example:8080", l_Key.GetValue("ProxyIP"));
                Assert.Equal("proxyuser", l_Key.GetValue("ProxyUser"));
                Assert.Equal("secret", l_Key.GetValue("ProxyPassword"));
            }
        }

        [Fact]
        public void DeployReplacesFenbeRexsCopyOnlyWithANewerVersion()
        {
            EmbeddedServicesResult l_Result;
            // A plain string comparison would rank "15.10.0" below "15.2.1", because the third
            // characters are '1' and '2', and the upgrade would then be skipped.
            Assert.True(Deploy("15.2.1", out l_Result).Success);

            // 15.10 is newer than 15.2 only when the parts compare as numbers.
            Error l_Error = Deploy("15.10.0", out l_Result);
            Assert.True(l_Error.Success, l_Error.FenbeRexErrorDescription);
            Assert.Equal(EmbeddedServicesState.Installed, l_Result.State);
            Assert.Equal("15.10.0", l_Result.EmbeddedServiceVersion);

            // The server has no 15.9.0: it is not newer, so it is not downloaded.
            l_Error = Deploy("15.9.0", out l_Result);
            Assert.True(l_Error.Success, l_Error.FenbeRexErrorDescription);
            Assert.Equal(EmbeddedServicesState.Installed, l_Result.State);
            Assert.Equal("15.10.0", l_Result.EmbeddedServiceVersion);
            // Since 15.9.0 is older than the installed 15.10.0, no folder for it may exist. This
            // proves the download was never tried, because trying it would fail.
            Assert.False(Directory.Exists(Path.Combine(TestMachine.ProgramFolder, "EmbeddedServices", "TeamViewerEmbedded", "15.9.0")));
        }

        /// <summary>
        /// The service exists with a foreign image path. In every row the registry OEMID is either
        /// missing or differs from the agent's stored OEM ID, so the engine must not treat the copy
        /// as its own.
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData("OTHER", "")]
        [InlineData("OTHER", "OEM1234")]
        public void DeployLeavesATeamViewerThatFenbeRexDidNotInstall(string a_RegistryOemID, string a_AgentOemID)
        {
            Dictionary<string, string> l_Foreign = new Dictionary<string, string> { { ServiceStore.ImagePath, "\"/foreign/TeamViewer.exe\"" } };
            ServiceStore.Write(TestMachine.ServiceName, l_Foreign);
            // CreateSubKey makes the key even in the null row, so that row tests a present key
            // without an OEMID value.
            using (RegistryKey l_Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey("SOFTWARE\\TeamViewer"))
            {
                if (a_RegistryOemID != null)
                {
                    l_Key.SetValue("OEMID", a_RegistryOemID);
                }
            }
            ConfigurationHelper.SetPropertiesValues(CSingleton<AgentConfig>.CreateInstance(), "TeamViewerHandler", "OemID", a_AgentOemID);
            EmbeddedServicesResult l_Result;

            Assert.False(Deploy("15.2.1", out l_Result).Success);
            Assert.Equal(EmbeddedServicesState.InstalledFailed, l_Result.State);
            Assert.Equal("FenbeRex agent failed to install TeamViewerEmbedded - TeamViewer host has already been installed", l_Result.ErrorDescription);
            // Comparing the whole record shows that the engine changed nothing on the existing
            // service.
            Assert.Equal(l_Foreign, ServiceStore.Read(TestMachine.ServiceName));
        }

        [Fact]
        public void DeployWithoutATokenIsRolledBack()
        {
            EmbeddedServicesResult l_Result;
            // Only OEM_ID is passed, so the Token check fails after setup has begun.
            Error l_Error = TestMachine.Process(m_Engine, eEmbeddedServiceAction.Deploy, "15.2.1", out l_Result, "OEM_ID", "OEM1234");

            Assert.False(l_Error.Success);
            Assert.Equal("The token id value is missing", l_Error.FenbeRexErrorDescription);
            Assert.Equal(EmbeddedServicesState.InstalledFailed, l_Result.State);
            // The service is absent and the agent's OEM ID is empty again, which shows the deploy
            // was undone.
            Assert.False(ExternalCallServiceControlInterface.ServiceIsInstalled(TestMachine.ServiceName));
            Assert.Equal("", TestMachine.GetAgentSetting("TeamViewerHandler", "OemID"));
        }

        [Fact]
        public void DeployRefusesAnInvalidOemIDBeforeTheInstallerRuns()
        {
            // The values contain a space, a double quote, or the words null or error. The loop
            // runs on one engine without a reset between values.
            foreach (string l_OemID in new[] { "OEM 1234", "OEM\"1234", "nullOEM", "OEMerror" })
            {
                EmbeddedServicesResult l_Result;
                Assert.False(Deploy("15.2.1", out l_Result, l_OemID).Success);
                Assert.Equal(EmbeddedServicesState.InstalledFailed, l_Result.State);
                // The installer writes this key and the uninstaller leaves it.
                Assert.Null(TestMachine.OpenTeamViewerKey());
            }
        }

        [Fact]
        public void DeployOfAVersionTheServerLacksFailsToDownload()
        {
            EmbeddedServicesResult l_Result;

            // 9.9.9 is a version the server has no file for.
            Assert.False(Deploy("9.9.9", out l_Result).Success);
            Assert.Equal(EmbeddedServicesState.InstalledFailed, l_Result.State);
            Assert.StartsWith("Failed to download TeamViewerEmbedded", l_Result.ErrorDescription);
            // A failed download leaves no service behind.
            Assert.False(ExternalCallServiceControlInterface.ServiceIsInstalled(TestMachine.ServiceName));
        }

        [Fact]
        public void UndeployRunsTheUninstallerAndDropsTheOemID()
        {
            EmbeddedServicesResult l_Result;
            Assert.True(Deploy("15.2.1", out l_Result).Success);
            // The image path is read before undeploy because the service record is gone
            // afterwards.
            string l_BinPath = null;
            ExternalCallServiceControlInterface.GetServiceBinPath(TestMachine.ServiceName, ref l_BinPath);

            Error l_Error = TestMachine.Process(m_Engine, eEmbeddedServiceAction.Undeploy, "15.2.1", out l_Result);

            Assert.True(l_Error.Success, l_Error.FenbeRexErrorDescription);
            Assert.Equal(EmbeddedServicesState.NotExists, l_Result.State);
            Assert.Equal(77, l_Result.ServerLogID);
            Assert.False(ExternalCallServiceControlInterface.ServiceIsInstalled(TestMachine.ServiceName));
            // The installer writes the image path in quotes, so they are trimmed before the file
            // check. The file is gone because uninstall.exe deletes its whole folder.
            Assert.False(File.Exists(l_BinPath.Trim('"')));
            Assert.Equal("", TestMachine.GetAgentSetting("TeamViewerHandler", "OemID"));
        }

        [Fact]
        public void UndeployWithNothingInstalledEndsNotExists()
        {
            EmbeddedServicesResult l_Result;

            // Undeploying with nothing installed still succeeds and reports NotExists.
            Assert.True(TestMachine.Process(m_Engine, eEmbeddedServiceAction.Undeploy, "15.2.1", out l_Result).Success);
            Assert.Equal(EmbeddedServicesState.NotExists, l_Result.State);
        }

        [Fact]
        public void DisposingTheEngineStopsFenbeRexsCopyAndSetsItToStartAutomatically()
        {
            EmbeddedServicesResult l_Result;
            Assert.True(Deploy("15.2.1", out l_Result).Success);
            // Deploy already sets Auto, as the first test shows. Setting Manual here means the
            // Auto checked below can only come from Dispose.
            ExternalCallServiceControlInterface.SetServiceStartType(TestMachine.ServiceName, ExternalCallServiceControlInterface.eServiceStartType.Manual);

            m_Engine.Dispose();

            Dictionary<string, string> l_Service = ServiceStore.Read(TestMachine.ServiceName);
            // The installer records the service as Running, so Stopped means Dispose stopped it.
            Assert.Equal("Stopped", l_Service[ServiceStore.State]);
            Assert.Equal("Auto", l_Service[ServiceStore.StartType]);
        }
    }
}
