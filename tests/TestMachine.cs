/*
 * Test helpers shared by both test classes. Reset clears the host's registry key, service record,
 * install folder and download folder, then rewrites the agent configuration file and swaps the
 * freshly loaded communication settings into the singleton. Process turns flat name/value
 * arguments into a request and runs it through a new manager with fixed log ID and sender values.
 * The remaining helpers read the 32-bit registry key and the agent settings that the tests assert
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FenbeRex.SAAgentCommon;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServices;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;
using FenbeRex.SAEmbeddedServicesInstallationUtility.Example;
using Microsoft.Win32;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.Tests
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    /// <summary>
    /// Puts the machine back to no TeamViewer and the tests' agent settings, and runs a request
    /// the way the agent does.
    /// </summary>
    internal static class TestMachine
    {
        public const string ServiceName = "TeamViewer";

        /// <summary>
        /// The test run's base directory, where the manager downloads into an EmbeddedServices
        /// subfolder.
        /// </summary>
        public static string ProgramFolder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static void Reset(string a_EnableTeamViewer = "1")
        {
            // Mono keeps this process's copy of an opened key until the key is deleted from here.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\TeamViewer", false);
            // The service record, install folder and download folder are all cleared, so no test
            // sees an earlier test's installation.
            ServiceStore.Delete(ServiceName);
            DeleteFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeamViewer"));
            DeleteFolder(Path.Combine(ProgramFolder, "EmbeddedServices"));
            // Passing null leaves out the whole EmbeddedServicesHandler element rather than
            // writing an empty value. DownloadFileRetries is 1, so a missing version fails after
            // one attempt.
            File.WriteAllText(AgentConfig.GetFilePath(),
                "<AgentConfig>" +
                "<AgentHttpConfig Account=\"TestAccount\" DownloadFileRetries=\"1\" DownloadFileTimeOut=\"30\" />" +
                "<FenbeRexServerNetworkParameters ServerAddress=\"FenbeRexServer\" />" +
                (a_EnableTeamViewer == null ? "" : "<EmbeddedServicesHandler EnableTeamViewer=\"" + a_EnableTeamViewer + "\" />") +
                "</AgentConfig>");
            // The singleton keeps the configuration it loaded first. A new AgentConfig reads the
            // rewritten file, and its communication section replaces the singleton's, which drops
            // proxy values set by an earlier test.
            CSingleton<AgentConfig>.CreateInstance().m_AgentCommunication = new AgentConfig().m_AgentCommunication;
        }

        public static Error Process(IEmbeddedServicesEngine a_Engine, eEmbeddedServiceAction a_Action, string a_Version,
                                    out EmbeddedServicesResult a_Result, params string[] a_ExtData)
        {
            List<KeyValuePair<string, string>> l_ExtData = new List<KeyValuePair<string, string>>();
            // The arguments are read as name, value, name, value. The count must be even, or
            // a_ExtData[l_Index + 1] runs past the end of the array.
            for (int l_Index = 0; l_Index < a_ExtData.Length; l_Index += 2)
            {
                l_ExtData.Add(new KeyValuePair<string, string>(a_ExtData[l_Index], a_ExtData[l_Index + 1]));
            }
            EmbeddedServiceData l_Data = new EmbeddedServiceData
            {
                Name = "TeamViewerEmbedded",
                Action = a_Action,
                EmbeddedServiceVersion = a_Version,
                ExtData = l_ExtData.ToArray()
            };
            ProcessEmbeddedServicesManager l_Manager = new ProcessEmbeddedServicesManager();
            // Each call gets a new manager, with Program.UnZip as the unpacking routine and an
            // unsignaled event.
            l_Manager.Init(Program.UnZip, new AutoResetEvent(false));
            a_Result = null;
            // 77 and "TestSender" are the log ID and sender that the tests expect to see in the
            // result.
            return l_Manager.ProcessEmbeddedServicesTask(a_Engine, l_Data, 77, "TestSender", ref a_Result);
        }

        public static RegistryKey OpenTeamViewerKey()
        {
            // Uses the same 32-bit view the installer writes to and opens the key writable.
            // OpenSubKey returns null when the key is absent, which the invalid-OEM test relies
            // on.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\TeamViewer", true);
        }

        public static string GetAgentSetting(string a_Section, string a_Property)
        {
            string l_Value = null;
            ConfigurationHelper.GetPropertiesValue(CSingleton<AgentConfig>.CreateInstance(), a_Section, a_Property, ref l_Value);
            return l_Value;
        }

        private static void DeleteFolder(string a_Path)
        {
            // Directory.Delete throws when the folder is missing, so the check lets Reset run on a
            // machine that was never set up.
            if (Directory.Exists(a_Path))
            {
                Directory.Delete(a_Path, true);
            }
        }
    }
}
