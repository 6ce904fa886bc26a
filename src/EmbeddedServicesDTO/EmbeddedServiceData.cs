/*
 * Describes one embedded service to process: its name, version, requested action, optional
 * key/value extra data and whether it has an x64 installation.
 */
using System;
using System.Collections.Generic;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO
{
	public class EmbeddedServiceData
	{
		protected string m_Name;
		protected string m_Version;
		protected KeyValuePair<string, string>[] m_ExtaData;
		protected bool m_HasX64Installation;

		public string Name { get { return m_Name; } set { m_Name = value; } }
		public string EmbeddedServiceVersion { get { return m_Version; } set { m_Version = value; } }
		public eEmbeddedServiceAction Action { get { return m_Action; } set { m_Action = value; } }
		public KeyValuePair<string, string>[] ExtData { get { return m_ExtaData; } set { m_ExtaData = value; } }
		public bool HasX64Installation { get { return m_HasX64Installation; } set { m_HasX64Installation = value; } }

		/// <summary>
		/// Action defaults to Deploy when a caller never sets it; the other fields keep their type
		/// defaults.
		/// </summary>
		protected eEmbeddedServiceAction m_Action = eEmbeddedServiceAction.Deploy;

	}
}
