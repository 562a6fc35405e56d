/*
 * Checks the plugin's on-duty startup and off-duty shutdown against a seeded plugins folder. The
 * folder holds a legacy settings file with a keybind and an empty legacy DLL. The test expects
 * console commands to be registered, the keybind to be migrated into the new Config.ini and a
 * profiles file to be written. It also expects the native provider to be chosen and both load and
 * legacy notices to be printed. After going off duty, an accepted callout must no longer be
 * tracked.
 */
using System.IO;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Callouts;
using CalloutResponse.Core.Providers;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    public class StartupTests
    {
        [Fact]
        public void GoingOnDutyMigratesAndWritesSettingsChoosesNativeProviderAndOffDutyUnhooksCallouts()
        {
            // The folder is wiped first so only the seeded legacy files are present, and
            // keepPluginsFolder stops the session from removing them.
            string legacyFolder = Path.Combine(PluginSession.PluginsFolder, "PriorityResponse");
            if (Directory.Exists(PluginSession.PluginsFolder))
            {
                Directory.Delete(PluginSession.PluginsFolder, true);
            }

            Directory.CreateDirectory(legacyFolder);
            File.WriteAllText(Path.Combine(legacyFolder, "PriorityResponse.ini"), "[Keybinds]\nMenuKey=F9\n");
            File.WriteAllText(Path.Combine(PluginSession.PluginsFolder, "PriorityResponse.Core.dll"), string.Empty);

            using (new PluginSession(null, keepPluginsFolder: true))
            {
                Assert.Contains("CRConfig", RageHost.ConsoleCommandNames);
                Assert.Contains("CalloutConfig", RageHost.ConsoleCommandNames);
                Assert.Contains("MenuKey=F9", File.ReadAllText(Path.Combine(PluginSession.DataFolder, "Config.ini")));
                Assert.True(File.Exists(Path.Combine(PluginSession.DataFolder, "ResponseProfiles.xml")));
                Assert.Equal(ProviderKind.NativeLspdfr, EntryPoint.ActiveProvider.Kind);
                Assert.True(PluginSession.Printed("[notify] ~b~Callout Response~s~~n~Callout Response loaded."));
                Assert.True(PluginSession.Printed("Legacy PriorityResponse.Core.dll detected."));

                // The tracker is taken before going off duty, because afterwards EntryPoint may no
                // longer expose it.
                CalloutTracker tracker = EntryPoint.CalloutTracker;
                LspdfrHost.GoOffDuty();
                LspdfrHost.AcceptCallout("Robbery", new Vector3(10f, 0f, 0f), "Robbery", null, null);
                RageHost.Run(200);
                // The callout accepted while off duty must not reach the tracker, which shows its
                // hook was removed.
                Assert.False(tracker.HasAcceptedCallout);
            }
        }
    }
}
