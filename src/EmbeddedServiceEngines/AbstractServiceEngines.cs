/*
 * Defines the base for engines that check, install, uninstall, upgrade and version embedded
 * services described by EmbeddedServiceData. Each subclass implements these operations and returns
 * an Error or a flag. Init stores the unzip delegate, stop event and sender id in protected fields
 * for subclasses, and those fields stay null until it runs. ConvertExtraDataToDictionary turns a
 * service's key/value array into a dictionary for lookups.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using FenbeRex.SAInfrastructure.Error;
using FenbeRex.SAInfrastructure.UnmanagedInterface;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines
{
	public abstract class AbstractServiceEngines: IEmbeddedServicesEngine, IDisposable
	{
		protected UnZipDlegate m_UnZipDlegate;
		protected AutoResetEvent m_StopEvent;
		protected string m_SenderID;

		public abstract bool IsEmbeddedServiceInstalled(EmbeddedServiceData a_EmbeddedServiceData);
		public abstract bool IsEmbeddedServiceInstalledByFenbeRex(EmbeddedServiceData a_EmbeddedServiceData);
		public abstract Error InstallEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath);
		public abstract Error UnInstallEmbeddedService(EmbeddedServiceData a_EmbeddedServiceData);
		public abstract bool IsNeedtoUpgrade(EmbeddedServiceData a_EmbeddedServiceData);
		public abstract Error Upgrade(EmbeddedServiceData a_EmbeddedServiceData, string a_SeupFolderPath);
		public abstract Error AddExtraData(EmbeddedServiceData a_EmbeddedServiceData, EmbeddedServicesResult a_EmbeddedServicesResult);

		public abstract string GetCurrrentVersion(EmbeddedServiceData a_EmbeddedServiceData);
		public abstract void Dispose();



		/// <summary>
		/// Stores the given references as they are, without null checks, and can be called again to
		/// replace them.
		/// </summary>
		public void Init(UnZipDlegate a_UnZipDlegate, AutoResetEvent a_StopEvent, string a_SenderID)
		{
			m_StopEvent = a_StopEvent;
			m_UnZipDlegate = a_UnZipDlegate;
			m_SenderID = a_SenderID;
		}

		/// <summary>
		/// Always builds a new dictionary, and keeps the first value when a key repeats:
		/// [("a","1"),("a","2")] gives a=1. If a_Data is null, or a key is null, an exception is
		/// thrown; it is caught, logged and recorded in the returned Error, and the output is set
		/// to null, so callers must check the Error first.
		/// </summary>
		protected Error ConvertExtraDataToDictionary(KeyValuePair<string, string>[] a_Data, ref Dictionary<string, string> a_ExtraDataDictionary)
		{
			Log4cplus.DEBUG_LogMessage("Enter");
			Error err = new Error();
			try
			{
				a_ExtraDataDictionary = new Dictionary<string, string>();
				foreach (KeyValuePair<string, string> kvp in a_Data)
				{
					if (!a_ExtraDataDictionary.ContainsKey(kvp.Key))
					{
					    a_ExtraDataDictionary.Add(kvp.Key, kvp.Value);
					}
				}
			}
			catch (Exception ex)
			{
				err.SetError(ex);
				Log4cplus.ERROR_LogMessage(err.BuildErrorReport());
				a_ExtraDataDictionary = null;
			}


			Log4cplus.DEBUG_LogMessage("Leave");
			return err;
		}
	}
}
