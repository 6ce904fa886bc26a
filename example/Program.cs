/*
 * Command-line driver that deploys or undeploys one TeamViewerEmbedded service from the action,
 * version, OEM ID and token given as arguments. For each entry in a single-entry
 * EmbeddedServicesList, it asks EmbeddedServicesFactory for an engine and runs it through a new
 * ProcessEmbeddedServicesManager. That manager is initialised with UnZip as its extraction
 * callback and an unsignalled AutoResetEvent before the task call. The returned Error and the
 * filled EmbeddedServicesResult go to the console. The exit code is 0 when every entry succeeds, 1
 * when any fails or has no engine, and 2 for bad arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using FenbeRex.SAInfrastructure.Error;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServices;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.Example
{
    /// <summary>
    /// Does the agent's part of a request: builds the service list, hands each service to its
    /// engine through ProcessEmbeddedServicesManager and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] a_Args)
        {
            eEmbeddedServiceAction l_Action;
            // Enum.TryParse ignores case here, so deploy and DEPLOY both parse, and it also
            // accepts a numeric string such as 0; any argument count other than four, or an action
            // that does not parse, prints usage and exits with 2 before any work.
            if ((a_Args.Length != 4) || !Enum.TryParse(a_Args[0], true, out l_Action))
            {
                Console.WriteLine("Usage: EmbeddedServicesExample.exe Deploy|Undeploy <version> <OEM_ID> <Token>");
                return 2;
            }

            EmbeddedServicesList l_List = new EmbeddedServicesList();
            l_List.LogId = 1001;
            l_List.EmbeddedServices = new[]
            {
                new EmbeddedServiceData
                {
                    Name = EmbeddedServicesFactory.eEmbeddedServiceNames.TeamViewerEmbedded.ToString(),
                    Action = l_Action,
                    EmbeddedServiceVersion = a_Args[1],
                    ExtData = new[] { new KeyValuePair<string, string>("OEM_ID", a_Args[2]), new KeyValuePair<string, string>("Token", a_Args[3]) }
                }
            };

            // Starts at success and can only move to 1, so if the first of two entries fails and
            // the second succeeds, the result is still 1.
            int l_ExitCode = 0;
            foreach (EmbeddedServiceData l_Data in l_List.EmbeddedServices)
            {
                IEmbeddedServicesEngine l_Engine = EmbeddedServicesFactory.GenerateEmbeddedServiceEngine(l_Data.Name);
                // A null engine skips the entry: no manager is created, nothing is disposed, and
                // the exit code becomes 1.
                if (l_Engine == null)
                {
                    Console.WriteLine("No engine for {0}: is EnableTeamViewer set in AgentConfig.xml?", l_Data.Name);
                    l_ExitCode = 1;
                    continue;
                }

                ProcessEmbeddedServicesManager l_Manager = new ProcessEmbeddedServicesManager();
                // Nothing in this program ever sets this event, so no stop is requested from here.
                l_Manager.Init(UnZip, new AutoResetEvent(false));
                // Filled through ref by the task and may still be null afterwards, which the check
                // below handles.
                EmbeddedServicesResult l_Result = null;
                Error l_Error = l_Manager.ProcessEmbeddedServicesTask(l_Engine, l_Data, l_List.LogId, "ExampleSender", ref l_Result);

                Console.WriteLine("Success: {0}", l_Error.Success);
                Console.WriteLine("Error: {0}", l_Error.FenbeRexErrorDescription);
                if (l_Result != null)
                {
                    Console.WriteLine("Name: {0}", l_Result.Name);
                    Console.WriteLine("State: {0}", l_Result.State);
                    Console.WriteLine("EmbeddedServiceVersion: {0}", l_Result.EmbeddedServiceVersion);
                    Console.WriteLine("ErrorDescription: {0}", l_Result.ErrorDescription);
                    // A null ExtData is replaced by an empty array, so the loop just prints no
                    // pairs.
                    foreach (KeyValuePair<string, string> l_Pair in l_Result.ExtData ?? new KeyValuePair<string, string>[0])
                    {
                        Console.WriteLine("ExtData: {0}={1}", l_Pair.Key, l_Pair.Value);
                    }
                    Console.WriteLine("Account: {0}", l_Result.Account);
                    Console.WriteLine("SenderID: {0}", l_Result.SenderID);
                    Console.WriteLine("ServerLogID: {0}", l_Result.ServerLogID);
                }
                // Reached whether the task succeeded or failed.
                l_Engine.Dispose();
                l_ExitCode = l_Error.Success ? l_ExitCode : 1;
            }
            return l_ExitCode;
        }

        /// <summary>
        /// The unzip delegate: extracts the zip into its own folder, replacing files already there.
        /// </summary>
        public static Error UnZip(string a_FilePath)
        {
            Error l_Err = new Error();
            try
            {
                using (ZipArchive l_Archive = ZipFile.OpenRead(a_FilePath))
                {
                    foreach (ZipArchiveEntry l_Entry in l_Archive.Entries)
                    {
                        // Each entry is written next to the zip under its FullName, replacing an
                        // existing file: for C:\x\install.zip, an entry a.dll becomes C:\x\a.dll.
                        l_Entry.ExtractToFile(Path.Combine(Path.GetDirectoryName(a_FilePath), l_Entry.FullName), true);
                    }
                }
            }
            catch (Exception l_e)
            {
                // The first entry that throws ends the loop, and entries already extracted stay on
                // disk; the exception's HResult and message become the returned Error.
                l_Err.SetError(l_e);
            }
            return l_Err;
        }
    }
}
