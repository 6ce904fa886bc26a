// Replacement for the FenbeRex agent's FenbeRex.SAInfrastructure.UnmanagedInterface assembly: its
// logger, its 64-bit check and its registry helper, over .NET's own classes.
using System;
using Microsoft.Win32;

namespace FenbeRex.SAInfrastructure.UnmanagedInterface
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    /// <summary>
    /// Writes each message with its level to standard error.
    /// </summary>
    public static class Log4cplus
    {
        public static void DEBUG_LogMessage(string a_Message) { LogMessage("DEBUG", a_Message); }
        public static void INFO_LogMessage(string a_Message) { LogMessage("INFO", a_Message); }
        public static void WARN_LogMessage(string a_Message) { LogMessage("WARN", a_Message); }
        public static void ERROR_LogMessage(string a_Message) { LogMessage("ERROR", a_Message); }
        public static void Persistent_LogMessage(string a_Message) { LogMessage("PERSISTENT", a_Message); }

        private static void LogMessage(string a_Level, string a_Message)
        {
            Console.Error.WriteLine("{0} {1}", a_Level, a_Message);
        }
    }

    public static class Wow64Utilities
    {
        public static bool IsRuningIn64OS()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }

    public static class ExternalCallRegistry
    {
        /// <summary>
        /// Opens HKLM\a_SubKey in the 32-bit view for writing; a missing key is an Error.
        /// </summary>
        public static Error OpenRegistryWow(string a_SubKey, ref RegistryKey a_RegistryKey)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                using (RegistryKey l_BaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    a_RegistryKey = l_BaseKey.OpenSubKey(a_SubKey, true);
                }
                if (a_RegistryKey == null)
                {
                    l_Err.SetError(0, string.Format("The registry key {0} does not exist", a_SubKey));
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
    }
}
