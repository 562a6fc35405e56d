/*
 * Drives a simulated game world through staged-response scenarios and checks which units are held
 * at staging points, shown as "Staged ..." blips, and which are sent to the scene. Each test
 * starts a world with key=value setting overrides and accepts a callout by its text at a location.
 * It then moves the player, advances time, answers prompts or starts and ends pursuits. Results
 * are read back from blip labels and from per-model unit counts.
 */
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    public class StagingTests
    {
        // 98 m north of the first hospital staging point, so EMS stages there.
        private static readonly Vector3 Scene = new Vector3(294.5f, -1350f, 29.9f);
        /// <summary>
        /// Matched with StartsWith, so only the label and coordinates must agree and any text after
        /// the closing parenthesis is ignored.
        /// </summary>
        private const string HospitalBlip = "blip \"Staged EMS\" at (294.5, -1448.5, 29.9)";

        // Inside the 50 m trigger distance, outside the 25 m safety release distance.
        private static readonly Vector3 NearScene = new Vector3(294.5f, -1310f, 29.9f);

        [Fact]
        public void ArmedCallHoldsEmsAtTheNearestHospitalWithABlipUntilThePlayerReachesTheScene()
        {
            // Disposing the world at the end of the using block ends the scenario, so counts and
            // blips do not carry into the next test.
            using (AutoBackupWorld.Start("Staging.Enabled=true", "PatrolMix.GeneralStatePercent=0"))
            {
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                // Two blips, one for EMS and one for patrol, show both unit groups were held.
                // DescribeWorld is the failure message, so a timeout prints the world state.
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.StagingBlips().Length == 2, 2000), RageHost.DescribeWorld());
                Assert.Contains(AutoBackupWorld.StagingBlips(), blip => blip.StartsWith(HospitalBlip));
                Assert.Contains(AutoBackupWorld.StagingBlips(), blip => blip.StartsWith("blip \"Staged patrol\""));

                AutoBackupWorld.MovePlayer(NearScene);
                // Entering the trigger distance releases patrol, so one police unit arrives while
                // the player is still outside the safety release distance.
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("police") == 1, 2000));
                // The extra run shows the ambulance is still held after patrol has arrived, not
                // just slower to arrive.
                RageHost.Run(300);
                Assert.Equal(0, AutoBackupWorld.Units("ambulance"));
                Assert.Single(AutoBackupWorld.StagingBlips(), blip => blip.StartsWith(HospitalBlip));

                // Only reaching the scene itself releases EMS, which then announces the release
                // and clears the last blip.
                AutoBackupWorld.MovePlayer(Scene);
                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Staged EMS released to the scene.", 2000);
                Assert.Equal(1, AutoBackupWorld.Units("ambulance"));
                Assert.Empty(AutoBackupWorld.StagingBlips());
            }
        }

        [Theory]
        [InlineData("PromptRelease", "true", "true", "Armed robbery at the bank", "EMS", "police")]
        [InlineData("PromptRelease", "true", "true", "Vehicle fire on the freeway", "", "ambulance,coroner,firetruk,police")]
        [InlineData("SafetyRelease", "false", "true", "Vehicle fire on the freeway", "coroner,fire", "ambulance,police")]
        [InlineData("SafetyRelease", "false", "false", "Vehicle fire on the freeway", "coroner", "ambulance,firetruk,police")]
        public void ReleaseModeDecidesWhichUnitsAreHeldAtStaging(string releaseMode, string stageEms, string stageFire, string calloutText, string expectedHeld, string expectedSent)
        {
            using (AutoBackupWorld.Start("Staging.Enabled=true", "Staging.ReleaseMode=" + releaseMode, "Staging.StageEMSForArmedCalls=" + stageEms, "Staging.StageFireForFireCalls=" + stageFire))
            {
                // The player is placed inside the trigger distance before accepting, so any
                // release driven by distance can happen as soon as staging starts.
                AutoBackupWorld.MovePlayer(NearScene);
                AutoBackupWorld.Accept(calloutText, Scene);
                RageHost.Run(1500);

                // Reduces each blip label to its unit name, for example `blip "Staged EMS" at ...`
                // splits on quotes to `Staged EMS`, and dropping the "Staged " prefix leaves
                // `EMS`. Names are sorted so the order of the comma list is fixed.
                string held = string.Join(",", AutoBackupWorld.StagingBlips().Select(blip => blip.Split('"')[1].Substring("Staged ".Length)).OrderBy(name => name));
                // Lists the model names of every vehicle whose implicit bool conversion is true,
                // sorted, so expectedSent can be compared as one string.
                string sent = string.Join(",", World.GetAllVehicles().Where(vehicle => vehicle).Select(vehicle => vehicle.Model.Name).OrderBy(name => name));
                Assert.Equal(expectedHeld, held);
                Assert.Equal(expectedSent, sent);
            }
        }

        [Fact]
        public void HeldEmsWaitsForTheMinimumHoldAndForThePursuitToEnd()
        {
            using (AutoBackupWorld.Start("Staging.Enabled=true", "Staging.MinimumHoldSeconds=1"))
            {
                // The player already stands at the scene, so distance cannot be what holds EMS
                // here. Only the minimum hold and the pursuit can.
                AutoBackupWorld.MovePlayer(Scene);
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.StagingBlips().Length == 1, 2000));
                RageHost.Run(500);
                Assert.Equal(0, AutoBackupWorld.Units("ambulance"));

                LspdfrHost.StartPursuit();
                // This run is longer than the first one, so EMS still missing afterwards points to
                // the active pursuit rather than the minimum hold.
                RageHost.Run(1000);
                Assert.Equal(0, AutoBackupWorld.Units("ambulance"));

                LspdfrHost.EndPursuit();
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("ambulance") == 1, 1000));
            }
        }

        /// <summary>
        /// Each character of answers answers one prompt in order. "N" answers only the first
        /// prompt, so nothing is released. "YN" releases patrol and keeps EMS.
        /// </summary>
        [Theory]
        [InlineData("N", 0, 0)]
        [InlineData("YN", 1, 0)]
        [InlineData("YY", 1, 1)]
        public void StagedRollInAsksForLawUnitsFirstThenServicesAndNHoldsTheRest(string answers, int expectedPatrols, int expectedAmbulances)
        {
            using (AutoBackupWorld.Start("Staging.Enabled=true", "Staging.ReleaseMode=StagedRollIn"))
            {
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                RageHost.Run(200);
                AutoBackupWorld.MovePlayer(NearScene);
                string[] prompts = { "Patrol/SWAT staged for ~y~Armed robbery at the bank", "EMS/Fire/Coroner staged for ~y~Armed robbery at the bank" };
                for (int stage = 0; stage < answers.Length; stage++)
                {
                    PluginSession.WaitFor(prompts[stage], 2000);
                    // A short run after each prompt appears lets the prompt become ready for input
                    // before the key is pressed.
                    RageHost.Run(300);
                    RageHost.Press(answers[stage] == 'Y' ? Keys.Y : Keys.N);
                }

                RageHost.Run(1000);
                Assert.Equal(expectedPatrols, AutoBackupWorld.Units("police"));
                Assert.Equal(expectedAmbulances, AutoBackupWorld.Units("ambulance"));
            }
        }

        [Fact]
        public void HeldUnitsKeepTheirResponderSlotsSoAPursuitWaveCannotOvershootTheCap()
        {
            // With a cap of two, the held EMS unit and the released patrol unit take up both
            // slots. The ambient-backup prompt is turned off so that no prompt stalls the pursuit
            // wave.
            using (AutoBackupWorld.Start("Manual.MaxUnits=2", "Staging.Enabled=true", "PursuitEscalation.PromptForAmbientBackup=false"))
            {
                AutoBackupWorld.MovePlayer(NearScene);
                AutoBackupWorld.Accept("Armed robbery at the bank", Scene);
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.Units("police") == 1, 2000));
                Assert.Single(AutoBackupWorld.StagingBlips());

                LspdfrHost.StartPursuit();
                // The escalation wave must have zero units, because held units still count against
                // the cap. A second police unit would overshoot it.
                PluginSession.WaitFor("Pursuit escalation 1 contains 0 units", 2000);
                RageHost.Run(500);
                Assert.Equal(1, AutoBackupWorld.Units("police"));
            }
        }
    }
}
