/*
 * Runs backup officers through scene actions. Each action starts a named game fiber that gets the
 * officer out of any vehicle, walks them to a ped or vehicle target, turns them to face it and
 * then calls a caller-supplied arrival callback. Native calls are wrapped in try/catch, so a
 * throwing native skips that step instead of ending the fiber. Other helpers freeze a target ped,
 * pick a lead officer, or test existence and cuff state, falling back to null or false on bad
 * input. The waiting loops call GameFiber.Sleep, so they run inside the fibers that the Start
 * methods create.
 */
using Rage;
using Rage.Native;
using System;
using System.Linq;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        /// <summary>
        /// A zero handle returns false without calling the native, and an exception from the native
        /// also counts as not existing.
        /// </summary>
        private static bool DoesEntityExist(int handle)
        {
            try
            {
                return handle != 0 && NativeFunction.Natives.DOES_ENTITY_EXIST<bool>(handle);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the vehicle's driver, but only when that driver is also listed among the
        /// snapshot's officers. Otherwise it returns the first officer that passes the validity
        /// check, or null if none does.
        /// </summary>
        private static Ped GetLeadOfficer(ManagedBackupUnitSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Officers == null)
            {
                return null;
            }

            if (snapshot.Vehicle && snapshot.Vehicle.Driver && snapshot.Officers.Any(ped => ped && ped == snapshot.Vehicle.Driver))
            {
                return snapshot.Vehicle.Driver;
            }

            return snapshot.Officers.FirstOrDefault(ped => ped);
        }

        /// <summary>
        /// Each native is tried on its own, so one that throws does not stop the later ones.
        /// Blocking events keeps the ped on the task it is given here instead of reacting to its
        /// surroundings.
        /// </summary>
        private static void PrepareTargetPedForOfficerAction(Ped targetPed, Ped officer, bool preferHandsUp)
        {
            if (!targetPed)
            {
                return;
            }

            try
            {
                NativeFunction.Natives.CLEAR_PED_TASKS(targetPed);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(targetPed, true);
            }
            catch
            {
            }

            try
            {
                targetPed.BlockPermanentEvents = true;
            }
            catch
            {
            }

            if (preferHandsUp)
            {
                try
                {
                    // Raises the ped's hands for 8000 ms toward the officer. Returning here skips
                    // the stand-still fallback, which runs only when hands-up is not wanted or
                    // this native throws.
                    NativeFunction.Natives.TASK_HANDS_UP(targetPed, 8000, officer, -1, true);
                    return;
                }
                catch
                {
                }
            }

            try
            {
                NativeFunction.Natives.TASK_STAND_STILL(targetPed, 8000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// An invalid ped and a throwing native both report not cuffed.
        /// </summary>
        private static bool IsPedCuffed(Ped ped)
        {
            if (!ped)
            {
                return false;
            }

            try
            {
                return NativeFunction.Natives.IS_PED_CUFFED<bool>(ped);
            }
            catch
            {
                return false;
            }
        }

        private static void StartPedSceneAction(Ped officer, Ped target, float stopDistance, string fiberName, Action<Ped, Ped, int> onApproachPulse, Action<Ped, Ped> onArrival)
        {
            GameFiber.StartNew(delegate
            {
                    if (!EnsureOfficerReadyForSceneAction(officer))
                    {
                        return;
                    }

                    if (!target)
                    {
                        return;
                    }

                    // The approach times out after 9000 ms. A failure ends the fiber without
                    // calling onArrival.
                    if (!ApproachPedTarget(officer, target, stopDistance, 9000, onApproachPulse))
                    {
                        return;
                    }

                    // Checked again because either entity can disappear during the approach.
                    if (!officer || !target)
                    {
                        return;
                    }

                    try
                    {
                        NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                        NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(officer, target, 1200);
                    }
                    catch
                    {
                    }

                    // The short pause lets the 1200 ms turn begin before the callback runs.
                    GameFiber.Sleep(300);
                    onArrival?.Invoke(officer, target);
            }, fiberName);
        }

        private static void StartVehicleSceneAction(Ped officer, Vehicle vehicle, string fiberName, Action<Ped, Vehicle> onArrival)
        {
            GameFiber.StartNew(delegate
            {
                    if (!EnsureOfficerReadyForSceneAction(officer))
                    {
                        return;
                    }

                    if (!vehicle)
                    {
                        return;
                    }

                    // Vehicles use a fixed stop distance of 3.0 instead of a caller-supplied one.
                    if (!ApproachVehicleTarget(officer, vehicle, 3.0f, 9000))
                    {
                        return;
                    }

                    if (!officer || !vehicle)
                    {
                        return;
                    }

                    try
                    {
                        NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                        NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(officer, vehicle, 1200);
                    }
                    catch
                    {
                    }

                    GameFiber.Sleep(300);
                    onArrival?.Invoke(officer, vehicle);
            }, fiberName);
        }

        /// <summary>
        /// Returns true even if the officer is still seated after the exit wait, because the loop
        /// only waits and does not fail.
        /// </summary>
        private static bool EnsureOfficerReadyForSceneAction(Ped officer)
        {
            if (!officer)
            {
                return false;
            }

            try
            {
                PrepareOfficer(officer);

                if (officer.CurrentVehicle)
                {
                    Vehicle currentVehicle = officer.CurrentVehicle;
                    NativeFunction.Natives.CLEAR_PED_TASKS_IMMEDIATELY(officer);
                    NativeFunction.Natives.TASK_LEAVE_VEHICLE(officer, currentVehicle, 0);

                    int waited = 0;
                    // Polls every 100 ms for up to 4500 ms, ending early once the officer is out
                    // or no longer valid.
                    while (officer && officer.CurrentVehicle && waited < 4500)
                    {
                        GameFiber.Sleep(100);
                        waited += 100;
                    }
                }

                if (!officer)
                {
                    return false;
                }

                // Clears the exit task so the approach starts from an idle ped.
                NativeFunction.Natives.CLEAR_PED_TASKS_IMMEDIATELY(officer);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds as soon as the officer is within stopDistance. Between checks it re-issues the
        /// walk every second, or sooner if progress stalls, and calls onApproachPulse with the
        /// elapsed time after each 200 ms tick.
        /// </summary>
        private static bool ApproachPedTarget(Ped officer, Ped target, float stopDistance, int timeoutMs, Action<Ped, Ped, int> onApproachPulse)
        {
            if (!officer || !target)
            {
                return false;
            }

            float bestDistance = float.MaxValue;
            int elapsedMs = 0;
            int reissueElapsedMs = 0;
            int stalledElapsedMs = 0;
            IssueWalkToPed(officer, target, stopDistance);

            while (officer && target && elapsedMs < timeoutMs)
            {
                float distanceToTarget = officer.DistanceTo(target);
                if (distanceToTarget <= stopDistance)
                {
                    return true;
                }

                GameFiber.Sleep(200);
                elapsedMs += 200;
                reissueElapsedMs += 200;
                stalledElapsedMs += 200;

                if (!officer || !target)
                {
                    return false;
                }

                onApproachPulse?.Invoke(officer, target, elapsedMs);

                float currentDistance = officer.DistanceTo(target);
                // Only a gain of more than 0.15 counts as progress. For example, with a best of
                // 5.0, a reading of 4.9 leaves the stall timer running, while 4.8 resets it.
                if (currentDistance < bestDistance - 0.15f)
                {
                    bestDistance = currentDistance;
                    stalledElapsedMs = 0;
                }

                // The one-second reissue timer resets every time a walk is issued. The stall timer
                // resets only after it reaches 2200 ms, so a stalled officer gets an extra walk
                // order between the regular ones.
                if (reissueElapsedMs >= 1000 || stalledElapsedMs >= 2200)
                {
                    IssueWalkToPed(officer, target, stopDistance);
                    reissueElapsedMs = 0;
                    if (stalledElapsedMs >= 2200)
                    {
                        stalledElapsedMs = 0;
                    }
                }
            }

            // After the timeout, a margin of 0.85 is allowed. For example, a stopDistance of 1.5
            // still accepts a final distance of 2.35.
            return officer && target && officer.DistanceTo(target) <= stopDistance + 0.85f;
        }
    }
}
