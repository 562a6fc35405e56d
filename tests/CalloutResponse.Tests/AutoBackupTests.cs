/*
 * Runs the plugin's automatic backup through whole duty sessions on the stubbed game and checks
 * what it plans, spawns and cleans up. Each test opens a session with AutoBackupWorld.Start inside
 * a using block and accepts a callout title at Scene. It then advances the simulation with
 * RageHost.Run or RunUntil and reads EntryPoint.CurrentPlanSummary, vehicles counted by model,
 * staging blips and the responder tracker. Where the player stands decides when units are
 * released, so tests move the player before or after accepting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Providers;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// Shared set-up of the automatic backup tests: small unit counts and delays in Config.ini, a
    /// ResponseProfiles.xml with service units, and ways to see the units and staging blips.
    /// </summary>
    internal static class AutoBackupWorld
    {
        /// <summary>
        /// Titles map to the tier ids No, Low, Medium and High, and a phrase can add service units.
        /// For example, "armed robbery" is High and adds one ambulance. Editing a phrase or
        /// attribute here changes the expected plans in the tests below.
        /// </summary>
        private const string Profiles =
            "<ResponseProfiles version=\"1.0\">" +
            "<ResponseProfile id=\"No\"><TitleMatches><Match Text=\"traffic stop\" /></TitleMatches></ResponseProfile>" +
            "<ResponseProfile id=\"Low\"><TitleMatches><Match Text=\"shoplifting\" /></TitleMatches></ResponseProfile>" +
            "<ResponseProfile id=\"Medium\"><TitleMatches><Match Text=\"pursuit\" />" +
            "<Match Text=\"vehicle fire\" Ambulance=\"1\" Fire=\"1\" Coroner=\"1\" /></TitleMatches></ResponseProfile>" +
            "<ResponseProfile id=\"High\"><TitleMatches><Match Text=\"robbery\" /><Match Text=\"armed robbery\" Ambulance=\"1\" />" +
            "<Match Text=\"active shooter\" Swat=\"1\" /></TitleMatches></ResponseProfile>" +
            "</ResponseProfiles>";

        /// <summary>
        /// Each minimum equals its maximum, so unit counts are fixed: none for the No tier and one
        /// each for Low, Mid and High. Units are released 250 ms apart, and staging is off.
        /// </summary>
        private static readonly string[] BaseSettings =
        {
            "Manual.RespondRadiusMin=50", "Manual.RespondRadiusMax=50",
            "Auto.DelayBetweenUnitsMs=250",
            "Auto.NoPriorityMinUnits=0", "Auto.NoPriorityMaxUnits=0", "Auto.LowMinUnits=1", "Auto.LowMaxUnits=1",
            "Auto.MidMinUnits=1", "Auto.MidMaxUnits=1", "Auto.HighMinUnits=1", "Auto.HighMaxUnits=1",
            "Staging.Enabled=false", "Staging.MinimumHoldSeconds=0", "Staging.SafetyReleaseDistance=25",
            "PursuitEscalation.MinSeconds=30", "PursuitEscalation.MaxSeconds=30"
        };

        /// <summary>
        /// Goes on duty with the base settings overridden by "Section.Key=Value" entries, then
        /// loads the test ResponseProfiles.xml the way a reload does.
        /// </summary>
        public static IDisposable Start(params string[] settings)
        {
            var values = new List<KeyValuePair<string, string>>();
            // Later entries win. Each setting first removes any earlier one with the same key, so
            // a test's "Auto.LowMinUnits=2" replaces the base "=1" and moves to the end of the
            // list.
            foreach (string setting in BaseSettings.Concat(settings))
            {
                // Only the first '=' splits, so a value may contain more of them. An entry with no
                // '=' makes IndexOf return -1, and Substring then throws.
                string key = setting.Substring(0, setting.IndexOf('='));
                values.RemoveAll(pair => pair.Key == key);
                values.Add(new KeyValuePair<string, string>(key, setting.Substring(key.Length + 1)));
            }

            // Entries are grouped by the text before the first dot, in order of each section's
            // first appearance, giving for example "[Auto]" followed by "DelayBetweenUnitsMs=250".
            // A key with no dot makes Split('.')[1] throw.
            string ini = string.Join(Environment.NewLine, values
                .GroupBy(pair => pair.Key.Split('.')[0])
                .Select(section => "[" + section.Key + "]" + Environment.NewLine + string.Join(Environment.NewLine, section.Select(pair => pair.Key.Split('.')[1] + "=" + pair.Value))));
            var session = new PluginSession(ini);
            // The file is written before ReloadPriorityData, so the reload reads these profiles.
            File.WriteAllText(Path.Combine(PluginSession.DataFolder, "ResponseProfiles.xml"), Profiles);
            EntryPoint.ReloadPriorityData();
            RageHost.Run(50);
            return session;
        }

        public static void Accept(string friendlyName, Vector3 scene)
        {
            LspdfrHost.AcceptCallout("CalloutUnderTest", scene, friendlyName, null, null);
        }

        public static void MovePlayer(Vector3 position)
        {
            RageHost.Player.Position = position;
        }

        public static int Units(string model)
        {
            // Counts only vehicles that still exist, through Entity's implicit bool, matching the
            // model name exactly, so "police" and "sheriff" units are counted separately.
            return World.GetAllVehicles().Count(vehicle => vehicle && vehicle.Model.Name == model);
        }

        public static int AllUnits()
        {
            return World.GetAllVehicles().Count(vehicle => vehicle);
        }

        public static string[] StagingBlips()
        {
            // Depends on the text RageHost.DescribeWorld produces. Changing that format, or the
            // names of staging blips, breaks every staging assertion.
            return RageHost.DescribeWorld().Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("blip \"Staged")).ToArray();
        }

        /// <summary>
        /// Reads a private field of the running automatic backup dispatcher: its timers run on the
        /// real clock for tens of seconds, so tests look at them (or make them due) directly.
        /// </summary>
        public static T DispatcherField<T>(string name)
        {
            return (T)Field(name).GetValue(Dispatcher);
        }

        public static void SetDispatcherField(string name, object value)
        {
            Field(name).SetValue(Dispatcher, value);
        }

        /// <summary>
        /// Looked up on every access through reflection. Renaming EntryPoint's private static
        /// _autoBackupDispatcher, or the dispatcher being null, makes these helpers throw.
        /// </summary>
        private static object Dispatcher => typeof(EntryPoint).GetField("_autoBackupDispatcher", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static FieldInfo Field(string name)
        {
            // Finds only instance fields of the runtime type; private fields declared in a base
            // class are not returned.
            return Dispatcher.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }

    public class AutoBackupTests
    {
        /// <summary>
        /// Tests move the player to (960, 0, 0), which is 40 m short of the scene, or onto Scene
        /// itself.
        /// </summary>
        private static readonly Vector3 Scene = new Vector3(1000f, 0f, 0f);

        [Fact]
        public void AcceptedCalloutPublishesItsPlanAndSendsItUnitByUnitOnceThePlayerIsNear()
        {
            // The Low tier is fixed at two units. The plan must be published first, and no unit
            // spawns during 300 ms while the player stays away.
            using (AutoBackupWorld.Start("Auto.LowMinUnits=2", "Auto.LowMaxUnits=2"))
            {
                AutoBackupWorld.Accept("Shoplifting in progress", Scene);
                Assert.True(RageHost.RunUntil(() => EntryPoint.CurrentPlanSummary.StartsWith("Low | Units=2"), 2000), EntryPoint.CurrentPlanSummary);
                RageHost.Run(300);
                Assert.Equal(0, AutoBackupWorld.Units("police"));

                AutoBackupWorld.MovePlayer(new Vector3(960f, 0f, 0f));
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("police") == 1, 2000));
                // Times the gap between the first and second spawn. The dispatcher runs on the
                // real clock, so 200 to 1000 ms covers the 250 ms delay with slack.
                var sinceFirstUnit = Stopwatch.StartNew();
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("police") == 2, 2000));
                Assert.InRange(sinceFirstUnit.ElapsedMilliseconds, 200, 1000);
                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Dispatch: 2 units en route.");
                Assert.Equal(2, EntryPoint.ResponderTracker.ActiveRequestedCount);
            }
        }

        [Theory]
        [InlineData("Traffic stop on the highway", "NoPriority | Units=0")]
        [InlineData("Shoplifting in progress", "Low | Units=1")]
        [InlineData("Pursuit in progress", "Medium | Units=2")]
        [InlineData("Robbery reported", "High | Units=3")]
        [InlineData("Pursuit of an armed robbery suspect", "High | Units=4")]
        [InlineData("Lost dog", "Unknown | Units=0")]
        public void PlanTakesThePatrolCountFromTheMatchedTierAndServicesFromTheLongestPhrase(string calloutText, string expectedPlan)
        {
            // Worked rows: "Robbery reported" matches only "robbery" and gives High with 3.
            // "Pursuit of an armed robbery suspect" also matches Medium's "pursuit" but lands in
            // High with 3 patrols, and the longest phrase, "armed robbery", adds its ambulance for
            // a total of 4. "Lost dog" matches nothing and gives Unknown with 0.
            using (AutoBackupWorld.Start("Auto.LowMinUnits=1", "Auto.LowMaxUnits=1", "Auto.MidMinUnits=2", "Auto.MidMaxUnits=2", "Auto.HighMinUnits=3", "Auto.HighMaxUnits=3"))
            {
                AutoBackupWorld.Accept(calloutText, Scene);
                // The trailing " |" stops "Units=3" from also matching "Units=30".
                Assert.True(RageHost.RunUntil(() => EntryPoint.CurrentPlanSummary.StartsWith(expectedPlan + " |"), 2000), EntryPoint.CurrentPlanSummary);
            }
        }

        [Theory]
        [InlineData("Active shooter at the mall", "Auto.Enabled=true", 1, 1)]
        [InlineData("Active shooter at the mall", "Auto.AllowSwat=false", 1, 0)]
        [InlineData("Active shooter at the mall", "Auto.AllowPatrol=false", 0, 1)]
        [InlineData("Active shooter at the mall", "Auto.Enabled=false", 0, 0)]
        [InlineData("Traffic stop on the highway", "Auto.Enabled=true", 0, 0)]
        public void PlayerAtTheSceneGetsOnlyTheUnitsTheAutoSettingsAllow(string calloutText, string setting, int expectedPatrols, int expectedSwat)
        {
            using (AutoBackupWorld.Start(setting))
            {
                // "Active shooter" is High, with one patrol from the base settings plus Swat=1,
                // counted as a "riot" vehicle. Each row's setting removes one kind of unit or
                // both.
                AutoBackupWorld.MovePlayer(Scene);
                AutoBackupWorld.Accept(calloutText, Scene);
                RageHost.Run(1500);
                Assert.Equal(expectedPatrols, AutoBackupWorld.Units("police"));
                Assert.Equal(expectedSwat, AutoBackupWorld.Units("riot"));
            }
        }

        [Theory]
        [InlineData(0, "Patrol requested via Native LSPDFR.")]
        [InlineData(100, "StatePatrol requested via Native LSPDFR.")]
        public void PatrolUnitsFollowTheGeneralStatePatrolMix(int statePercent, string expectedRequest)
        {
            using (AutoBackupWorld.Start("PatrolMix.GeneralStatePercent=" + statePercent))
            {
                AutoBackupWorld.MovePlayer(Scene);
                AutoBackupWorld.Accept("Shoplifting in progress", Scene);
                // The single Low-tier unit is requested as Patrol at 0 percent and as StatePatrol
                // at 100 percent.
                PluginSession.WaitFor("[log] [CalloutResponse] " + expectedRequest, 2000);
                Assert.True(PluginSession.Printed("Dispatch: 1 unit en route."));
            }
        }

        [Theory]
        [InlineData(2, 0, "High | Units=2", 1, 1)]
        [InlineData(10, 8, "High | Units=2", 1, 1)]
        [InlineData(2, 2, "High | Units=0 | Responder cap already reached.", 0, 0)]
        public void PlanIsCappedToTheFreeResponderSlotsKeepingServiceUnitsFirst(int maxUnits, int activeResponders, string expectedPlan, int expectedAmbulances, int expectedPatrols)
        {
            // Armed robbery asks for two patrols plus one ambulance. With a cap of 2 and none
            // active, or a cap of 10 with 8 active, two slots remain and the ambulance takes one
            // first. With a cap of 2 and 2 active, nothing is sent.
            using (AutoBackupWorld.Start("Manual.MaxUnits=" + maxUnits, "Auto.HighMinUnits=2", "Auto.HighMaxUnits=2"))
            {
                for (int i = 0; i < activeResponders; i++)
                {
                    // Fills responder slots without spawning anything.
                    EntryPoint.ResponderTracker.RegisterRequest(ResponseUnitKind.Patrol, "Native LSPDFR");
                }

                AutoBackupWorld.MovePlayer(Scene);
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                Assert.True(RageHost.RunUntil(() => EntryPoint.CurrentPlanSummary.StartsWith(expectedPlan), 2000), EntryPoint.CurrentPlanSummary);
                RageHost.Run(1500);
                Assert.Equal(expectedAmbulances, AutoBackupWorld.Units("ambulance"));
                Assert.Equal(expectedPatrols, AutoBackupWorld.Units("police"));
            }
        }

        [Fact]
        public void CalloutEndClearsThePlanStopsTheQueueRemovesStagingBlipsAndDismissesTheUnits()
        {
            using (AutoBackupWorld.Start("Staging.Enabled=true", "General.AutoDismissUnitsOnCalloutEnd=true", "Auto.HighMinUnits=2", "Auto.HighMaxUnits=2"))
            {
                // At 40 m the units are released one by one, and one staging blip is up once the
                // first patrol exists.
                AutoBackupWorld.MovePlayer(new Vector3(960f, 0f, 0f));
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("police") == 1, 2000));
                Assert.Single(AutoBackupWorld.StagingBlips());

                LspdfrHost.FinishCallout();
                Assert.True(RageHost.RunUntil(() => EntryPoint.CurrentPlanSummary == "No plan.", 1000), EntryPoint.CurrentPlanSummary);
                Assert.Empty(AutoBackupWorld.StagingBlips());
                Assert.Equal(0, AutoBackupWorld.Units("police"));
                Assert.Equal(0, EntryPoint.ResponderTracker.ActiveRequestedCount);

                // Standing on the scene would release anything still queued. No vehicle of any
                // model appearing in 1200 ms shows the queue stopped.
                AutoBackupWorld.MovePlayer(Scene);
                RageHost.Run(1200);
                Assert.Equal(0, AutoBackupWorld.AllUnits());
            }
        }

        [Theory]
        [InlineData("false", false)]
        [InlineData("true", true)]
        public void CalloutEndKeepsTheUnitsWhenAutoDismissIsOffOrAPursuitIsRunning(string autoDismiss, bool pursuitRunning)
        {
            // Rows cover auto dismiss off, and auto dismiss on while a pursuit runs. In both, the
            // patrol must outlast the callout.
            using (AutoBackupWorld.Start("General.AutoDismissUnitsOnCalloutEnd=" + autoDismiss))
            {
                AutoBackupWorld.MovePlayer(Scene);
                AutoBackupWorld.Accept("Shoplifting in progress", Scene);
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("police") == 1, 2000));
                if (pursuitRunning)
                {
                    LspdfrHost.StartPursuit();
                }

                LspdfrHost.FinishCallout();
                Assert.True(RageHost.RunUntil(() => EntryPoint.CurrentPlanSummary == "No plan.", 1000), EntryPoint.CurrentPlanSummary);
                RageHost.Run(200);
                Assert.Equal(1, AutoBackupWorld.Units("police"));
            }
        }

        [Fact]
        public void CalloutEndBeforeThePlayerArrivesRemovesTheQueuedPlansStagingPreview()
        {
            using (AutoBackupWorld.Start("Staging.Enabled=true"))
            {
                // With the player away, the queued plan shows two preview blips: the base High
                // patrol plus the ambulance that "armed robbery" adds.
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.StagingBlips().Length == 2, 2000));

                LspdfrHost.FinishCallout();
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.StagingBlips().Length == 0, 1000), RageHost.DescribeWorld());
                Assert.Equal("No plan.", EntryPoint.CurrentPlanSummary);
            }
        }
    }
}
