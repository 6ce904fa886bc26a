/*
 * Maps service names to engine objects. GetEmbeddedServiceEnginesList returns the enum's member
 * names. A caller can pass one of them to GenerateEmbeddedServiceEngine, which checks it against
 * the enum and builds the matching engine. Both methods log on entry and exit. Neither throws:
 * each catches any exception, logs an error report and returns null.
 */
using System;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using FenbeRex.SAInfrastructure.Error;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices
{
    public class EmbeddedServicesFactory
    {
        /// <summary>
        /// Each member name is the exact string GenerateEmbeddedServiceEngine accepts, such as
        /// "TeamViewerEmbedded". A new member also needs a case in that method's switch, or it gets
        /// null.
        /// </summary>
        public enum eEmbeddedServiceNames
        {
            TeamViewerEmbedded
        }

        public static string[] GetEmbeddedServiceEnginesList()
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            Error error = new Error();
            string[] embeddedServicesNameArr = null;

            try
            {
                // If this throws, the method returns null rather than an empty array.
                embeddedServicesNameArr = System.Enum.GetNames(typeof(eEmbeddedServiceNames));
            }
            catch (System.Exception exception)
            {
                error.SetError(exception);
                Log4cplus.ERROR_LogMessage(error.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return embeddedServicesNameArr;
        }

        public static IEmbeddedServicesEngine GenerateEmbeddedServiceEngine(string a_Name)
        {

            Log4cplus.DEBUG_LogMessage("Enter");

            Error error = new Error();
            IEmbeddedServicesEngine embeddedServicesEngine = null;

            try
            {
                // A null a_Name makes IsDefined throw. The catch below logs it and null is
                // returned.
                if (!System.Enum.IsDefined(typeof(eEmbeddedServiceNames), a_Name))
                {
                    Log4cplus.ERROR_LogMessage(string.Format("The Embedded Service {0} is not supported", a_Name));
                    embeddedServicesEngine = null;
                }
                else
                {
                    // IsDefined has already accepted the name, so this Parse is case-sensitive and
                    // exact; IsDefined accepts member names only, not numeric strings like "0".
                    eEmbeddedServiceNames embeddedServiceNameEnum = (eEmbeddedServiceNames)System.Enum.Parse(typeof(eEmbeddedServiceNames), a_Name);
                    switch (embeddedServiceNameEnum)
                    {
                        case eEmbeddedServiceNames.TeamViewerEmbedded:
                            {
                                embeddedServicesEngine = new TeamViewerEmbeddedServicesEngine();
                                break;
                            }
                        // Reached only by an enum member that has no case above.
                        default:
                            {
                                Log4cplus.ERROR_LogMessage(string.Format("The Embedded Service {0} is not supported", a_Name));
                                embeddedServicesEngine = null;
                                break;
                            }

                    }
                }
            }
            catch (System.Exception exception)
            {
                error.SetError(exception);
                Log4cplus.ERROR_LogMessage(error.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            // Null means the name was unsupported or something failed, so callers must check for
            // it.
            return embeddedServicesEngine;
        }      
    }
}
