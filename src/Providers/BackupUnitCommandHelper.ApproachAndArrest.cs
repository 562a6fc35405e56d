/*
 * Walks a backup officer to a vehicle or a fixed point and runs repeated arrest attempts on a
 * suspect, blocking the calling game fiber with sleeps throughout. Both approach loops check
 * distance every 200 ms. They re-issue the walk task every second, or after 2.2 s without real
 * progress. At the timeout they accept a looser distance. Each Issue helper clears the officer's
 * tasks before giving a new go-to task, so a re-issue replaces the running task rather than adding
 * to it.
 */
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        /// <summary>
        /// Returns true as soon as the officer is within stopDistance, and false if either entity
        /// becomes invalid; with timeoutMs 5000 the loop sleeps at most 25 times.
        /// </summary>
        private static bool ApproachVehicleTarget(Ped officer, Vehicle vehicle, float stopDistance, int timeoutMs)
        {
            if (!officer || !vehicle)
            {
                return false;
            }

            // Starting at MaxValue makes the first poll always count as progress, which resets the
            // stall timer.
            float bestDistance = float.MaxValue;
            int elapsedMs = 0;
            int walkReissueElapsedMs = 0;
            int stalledElapsedMs = 0;

            IssueWalkToVehicle(officer, vehicle, stopDistance);

            while (officer && vehicle && elapsedMs < timeoutMs)
            {
                float currentDistance = officer.DistanceTo(vehicle);
                if (currentDistance <= stopDistance)
                {
                    return true;
                }

                GameFiber.Sleep(200);
                elapsedMs += 200;
                walkReissueElapsedMs += 200;
                stalledElapsedMs += 200;

                if (!officer || !vehicle)
                {
                    return false;
                }

                float updatedDistance = officer.DistanceTo(vehicle);
                // A gain smaller than 0.15 units is treated as no progress, so small jitter cannot
                // keep postponing the stall re-issue.
                if (updatedDistance < bestDistance - 0.15f)
                {
                    bestDistance = updatedDistance;
                    stalledElapsedMs = 0;
                }

                // With no progress, the periodic re-issue fires at 1000 and 2000 ms, and the stall
                // one fires at the 11th tick (2200 ms), between the periodic ones; only the stall
                // case resets the stall counter.
                if (walkReissueElapsedMs >= 1000 || stalledElapsedMs >= 2200)
                {
                    IssueWalkToVehicle(officer, vehicle, stopDistance);
                    walkReissueElapsedMs = 0;
                    if (stalledElapsedMs >= 2200)
                    {
                        stalledElapsedMs = 0;
                    }
                }
            }

            // After the timeout, 0.85 units of slack are allowed; with stopDistance 2 the officer
            // passes within 2.85.
            return officer && vehicle && officer.DistanceTo(vehicle) <= stopDistance + 0.85f;
        }

        /// <summary>
        /// Same polling, re-issue and stall logic as the vehicle approach, but against a fixed
        /// point measured with DistanceBetween; the walk task gets no stop distance, so this loop
        /// alone decides arrival.
        /// </summary>
        private static bool ApproachWorldPosition(Ped officer, Vector3 targetPosition, float stopDistance, int timeoutMs)
        {
            if (!officer)
            {
                return false;
            }

            float bestDistance = float.MaxValue;
            int elapsedMs = 0;
            int walkReissueElapsedMs = 0;
            int stalledElapsedMs = 0;

            IssueWalkToPosition(officer, targetPosition);

            while (officer && elapsedMs < timeoutMs)
            {
                float currentDistance = DistanceBetween(officer.Position, targetPosition);
                if (currentDistance <= stopDistance)
                {
                    return true;
                }

                GameFiber.Sleep(200);
                elapsedMs += 200;
                walkReissueElapsedMs += 200;
                stalledElapsedMs += 200;

                if (!officer)
                {
                    return false;
                }

                float updatedDistance = DistanceBetween(officer.Position, targetPosition);
                if (updatedDistance < bestDistance - 0.15f)
                {
                    bestDistance = updatedDistance;
                    stalledElapsedMs = 0;
                }

                if (walkReissueElapsedMs >= 1000 || stalledElapsedMs >= 2200)
                {
                    IssueWalkToPosition(officer, targetPosition);
                    walkReissueElapsedMs = 0;
                    if (stalledElapsedMs >= 2200)
                    {
                        stalledElapsedMs = 0;
                    }
                }
            }

            return officer && DistanceBetween(officer.Position, targetPosition) <= stopDistance + 0.85f;
        }

        private static void IssueWalkToPed(Ped officer, Ped target, float stopDistance)
        {
            if (!officer || !target)
            {
                return;
            }

            try
            {
                PrepareOfficer(officer);
                NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                // Any exception from the natives is swallowed, so a failed issue leaves the
                // officer as it was and the caller's loop simply tries again later.
                NativeFunction.Natives.TASK_GO_TO_ENTITY(officer, target, -1, stopDistance, 2.0f, 1073741824, 0);
            }
            catch
            {
            }
        }

        private static void IssueWalkToVehicle(Ped officer, Vehicle vehicle, float stopDistance)
        {
            if (!officer || !vehicle)
            {
                return;
            }

            try
            {
                PrepareOfficer(officer);
                NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                NativeFunction.Natives.TASK_GO_TO_ENTITY(officer, vehicle, -1, stopDistance, 2.0f, 1073741824, 0);
            }
            catch
            {
            }
        }

        private static void IssueWalkToPosition(Ped officer, Vector3 targetPosition)
        {
            if (!officer)
            {
                return;
            }

            try
            {
                PrepareOfficer(officer);
                NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                // The walk speed here is 1.2, below the 2.0 used by the entity go-to tasks.
                NativeFunction.Natives.TASK_GO_STRAIGHT_TO_COORD(officer, targetPosition.X, targetPosition.Y, targetPosition.Z, 1.2f, -1, 0.0f, 0.0f);
            }
            catch
            {
            }
        }

        private static void StabilizePedTargetForArrest(Ped officer, Ped target, int elapsedMs)
        {
            // Acts only when elapsedMs is an exact multiple of 600, such as 600, 1200 or 1800;
            // other values return at once.
            if (!target || elapsedMs % 600 != 0)
            {
                return;
            }

            PrepareTargetPedForOfficerAction(target, officer, true);
        }

        private static void StabilizePedTargetForSearch(Ped officer, Ped target, int elapsedMs)
        {
            if (!target || elapsedMs % 700 != 0)
            {
                return;
            }

            // Checks on multiples of 700; the third argument follows the cuff state, so it is true
            // only while the suspect is uncuffed, whereas the arrest variant always passes true.
            PrepareTargetPedForOfficerAction(target, officer, !IsPedCuffed(target));
        }

        /// <summary>
        /// Makes up to six arrest attempts and stops early once the suspect is cuffed or either ped
        /// is gone; it reports no result, so callers must check IsPedCuffed themselves.
        /// </summary>
        private static void ExecuteArrestScene(Ped officer, Ped suspect)
        {
            if (!officer || !suspect)
            {
                return;
            }

            int attempt = 0;
            while (officer && suspect && !IsPedCuffed(suspect) && attempt < 6)
            {
                PrepareTargetPedForOfficerAction(suspect, officer, true);

                try
                {
                    NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                    NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(officer, suspect, 1200);
                    NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(suspect, officer, 1200);
                }
                catch
                {
                }

                // Gives the two face-each-other tasks 250 ms to run before the arrest task is
                // issued.
                GameFiber.Sleep(250);

                try
                {
                    NativeFunction.Natives.TASK_ARREST_PED(officer, suspect);
                }
                catch
                {
                }

                int waitedMs = 0;
                // Waits up to 1400 ms in 200 ms steps and re-prepares the suspect at 600 and 1200
                // ms.
                while (officer && suspect && !IsPedCuffed(suspect) && waitedMs < 1400)
                {
                    GameFiber.Sleep(200);
                    waitedMs += 200;
                    if (waitedMs == 600 || waitedMs == 1200)
                    {
                        PrepareTargetPedForOfficerAction(suspect, officer, true);
                    }
                }

                // Re-approaches only beyond 2.8 units and closes to 1.8, so a suspect just outside
                // arrest range gets a clear margin before the next attempt.
                if (officer && suspect && !IsPedCuffed(suspect) && officer.DistanceTo(suspect) > 2.8f)
                {
                    ApproachPedTarget(officer, suspect, 1.8f, 3000, StabilizePedTargetForArrest);
                }

                attempt++;
            }
        }
    }
}
