// Replacement for the FenbeRex agent's FenbeRex.SAInfrastructure.TransactionFileHelper assembly: the
// download of an embedded service's package from the FenbeRex server. It fetches
// <server address>/EmbeddedServices/<Name>/<Version>/<x86|x64>/install.zip; the server's address
// is a file:// or http:// URL, or a folder relative to the program's folder.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using FenbeRex.SAInfrastructure.UnmanagedInterface;

namespace FenbeRex.SAInfrastructure.TransactionFileHelper
{
    using Error = FenbeRex.SAInfrastructure.Error.Error;

    public class EmbeddedServiceInformation
    {
        public string Name;
        public string EmbeddedServiceVersion;
    }

    public struct TransactionFileCommand
    {
        public enum eActionType
        {
            EmbeddedServices
        }

        public enum eEmbeddedServicePlatformType
        {
            x86,
            x64
        }

        public eActionType ActionType;
        public int DownloadFileRetries;
        public int DownloadFileTimeOut;
        public string FileName;
        public string m_AccountId;
        public EmbeddedServiceInformation EmbeddedServiceInformation;
        public ProgressChangedEventHandler ProgressChangedEvent;
        public NetworkParameters FenbeRexRdsNetworkParameters;
        public NetworkParameters FenbeRexServerNetworkParameters;
        public string TargetPath;
        public string UploadUrlParameters;
        public bool UseFlippingMechanism;
        public eEmbeddedServicePlatformType EmbeddedServicePlatformType;
    }

    public class TransactionFileFactory
    {
        public TransactionFile CreateInstance()
        {
            return new TransactionFile();
        }
    }

    public class TransactionFile
    {
        /// <summary>
        /// Downloads the package to a_Command.TargetPath: from the RDS address first when
        /// UseFlippingMechanism is set and one is configured, then from the server's; each address
        /// gets DownloadFileRetries tries of at most DownloadFileTimeOut seconds. A set stop event
        /// ends it.
        /// </summary>
        public Error TransactionFileManager(AutoResetEvent a_StopEvent, TransactionFileCommand a_Command)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Err = new Error();
            List<string> l_Addresses = new List<string>();
            string l_PackagePath = string.Format("EmbeddedServices/{0}/{1}/{2}/install.zip",
                                                 a_Command.EmbeddedServiceInformation.Name,
                                                 a_Command.EmbeddedServiceInformation.EmbeddedServiceVersion,
                                                 a_Command.EmbeddedServicePlatformType);

            if (a_Command.UseFlippingMechanism && (a_Command.FenbeRexRdsNetworkParameters != null) &&
                !string.IsNullOrEmpty(a_Command.FenbeRexRdsNetworkParameters.ServerAddress))
            {
                l_Addresses.Add(a_Command.FenbeRexRdsNetworkParameters.ServerAddress);
            }
            if ((a_Command.FenbeRexServerNetworkParameters != null) &&
                !string.IsNullOrEmpty(a_Command.FenbeRexServerNetworkParameters.ServerAddress))
            {
                l_Addresses.Add(a_Command.FenbeRexServerNetworkParameters.ServerAddress);
            }
            // Stays the result when no address is configured; each try below replaces it.
            l_Err.SetError(0, "No FenbeRex server address is configured");

            foreach (string l_Address in l_Addresses)
            {
                Uri l_Url = new Uri(GetServerUrl(l_Address), l_PackagePath);
                for (int l_Try = 0; (l_Try < Math.Max(1, a_Command.DownloadFileRetries)) && !l_Err.Success; ++l_Try)
                {
                    l_Err = Download(a_StopEvent, l_Url, a_Command.TargetPath, a_Command.DownloadFileTimeOut);
                    if (IsStopped(a_StopEvent))
                    {
                        goto function_return;
                    }
                }
                if (l_Err.Success)
                {
                    break;
                }
            }

        function_return:
            if (!l_Err.Success)
            {
                Log4cplus.ERROR_LogMessage(l_Err.BuildErrorReport());
            }
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_Err;
        }

        /// <summary>
        /// The address as a URL ending in '/'; an address that is no file, http or https URL is a
        /// folder relative to the program's folder.
        /// </summary>
        private static Uri GetServerUrl(string a_Address)
        {
            Uri l_Url;
            if (!Uri.TryCreate(a_Address, UriKind.Absolute, out l_Url) ||
                ((l_Url.Scheme != Uri.UriSchemeFile) && (l_Url.Scheme != Uri.UriSchemeHttp) && (l_Url.Scheme != Uri.UriSchemeHttps)))
            {
                l_Url = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, a_Address));
            }
            return l_Url.AbsoluteUri.EndsWith("/") ? l_Url : new Uri(l_Url.AbsoluteUri + "/");
        }

        /// <summary>
        /// Checks the stop event and leaves it set, so that the agent's other waiters see it too.
        /// </summary>
        private static bool IsStopped(AutoResetEvent a_StopEvent)
        {
            if ((a_StopEvent != null) && a_StopEvent.WaitOne(0))
            {
                a_StopEvent.Set();
                return true;
            }
            return false;
        }

        private static Error Download(AutoResetEvent a_StopEvent, Uri a_Url, string a_TargetPath, int a_TimeOutSeconds)
        {
            Error l_Err = new Error();
            byte[] l_Buffer = new byte[81920];
            int l_Read;

            try
            {
                WebRequest l_Request = WebRequest.Create(a_Url);
                l_Request.Timeout = (a_TimeOutSeconds > 0) ? a_TimeOutSeconds * 1000 : Timeout.Infinite;
                DateTime l_Deadline = DateTime.UtcNow.AddMilliseconds(l_Request.Timeout);
                using (WebResponse l_Response = l_Request.GetResponse())
                using (Stream l_Source = l_Response.GetResponseStream())
                using (FileStream l_Target = File.Create(a_TargetPath))
                {
                    if (l_Source.CanTimeout)
                    {
                        l_Source.ReadTimeout = l_Request.Timeout;
                    }
                    while ((l_Read = l_Source.Read(l_Buffer, 0, l_Buffer.Length)) > 0)
                    {
                        if (IsStopped(a_StopEvent))
                        {
                            throw new OperationCanceledException("The download was stopped");
                        }
                        if ((a_TimeOutSeconds > 0) && (DateTime.UtcNow > l_Deadline))
                        {
                            throw new TimeoutException("The download took longer than the time-out");
                        }
                        l_Target.Write(l_Buffer, 0, l_Read);
                    }
                }
            }
            catch (Exception l_e)
            {
                l_Err.SetError(0, string.Format("Failed to download {0}: {1}", a_Url, l_e.Message));
                Log4cplus.WARN_LogMessage(l_Err.BuildErrorReport());
                if (File.Exists(a_TargetPath))
                {
                    File.Delete(a_TargetPath);
                }
            }
            return l_Err;
        }
    }
}
