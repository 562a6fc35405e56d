/*
 * Works out where each of four perimeter units parks around a base position and how it faces, then
 * settles one unit's vehicle and crew in place. Slots 0 and 1 sit 24 units ahead of and behind the
 * base, turned 90 degrees. Slots 2 and 3 sit 18 units to either side and keep the base heading.
 * Any other index falls back to slot 0's position and heading.
 */
using System.Linq;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        private static Vector3 GetPerimeterSlotPosition(Vector3 basePosition, Vector3 forward, Vector3 right, int slotIndex)
        {
            switch (slotIndex)
            {
                case 0: return basePosition + forward * 24.0f;
                case 1: return basePosition - forward * 24.0f;
                case 2: return basePosition + right * 18.0f;
                case 3: return basePosition - right * 18.0f;
                default: return basePosition + forward * 24.0f;
            }
        }

        private static float GetPerimeterSlotHeading(float baseHeading, int slotIndex)
        {
            switch (slotIndex)
            {
                case 0:
                case 1:
                    return NormalizeHeading(baseHeading + 90.0f);
                case 2:
                case 3:
                    return NormalizeHeading(baseHeading);
                default:
                    return NormalizeHeading(baseHeading + 90.0f);
            }
        }

        private static void PositionPerimeterUnitInVehicle(TacticalAssignment assignment)
        {
            // A null assignment, or a vehicle that no longer exists, leaves everything untouched.
            if (assignment == null || !assignment.Vehicle)
            {
                return;
            }

            // With no valid driver, the first valid officer stands in; driver stays invalid when
            // no officer exists either.
            Ped driver = assignment.Vehicle.Driver ? assignment.Vehicle.Driver : assignment.Officers.FirstOrDefault(ped => ped);
            if (driver)
            {
                try
                {
                    // The vehicle is turned to the assignment heading and held by the handbrake
                    // before its driver gets a timed task.
                    PrepareOfficer(driver);
                    NativeFunction.Natives.CLEAR_PED_TASKS(driver);
                    NativeFunction.Natives.SET_ENTITY_HEADING(assignment.Vehicle, assignment.Heading);
                    NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(assignment.Vehicle, true);
                    NativeFunction.Natives.TASK_VEHICLE_TEMP_ACTION(driver, assignment.Vehicle, 27, 6000);
                }
                catch
                {
                }
            }

            // Officers outside the vehicle are sent to board, a stand-in driver to the driver seat.
            // Officers already seated in this vehicle are skipped, leaving their seat unchanged.
            foreach (Ped ped in assignment.Officers.Where(ped => ped))
            {
                if (ped.CurrentVehicle == assignment.Vehicle)
                {
                    continue;
                }

                // An exception for one officer is swallowed so the loop still boards the rest.
                try
                {
                    PrepareOfficer(ped);
                    NativeFunction.Natives.CLEAR_PED_TASKS(ped);
                    // Seat -1 is the driver seat and -2 any free seat, with a 10000 ms timeout.
                    NativeFunction.Natives.TASK_ENTER_VEHICLE(ped, assignment.Vehicle, 10000, ped == driver ? -1 : -2, 2.0f, 1, 0);
                }
                catch
                {
                }
            }
        }
    }
}
