// Replacement for the FenbeRex agent's FenbeRex.SAInfrastructure.AgentConfiguration assembly: the
// agent's settings file (AgentConfig.xml in the running program's folder; a section an element, a
// property an attribute), the values read from it and the proxy password's decryption.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using FenbeRex.SAInfrastructure.UnmanagedInterface;

namespace FenbeRex.SAInfrastructure.AgentConfiguration
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    /// <summary>
    /// The agent's settings, read from the settings file when the instance is created.
    /// </summary>
    public class AgentConfig
    {
        public AgentCommunication m_AgentCommunication = new AgentCommunication();

        public AgentConfig()
        {
            AgentHttpConfig l_HttpConfig = m_AgentCommunication.m_oAgentHttpConfig;
            l_HttpConfig.Account = ReadValue("AgentHttpConfig", "Account");
            l_HttpConfig.DownloadFileRetries = ConfigurationHelper.GetPropertiesValueAsNumber(this, "AgentHttpConfig", "DownloadFileRetries", 3);
            l_HttpConfig.DownloadFileTimeOut = ConfigurationHelper.GetPropertiesValueAsNumber(this, "AgentHttpConfig", "DownloadFileTimeOut", 60);
            l_HttpConfig.FenbeRexServerNetworkParameters = ReadNetworkParameters("FenbeRexServerNetworkParameters");
            l_HttpConfig.FenbeRexRdsNetworkParameters = ReadNetworkParameters("FenbeRexRdsNetworkParameters");
        }

        public static string GetFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentConfig.xml");
        }

        private NetworkParameters ReadNetworkParameters(string a_Section)
        {
            NetworkParameters l_Parameters = new NetworkParameters();
            l_Parameters.ServerAddress = ReadValue(a_Section, "ServerAddress");
            l_Parameters.ProxyAddress = ReadValue(a_Section, "ProxyAddress");
            l_Parameters.ProxyPort = ReadValue(a_Section, "ProxyPort");
            l_Parameters.ProxyUserName = ReadValue(a_Section, "ProxyUserName");
            l_Parameters.ProxyPassword = ReadValue(a_Section, "ProxyPassword");
            return l_Parameters;
        }

        private string ReadValue(string a_Section, string a_Property)
        {
            string l_Value = string.Empty;
            ConfigurationHelper.GetPropertiesValue(this, a_Section, a_Property, ref l_Value);
            return l_Value;
        }
    }

    public class AgentCommunication
    {
        public AgentHttpConfig m_oAgentHttpConfig = new AgentHttpConfig();
    }

    public class AgentHttpConfig
    {
        public string Account;
        public int DownloadFileRetries;
        /// <summary>
        /// Seconds one download try may take.
        /// </summary>
        public int DownloadFileTimeOut;
        public NetworkParameters FenbeRexServerNetworkParameters;
        public NetworkParameters FenbeRexRdsNetworkParameters;
    }

    /// <summary>
    /// A FenbeRex server's address (a file:// or http:// URL, or a folder relative to the
    /// program's folder) and the proxy that reaches it; the password is stored encrypted.
    /// </summary>
    public class NetworkParameters
    {
        public string ServerAddress;
        public string ProxyAddress;
        public string ProxyPort;
        public string ProxyUserName;
        public string ProxyPassword;
    }

    /// <summary>
    /// Reads and writes one property of the settings file at each call.
    /// </summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// An absent file, section or property gives an empty value and a success.
        /// </summary>
        public static Error GetPropertiesValue(AgentConfig a_AgentConfig, string a_Section, string a_Property, ref string a_Value)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                a_Value = string.Empty;
                if (File.Exists(AgentConfig.GetFilePath()))
                {
                    XAttribute l_Attribute = XDocument.Load(AgentConfig.GetFilePath()).Root.Elements(a_Section).Attributes(a_Property).FirstOrDefault();
                    if (l_Attribute != null)
                    {
                        a_Value = l_Attribute.Value;
                    }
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
        /// Gives a_DefaultValue when the property is absent, unreadable or not a number.
        /// </summary>
        public static int GetPropertiesValueAsNumber(AgentConfig a_AgentConfig, string a_Section, string a_Property, int a_DefaultValue)
        {
            string l_Value = null;
            int l_Number;

            if (GetPropertiesValue(a_AgentConfig, a_Section, a_Property, ref l_Value).Success && int.TryParse(l_Value, out l_Number))
            {
                return l_Number;
            }
            return a_DefaultValue;
        }

        /// <summary>
        /// Writes the property into the settings file, creating the file and the section when
        /// they are absent.
        /// </summary>
        public static Error SetPropertiesValues(AgentConfig a_AgentConfig, string a_Section, string a_Property, string a_Value)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                string l_FilePath = AgentConfig.GetFilePath();
                XDocument l_Document = File.Exists(l_FilePath) ? XDocument.Load(l_FilePath) : new XDocument(new XElement("AgentConfig"));
                XElement l_Section = l_Document.Root.Element(a_Section);
                if (l_Section == null)
                {
                    l_Section = new XElement(a_Section);
                    l_Document.Root.Add(l_Section);
                }
                l_Section.SetAttributeValue(a_Property, a_Value);
                l_Document.Save(l_FilePath);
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

    public class ExamineProxyAvailabilityHelper
    {
        /// <summary>
        /// The stored password is the base64 of a ProtectedData (LocalMachine) blob of its UTF-8
        /// text.
        /// </summary>
        public Error DecryptProxyPassword(string a_EncryptedPassword, ref string a_Password)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();

            try
            {
                byte[] l_Plain = ProtectedData.Unprotect(Convert.FromBase64String(a_EncryptedPassword), null, DataProtectionScope.LocalMachine);
                a_Password = Encoding.UTF8.GetString(l_Plain);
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
