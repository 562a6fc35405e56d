using System.IO;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Providers;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    public class StartupTests
    {
        [Fact]
        public void GoingOnDutyRegistersCommandsWritesSettingsAndChoosesNativeProvider()
        {
            using (new PluginSession())
            {
                Assert.Contains("CRConfig", RageHost.ConsoleCommandNames);
                Assert.Contains("CalloutConfig", RageHost.ConsoleCommandNames);
                Assert.True(File.Exists(Path.Combine(PluginSession.DataFolder, "Config.ini")));
                Assert.True(File.Exists(Path.Combine(PluginSession.DataFolder, "ResponseProfiles.xml")));
                Assert.Equal(ProviderKind.NativeLspdfr, EntryPoint.ActiveProvider.Kind);
                Assert.True(PluginSession.Printed("[notify] ~b~Callout Response~s~~n~Callout Response loaded."));
            }
        }
    }
}
