// Stand-in for Windows' service control manager as the FenbeRex agent's
// FenbeRex.SAInfrastructure.UnmanagedInterface assembly calls it; the services live in ServiceStore.
using System;
using System.Collections.Generic;

namespace FenbeRex.SAInfrastructure.UnmanagedInterface
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    public static class ExternalCallServiceControlInterface
    {
        public enum eServiceStartType
        {
            Boot,
            System,
            Auto,
            Manual,
            Disabled
        }

        public static bool ServiceIsInstalled(string a_ServiceName)
        {
            return ServiceStore.Read(a_ServiceName) != null;
        }

        public static Error GetServiceBinPath(string a_ServiceName, ref string a_BinPath)
        {
            return GetValue(a_ServiceName, ServiceStore.ImagePath, ref a_BinPath);
        }

        public static Error GetServiceDescription(string a_ServiceName, ref string a_Description)
        {
            return GetValue(a_ServiceName, ServiceStore.Description, ref a_Description);
        }

        public static Error SetServiceDescription(string a_ServiceName, string a_Description)
        {
            return SetValue(a_ServiceName, ServiceStore.Description, a_Description);
        }

        public static Error SetServiceStartType(string a_ServiceName, eServiceStartType a_StartType)
        {
            // In this stub the start type is only written as the enum member's name into the
            // service's store file, whereas Windows' service control manager changes the service's
            // configured start type.
            return SetValue(a_ServiceName, ServiceStore.StartType, a_StartType.ToString());
        }

        /// <summary>
        /// The stand-in's services stop at once, so a_Wait has nothing to wait for.
        /// </summary>
        public static bool StopService(string a_ServiceName, bool a_Wait, ref string a_ErrorMessage)
        {
            Error l_Err = SetValue(a_ServiceName, ServiceStore.State, "Stopped");
            a_ErrorMessage = l_Err.FenbeRexErrorDescription;
            return l_Err.Success;
        }

        private static Error GetValue(string a_ServiceName, string a_Name, ref string a_Value)
        {
            Error l_Err = new Error();
            try
            {
                Dictionary<string, string> l_Service = ServiceStore.Read(a_ServiceName);
                if ((l_Service == null) || !l_Service.TryGetValue(a_Name, out a_Value))
                {
                    l_Err.SetError(0, string.Format("The service {0} has no {1}", a_ServiceName, a_Name));
                    Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
            return l_Err;
        }

        private static Error SetValue(string a_ServiceName, string a_Name, string a_Value)
        {
            Error l_Err = new Error();
            try
            {
                Dictionary<string, string> l_Service = ServiceStore.Read(a_ServiceName);
                if (l_Service == null)
                {
                    l_Err.SetError(0, string.Format("The service {0} is not installed", a_ServiceName));
                    Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
                }
                else
                {
                    l_Service[a_Name] = a_Value;
                    ServiceStore.Write(a_ServiceName, l_Service);
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
            return l_Err;
        }
    }
}
