/*
 * Drives the plugin end to end through the simulated RAGE and LSPDFR hosts to test the manual
 * backup menu, player-death cleanup, config reloads and unit callsigns. Each test opens a
 * PluginSession with its own Config.ini text, accepts a callout, runs ticks so the plugin sees it,
 * opens the menu with N and steps through its rows by key presses. Results are read back from the
 * host's printed lines (notifications, menu rows, scanner and log lines) and from the vehicles
 * left in the world. Disposing the session goes off duty and resets the world, so no state carries
 * into the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Providers;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// Manual backup menu (job 6), player death (job 12), live reload (job 13) and callsigns
    /// (job 16). Manual menu rows: 0 callout, 1 priority, 2 profile, 3 provider, 4 responders,
    /// 5 queue, 6 response code, 7 request type, 8 dispatch, 9 clear queue, 10 dismiss, 11 snapshot.
    /// </summary>
    public class ManualBackupTests
    {
        /// <summary>
        /// Turns automatic backup off and sets a zero gap between manual units, so a second request
        /// made right after the first is not refused by the cooldown that the 3000 ms theory row
        /// below triggers.
        /// </summary>
        private const string ManualConfig = "[Auto]\nEnabled=false\n[Manual]\nDelayBetweenUnitsMs=0\n";
        /// <summary>
        /// Every plugin notification line starts with this prefix, so joining it to the message
        /// makes WaitFor match the notification rather than a log line with the same words.
        /// </summary>
        private const string NotificationPrefix = "[notify] ~b~Callout Response~s~~n~";

        [Fact]
        public void ManualMenuOpensOnlyWithCalloutAndSendsChosenUnitsAnnouncedTogether()
        {
            // The player stands at the origin for the whole test, which the slot geometry checked
            // below depends on.
            using (new PluginSession(ManualConfig))
            {
                // With no callout accepted, N only yields a notice and the menu header is never
                // printed.
                RageHost.Press(Keys.N);
                PluginSession.WaitFor(NotificationPrefix + "Manual Backup Request only opens after you accept a callout.");
                Assert.False(PluginSession.Printed("[menu] Manual Backup Request"));

                LspdfrHost.AcceptCallout("ArmedRobbery", new Vector3(100f, 0f, 0f), "Armed Robbery in progress", "Shots fired at the store", "Suspects armed");
                // Gives the plugin 100 ms of ticks to pick up the accepted callout before the key
                // press.
                RageHost.Run(100);
                RageHost.Press(Keys.N);
                // The cursor opens on row 0, marked by ">", and rows shown as disabled are
                // read-only status rows.
                PluginSession.WaitFor("[menu] > Active Callout  Active  (disabled)");
                Assert.True(PluginSession.Printed("[menu]   Armed Robbery in progress"));
                Assert.True(PluginSession.Printed("[menu]   Priority  High  (disabled)"));
                Assert.True(PluginSession.Printed("[menu]   Provider  Native LSPDFR  (disabled)"));
                // No MaxUnits is set here, so the limit shown after the slash is the default of
                // 10.
                Assert.True(PluginSession.Printed("[menu]   Active Responders  0/10  (disabled)"));
                Assert.True(PluginSession.Printed("[menu]   Queued Requests  0  (disabled)"));
                // Two rows down is the profile row, which reports the phrase that matched the
                // callout title, here "armed robbery".
                PluginSession.Press(Keys.Down, 2);
                PluginSession.WaitFor("[menu]   Matched phrase/profile: armed robbery.");

                // Code 3 SWAT by Enter on the request type, then Code 3 local patrol by "Dispatch Selected Unit".
                PluginSession.Press(Keys.Down, 4);
                // From the profile row (row 2), four rows down is the response code row, and two
                // steps right select Code 3, which the CODE_03 scanner line below confirms.
                PluginSession.Press(Keys.Right, 2);
                PluginSession.Press(Keys.Down, 1);
                // On the request type row, two steps right from the first kind reach the kind sent
                // in the riot vehicle, in the kind order that ProviderTests walks through.
                PluginSession.Press(Keys.Right, 2);
                // Pressing Enter on the request type row sends that unit at once.
                PluginSession.Press(Keys.Enter, 1);
                // Two steps back reach the first kind, whose vehicle model is "police". Code 3
                // stays selected for the second unit.
                PluginSession.Press(Keys.Left, 2);
                PluginSession.Press(Keys.Down, 1);
                PluginSession.Press(Keys.Enter, 1);

                // Both units are announced in one notification with a count of 2, and the next
                // line checks that no single-unit notice was printed instead.
                PluginSession.WaitFor(NotificationPrefix + "Dispatch: 2 units en route.", 2000);
                Assert.False(PluginSession.Printed("Dispatch: 1 unit en route."));
                // The log lists each assigned callsign after a ~n~ break, each in the form digit,
                // dash, capital word, dash, two digits.
                Assert.Contains(RageHost.Output, line => Regex.IsMatch(line, @"^\[log\] \[CalloutResponse\] Dispatch: Units assigned to Armed Robbery in progress:~n~[1-9]-[A-Z]+-\d\d~n~[1-9]-[A-Z]+-\d\d$"));
                PluginSession.WaitFor("[scanner] ASSISTANCE_REQUIRED_01 UNITS_RESPOND_CODE_03_01");
                PluginSession.WaitFor("[menu]   Active Responders  2/10  (disabled)");

                // Slot 1 lies 14 m east of the scene, (114, 0), slot 2 at 60 degrees on the same
                // ring, (107, 12.1); both units drive to their point from the player's side, so
                // the direction from the player (at the origin) shows the point.
                Vehicle swatVehicle = World.GetAllVehicles().Single(vehicle => vehicle.Model.Name == "riot");
                Vehicle patrolVehicle = World.GetAllVehicles().Single(vehicle => vehicle.Model.Name == "police");
                Assert.InRange(swatVehicle.Position.Y, -0.1f, 0.1f);
                // The ratio Y/X of the patrol vehicle's position gives the slot's direction from
                // the origin: 12.1 / 107 ≈ 0.113, which falls inside 0.112 to 0.115.
                Assert.InRange(patrolVehicle.Position.Y / patrolVehicle.Position.X, 0.112f, 0.115f);
                // Both units were sent at Code 3, so both must have their sirens on.
                Assert.True(NativeFunction.Natives.IS_VEHICLE_SIREN_ON<bool>(swatVehicle));
                Assert.True(NativeFunction.Natives.IS_VEHICLE_SIREN_ON<bool>(patrolVehicle));
            }
        }

        [Fact]
        public void FarRequestWaitsInQueueUntilPlayerIsNearAndClearAndDismissWork()
        {
            // The scene is 300 m from the player at the origin, beyond RespondRadiusMax=100, so a
            // dispatch is queued instead of sent.
            using (new PluginSession(ManualConfig + "RespondRadiusMin=50\nRespondRadiusMax=100\n"))
            {
                LspdfrHost.AcceptCallout("Shoplifting", new Vector3(300f, 0f, 0f), "Shoplifting", "Shoplifter at the store", null);
                RageHost.Run(100);
                RageHost.Press(Keys.N);
                // Eight rows down is the dispatch row, with the default response code and request
                // type.
                PluginSession.Press(Keys.Down, 8);
                PluginSession.Press(Keys.Enter, 1);
                PluginSession.WaitFor(NotificationPrefix + "Patrol queued until you are within 100m.");
                PluginSession.WaitFor("[menu]   Queued Requests  1  (disabled)");

                // One row below dispatch is the clear-queue row.
                PluginSession.Press(Keys.Down, 1);
                PluginSession.Press(Keys.Enter, 1);
                PluginSession.WaitFor(NotificationPrefix + "Queued manual backup requests cleared.");
                // Once the queue is cleared, the row reads Empty.
                PluginSession.WaitFor("[menu] > Clear Queued Manual Requests  Empty  (disabled)");

                // Back on the dispatch row, Enter queues a new request while the player is still
                // far away.
                PluginSession.Press(Keys.Up, 1);
                PluginSession.Press(Keys.Enter, 1);
                RageHost.Run(300);
                // After 300 ms of ticks nothing has spawned, because the request is still waiting
                // for the player to come near.
                Assert.Empty(World.GetAllVehicles());

                // At x=250 the player is 50 m from the scene, which is within the 100 m radius, so
                // the queued request is dispatched.
                PluginSession.Player.Position = new Vector3(250f, 0f, 0f);
                PluginSession.WaitFor(NotificationPrefix + "Dispatch: 1 unit en route.", 2000);
                Assert.Single(World.GetAllVehicles());
                Assert.Equal(1, EntryPoint.ResponderTracker.ActiveRequestedCount);

                // Two rows below dispatch is the dismiss row.
                PluginSession.Press(Keys.Down, 2);
                PluginSession.Press(Keys.Enter, 1);
                PluginSession.WaitFor(NotificationPrefix + "Dismissed responders across: Native LSPDFR");
                Assert.Empty(World.GetAllVehicles());
                PluginSession.WaitFor("[menu]   Active Responders  0/10  (disabled)");
            }
        }

        [Fact]
        public void NativeUnitsSentBeforeASettingsReloadAreStillDismissed()
        {
            using (new PluginSession(ManualConfig))
            {
                // The scene is 20 m from the player, so both requests are sent at once.
                LspdfrHost.AcceptCallout("Shoplifting", new Vector3(0f, 20f, 0f), "Shoplifting", "Shoplifter at the store", null);
                RageHost.Run(100);
                RageHost.Press(Keys.N);
                PluginSession.Press(Keys.Down, 8);
                // Two Enters on the dispatch row send two units, which the count of 2/10 confirms.
                PluginSession.Press(Keys.Enter, 2);
                PluginSession.WaitFor("[menu]   Active Responders  2/10  (disabled)", 2000);

                // The reload happens while both units are still out, so the dismiss below has to
                // reach units that were sent before it.
                ReloadFromSettingsMenu();

                RageHost.Press(Keys.N);
                // The cursor was left on the dispatch row, so two rows down reach the dismiss row.
                PluginSession.Press(Keys.Down, 2);
                PluginSession.Press(Keys.Enter, 1);
                PluginSession.WaitFor(NotificationPrefix + "Dismissed responders across: Native LSPDFR");
                Assert.Empty(World.GetAllVehicles());
                PluginSession.WaitFor("[menu]   Active Responders  0/10  (disabled)");
            }
        }

        /// <summary>
        /// Each row makes two requests and expects a refusal notice. A 3000 ms gap refuses the
        /// second request, MaxUnits=1 refuses it at the limit, and a scene at the origin refuses
        /// even the first, which is why no vehicles are expected.
        /// </summary>
        [Theory]
        [InlineData("DelayBetweenUnitsMs=3000\n", 100f, "Manual dispatch is cooling down between unit requests.", 1)]
        [InlineData("DelayBetweenUnitsMs=0\nMaxUnits=1\n", 100f, "Manual backup limit reached: 1/1 responders are already active or queued.", 1)]
        [InlineData("DelayBetweenUnitsMs=0\n", 0f, "Scene not resolved yet.", 0)]
        public void SecondRequestIsRefusedWithNotice(string manualSettings, float sceneX, string expectedNotice, int expectedVehicles)
        {
            // The config is built without ManualConfig, so each row supplies its own delay and
            // limit.
            using (new PluginSession("[Auto]\nEnabled=false\n[Manual]\n" + manualSettings))
            {
                LspdfrHost.AcceptCallout("Shoplifting", new Vector3(sceneX, 0f, 0f), "Shoplifting", "Shoplifter at the store", null);
                RageHost.Run(100);
                RageHost.Press(Keys.N);
                PluginSession.Press(Keys.Down, 8);
                PluginSession.Press(Keys.Enter, 2);
                PluginSession.WaitFor(NotificationPrefix + expectedNotice);
                Assert.Equal(expectedVehicles, World.GetAllVehicles().Length);
            }
        }

        [Fact]
        public void PlayerDeathDismissesEveryProvidersUnitsOncePerDeathAndClosesMenu()
        {
            // UltimateBackup is installed and becomes the active provider, so the menu request
            // below goes through it.
            using (new PluginSession(ManualConfig, "UltimateBackup"))
            {
                LspdfrHost.AcceptCallout("Shoplifting", new Vector3(100f, 0f, 0f), "Shoplifting", "Shoplifter at the store", null);
                RageHost.Run(100);
                RageHost.Press(Keys.N);
                PluginSession.Press(Keys.Down, 8);
                PluginSession.Press(Keys.Enter, 1);
                PluginSession.WaitFor("[menu]   Active Responders  1/10  (disabled)");
                string statusMessage;
                // A second unit is requested straight from the native provider, so two providers
                // each hold a unit when the player dies.
                Assert.True(EntryPoint.Providers.OfType<NativeLspdfrProvider>().Single().RequestUnit(new Vector3(100f, 0f, 0f), ResponseUnitKind.Patrol, ManualRequestCode.Code1, out statusMessage));
                Assert.Equal(2, World.GetAllVehicles().Length);

                // The cleanup notice names both providers that hold units.
                const string DeathCleanup = "Dismissed responders across: Native LSPDFR, Ultimate Backup after player death.";
                RageHost.SetAlive(PluginSession.Player, false);
                PluginSession.WaitFor(DeathCleanup);
                // Further ticks while the player stays dead must not repeat the cleanup, which the
                // next line checks by counting exactly one notice.
                RageHost.Run(300);
                Assert.Single(RageHost.Output, line => line.Contains(DeathCleanup));
                Assert.Empty(World.GetAllVehicles());
                Assert.Equal(0, EntryPoint.ResponderTracker.ActiveRequestedCount);
                // Death also closes the menu, shown by the last menu line printed.
                Assert.Equal("[menu] (menu closed)", RageHost.Output.Last(line => line.StartsWith("[menu]")));

                // Reviving and then dying again must run the cleanup a second time, so it fires
                // once per death rather than once per session.
                RageHost.SetAlive(PluginSession.Player, true);
                RageHost.Run(100);
                RageHost.SetAlive(PluginSession.Player, false);
                Assert.True(RageHost.RunUntil(() => RageHost.Output.Count(line => line.Contains(DeathCleanup)) == 2, 2000));
            }
        }

        [Fact]
        public void ConfigChangedOnDiskIsLiveReloadedWithPhrasesCallsignRulesAndProvider()
        {
            // UltimateBackup starts as the active provider, so the later switch to Native can only
            // come from the reloaded config.
            using (new PluginSession(ManualConfig, "UltimateBackup"))
            {
                Assert.Equal(ProviderKind.UltimateBackup, EntryPoint.ActiveProvider.Kind);
                LspdfrHost.AcceptCallout("Stampede", new Vector3(100f, 0f, 0f), "Llama stampede downtown", null, null);
                RageHost.Run(100);
                // No profile matches the title yet, so the matched priority is Unknown.
                Assert.Equal("Unknown", EntryPoint.BuildCurrentSnapshot().MatchedPriority.ToString());

                // The three data files are rewritten on disk with no menu action. The plugin must
                // notice the change by itself, within 2500 ms.
                File.WriteAllText(Path.Combine(PluginSession.DataFolder, "ResponseProfiles.xml"), "<ResponseProfiles><ResponseProfile id=\"High\"><TitleMatches><Match Text=\"llama stampede\" /></TitleMatches></ResponseProfile></ResponseProfiles>");
                File.WriteAllText(Path.Combine(PluginSession.DataFolder, "CallsignRules.ini"), "[WordPools]\nPatrol=ZULU\n");
                File.WriteAllText(Path.Combine(PluginSession.DataFolder, "Config.ini"), ManualConfig + "[General]\nPreferredProvider=NativeLspdfr\n");
                PluginSession.WaitFor("[log] [CalloutResponse] Callout Response config live reloaded from disk.", 2500);

                RageHost.Press(Keys.N);
                PluginSession.WaitFor("[menu]   Priority  High  (disabled)");
                Assert.True(PluginSession.Printed("[menu]   Provider  Native LSPDFR  (disabled)"));
                // The reloaded word pool replaces the word in patrol callsigns with ZULU.
                Assert.Matches(@"^[1-9]-ZULU-\d\d$", EntryPoint.GenerateManagedUnitDisplayName(ResponseUnitKind.Patrol));
            }
        }

        [Fact]
        public void SettingsReloadReadsCallsignRulesUsedInTheDispatchUnitList()
        {
            using (new PluginSession(ManualConfig))
            {
                // The callsign rules are written and reloaded before the callout, so both
                // dispatched units use them.
                File.WriteAllText(Path.Combine(PluginSession.DataFolder, "CallsignRules.ini"), "[WordPools]\nPatrol=ZULU\n[ServicePrefixes]\nAmbulance=MEDIC\n");
                ReloadFromSettingsMenu();

                LspdfrHost.AcceptCallout("Stabbing", new Vector3(100f, 0f, 0f), "Stabbing", null, null);
                RageHost.Run(100);
                RageHost.Press(Keys.N);
                // Seven rows down is the request type row. Enter sends the first kind, a patrol,
                // and three steps right reach the ambulance kind for the second Enter.
                PluginSession.Press(Keys.Down, 7);
                PluginSession.Press(Keys.Enter, 1);
                PluginSession.Press(Keys.Right, 3);
                PluginSession.Press(Keys.Enter, 1);

                PluginSession.WaitFor(NotificationPrefix + "Dispatch: 2 units en route.", 2000);
                // The patrol callsign must use ZULU with a number from 10 to 24, and the ambulance
                // one the MEDIC prefix with a number from 1 to 16.
                Assert.Contains(RageHost.Output, line => Regex.IsMatch(line, @"^\[log\] \[CalloutResponse\] Dispatch: Units assigned to Stabbing:~n~[1-9]-ZULU-(1\d|2[0-4])~n~MEDIC-([1-9]|1[0-6])$"));
            }
        }

        /// <summary>
        /// "Reload from Data" in the settings menu, which is then closed.
        /// </summary>
        private static void ReloadFromSettingsMenu()
        {
            // The console command opens the settings menu, and "General" is its first row, which
            // is waited for before moving down.
            RageHost.RunConsoleCommand("CRConfig");
            PluginSession.WaitFor("[menu] > General");
            // Four rows down is the reload row.
            PluginSession.Press(Keys.Down, 4);
            PluginSession.Press(Keys.Enter, 1);
            PluginSession.WaitFor(NotificationPrefix + "Callout Response data reloaded.");
            // Escape closes the settings menu so that N opens the manual menu afterwards.
            PluginSession.Press(Keys.Escape, 1);
        }
    }
}
