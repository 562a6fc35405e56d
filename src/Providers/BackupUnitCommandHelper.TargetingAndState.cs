/*
 * Picks the vehicle the local player is facing and stores per-unit tactical assignments.
 * FindPlayerFacingTargetVehicle scans every world vehicle within 40 metres that the player is not
 * driving and that has no cop aboard. It scores each by how closely it lines up with the player's
 * forward vector, using CalculateFacingScore, and by how near it is. A case-insensitive dictionary
 * of TacticalAssignment records, keyed by unit id, is declared beside a lock object.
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
        private static Vehicle FindPlayerFacingTargetVehicle()
        {
            Ped player = Game.LocalPlayer != null ? Game.LocalPlayer.Character : null;
            if (!player)
            {
                // With no local player character there is nothing to aim from, so the result is
                // null.
                return null;
            }

            Vector3 forward = GetEntityForwardVector(player);
            Vehicle bestVehicle = null;
            float bestScore = float.MinValue;

            foreach (Vehicle vehicle in World.GetAllVehicles())
            {
                if (!vehicle || vehicle == player.CurrentVehicle)
                {
                    continue;
                }

                bool hasCopOccupant = false;
                // An exception while reading occupants is swallowed, and the vehicle is then
                // treated as having no cop aboard.
                try
                {
                    hasCopOccupant = vehicle.Occupants.Any(ped => ped && Functions.IsPedACop(ped));
                }
                catch
                {
                }

                if (hasCopOccupant)
                {
                    continue;
                }

                float distance = vehicle.DistanceTo(player);
                if (distance > 40f)
                {
                    continue;
                }

                float facing = CalculateFacingScore(player.Position, forward, vehicle.Position);
                // The facing score is a cosine, so 0.72 keeps vehicles within roughly 44 degrees
                // of straight ahead.
                if (facing < 0.72f)
                {
                    continue;
                }

                // Alignment outweighs distance: facing 0.9 at 10 m scores 80, while facing 0.8 at
                // 2 m scores 78.
                float score = facing * 100f - distance;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestVehicle = vehicle;
                }
            }

            return bestVehicle;
        }

        private static Vector3 GetEntityForwardVector(Entity entity)
        {
            try
            {
                return NativeFunction.Natives.GET_ENTITY_FORWARD_VECTOR<Vector3>(entity);
            }
            catch
            {
                // If the native call throws, world +Y is used as the forward direction.
                return new Vector3(0f, 1f, 0f);
            }
        }

        private static float CalculateFacingScore(Vector3 origin, Vector3 forward, Vector3 target)
        {
            float dx = target.X - origin.X;
            float dy = target.Y - origin.Y;
            float dz = target.Z - origin.Z;
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A target at the origin has no direction, and -1 falls below the 0.72 cutoff, so it
            // is rejected.
            if (length <= 0.001f)
            {
                return -1f;
            }

            float dirX = dx / length;
            float dirY = dy / length;
            float dirZ = dz / length;

            float forwardLength = (float)Math.Sqrt(forward.X * forward.X + forward.Y * forward.Y + forward.Z * forward.Z);
            if (forwardLength <= 0.001f)
            {
                return -1f;
            }

            float fwdX = forward.X / forwardLength;
            float fwdY = forward.Y / forwardLength;
            float fwdZ = forward.Z / forwardLength;

            // This is the dot product of two unit vectors, the cosine of the angle between them,
            // from -1 to 1. Height difference counts too.
            return dirX * fwdX + dirY * fwdY + dirZ * fwdZ;
        }

        private static readonly object TacticalSync = new object();
        /// <summary>
        /// Unit ids that differ only in letter case share one entry.
        /// </summary>
        private static readonly Dictionary<string, TacticalAssignment> TacticalAssignments =
            new Dictionary<string, TacticalAssignment>(StringComparer.OrdinalIgnoreCase);

        private sealed class TacticalAssignment
        {
            public string UnitId;
            public TacticalRoleType Role;
            public Vector3 AnchorPosition;
            public float Heading;
            public int SpikeObjectHandle;
            public uint LastPulseGameTime;
            public Vehicle Vehicle;
            public List<Ped> Officers = new List<Ped>();
            public int PerimeterSlotIndex = -1;
        }
    }
}
