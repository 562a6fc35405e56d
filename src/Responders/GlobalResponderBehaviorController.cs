/*
 * Each Update call scans at most once per 750 ms of game time over all world vehicles and picks
 * responder candidates: emergency-class vehicles within a clamped radius of the player that have a
 * living driver other than the player. Depending on the config, each candidate copies the player's
 * siren state, runs its own mute cycle, or is unmuted. Mute-cycle state lives in a dictionary
 * keyed by pool handle. After each scan, entries for vehicles no longer seen are dropped and those
 * vehicles unmuted. Turning both options off or disposing unmutes every tracked vehicle and
 * empties the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Logging;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Responders
{
    /// <summary>
    /// Gives nearby emergency vehicles more life.
    /// Two independent options are implemented here:
    /// 1. BackupMimicLightsEnabled mirrors the player's siren state on nearby emergency vehicles driven by a living ped.
    /// 2. AISirenCycleEnabled periodically mutes responder siren audio so the backup does not sound like one endless siren.
    /// </summary>
    internal sealed class GlobalResponderBehaviorController : IDisposable
    {
        /// <summary>
        /// Holds entries only for vehicles seen on a scan while cycling was on; the cleanup paths
        /// use these keys to decide which vehicles to unmute.
        /// </summary>
        private readonly Dictionary<PoolHandle, SirenCycleState> _sirenStates = new Dictionary<PoolHandle, SirenCycleState>();
        private readonly Random _random = new Random();
        /// <summary>
        /// Starts at 0, so the first call after construction always scans.
        /// </summary>
        private uint _nextScanGameTime;

        public void Update()
        {
            var config = EntryPoint.Config;
            if (config == null) return;

            // This path runs on every call, not only every 750 ms, but it returns at once when
            // nothing is tracked.
            if (!config.BackupMimicLightsEnabled && !config.AISirenCycleEnabled)
            {
                // Nothing requested. Return any previously muted responder units to normal audio.
                ClearMutedSirens();
                return;
            }

            if (Game.GameTime < _nextScanGameTime) return;
            // With GameTime 10000, the next scan can happen at 10750 or later.
            _nextScanGameTime = Game.GameTime + 750;

            Ped player = Game.LocalPlayer?.Character;
            if (!player) return;

            Vector3 playerPosition = player.Position;
            Vehicle playerVehicle = player.CurrentVehicle;
            bool playerVehicleIsEmergency = IsEmergencyVehicle(playerVehicle);
            // Siren mirroring needs the player in an emergency vehicle; otherwise the SetSiren
            // branch below is skipped and nearby sirens are left alone.
            bool playerSirenOn = playerVehicleIsEmergency && IsSirenOn(playerVehicle);
            // The configured radius is clamped to 75–1000: 50 becomes 75, 2000 becomes 1000, and
            // 300 stays 300.
            float scanRadius = Math.Max(75f, Math.Min(1000f, config.GlobalResponderBehaviorScanRadius));
            var seenHandles = new HashSet<PoolHandle>();

            // The same array is passed to the cleanup, so it needs no second world query.
            var vehicles = World.GetAllVehicles();
            foreach (var vehicle in vehicles)
            {
                if (!IsResponderCandidate(vehicle, playerVehicle, playerPosition, scanRadius)) continue;
                // The handle is recorded before any action, so every candidate keeps its cycle
                // state through the cleanup.
                seenHandles.Add(vehicle.Handle);

                if (config.BackupMimicLightsEnabled && playerVehicleIsEmergency)
                {
                    SetSiren(vehicle, playerSirenOn);
                }

                if (config.AISirenCycleEnabled)
                {
                    UpdateSirenCycle(vehicle);
                }
                else
                {
                    // Unmutes every candidate while cycling is off. Any state left from an earlier
                    // cycling pass is dropped, and its vehicle unmuted, by the cleanup below.
                    SetMutedSirens(vehicle, false);
                }
            }

            // Forgets vehicles that left range, lost their driver or were deleted, unmuting those
            // still in the world.
            CleanupMissingStates(seenHandles, vehicles);
        }

        public void Dispose()
        {
            ClearMutedSirens();
        }

        // Any emergency-class vehicle within range with a living driver other than the player is eligible.
        private bool IsResponderCandidate(Vehicle vehicle, Vehicle playerVehicle, Vector3 playerPosition, float scanRadius)
        {
            if (!vehicle) return false;
            if (playerVehicle && vehicle.Handle == playerVehicle.Handle) return false;
            if (!IsEmergencyVehicle(vehicle)) return false;
            if (vehicle.DistanceTo(playerPosition) > scanRadius) return false;

            var driver = vehicle.Driver;
            if (!driver || !driver.IsAlive) return false;
            // Also rejects a vehicle whose driver is the player's character, even when it is not
            // the vehicle reported as current.
            if (Game.LocalPlayer != null && Game.LocalPlayer.Character && driver.Handle == Game.LocalPlayer.Character.Handle) return false;

            return true;
        }

        private void UpdateSirenCycle(Vehicle vehicle)
        {
            // The state entry is kept when the siren is off. If the siren comes back while the
            // vehicle is still a candidate, the earlier schedule carries on.
            if (!vehicle || !IsSirenOn(vehicle))
            {
                SetMutedSirens(vehicle, false);
                return;
            }

            // A new entry starts audible, and its first mute comes 3.5–7 s later.
            if (!_sirenStates.TryGetValue(vehicle.Handle, out var state) || state == null)
            {
                state = new SirenCycleState
                {
                    Muted = false,
                    NextToggleGameTime = Game.GameTime + (uint)_random.Next(3500, 7000)
                };
                _sirenStates[vehicle.Handle] = state;
            }

            if (Game.GameTime >= state.NextToggleGameTime)
            {
                state.Muted = !state.Muted;
                // Random.Next excludes its upper bound, so a muted phase lasts 1200–2599 ms and an
                // audible phase 3500–6999 ms. Toggles are only checked on scans, though. Muting at
                // 20000 with a draw of 1500 gives an unmute at the first scan at or after 21500.
                state.NextToggleGameTime = Game.GameTime + (uint)(state.Muted ? _random.Next(1200, 2600) : _random.Next(3500, 7000));
            }

            // The mute flag is applied again on every scan, not only when it toggles.
            SetMutedSirens(vehicle, state.Muted);
        }

        private void CleanupMissingStates(HashSet<PoolHandle> seenHandles, Vehicle[] vehicles)
        {
            if (_sirenStates.Count == 0) return;
            // A null set treats every tracked handle as missing.
            var missingHandles = _sirenStates.Keys.Where(handle => seenHandles == null || !seenHandles.Contains(handle)).ToList();
            // Only vehicles still in the snapshot get unmuted; handles of deleted vehicles are
            // just dropped.
            foreach (var vehicle in vehicles.Where(vehicle => vehicle && missingHandles.Contains(vehicle.Handle))) SetMutedSirens(vehicle, false);
            foreach (var handle in missingHandles) _sirenStates.Remove(handle);
        }

        private void ClearMutedSirens()
        {
            if (_sirenStates.Count == 0) return;
            try
            {
                foreach (var vehicle in World.GetAllVehicles())
                {
                    if (vehicle && _sirenStates.ContainsKey(vehicle.Handle))
                    {
                        SetMutedSirens(vehicle, false);
                    }
                }
            }
            catch (Exception ex)
            {
                PrLog.Error("Global responder siren cleanup failed: " + ex);
            }
            finally
            {
                // The dictionary is emptied even if enumeration threw, so stale handles never
                // remain.
                _sirenStates.Clear();
            }
        }

        private static bool IsEmergencyVehicle(Vehicle vehicle)
        {
            if (!vehicle) return false;
            try
            {
                // Any native failure counts as not emergency, which excludes that vehicle from
                // every responder action.
                return NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle) == 18;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSirenOn(Vehicle vehicle)
        {
            if (!vehicle) return false;
            try
            {
                return NativeFunction.Natives.IS_VEHICLE_SIREN_ON<bool>(vehicle);
            }
            catch
            {
                return false;
            }
        }

        private static void SetSiren(Vehicle vehicle, bool enabled)
        {
            if (!vehicle) return;
            try
            {
                // This forces the siren on or off on every scan, overriding whatever the AI driver
                // had set.
                NativeFunction.Natives.SET_VEHICLE_SIREN(vehicle, enabled);
            }
            catch
            {
                // Best-effort only.
            }
        }

        private static void SetMutedSirens(Vehicle vehicle, bool muted)
        {
            if (!vehicle) return;
            try
            {
                NativeFunction.Natives.SET_VEHICLE_HAS_MUTED_SIRENS(vehicle, muted);
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// A mutable reference type, so changes made in UpdateSirenCycle persist in the dictionary
        /// without being stored again.
        /// </summary>
        private sealed class SirenCycleState
        {
            public bool Muted;
            public uint NextToggleGameTime;
        }
    }
}
