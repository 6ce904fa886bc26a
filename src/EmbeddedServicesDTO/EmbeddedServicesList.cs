/*
 * Pairs a log id with the array of services to process; the array is null until it is assigned.
 */
using FenbeRex.SAInfrastructure.Error;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO
{
	public class EmbeddedServicesList
	{
		private int m_LogId;
		private EmbeddedServiceData[] m_EmbeddedServices;

		public int LogId { get { return m_LogId; } set { m_LogId = value; } }

		public EmbeddedServiceData[] EmbeddedServices { get { return m_EmbeddedServices; } set { m_EmbeddedServices = value; } }

	}
}
