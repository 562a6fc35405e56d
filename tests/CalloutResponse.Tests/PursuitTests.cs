/*
 * Tests pursuit backup in a simulated world. Each test opens an AutoBackupWorld with config
 * overrides, starts a pursuit through LspdfrHost and advances time with RageHost.Run or RunUntil.
 * It then checks unit counts, printed notices and the dispatcher's private timestamps. Rather than
 * waiting real seconds, tests make a timer due by writing DateTime.UtcNow into
 * _nextPursuitEscalationAtUtc or _nextPursuitUpdateAtUtc, then run a short slice so the dispatcher
 * acts on it.
 */
using System;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    public class PursuitTests
    {
        /// <summary>
        /// Matched both by WaitFor and by Printed, so the prompt line must appear exactly as
        /// written here.
        /// </summary>
        private const string PursuitPrompt = "Pursuit detected. Allow ambient backup to assist?";
        /// <summary>
        /// Checked bare at the end of the theory below, and with the notify prefix in the updates
        /// test.
        /// </summary>
        private const string PursuitUpdate = "Pursuit update: active pursuit continuing. Units remain advised.";

        [Fact]
        public void YesToThePursuitPromptSendsTheFirstWaveWhoseCopsJoinThePursuitAndItsEndStopsTheWave()
        {
            // Sets both mid-tier bounds to 2, which leaves that tier no random range.
            using (AutoBackupWorld.Start("Auto.MidMinUnits=2", "Auto.MidMaxUnits=2"))
            {
                LspdfrHost.StartPursuit();
                PluginSession.WaitFor(PursuitPrompt, 2000);
                // After the prompt and 200 ms without an answer, no unit exists yet, so backup
                // waits for the player's reply.
                RageHost.Run(200);
                Assert.Equal(0, AutoBackupWorld.AllUnits());

                RageHost.Press(Keys.Y);
                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Ambient pursuit backup authorized. Escalation 1 deploying.", 1000);
                // DescribeWorld is passed as the failure message, so a timeout reports the world
                // state.
                Assert.True(RageHost.RunUntil(() => LspdfrHost.PursuitMembers.Count == 2, 2000), RageHost.DescribeWorld());
                Assert.Equal(1, AutoBackupWorld.Units("police"));
                // Accepting also schedules the next escalation wave at a future time.
                Assert.True(AutoBackupWorld.DispatcherField<DateTime>("_nextPursuitEscalationAtUtc") > DateTime.UtcNow, "no escalation wave scheduled");

                // Ending the pursuit leaves the unit already sent in place (still 1 after 800 ms).
                // It resets the escalation time to DateTime.MinValue, so no wave is pending.
                LspdfrHost.EndPursuit();
                RageHost.Run(800);
                Assert.Equal(1, AutoBackupWorld.Units("police"));
                Assert.Equal(DateTime.MinValue, AutoBackupWorld.DispatcherField<DateTime>("_nextPursuitEscalationAtUtc"));
            }
        }

        /// <summary>
        /// Rows: the prompt is on and N declines with a notice, sending no units; the prompt is off
        /// and one unit goes without asking; ambient backup is off, so there is no prompt and no
        /// units. Keys.None marks the rows where no prompt is expected.
        /// </summary>
        [Theory]
        [InlineData("PursuitEscalation.PromptForAmbientBackup=true", Keys.N, 0, "Ambient pursuit backup declined. Callout Response will track the pursuit only.")]
        [InlineData("PursuitEscalation.PromptForAmbientBackup=false", Keys.None, 1, null)]
        [InlineData("PursuitEscalation.AmbientBackupEnabled=false", Keys.None, 0, null)]
        public void PursuitSupportIsDeclinedByNAcceptedWithoutPromptAndNeverSentWhenAmbientBackupIsOff(string setting, Keys answer, int expectedUnits, string expectedNotice)
        {
            using (AutoBackupWorld.Start(setting))
            {
                LspdfrHost.StartPursuit();
                RageHost.Run(300);
                // The prompt must be printed exactly when a key answer is expected.
                Assert.Equal(answer != Keys.None, PluginSession.Printed(PursuitPrompt));
                if (answer != Keys.None)
                {
                    RageHost.Press(answer);
                    PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~" + expectedNotice, 1000);
                }

                RageHost.Run(600);
                Assert.Equal(expectedUnits, AutoBackupWorld.AllUnits());

                // Only accepted support gives pursuit updates.
                AutoBackupWorld.SetDispatcherField("_nextPursuitUpdateAtUtc", DateTime.UtcNow);
                RageHost.Run(100);
                // The update appears only in the row that sent a unit.
                Assert.Equal(expectedUnits > 0, PluginSession.Printed(PursuitUpdate));
            }
        }

        /// <summary>
        /// Rows: escalation on with max 2 sends 1 unit, then two due waves bring it to 2, so the
        /// first wave counts toward the maximum and only one wave is added. Escalation off with max
        /// 3 still sends the first wave but adds none. Max 0 sends nothing at all.
        /// </summary>
        [Theory]
        [InlineData("true", 2, 1, 2)]
        [InlineData("false", 3, 1, 1)]
        [InlineData("true", 0, 0, 0)]
        public void EscalationWavesCountTheFirstWaveAndStopAtTheMaximum(string escalationEnabled, int maxEscalations, int expectedFirstWave, int expectedAfterTwoDueEscalations)
        {
            using (AutoBackupWorld.Start("PursuitEscalation.PromptForAmbientBackup=false", "PursuitEscalation.Enabled=" + escalationEnabled, "PursuitEscalation.MaxEscalations=" + maxEscalations))
            {
                LspdfrHost.StartPursuit();
                RageHost.Run(600);
                Assert.Equal(expectedFirstWave, AutoBackupWorld.AllUnits());

                for (int escalation = 0; escalation < 2; escalation++)
                {
                    // Forces the wave due on each pass; 400 ms gives it time to spawn before the
                    // next pass.
                    AutoBackupWorld.SetDispatcherField("_nextPursuitEscalationAtUtc", DateTime.UtcNow);
                    RageHost.Run(400);
                }

                Assert.Equal(expectedAfterTwoDueEscalations, AutoBackupWorld.AllUnits());
            }
        }

        /// <summary>
        /// Rows: 30 and 31 are kept; 5 and 10 are both raised to 30; 700 and 200 both end at 600,
        /// so the window is capped at 600 even when max is below min.
        /// </summary>
        [Theory]
        [InlineData(30, 31, 30, 31)]
        [InlineData(5, 10, 30, 30)]
        [InlineData(700, 200, 600, 600)]
        public void NextEscalationIsDrawnBetweenTheClampedMinimumAndMaximumSeconds(int minSeconds, int maxSeconds, int expectedMinSeconds, int expectedMaxSeconds)
        {
            using (AutoBackupWorld.Start("PursuitEscalation.PromptForAmbientBackup=false", "PursuitEscalation.MinSeconds=" + minSeconds, "PursuitEscalation.MaxSeconds=" + maxSeconds))
            {
                // The lower bound is measured before the pursuit starts and the upper bound after
                // the first wave, so the window absorbs the time spent between them.
                DateTime started = DateTime.UtcNow;
                LspdfrHost.StartPursuit();
                Assert.True(RageHost.RunUntil(() => AutoBackupWorld.AllUnits() == 1, 1000));
                DateTime firstWave = DateTime.UtcNow;

                DateTime nextEscalation = AutoBackupWorld.DispatcherField<DateTime>("_nextPursuitEscalationAtUtc");
                Assert.InRange(nextEscalation, started.AddSeconds(expectedMinSeconds), firstWave.AddSeconds(expectedMaxSeconds));
            }
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void PursuitUpdatesComeAfterFifteenSecondsThenEveryMinuteWhenEnabled(string updatesEnabled)
        {
            using (AutoBackupWorld.Start("PursuitEscalation.PromptForAmbientBackup=false", "PursuitEscalation.AutomaticPursuitUpdates=" + updatesEnabled))
            {
                DateTime started = DateTime.UtcNow;
                LspdfrHost.StartPursuit();
                RageHost.Run(200);
                // The first update is set 15 s after the start in both rows, even when updates are
                // disabled.
                Assert.InRange(AutoBackupWorld.DispatcherField<DateTime>("_nextPursuitUpdateAtUtc"), started.AddSeconds(15), DateTime.UtcNow.AddSeconds(15));

                DateTime due = DateTime.UtcNow;
                // Makes the update due at once; only the enabled row prints it.
                AutoBackupWorld.SetDispatcherField("_nextPursuitUpdateAtUtc", due);
                RageHost.Run(100);
                Assert.Equal(updatesEnabled == "true", PluginSession.Printed("[notify] ~b~Callout Response~s~~n~" + PursuitUpdate));
                if (updatesEnabled == "true")
                {
                    // After an update, the next one is set 60 s after the moment it was forced
                    // due.
                    Assert.InRange(AutoBackupWorld.DispatcherField<DateTime>("_nextPursuitUpdateAtUtc"), due.AddSeconds(60), DateTime.UtcNow.AddSeconds(60));
                }
            }
        }
    }
}
