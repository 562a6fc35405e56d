/*
 * Carries out tactical orders for backup units: spike-strip deployment, perimeter posts, role
 * release, entering and leaving the vehicle, and placement lookups for provider callers. The
 * spike-strip and perimeter commands check the snapshot, find a placement, build a
 * TacticalAssignment and register it in TacticalAssignments under TacticalSync before a GameFiber
 * moves the unit, so callers get a status message at once while the movement runs in the
 * background. Each unit has at most one entry, and replacing or releasing it deletes its spike
 * strip, frees the handbrake and clears the officers' tasks. The spike fiber checks that its
 * assignment is still the registered one before attaching the spawned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        /// <summary>
        /// Returns true once the order is queued, not once the strip exists; the fiber spawns the
        /// object after the unit has moved, and any failure after that point is silent.
        /// </summary>
        private static bool TryDeploySpikeStrip(ManagedBackupUnitSnapshot snapshot, bool manualPlacement, out string statusMessage)
        {
            if (snapshot == null || !snapshot.HasOfficers)
            {
                statusMessage = "No active responder is selected.";
                return false;
            }

            if (!snapshot.Vehicle)
            {
                statusMessage = "Spike strip deployment needs a tracked vehicle.";
                return false;
            }

            // The lead officer is captured now and reused inside the fiber, so the ped that walks
            // to the anchor is the one present when the order was given.
            var leadOfficer = GetLeadOfficer(snapshot);
            if (!leadOfficer)
            {
                statusMessage = "No officer is available to deploy the spike strip.";
                return false;
            }

            Vector3 anchorPosition;
            float heading;
            if (!TryGetSpikeStripPlacement(manualPlacement, out anchorPosition, out heading))
            {
                statusMessage = manualPlacement
                    ? "No valid manual spike strip placement point was found."
                    : "No valid quick-deploy spike strip placement point was found.";
                return false;
            }

            var assignment = new TacticalAssignment
            {
                UnitId = snapshot.UnitId,
                Role = TacticalRoleType.SpikeStrip,
                AnchorPosition = anchorPosition,
                Heading = heading,
                Vehicle = snapshot.Vehicle,
                Officers = snapshot.Officers.Where(ped => ped).ToList(),
                LastPulseGameTime = Game.GameTime
            };

            // The assignment is registered before the fiber starts, so releasing an older
            // assignment, which clears officer tasks, cannot wipe the movement tasks the fiber is
            // about to give.
            SetOrReplaceAssignment(assignment);

            GameFiber.StartNew(delegate
            {
                // The vehicle is parked at right angles to the strip's heading; a strip heading of
                // 300 gives 390 before NormalizeHeading is applied.
                MoveUnitVehicleToAnchor(snapshot, assignment.AnchorPosition, NormalizeHeading(assignment.Heading + 90f), 18000);

                // The vehicle move blocks this fiber for up to 18000 ms, so the ped handle is
                // checked again because the officer may no longer exist.
                if (!leadOfficer)
                {
                    return;
                }

                if (!EnsureOfficerReadyForSceneAction(leadOfficer))
                {
                    return;
                }

                // The officer walks to within 1.6 units of the anchor, with a 7000 ms limit, and
                // is then checked again for the same reason.
                ApproachWorldPosition(leadOfficer, assignment.AnchorPosition, 1.6f, 7000);

                if (!leadOfficer)
                {
                    return;
                }

                try
                {
                    // A failure of the facing native is ignored so deployment still goes ahead.
                    NativeFunction.Natives.TASK_TURN_PED_TO_FACE_COORD(leadOfficer, assignment.AnchorPosition.X, assignment.AnchorPosition.Y, assignment.AnchorPosition.Z, 1000);
                }
                catch
                {
                }

                // The pause gives the officer time to turn before the strip object appears.
                GameFiber.Sleep(400);
                var spikeHandle = CreateSpikeStripObject(assignment.AnchorPosition, assignment.Heading);

                // The assignment may have been replaced or released while this fiber was moving
                // the unit. The spike handle is then not written to any entry: the strip is
                // deleted and the unit is left to its new orders.
                lock (TacticalSync)
                {
                    TacticalAssignment currentAssignment;
                    // Reference identity is required: an entry for the same unit created by a
                    // later command is a different object, so this fiber's strip is discarded
                    // rather than attached to it.
                    if (!TacticalAssignments.TryGetValue(assignment.UnitId, out currentAssignment) || !ReferenceEquals(currentAssignment, assignment))
                    {
                        DeleteSpikeStripObject(spikeHandle);
                        return;
                    }

                    // Storing the handle here is what lets ReleaseAssignmentInternal delete the
                    // strip later.
                    currentAssignment.SpikeObjectHandle = spikeHandle;
                    currentAssignment.Vehicle = snapshot.Vehicle;
                    // The officer list is filtered again so that peds that stopped existing during
                    // the move are not kept in the assignment.
                    currentAssignment.Officers = snapshot.Officers.Where(ped => ped).ToList();
                }

                if (leadOfficer)
                {
                    try
                    {
                        NativeFunction.Natives.CLEAR_PED_TASKS(leadOfficer);
                        // A duration of -1 keeps the officer standing at the strip until the tasks
                        // are cleared, for example when the role is released.
                        NativeFunction.Natives.TASK_STAND_STILL(leadOfficer, -1);
                    }
                    catch
                    {
                    }
                }
            }, manualPlacement ? "CalloutResponse.SpikeStrip.Manual" : "CalloutResponse.SpikeStrip.Quick");

            statusMessage = manualPlacement
                ? snapshot.DisplayName + " told to manually deploy a spike strip."
                : snapshot.DisplayName + " told to quick-deploy a spike strip.";

            return true;
        }

        /// <summary>
        /// Unlike the spike strip, this needs no lead officer; the slot is reserved first, and its
        /// failure message is passed straight through to the caller.
        /// </summary>
        private static bool TryAssignPerimeter(ManagedBackupUnitSnapshot snapshot, bool onFoot, out string statusMessage)
        {
            if (snapshot == null || !snapshot.HasOfficers)
            {
                statusMessage = "No active responder is selected.";
                return false;
            }

            if (!snapshot.Vehicle)
            {
                statusMessage = "Perimeter assignment needs a tracked vehicle.";
                return false;
            }

            int slotIndex;
            Vector3 anchorPosition;
            float heading;
            // The slot is reserved under the lock but stored only when SetOrReplaceAssignment
            // runs, which takes the lock again.
            if (!TryReservePerimeterSlot(snapshot.UnitId, out slotIndex, out anchorPosition, out heading, out statusMessage))
            {
                return false;
            }

            var assignment = new TacticalAssignment
            {
                UnitId = snapshot.UnitId,
                Role = onFoot ? TacticalRoleType.PerimeterOnFoot : TacticalRoleType.PerimeterVehicle,
                AnchorPosition = anchorPosition,
                Heading = heading,
                PerimeterSlotIndex = slotIndex,
                Vehicle = snapshot.Vehicle,
                Officers = snapshot.Officers.Where(ped => ped).ToList(),
                LastPulseGameTime = Game.GameTime
            };

            SetOrReplaceAssignment(assignment);

            GameFiber.StartNew(delegate
            {
                // The vehicle takes the slot heading unchanged, whereas the spike strip turns the
                // vehicle by 90 degrees.
                MoveUnitVehicleToAnchor(snapshot, assignment.AnchorPosition, assignment.Heading, 18000);

                // The role was fixed when the assignment was built, so the fiber branches on the
                // stored role instead of the onFoot argument.
                if (assignment.Role == TacticalRoleType.PerimeterOnFoot)
                {
                    PositionPerimeterOfficersOnFoot(assignment);
                }
                else
                {
                    PositionPerimeterUnitInVehicle(assignment);
                }
            }, onFoot ? "CalloutResponse.Perimeter.OnFoot" : "CalloutResponse.Perimeter.InVehicle");

            statusMessage = onFoot
                ? snapshot.DisplayName + " assigned to perimeter on foot."
                : snapshot.DisplayName + " assigned to perimeter in vehicle.";
            return true;
        }

        /// <summary>
        /// Returns false with a message when the unit has no registered assignment, so callers can
        /// tell whether anything was released.
        /// </summary>
        private static bool TryReleaseTacticalRole(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            if (snapshot == null)
            {
                statusMessage = "No responder is selected.";
                return false;
            }

            if (!ReleaseTacticalRole(snapshot.UnitId))
            {
                statusMessage = snapshot.DisplayName + " does not currently have an assigned tactical role.";
                return false;
            }

            statusMessage = snapshot.DisplayName + " released from its tactical role.";
            return true;
        }

        private static bool TryEnterVehicle(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            if (!snapshot.Vehicle)
            {
                statusMessage = "That unit does not have a tracked vehicle.";
                return false;
            }

            // The vehicle's current driver keeps the wheel; if it has none, the first live officer
            // in the list is sent to the driver seat.
            var driver = snapshot.Vehicle.Driver
                ? snapshot.Vehicle.Driver
                : snapshot.Officers.FirstOrDefault(ped => ped);
            var queued = false;

            foreach (var officer in snapshot.Officers.Where(ped => ped))
            {
                // Officers already inside the unit's vehicle are skipped; if all of them are,
                // nothing is queued and the method reports failure.
                if (officer.CurrentVehicle == snapshot.Vehicle)
                {
                    continue;
                }

                PrepareOfficer(officer);
                NativeFunction.Natives.CLEAR_PED_TASKS(officer);

                // In the native's seat numbering, -1 is the driver seat and -2 lets the ped take
                // any free seat.
                var seatIndex = officer == driver ? -1 : -2;
                // Each officer gets a 10000 ms limit to reach and enter the vehicle.
                NativeFunction.Natives.TASK_ENTER_VEHICLE(officer, snapshot.Vehicle, 10000, seatIndex, 2f, 1, 0);
                queued = true;
            }

            if (!queued)
            {
                statusMessage = snapshot.DisplayName + " is already in the vehicle.";
                return false;
            }

            statusMessage = snapshot.DisplayName + " told to enter the vehicle.";
            return true;
        }

        private static bool TryLeaveVehicle(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            var queued = false;

            foreach (var officer in snapshot.Officers.Where(ped => ped))
            {
                // Any vehicle an officer sits in counts, not only the unit's tracked vehicle, and
                // no tracked vehicle is required.
                var vehicle = officer.CurrentVehicle;
                if (!vehicle)
                {
                    continue;
                }

                PrepareOfficer(officer);
                NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                NativeFunction.Natives.TASK_LEAVE_VEHICLE(officer, vehicle, 0);
                queued = true;
            }

            if (!queued)
            {
                statusMessage = snapshot.DisplayName + " is already out of the vehicle.";
                return false;
            }

            statusMessage = snapshot.DisplayName + " told to leave the vehicle.";
            return true;
        }

        /// <summary>
        /// A nearby arrestee takes priority, then the player character; statusMessage is null on
        /// both success paths.
        /// </summary>
        public static bool TryGetNearestTransportTarget(out Vector3 targetPosition, out string statusMessage)
        {
            targetPosition = Vector3.Zero;
            var arrestee = FindNearestArrestee();
            if (arrestee)
            {
                targetPosition = arrestee.Position;
                statusMessage = null;
                return true;
            }

            var playerCharacter = Game.LocalPlayer != null ? Game.LocalPlayer.Character : null;
            if (playerCharacter)
            {
                targetPosition = playerCharacter.Position;
                statusMessage = null;
                return true;
            }

            statusMessage = "No transport target was found.";
            return false;
        }

        public static bool TryGetProviderSpikeStripPlacement(bool manualPlacement, out Vector3 targetPosition)
        {
            float heading;
            // The heading that TryGetSpikeStripPlacement computes is discarded, since provider
            // callers only need the position.
            return TryGetSpikeStripPlacement(manualPlacement, out targetPosition, out heading);
        }

        public static bool TryGetProviderRoadblockPlacement(out Vector3 targetPosition)
        {
            targetPosition = Vector3.Zero;
            var player = Game.LocalPlayer != null ? Game.LocalPlayer.Character : null;
            if (!player)
            {
                return false;
            }

            // The point is measured from the player's vehicle when they are driving, otherwise
            // from the ped.
            var playerPosition = player.CurrentVehicle ? player.CurrentVehicle.Position : player.Position;
            var forward = GetPlacementForwardVector(player);
            // With a forward vector of (0,1,0) and a position of (100,200,30), the roadblock
            // target is (100,228,30).
            targetPosition = playerPosition + (forward * 28f);
            return true;
        }

        private static bool ReleaseTacticalRole(string unitId)
        {
            // A null, empty or whitespace id never matches an assignment, so it is rejected before
            // the lock is taken.
            if (string.IsNullOrWhiteSpace(unitId))
            {
                return false;
            }

            lock (TacticalSync)
            {
                TacticalAssignment assignment;
                if (!TacticalAssignments.TryGetValue(unitId, out assignment) || assignment == null)
                {
                    return false;
                }

                // Cleanup runs before the entry is removed, both inside the lock, so no other
                // thread can see an entry whose strip has already been deleted.
                ReleaseAssignmentInternal(assignment);
                TacticalAssignments.Remove(unitId);
            }

            return true;
        }

        private static void SetOrReplaceAssignment(TacticalAssignment assignment)
        {
            lock (TacticalSync)
            {
                TacticalAssignment existingAssignment;
                // A previous entry is released, deleting its strip and clearing its officers,
                // before the new entry overwrites it in the dictionary.
                if (TacticalAssignments.TryGetValue(assignment.UnitId, out existingAssignment) && existingAssignment != null)
                {
                    ReleaseAssignmentInternal(existingAssignment);
                }

                TacticalAssignments[assignment.UnitId] = assignment;
            }
        }

        private static void ReleaseAssignmentInternal(TacticalAssignment assignment)
        {
            if (assignment == null)
            {
                return;
            }

            // The handle is reset to 0 after deletion so that a later release of the same object
            // does not reuse the old handle.
            DeleteSpikeStripObject(assignment.SpikeObjectHandle);
            assignment.SpikeObjectHandle = 0;

            if (assignment.Vehicle)
            {
                try
                {
                    // The handbrake is released so the vehicle can move again; native failures
                    // here and below are ignored so cleanup continues for every officer.
                    NativeFunction.Natives.SET_VEHICLE_HANDBRAKE(assignment.Vehicle, false);
                }
                catch
                {
                }
            }

            foreach (var officer in assignment.Officers.Where(ped => ped))
            {
                try
                {
                    NativeFunction.Natives.CLEAR_PED_TASKS(officer);
                }
                catch
                {
                }
            }
        }

        private static bool HasAnyLiveOfficer(IEnumerable<Ped> officers)
        {
            // A null collection counts as empty, so the result is false.
            return (officers ?? Enumerable.Empty<Ped>()).Any(ped => ped);
        }

        private static bool TryReservePerimeterSlot(string unitId, out int slotIndex, out Vector3 anchorPosition, out float heading, out string statusMessage)
        {
            slotIndex = -1;
            anchorPosition = Vector3.Zero;
            heading = 0f;

            var player = Game.LocalPlayer != null ? Game.LocalPlayer.Character : null;
            if (!player)
            {
                statusMessage = "Player character is not available.";
                return false;
            }
            var forward = GetPlacementForwardVector(player);
            var right = GetRightVector(forward);

            // The player's position and heading are read before the lock, and the slot's position
            // is computed from them after it is released.
            var basePosition = player.Position;
            var playerHeading = GetPlacementHeading(player);

            lock (TacticalSync)
            {
                // Only slots held by other units' perimeter assignments count as taken; the unit's
                // own id is excluded with a case-insensitive comparison.
                var occupiedSlots = new HashSet<int>(
                    TacticalAssignments.Values
                        .Where(existing => existing != null &&
                                           !string.Equals(existing.UnitId, unitId, StringComparison.OrdinalIgnoreCase) &&
                                           (existing.Role == TacticalRoleType.PerimeterVehicle || existing.Role == TacticalRoleType.PerimeterOnFoot) &&
                                           existing.PerimeterSlotIndex >= 0)
                        .Select(existing => existing.PerimeterSlotIndex));

                TacticalAssignment existingAssignment;
                // A unit that already holds a slot keeps it, so reassigning it, for example from
                // vehicle to on foot, does not move it to another post.
                if (TacticalAssignments.TryGetValue(unitId, out existingAssignment) && existingAssignment != null && existingAssignment.PerimeterSlotIndex >= 0)
                {
                    slotIndex = existingAssignment.PerimeterSlotIndex;
                }
                else
                {
                    // Otherwise the lowest free index is taken: if other units hold 0 and 2, this
                    // unit gets 1.
                    for (var index = 0; index < MaxPerimeterAssignments; index++)
                    {
                        if (!occupiedSlots.Contains(index))
                        {
                            slotIndex = index;
                            break;
                        }
                    }
                }

                // slotIndex is still -1 only when every index below MaxPerimeterAssignments is
                // taken.
                if (slotIndex < 0)
                {
                    statusMessage = "Perimeter is already using its maximum of 4 assigned units.";
                    return false;
                }
            }

            anchorPosition = GetPerimeterSlotPosition(basePosition, forward, right, slotIndex);
            heading = GetPerimeterSlotHeading(playerHeading, slotIndex);
            statusMessage = null;
            return true;
        }
    }
}
