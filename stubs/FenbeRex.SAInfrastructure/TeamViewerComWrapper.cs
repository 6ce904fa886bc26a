// Stand-in for TeamViewer's API as the engine calls it through the agent's TeamViewerComWrapper:
// it answers from what TeamViewer Host's installer left on the machine.
using System;
using Microsoft.Win32;

namespace FenbeRex.SAInfrastructure.UnmanagedInterface
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    public class TeamViewerComWrapper : IDisposable
    {
        protected bool m_Initialized;

        /// <summary>
        /// Fails for an empty token and when the TeamViewer service is not installed.
        /// </summary>
        public Error Init(string a_Token)
        {
            Error l_Err = new Error();
            m_Initialized = false;
            if (string.IsNullOrEmpty(a_Token))
            {
                l_Err.SetError(0, "The TeamViewer API token is empty");
            }
            else if (!ExternalCallServiceControlInterface.ServiceIsInstalled("TeamViewer"))
            {
                l_Err.SetError(0, "The TeamViewer service is not installed");
            }
            else
            {
                m_Initialized = true;
            }
            return l_Err;
        }

        /// <summary>
        /// The ClientID value that TeamViewer's installer wrote under HKLM\SOFTWARE\TeamViewer in
        /// the 32-bit view.
        /// </summary>
        public Error GetTeamViewerClientID(ref int a_ClientID)
        {
            Error l_Err = new Error();
            RegistryKey l_Key = null;
            try
            {
                if (!m_Initialized)
                {
                    l_Err.SetError(0, "The TeamViewer API is not initialized");
                    return l_Err;
                }
                l_Err = ExternalCallRegistry.OpenRegistryWow("SOFTWARE\\TeamViewer", ref l_Key);
                if (!l_Err.Success)
                {
                    return l_Err;
                }
                using (l_Key)
                {
                    object l_ClientID = l_Key.GetValue("ClientID");
                    if (l_ClientID == null)
                    {
                        l_Err.SetError(0, "TeamViewer has no ClientID");
                    }
                    else
                    {
                        a_ClientID = Convert.ToInt32(l_ClientID);
                    }
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(l_e);
            }
            return l_Err;
        }

        public void Dispose()
        {
            m_Initialized = false;
        }
    }
}
