using System;
using System.IO;
using System.Linq;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    public class ResponderBehaviorTests
    {
        /// <summary>
        /// Job 14 and issue 4: with mimic lights on, a driven police car within the scan radius
        /// (50 is raised to the 75 m floor) follows the player's siren on and off; cars out of
        /// range, without a driver, with a dead driver or of a non-emergency class are left alone,
        /// and once the player is on foot the units keep their own sirens.
        /// </summary>
        [Fact]
        public void MimicLightsMakeNearbyDrivenEmergencyVehiclesFollowThePlayersSiren()
        {
            using (new PluginSession("[ResponderBehavior]\nMimicLights=true\nAISirenCycle=false\nScanRadius=50\n"))
            {
                Vehicle playerCar = RageHost.SpawnVehicle("police", new Vector3(0f, 0f, 0f));
                RageHost.SetSeat(PluginSession.Player, playerCar, -1);
                Vehicle nearby = SpawnDriven("police", 60f);
                Vehicle outOfRange = SpawnDriven("police", 90f);
                Vehicle deadDriver = SpawnDriven("sheriff", 20f);
                RageHost.SetAlive(deadDriver.Driver, false);
                Vehicle noDriver = RageHost.SpawnVehicle("police", new Vector3(25f, 0f, 0f));
                Vehicle civilian = SpawnDriven("sultan", 30f);

                RageHost.SetSiren(playerCar, true);
                Assert.True(RageHost.RunUntil(() => SirenOn(nearby), 2000), "the nearby unit did not follow the player's siren");
                Assert.False(SirenOn(outOfRange) || SirenOn(deadDriver) || SirenOn(noDriver) || SirenOn(civilian));

                RageHost.SetSiren(playerCar, false);
                Assert.True(RageHost.RunUntil(() => !SirenOn(nearby), 2000), "the nearby unit kept its siren after the player's went off");

                RageHost.SetSeat(PluginSession.Player, null, 0);
                RageHost.SetSiren(nearby, true);
                RageHost.Run(1000);
                Assert.True(SirenOn(nearby), "a unit's own siren was switched off while the player is on foot");
            }
        }

        /// <summary>
        /// Job 14: with the siren cycle on, nearby units' sirens are muted and unmuted in turn
        /// (the first mute comes 3.5 to 7 s after a unit is first seen, fixed in the plugin, so ten
        /// cars keep the wait short); turning both options off in Config.ini unmutes them.
        /// </summary>
        [Fact]
        public void SirenCycleMutesAndUnmutesNearbySirensInTurnAndTurningBothOffUnmutesThem()
        {
            using (new PluginSession("[ResponderBehavior]\nMimicLights=false\nAISirenCycle=true\n"))
            {
                Vehicle[] units = Enumerable.Range(1, 10).Select(index => SpawnDriven("police", index * 10f)).ToArray();
                foreach (Vehicle unit in units)
                {
                    RageHost.SetSiren(unit, true);
                }

                Vehicle firstMuted = null;
                Assert.True(RageHost.RunUntil(() => (firstMuted = units.FirstOrDefault(Muted)) != null, 10000), "no siren was muted");
                Assert.True(RageHost.RunUntil(() => !Muted(firstMuted), 3500), "a muted siren was not unmuted by the cycle");
                Assert.True(RageHost.RunUntil(() => units.Any(Muted), 8000), "no siren was muted again");

                File.WriteAllText(Path.Combine(PluginSession.DataFolder, "Config.ini"), "[ResponderBehavior]\nMimicLights=false\nAISirenCycle=false\n");
                PluginSession.WaitFor("Callout Response config live reloaded from disk.", 3000);
                Assert.True(RageHost.RunUntil(() => !units.Any(Muted), 500), "sirens stayed muted after both options were turned off");
                Assert.True(units.All(SirenOn));
            }
        }

        private static Vehicle SpawnDriven(string model, float x)
        {
            Vehicle vehicle = RageHost.SpawnVehicle(model, new Vector3(x, 0f, 0f));
            RageHost.SetSeat(RageHost.SpawnPed("s_m_y_cop_01", vehicle.Position), vehicle, -1);
            return vehicle;
        }

        private static bool SirenOn(Vehicle vehicle)
        {
            return PluginSession.WorldLine(vehicle).Contains(" siren on");
        }

        private static bool Muted(Vehicle vehicle)
        {
            return PluginSession.WorldLine(vehicle).Contains("(muted)");
        }
    }
}
