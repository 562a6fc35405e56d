/*
 * Runs scripted on-foot scenes for backup officers and picks the peds those scenes act on. The
 * suspect search has the officer and suspect turn to face each other, then the officer kneels for
 * a fixed time; after the first pass the officer closes in and the sequence runs once more. The
 * vehicle search walks the officer to four points around the vehicle and ends with a guard-stand
 * scenario. Both scenes block with GameFiber.Sleep, and BeginGroundAction starts a separate fiber
 * for this kind of work. Every native call is wrapped in an empty catch, so a failing native skips
 * only that step and does not end the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        private static void ExecuteSuspectSearchScene(Ped officer, Ped suspect)
        {
            if (!officer || !suspect)
            {
                return;
            }

            // This is computed once, before the loop starts, so a suspect cuffed partway through
            // the scene is still treated as hands-free.
            var handsFreeForSearch = !IsPedCuffed(suspect);
            // The loop runs at most twice and stops early if either ped becomes invalid. Only the
            // first pass moves the officer closer, which the second kneel then uses.
            for (var approachAttempt = 0; approachAttempt < 2 && officer && suspect; approachAttempt++)
            {
                PrepareTargetPedForOfficerAction(suspect, officer, handsFreeForSearch);
                try
                {
                    // Clears the officer's current task, then turns both peds toward each other
                    // for up to 1200 ms.
                    NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                    NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(officer, suspect, 1200);
                    NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(suspect, officer, 1200);
                }
                catch
                {
                }

                // The 250 ms pause lets the turn run before the kneel scenario is assigned.
                GameFiber.Sleep(250);

                try
                {
                    NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(officer, "CODE_HUMAN_MEDIC_KNEEL", 3500, true);
                }
                catch
                {
                }

                // The wait runs in 300 ms steps while elapsed is below 2200. That gives 8 sleeps,
                // or 2400 ms, because 2100 still passes the check. This is shorter than the 3500
                // ms scenario, so the CLEAR_PED_TASKS below cuts the kneel short.
                var elapsed = 0;
                while (officer && suspect && elapsed < 2200)
                {
                    GameFiber.Sleep(300);
                    elapsed += 300;
                    if (handsFreeForSearch)
                    {
                        PrepareTargetPedForOfficerAction(suspect, officer, true);
                    }
                }

                // If either ped is gone, the method returns without the final stand-still.
                if (!officer || !suspect)
                {
                    return;
                }

                try
                {
                    NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                }
                catch
                {
                }

                // Moves the officer to within 1.4 of the suspect, with a 2500 limit, before the
                // second pass. StabilizePedTargetForSearch is passed as the callback.
                if (approachAttempt == 0)
                {
                    ApproachPedTarget(officer, suspect, 1.4f, 2500, StabilizePedTargetForSearch);
                }
            }

            // Only the officer is checked here, so the stand-still still runs if the suspect has
            // disappeared.
            if (!officer)
            {
                return;
            }

            try
            {
                NativeFunction.Natives.TASK_STAND_STILL(officer, 750);
            }
            catch
            {
            }
        }

        private static void ExecuteVehicleSearchScene(Ped officer, Vehicle vehicle)
        {
            if (!officer || !vehicle)
            {
                return;
            }

            var searchPoints = GetVehicleSearchPoints(vehicle);
            foreach (var point in searchPoints)
            {
                // ApproachWorldPosition blocks, so both entities are checked before and after each
                // approach.
                if (!officer || !vehicle)
                {
                    return;
                }

                ApproachWorldPosition(officer, point, 1.35f, 4500);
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
                // The officer pauses 850 ms at each point while facing the vehicle.
                GameFiber.Sleep(850);
            }

            if (!officer)
            {
                return;
            }

            try
            {
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(officer, "WORLD_HUMAN_GUARD_STAND", 2500, true);
            }
            catch
            {
            }

            // The 1800 ms wait is shorter than the 2500 ms scenario, so the scenario is cleared
            // before it ends on its own.
            GameFiber.Sleep(1800);

            if (officer)
            {
                try
                {
                    NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                    NativeFunction.Natives.TASK_STAND_STILL(officer, 500);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The offsets are in the vehicle's local frame, with x to the right and y forward. In
        /// order they are front-left, rear-left, rear-right and front-right, so the officer walks
        /// one loop around the vehicle.
        /// </summary>
        private static List<Vector3> GetVehicleSearchPoints(Vehicle vehicle)
        {
            return new List<Vector3>
            {
                GetWorldOffset(vehicle, -1.2f, 2.3f, 0f),
                GetWorldOffset(vehicle, -1.25f, -2.3f, 0f),
                GetWorldOffset(vehicle, 1.25f, -2.3f, 0f),
                GetWorldOffset(vehicle, 1.2f, 2.3f, 0f)
            };
        }

        /// <summary>
        /// If the native throws, this returns the entity's own position, or Vector3.Zero when the
        /// entity is invalid.
        /// </summary>
        private static Vector3 GetWorldOffset(Entity entity, float x, float y, float z)
        {
            try
            {
                return NativeFunction.Natives.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS<Vector3>(entity, x, y, z);
            }
            catch
            {
                return entity ? entity.Position : Vector3.Zero;
            }
        }

        private static float DistanceBetween(Vector3 left, Vector3 right)
        {
            var deltaX = left.X - right.X;
            var deltaY = left.Y - right.Y;
            var deltaZ = left.Z - right.Z;
            return (float)Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY) + (deltaZ * deltaZ));
        }

        /// <summary>
        /// Returns at once and runs the action on a new named fiber. The action is skipped when
        /// EnsureOfficerReadyForSceneAction returns false, and exceptions thrown by the callback
        /// are swallowed.
        /// </summary>
        private static void BeginGroundAction(Ped officer, Action<Ped> onFootAction)
        {
            GameFiber.StartNew(delegate
            {
                if (!EnsureOfficerReadyForSceneAction(officer))
                {
                    return;
                }

                try
                {
                    onFootAction?.Invoke(officer);
                }
                catch
                {
                }
            }, "CalloutResponse.ManagedUnitGroundAction");
        }

        /// <summary>
        /// Clears the busy flag and the ambient-combat override through the LSPDFR API, and stops
        /// blocking permanent events. Failures are ignored.
        /// </summary>
        private static void PrepareOfficer(Ped officer)
        {
            if (!officer)
            {
                return;
            }

            try
            {
                Functions.SetCopAsBusy(officer, false);
                Functions.SetCopIgnoreAmbientCombatControl(officer, false);
                officer.BlockPermanentEvents = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invalid peds are filtered out by their implicit bool. A failing Dismiss is caught per
        /// ped, so the remaining officers are still dismissed.
        /// </summary>
        private static void DismissOfficers(IEnumerable<Ped> officers)
        {
            foreach (var ped in officers.Where(p => p))
            {
                try
                {
                    ped.Dismiss();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Considers living non-cop peds other than the player that are within 35 with a facing
        /// score of at least 0.7. The score is facing × 100 minus distance, so facing 0.9 at 20
        /// gives 70 and beats facing 1.0 at 35, which gives 65. When requireFreeSuspect is set,
        /// cuffed peds are skipped. Returns null if no ped qualifies.
        /// </summary>
        private static Ped FindPlayerFacingTargetPed(bool requireFreeSuspect)
        {
            var player = Game.LocalPlayer?.Character;
            if (!player)
            {
                return null;
            }

            var playerForward = GetEntityForwardVector(player);
            Ped best = null;
            // Starting at float.MinValue means the first ped that passes the filters is always
            // taken.
            var bestScore = float.MinValue;
            foreach (var candidate in World.GetAllPeds())
            {
                if (!candidate || candidate == player || !candidate.IsAlive || Functions.IsPedACop(candidate))
                {
                    continue;
                }

                var cuffed = IsPedCuffed(candidate);
                if (requireFreeSuspect && cuffed)
                {
                    continue;
                }

                var distance = candidate.DistanceTo(player);
                if (distance > 35f)
                {
                    continue;
                }

                var facingScore = CalculateFacingScore(player.Position, playerForward, candidate.Position);
                if (facingScore < 0.7f)
                {
                    continue;
                }

                var score = (facingScore * 100f) - distance;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the closest cuffed, living non-cop ped that is strictly under 45 from the
        /// player, with no facing check. Ties keep the first ped found.
        /// </summary>
        private static Ped FindNearestArrestee()
        {
            var player = Game.LocalPlayer?.Character;
            if (!player)
            {
                return null;
            }

            Ped best = null;
            var bestDistance = 45f;
            foreach (var candidate in World.GetAllPeds())
            {
                if (!candidate || candidate == player || !candidate.IsAlive || Functions.IsPedACop(candidate))
                {
                    continue;
                }

                if (!IsPedCuffed(candidate))
                {
                    continue;
                }

                var distance = candidate.DistanceTo(player);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Uses the same filters and scoring as FindPlayerFacingTargetPed, except that only cuffed
        /// peds qualify.
        /// </summary>
        private static Ped FindPlayerFacingArrestee()
        {
            var player = Game.LocalPlayer?.Character;
            if (!player)
            {
                return null;
            }

            var playerForward = GetEntityForwardVector(player);
            Ped best = null;
            var bestScore = float.MinValue;
            foreach (var candidate in World.GetAllPeds())
            {
                if (!candidate || candidate == player || !candidate.IsAlive || Functions.IsPedACop(candidate))
                {
                    continue;
                }

                if (!IsPedCuffed(candidate))
                {
                    continue;
                }

                var distance = candidate.DistanceTo(player);
                if (distance > 35f)
                {
                    continue;
                }

                var facingScore = CalculateFacingScore(player.Position, playerForward, candidate.Position);
                if (facingScore < 0.7f)
                {
                    continue;
                }

                var score = (facingScore * 100f) - distance;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }
    }
}
