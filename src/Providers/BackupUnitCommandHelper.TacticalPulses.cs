/*
 * Runs repeated pulses that keep tactical assignments in place. When a perimeter unit's vehicle is
 * more than 8 units from the anchor, the pulse sends it back toward the anchor. Otherwise the unit
 * holds position, either in the vehicle or with its officers stepping out to stand in a line
 * across the anchor, facing it. Spike strip pulses recreate the strip object when it is missing
 * and walk the first valid officer back when they stray. Native calls sit in empty catches, so a
 * failure on one ped or vehicle does not stop the rest of the pulse.
 */
using System.Linq;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        private static void PositionPerimeterOfficersOnFoot(TacticalAssignment assignment)
        {
            if (assignment == null)
            {
                return;
            }

            if (assignment.Vehicle)
            {
                // An empty driver seat falls back to the first valid officer, so an unoccupied
                // vehicle can still be turned and braked.
                Ped driver = assignment.Vehicle.Driver ? assignment.Vehicle.Driver : assignment.Officers.FirstOrDefault(ped => ped);
                if (driver)
                {
                    try
                    {
                        PrepareOfficer(driver);
                        NativeFunction.Natives.CLEAR_PED_TASKS(driver);
                        NativeFunction.Natives.SET_ENTITY_HEADING(assignment.Vehicle, assignment.Heading);
                        // The handbrake stays engaged until PulsePerimeterVehicle releases it on
                        // its next drive back to the anchor.
                        NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(assignment.Vehicle, true);
                        NativeFunction.Natives.TASK_VEHICLE_TEMP_ACTION(driver, assignment.Vehicle, 27, 5000);
                    }
                    catch
                    {
                    }
                }
            }

            // Invalid peds are dropped first, and the resulting list order fixes each officer's
            // slot in the line.
            var officers = assignment.Officers.Where(ped => ped).ToList();
            var right = GetRightVector(GetHeadingVector(assignment.Heading));
            for (int i = 0; i < officers.Count; i++)
            {
                var officer = officers[i];
                try
                {
                    var vehicle = officer.CurrentVehicle;
                    if (vehicle)
                    {
                        PrepareOfficer(officer);
                        NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                        NativeFunction.Natives.TASK_LEAVE_VEHICLE(officer, vehicle, 0);
                    }
                }
                catch
                {
                }
            }

            // Blocks the calling fiber for 1.2 seconds after the exit orders and before the walk
            // orders are given.
            GameFiber.Sleep(1200);
            for (int i = 0; i < officers.Count; i++)
            {
                var officer = officers[i];
                // Spaces officers 2.4 units apart, centred on the anchor along the right vector.
                // For example, three officers get offsets -2.4, 0 and 2.4, and two officers get
                // -1.2 and 1.2.
                var guardPoint = assignment.AnchorPosition + right * ((i - (officers.Count - 1) * 0.5f) * 2.4f);
                IssueWalkToPosition(officer, guardPoint);
                // Each officer gets its own fiber, so the approaches of up to 5000 ms run side by
                // side rather than one after another.
                GameFiber.StartNew(() =>
                {
                    if (!officer)
                    {
                        return;
                    }

                    ApproachWorldPosition(officer, guardPoint, 1.2f, 5000);
                    // The officer can become invalid while the approach is waiting, so validity is
                    // checked again before any further tasks.
                    if (!officer)
                    {
                        return;
                    }

                    try
                    {
                        NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                        NativeFunction.Natives.TASK_TURN_PED_TO_FACE_COORD(officer, assignment.AnchorPosition.X, assignment.AnchorPosition.Y, assignment.AnchorPosition.Z, 1000);
                        NativeFunction.Natives.TASK_STAND_STILL(officer, -1);
                    }
                    catch
                    {
                    }
                }, "CalloutResponse.Perimeter.Guard");
            }
        }

        private static void PulsePerimeterVehicle(TacticalAssignment assignment)
        {
            if (assignment == null || !assignment.Vehicle)
            {
                return;
            }

            // The same 8-unit threshold decides both pulses. Beyond it the unit only drives, and
            // within it the unit is positioned.
            if (assignment.Vehicle.DistanceTo(assignment.AnchorPosition) > 8f)
            {
                var driver = assignment.Vehicle.Driver ? assignment.Vehicle.Driver : assignment.Officers.FirstOrDefault(ped => ped);
                if (driver)
                {
                    try
                    {
                        PrepareOfficer(driver);
                        // Releases the handbrake, since the on-foot positioning may have set it
                        // and would otherwise hold the car still.
                        NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(assignment.Vehicle, false);
                        NativeFunction.Natives.CLEAR_PED_TASKS(driver);
                        NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(
                            driver,
                            assignment.Vehicle,
                            assignment.AnchorPosition.X,
                            assignment.AnchorPosition.Y,
                            assignment.AnchorPosition.Z,
                            14f,
                            447,
                            8f);
                    }
                    catch
                    {
                    }
                }

                return;
            }

            PositionPerimeterUnitInVehicle(assignment);
        }

        private static void PulsePerimeterOnFoot(TacticalAssignment assignment)
        {
            if (assignment == null)
            {
                return;
            }

            // The vehicle is brought back to the anchor before officers get out; on-foot placement
            // only runs once it is within 8 units.
            if (assignment.Vehicle && assignment.Vehicle.DistanceTo(assignment.AnchorPosition) > 8f)
            {
                MoveVehicleOnlyToAnchor(assignment);
                return;
            }

            PositionPerimeterOfficersOnFoot(assignment);
        }

        private static void PulseSpikeStrip(TacticalAssignment assignment)
        {
            if (assignment == null)
            {
                return;
            }

            // A handle of zero counts as no strip, and an entity that no longer exists is also
            // replaced, so each pulse restores the strip.
            if (assignment.SpikeObjectHandle == 0 || !DoesEntityExist(assignment.SpikeObjectHandle))
            {
                assignment.SpikeObjectHandle = CreateSpikeStripObject(assignment.AnchorPosition, assignment.Heading);
            }

            var spotter = assignment.Officers.FirstOrDefault(ped => ped);
            // Only the first valid officer is kept near the strip, and only once they are more
            // than 5 units away.
            if (spotter && spotter.DistanceTo(assignment.AnchorPosition) > 5f)
            {
                IssueWalkToPosition(spotter, assignment.AnchorPosition);
            }
        }
    }
}
