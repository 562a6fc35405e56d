#nullable enable
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using System;
using System.Linq;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        /// <summary>
        /// Returns without doing anything on a null assignment, a missing vehicle or no usable
        /// driver. The handbrake is released before any task is given.
        /// </summary>
        private static void MoveVehicleOnlyToAnchor(TacticalAssignment assignment)
        {
            if (assignment == null || !assignment.Vehicle)
                return;

            var driver = assignment.Vehicle.Driver
                ? assignment.Vehicle.Driver
                : assignment.Officers.FirstOrDefault(ped => ped && ped.IsValid());

            if (!driver)
                return;

            try
            {
                PrepareOfficer(driver);
                NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(assignment.Vehicle, false);
                NativeFunction.Natives.CLEAR_PED_TASKS(driver);
                // A stand-in driver on foot takes the driver seat first; a later pulse drives.
                if (driver.CurrentVehicle != assignment.Vehicle)
                {
                    NativeFunction.Natives.TASK_ENTER_VEHICLE(driver, assignment.Vehicle, 10000, -1, 2.0f, 1, 0);
                    return;
                }

                // Drives at speed 14 with a stop range of 8, the same 8 m radius that
                // MoveUnitVehicleToAnchor treats as arrival.
                NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(
                    driver,
                    assignment.Vehicle,
                    assignment.AnchorPosition.X,
                    assignment.AnchorPosition.Y,
                    assignment.AnchorPosition.Z,
                    14.0f,
                    447,
                    8.0f);
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Blocks the calling fiber for up to 10 s of boarding plus up to timeoutMs of driving,
        /// polling every 250 ms. Returns false on a null snapshot, a missing vehicle, no driver, or
        /// a drive order that throws. Otherwise it returns true whenever the vehicle still exists
        /// at the end, whether or not it reached the anchor.
        /// </summary>
        private static bool MoveUnitVehicleToAnchor(
            ManagedBackupUnitSnapshot snapshot,
            Vector3 anchorPosition,
            float heading,
            int timeoutMs)
        {
            if (snapshot == null || !snapshot.Vehicle)
                return false;

            var vehicle = snapshot.Vehicle;
            var driver = vehicle.Driver
                ? vehicle.Driver
                : snapshot.Officers.FirstOrDefault(ped => ped && ped.IsValid());

            if (!driver)
                return false;

            // Officers outside the managed backup vehicle get back in first; a stand-in driver
            // takes the driver seat.
            foreach (var ped in snapshot.Officers.Where(ped => ped && ped.IsValid()))
            {
                if (ped.CurrentVehicle == vehicle)
                    continue;

                try
                {
                    PrepareOfficer(ped);
                    NativeFunction.Natives.CLEAR_PED_TASKS(ped);
                    // Seat -1 is the driver seat and -2 is any free seat, so only the chosen
                    // driver is sent to the wheel.
                    NativeFunction.Natives.TASK_ENTER_VEHICLE(ped, vehicle, 10000, ped == driver ? -1 : -2, 2.0f, 1, 0);
                }
                catch
                {
                    // Continue with driver move even if one passenger fails.
                }
            }

            // The drive order waits until they are seated, up to the 10 s boarding timeout.
            int boardingWaited = 0;
            // Also ends early if the vehicle is gone. An officer who becomes invalid stops
            // counting, so it cannot hold the loop for the full 10 s.
            while (vehicle && boardingWaited < 10000 && snapshot.Officers.Any(ped => ped && ped.IsValid() && ped.CurrentVehicle != vehicle))
            {
                GameFiber.Sleep(250);
                boardingWaited += 250;
            }

            try
            {
                PrepareOfficer(driver);
                NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(vehicle, false);
                NativeFunction.Natives.CLEAR_PED_TASKS(driver);
                NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(
                    driver,
                    vehicle,
                    anchorPosition.X,
                    anchorPosition.Y,
                    anchorPosition.Z,
                    14.0f,
                    447,
                    8.0f);
            }
            catch
            {
                return false;
            }

            int waited = 0;
            // The timeout counts sleep time only. With timeoutMs 3000 the distance is checked 12
            // times, at 0 through 2750 ms. With timeoutMs of 0 or less it is never checked.
            while (vehicle && waited < timeoutMs)
            {
                if (vehicle.DistanceTo(anchorPosition) <= 8.0f)
                    break;

                GameFiber.Sleep(250);
                waited += 250;
            }

            if (vehicle)
            {
                try
                {
                    // Heading and handbrake are applied wherever the vehicle stopped, even when
                    // the timeout ran out first.
                    NativeFunction.Natives.SET_ENTITY_HEADING(vehicle, heading);
                    NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(vehicle, true);
                }
                catch
                {
                    // Best effort only.
                }
            }

            return vehicle != null && vehicle;
        }

        /// <summary>
        /// Puts the strip 16 m ahead when manual and 34 m otherwise, turned 90° from the facing
        /// direction. For example, heading 350 gives 440, which normalises to 80. Returns false
        /// with zeroed outputs when there is no player character.
        /// </summary>
        private static bool TryGetSpikeStripPlacement(bool manualPlacement, out Vector3 placement, out float heading)
        {
            var player = Game.LocalPlayer?.Character;
            placement = Vector3.Zero;
            heading = 0.0f;

            if (!player)
                return false;

            Vector3 origin = player.CurrentVehicle
                ? player.CurrentVehicle.Position
                : player.Position;

            Vector3 forward = GetPlacementForwardVector(player);
            float playerHeading = GetPlacementHeading(player);

            placement = origin + (forward * (manualPlacement ? 16.0f : 34.0f));
            heading = NormalizeHeading(playerHeading + 90.0f);
            return true;
        }

        private static Vector3 GetPlacementForwardVector(Ped player)
        {
            if (player != null && player.CurrentVehicle)
            {
                return GetEntityForwardVector(player.CurrentVehicle);
            }

            return GetEntityForwardVector(player);
        }

        /// <summary>
        /// Falls back to 0 when there is no player or the native call throws.
        /// </summary>
        private static float GetPlacementHeading(Ped player)
        {
            try
            {
                if (player != null && player.CurrentVehicle)
                    return NativeFunction.Natives.GET_ENTITY_HEADING<float>(player.CurrentVehicle);

                if (player)
                    return NativeFunction.Natives.GET_ENTITY_HEADING<float>(player);
            }
            catch
            {
                // Best effort only.
            }

            return 0.0f;
        }

        /// <summary>
        /// Turns degrees into a flat unit vector with X = sin and Y = cos, so heading 0 gives
        /// (0,1,0) and heading 90 gives (1,0,0).
        /// </summary>
        private static Vector3 GetHeadingVector(float heading)
        {
            double radians = heading * Math.PI / 180.0;
            return new Vector3((float)Math.Sin(radians), (float)Math.Cos(radians), 0.0f);
        }

        /// <summary>
        /// Rotates the horizontal part clockwise seen from above, so (0,1,0) gives (1,0,0) and
        /// (1,0,0) gives (0,-1,0). A vector whose horizontal length is at most 0.001 falls back to
        /// (1,0,0).
        /// </summary>
        private static Vector3 GetRightVector(Vector3 forward)
        {
            float magnitude = (float)Math.Sqrt((forward.X * forward.X) + (forward.Y * forward.Y));
            if (magnitude <= 0.001f)
                return new Vector3(1.0f, 0.0f, 0.0f);

            float x = forward.X / magnitude;
            float y = forward.Y / magnitude;
            return new Vector3(y, -x, 0.0f);
        }

        /// <summary>
        /// Wraps the heading into [0, 360), so -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeHeading(float heading)
        {
            while (heading < 0.0f)
                heading += 360.0f;

            while (heading >= 360.0f)
                heading -= 360.0f;

            return heading;
        }
    }
}
