/*
 * Checks that the factory lists exactly one embedded service name and builds its engine only when
 * the agent configuration enables it and the requested name matches it. Each test first rewrites
 * the agent configuration through TestMachine.Reset, so the factory reads the setting fresh.
 */
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;
using Xunit;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.Tests
{
    public class EmbeddedServicesFactoryTests
    {
        [Fact]
        public void ListsTheTeamViewerEmbeddedService()
        {
            Assert.Equal(new[] { "TeamViewerEmbedded" }, EmbeddedServicesFactory.GetEmbeddedServiceEnginesList());
        }

        [Fact]
        public void GivesTheTeamViewerEngineWhenItIsEnabled()
        {
            TestMachine.Reset("1");
            using (IEmbeddedServicesEngine l_Engine = EmbeddedServicesFactory.GenerateEmbeddedServiceEngine("TeamViewerEmbedded"))
            {
                Assert.IsType<TeamViewerEmbeddedServicesEngine>(l_Engine);
            }
        }

        /// <summary>
        /// Each row changes one input from the working case: the enable setting is "0" or the
        /// element is left out, or the name is unknown or null. All four must give no engine rather
        /// than throw.
        /// </summary>
        [Theory]
        [InlineData("0", "TeamViewerEmbedded")]
        [InlineData(null, "TeamViewerEmbedded")]
        [InlineData("1", "UnknownService")]
        [InlineData("1", null)]
        public void GivesNoEngineWhenDisabledAbsentOrUnknown(string a_EnableTeamViewer, string a_Name)
        {
            TestMachine.Reset(a_EnableTeamViewer);
            Assert.Null(EmbeddedServicesFactory.GenerateEmbeddedServiceEngine(a_Name));
        }
    }
}
