// Stand-in for TeamViewer Host's installer (TeamViewer_Host_Setup.exe) and for the uninstall.exe
// that it leaves beside the service's binary. It installs the TeamViewer version that is its own
// version: it copies itself into the install folder, registers the service "TeamViewer" in the
// service control manager's stand-in store and writes its values under HKLM\SOFTWARE\TeamViewer
// (32-bit view). Run as uninstall.exe, it removes the service and the installed files and leaves
// the registry values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using Microsoft.Win32;

namespace TeamViewerHostSetup
{
    public static class Program
    {
        public static int Main(string[] a_Args)
        {
            string l_Self = Assembly.GetExecutingAssembly().Location;
            try
            {
                if (string.Equals(Path.GetFileName(l_Self), "uninstall.exe", StringComparison.OrdinalIgnoreCase))
                {
                    Uninstall(Path.GetDirectoryName(l_Self));
                }
                else
                {
                    Install(l_Self, a_Args);
                }
                return 0;
            }
            catch (Exception l_e)
            {
                Console.Error.WriteLine(l_e.Message);
                return 1;
            }
        }

        private static void Install(string a_Self, string[] a_Args)
        {
            Dictionary<string, string> l_Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string l_Arg in a_Args)
            {
                int l_Equals = l_Arg.IndexOf('=');
                l_Options[(l_Equals < 0) ? l_Arg : l_Arg.Substring(0, l_Equals)] = (l_Equals < 0) ? string.Empty : l_Arg.Substring(l_Equals + 1);
            }
            if (!l_Options.ContainsKey("/OEMID"))
            {
                throw new ArgumentException("/OEMID=<id> is required");
            }

            string l_InstallFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeamViewer");
            string l_ServicePath = Path.Combine(l_InstallFolder, "TeamViewer_Service.exe");
            Directory.CreateDirectory(l_InstallFolder);
            File.Copy(a_Self, l_ServicePath, true);
            File.Copy(a_Self, Path.Combine(l_InstallFolder, "uninstall.exe"), true);

            ServiceStore.Write("TeamViewer", new Dictionary<string, string>
            {
                { ServiceStore.ImagePath, "\"" + l_ServicePath + "\"" },
                { ServiceStore.Description, "TeamViewer Remote Software" },
                { ServiceStore.StartType, "Manual" },
                { ServiceStore.State, "Running" }
            });

            using (RegistryKey l_BaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey l_Key = l_BaseKey.CreateSubKey("SOFTWARE\\TeamViewer"))
            {
                l_Key.SetValue("OEMID", l_Options["/OEMID"]);
                // The machine keeps its TeamViewer ID across reinstalls.
                if (l_Key.GetValue("ClientID") == null)
                {
                    l_Key.SetValue("ClientID", new Random().Next(100000000, int.MaxValue), RegistryValueKind.DWord);
                }
                foreach (string l_Name in new[] { "ProxyIP", "ProxyUser", "ProxyPassword" })
                {
                    if (l_Options.ContainsKey("/" + l_Name))
                    {
                        l_Key.SetValue(l_Name, l_Options["/" + l_Name]);
                    }
                }
            }
        }

        private static void Uninstall(string a_InstallFolder)
        {
            ServiceStore.Delete("TeamViewer");
            Directory.Delete(a_InstallFolder, true);
        }
    }
}
