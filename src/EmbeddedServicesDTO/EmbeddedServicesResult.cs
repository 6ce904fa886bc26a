/*
 * Carries the outcome for one embedded service: name, state, version, error description, sender
 * id, account, server log id and extra key/value data. AbstractServiceEngines.AddExtraData
 * receives a result to fill. The setters store values without validation.
 */
using System.Collections.Generic;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO
{
	public class EmbeddedServicesResult
	{
		protected string m_Name;
		protected EmbeddedServicesState m_State;
		protected KeyValuePair<string, string>[] m_ExtaData;
		protected string m_Version;
		protected string m_ErrorDescription;
		protected string m_SenderID;
		protected string m_Account;
		protected int m_ServerLogID;

		public string Name { get { return m_Name; } set { m_Name = value; } }

		public EmbeddedServicesState State { get { return m_State; } set { m_State = value; } }

		/// <summary>
		/// Holds the array as given, so repeated keys and a null array are both kept.
		/// </summary>
		public KeyValuePair<string, string>[] ExtData { get { return m_ExtaData; } set { m_ExtaData = value; } }
		public string EmbeddedServiceVersion { get { return m_Version; } set { m_Version = value; } }
		public string ErrorDescription { get { return m_ErrorDescription; } set { m_ErrorDescription = value; } }

		public string SenderID { get { return m_SenderID; } set { m_SenderID = value; } }
		public string Account { get { return m_Account; } set { m_Account = value; } }

		public int ServerLogID { get { return m_ServerLogID; } set { m_ServerLogID = value; } }

	}
}
