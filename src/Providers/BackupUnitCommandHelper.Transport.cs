/*
 * Orders a backup unit's lead officer to walk to an arrested suspect, escort them to the unit's
 * own vehicle and put them in it, with the unit's other officers boarding as well. It first checks
 * that the unit has a vehicle, that an arrestee can be found and that there is a lead officer, and
 * reports any failure through statusMessage. The walking and boarding happen in the callback given
 * to BeginGroundAction.
 */
using System.Linq;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        private static bool TryTransportArrestee(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            if (!snapshot.Vehicle)
            {
                statusMessage = "That unit needs a tracked vehicle to transport an arrestee.";
                return false;
            }

            // The suspect the player is facing is preferred, and the nearest arrestee is the
            // fallback.
            Ped arrestee = FindPlayerFacingArrestee() ?? FindNearestArrestee();
            if (!arrestee)
            {
                statusMessage = "No arrested suspect was found in front of you.";
                return false;
            }

            Ped leadOfficer = GetLeadOfficer(snapshot);
            if (!leadOfficer)
            {
                statusMessage = "No officer is available for transport.";
                return false;
            }

            // Early returns inside this callback don't change the result, because the success
            // message below is set once the three checks have passed.
            BeginGroundAction(leadOfficer, delegate(Ped preparedOfficer)
            {
                if (!preparedOfficer || !arrestee || !snapshot.Vehicle) return;

                PrepareTargetPedForOfficerAction(arrestee, preparedOfficer, false);

                NativeFunction.Natives.TASK_GO_TO_ENTITY(preparedOfficer, arrestee, -1, 2.0f, 2.0f, 1073741824, 0);
                // This polls every 200 ms until the officer is within 3 units or 7000 ms have
                // passed (35 polls), so the escort goes on even if the arrestee is never reached.
                int waited = 0;
                while (preparedOfficer && arrestee && preparedOfficer.DistanceTo(arrestee) > 3.0f && waited < 7000)
                {
                    GameFiber.Sleep(200);
                    waited += 200;
                }
                // Any of these entities may stop existing while the loop sleeps, so all three are
                // checked again.
                if (!preparedOfficer || !arrestee || !snapshot.Vehicle) return;

                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(preparedOfficer, arrestee, 1500);
                NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(arrestee, preparedOfficer, 1500);
                PrepareTargetPedForOfficerAction(arrestee, preparedOfficer, false);

                NativeFunction.Natives.TASK_GO_TO_ENTITY(preparedOfficer, snapshot.Vehicle, -1, 3.0f, 2.0f, 1073741824, 0);
                waited = 0;
                // This is the same kind of wait: within 6 units of the vehicle, or 9000 ms.
                while (preparedOfficer && snapshot.Vehicle && preparedOfficer.DistanceTo(snapshot.Vehicle) > 6.0f && waited < 9000)
                {
                    GameFiber.Sleep(200);
                    waited += 200;
                }
                if (!preparedOfficer || !arrestee || !snapshot.Vehicle) return;

                // The arrestee's current tasks are cleared before the enter-vehicle order, and any
                // exception is swallowed so boarding still goes ahead.
                try { NativeFunction.Natives.CLEAR_PED_TASKS_IMMEDIATELY(arrestee); }
                catch { }

                // Seat -1 is the driver's seat and -2 is any free seat, so the officer drives and
                // the arrestee rides elsewhere.
                NativeFunction.Natives.TASK_ENTER_VEHICLE(arrestee, snapshot.Vehicle, 10000, -2, 1.0f, 1, 0);
                NativeFunction.Natives.TASK_ENTER_VEHICLE(preparedOfficer, snapshot.Vehicle, 10000, -1, 2.0f, 1, 0);

                // Each other live officer who is not already in the vehicle takes any free seat.
                foreach (Ped officer in snapshot.Officers.Where(ped => ped && ped != preparedOfficer))
                {
                    if (officer.CurrentVehicle == snapshot.Vehicle) continue;
                    PrepareOfficer(officer);
                    NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                    NativeFunction.Natives.TASK_ENTER_VEHICLE(officer, snapshot.Vehicle, 10000, -2, 2.0f, 1, 0);
                }
            });

            statusMessage = snapshot.DisplayName + " told to transport the arrested suspect in their own vehicle.";
            return true;
        }
    }
}
