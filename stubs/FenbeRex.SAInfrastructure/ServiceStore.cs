// Stand-in for Windows' service control manager's service database: a folder under the machine's
// common application data folder that every process shares, one small file a service with its
// image path, description, start type and state. It is read from disk at each call. The
// TeamViewer Host installer's stand-in compiles this file in too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenbeRex.SAInfrastructure.UnmanagedInterface
{
    public static class ServiceStore
    {
        public const string ImagePath = "ImagePath";
        public const string Description = "Description";
        public const string StartType = "StartType";
        public const string State = "State";

        public static string GetServicePath(string a_ServiceName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "FenbeRexServiceStore", a_ServiceName + ".service");
        }

        /// <summary>
        /// The service's values, or null when the service is not installed.
        /// </summary>
        public static Dictionary<string, string> Read(string a_ServiceName)
        {
            string l_Path = GetServicePath(a_ServiceName);
            if (!File.Exists(l_Path))
            {
                return null;
            }
            return File.ReadAllLines(l_Path).Where(l_Line => l_Line.Contains("="))
                       .ToDictionary(l_Line => l_Line.Substring(0, l_Line.IndexOf('=')),
                                     l_Line => l_Line.Substring(l_Line.IndexOf('=') + 1));
        }

        public static void Write(string a_ServiceName, Dictionary<string, string> a_Values)
        {
            string l_Path = GetServicePath(a_ServiceName);
            Directory.CreateDirectory(Path.GetDirectoryName(l_Path));
            File.WriteAllLines(l_Path, a_Values.Select(l_Pair => l_Pair.Key + "=" + l_Pair.Value));
        }

        public static void Delete(string a_ServiceName)
        {
            File.Delete(GetServicePath(a_ServiceName));
        }
    }
}
