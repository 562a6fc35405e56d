/*
 * Turns player commands into native tasks for a selected backup unit, and keeps a shared registry
 * of tactical roles. TryExecute checks the snapshot and the player, then dispatches on the
 * command. Follow and hold issue tasks straight away. Arrest and search find a target in front of
 * the player, pick a lead officer and hand off to scene-action helpers that take a per-tick
 * delegate and a completion delegate. TacticalAssignments is guarded by TacticalSync and shared by
 * the role label, the tick and dismissal. TickTacticalAssignments must be called repeatedly to
 * prune dead assignments and pulse the live ones.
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
        private const int MaxPerimeterAssignments = 4;
        private const string SpikeStripModelName = "p_ld_stinger_s";

        /// <summary>
        /// Returns false only for a null snapshot or when a step throws. The exception text goes
        /// into the status message, so callers never see the exception itself. The tactical role is
        /// released before the officers and vehicle are dismissed.
        /// </summary>
        public static bool TryDismiss(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            if (snapshot == null)
            {
                statusMessage = "No responder is selected.";
                return false;
            }

            try
            {
                ReleaseTacticalRole(snapshot.UnitId);
                DismissOfficers(snapshot.Officers);

                // Rage entities convert to bool as an existence check, so a missing or deleted
                // vehicle is skipped instead of dismissed.
                if (snapshot.Vehicle)
                {
                    snapshot.Vehicle.Dismiss();
                }

                statusMessage = snapshot.DisplayName + " dismissed.";
                return true;
            }
            catch (Exception ex)
            {
                statusMessage = "Dismiss failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gives the short label for a unit's tactical role. A blank id, a missing or null entry,
        /// or any role not listed here all give "Normal".
        /// </summary>
        public static string GetTacticalRoleLabel(string unitId)
        {
            if (string.IsNullOrWhiteSpace(unitId))
            {
                return "Normal";
            }

            // Reads under the same lock the tick uses, so the label never sees a half-removed
            // entry.
            lock (TacticalSync)
            {
                if (!TacticalAssignments.TryGetValue(unitId, out TacticalAssignment assignment) || assignment == null)
                {
                    return "Normal";
                }

                switch (assignment.Role)
                {
                    case TacticalRoleType.SpikeStrip:
                        return "Spike";
                    case TacticalRoleType.PerimeterVehicle:
                        return "Perimeter-V";
                    case TacticalRoleType.PerimeterOnFoot:
                        return "Perimeter-O";
                    default:
                        return "Normal";
                }
            }
        }

        /// <summary>
        /// Goes through every assignment once per call while holding TacticalSync for the whole
        /// pass. An entry with no live officer and no vehicle is released and removed. Each other
        /// entry is pulsed by its role at most once per 2500 ms of game time.
        /// </summary>
        public static void TickTacticalAssignments()
        {
            lock (TacticalSync)
            {
                // The keys are copied first because entries can be removed inside the loop.
                // Removing while enumerating the live key collection would throw.
                foreach (string key in TacticalAssignments.Keys.ToList())
                {
                    if (!TacticalAssignments.TryGetValue(key, out TacticalAssignment assignment) || assignment == null)
                    {
                        continue;
                    }

                    // An entry survives while either any officer is alive or its vehicle still
                    // exists. It is released before removal so the role's cleanup still runs.
                    if (!HasAnyLiveOfficer(assignment.Officers) && !assignment.Vehicle)
                    {
                        ReleaseAssignmentInternal(assignment);
                        TacticalAssignments.Remove(key);
                        continue;
                    }

                    // Throttle worked through: with LastPulseGameTime 10000 and GameTime 12000 the
                    // difference is 2000, so the entry is skipped. At 12500 it is pulsed.
                    if (Game.GameTime - assignment.LastPulseGameTime < 2500u)
                    {
                        continue;
                    }

                    // The timestamp is set before the pulse runs. A pulse that throws still waits
                    // the full interval before it is tried again.
                    assignment.LastPulseGameTime = Game.GameTime;
                    // Exceptions from a pulse are swallowed here. One failing assignment then
                    // cannot stop the rest of the pass or escape the lock.
                    try
                    {
                        switch (assignment.Role)
                        {
                            case TacticalRoleType.PerimeterVehicle:
                                PulsePerimeterVehicle(assignment);
                                break;
                            case TacticalRoleType.PerimeterOnFoot:
                                PulsePerimeterOnFoot(assignment);
                                break;
                            case TacticalRoleType.SpikeStrip:
                                PulseSpikeStrip(assignment);
                                break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Needs a snapshot with officers and a valid player ped before any command runs. Commands
        /// that only issue tasks report success at once. Target-based commands return their own
        /// helper's result. Any exception becomes a "Command failed" message with false.
        /// </summary>
        public static bool TryExecute(ManagedBackupUnitSnapshot snapshot, ManagedBackupUnitCommand command, out string statusMessage)
        {
            if (snapshot == null || !snapshot.HasOfficers)
            {
                statusMessage = "No active responder is selected.";
                return false;
            }

            // LocalPlayer is null-checked first, and the bool check then rejects a character that
            // does not exist.
            Ped player = Game.LocalPlayer != null ? Game.LocalPlayer.Character : null;
            if (!player)
            {
                statusMessage = "Player character is not available.";
                return false;
            }

            try
            {
                switch (command)
                {
                    case ManagedBackupUnitCommand.FollowPlayer:
                        IssueFollowPlayer(snapshot, player);
                        statusMessage = snapshot.DisplayName + " told to follow.";
                        return true;
                    case ManagedBackupUnitCommand.HoldPosition:
                        IssueHoldPosition(snapshot);
                        statusMessage = snapshot.DisplayName + " told to hold position.";
                        return true;
                    case ManagedBackupUnitCommand.ArrestSuspect:
                        return TryArrestSuspect(snapshot, out statusMessage);
                    case ManagedBackupUnitCommand.SearchVehicle:
                        return TrySearchVehicle(snapshot, out statusMessage);
                    case ManagedBackupUnitCommand.SearchSuspect:
                        return TrySearchSuspect(snapshot, out statusMessage);
                    case ManagedBackupUnitCommand.EnterVehicle:
                        return TryEnterVehicle(snapshot, out statusMessage);
                    case ManagedBackupUnitCommand.LeaveVehicle:
                        return TryLeaveVehicle(snapshot, out statusMessage);
                    // Transport, spike strip and perimeter commands always return false on this
                    // path with a fixed message. Nothing is tasked for them here.
                    case ManagedBackupUnitCommand.TransportArrestee:
                        statusMessage = "Transport is only available through a provider-backed transport path.";
                        return false;
                    case ManagedBackupUnitCommand.DeploySpikeStripQuick:
                    case ManagedBackupUnitCommand.DeploySpikeStripManual:
                        statusMessage = "Spike strip deployment is only available through a provider-backed path.";
                        return false;
                    case ManagedBackupUnitCommand.AssignPerimeterVehicle:
                    case ManagedBackupUnitCommand.AssignPerimeterOnFoot:
                        statusMessage = "Roadblock and perimeter actions are only available through a provider-backed path.";
                        return false;
                    case ManagedBackupUnitCommand.ReleaseTacticalRole:
                        return TryReleaseTacticalRole(snapshot, out statusMessage);
                    default:
                        statusMessage = "Unsupported backup command.";
                        return false;
                }
            }
            catch (Exception ex)
            {
                statusMessage = "Command failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Has two modes. If the unit's vehicle exists and its driver is one of the unit's
        /// officers, the driver drives to where the player is at this moment, and the other
        /// officers board. Otherwise every officer follows the player on foot.
        /// </summary>
        private static void IssueFollowPlayer(ManagedBackupUnitSnapshot snapshot, Ped player)
        {
            Vehicle unitVehicle = snapshot.Vehicle;
            // The driver counts only if it is in the snapshot's officer list. A vehicle driven by
            // someone else falls through to the on-foot branch.
            Ped driver = unitVehicle
                ? snapshot.Officers.FirstOrDefault(ped => ped && ped == unitVehicle.Driver)
                : null;

            if (unitVehicle && driver)
            {
                PrepareOfficer(driver);
                NativeFunction.Natives.CLEAR_PED_TASKS(driver);
                // The destination is the player's position read once at call time. The driver does
                // not track the player as they move, so the command must be issued again to update
                // the target.
                NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(
                    driver,
                    unitVehicle,
                    player.Position.X,
                    player.Position.Y,
                    player.Position.Z,
                    22f,
                    447,
                    12f);

                foreach (Ped passenger in snapshot.Officers.Where(ped => ped && ped != driver))
                {
                    PrepareOfficer(passenger);
                    // A passenger already in the unit vehicle keeps its current tasks. Clearing
                    // them would pull it out of the seat it already has.
                    if (passenger.CurrentVehicle == unitVehicle)
                    {
                        continue;
                    }

                    NativeFunction.Natives.CLEAR_PED_TASKS(passenger);
                    NativeFunction.Natives.TASK_ENTER_VEHICLE(
                        passenger,
                        unitVehicle,
                        10000,
                        -2,
                        2f,
                        1,
                        0);
                }

                return;
            }

            // In the on-foot mode each live officer has its tasks cleared and is tasked to follow
            // the player at a fixed offset.
            foreach (Ped ped in snapshot.Officers.Where(ped => ped))
            {
                PrepareOfficer(ped);
                NativeFunction.Natives.CLEAR_PED_TASKS(ped);
                NativeFunction.Natives.TASK_FOLLOW_TO_OFFSET_OF_ENTITY(
                    ped,
                    player,
                    0f,
                    -2f,
                    0f,
                    2f,
                    -1,
                    3f,
                    true);
            }
        }

        /// <summary>
        /// Clears every live officer's tasks and tasks them to stand still. If the vehicle has any
        /// driver, that driver also gets a timed temporary vehicle action, even when the driver is
        /// not one of the unit's officers.
        /// </summary>
        private static void IssueHoldPosition(ManagedBackupUnitSnapshot snapshot)
        {
            foreach (Ped ped in snapshot.Officers.Where(ped => ped))
            {
                PrepareOfficer(ped);
                NativeFunction.Natives.CLEAR_PED_TASKS(ped);
                NativeFunction.Natives.TASK_STAND_STILL(ped, -1);
            }

            if (snapshot.Vehicle && snapshot.Vehicle.Driver)
            {
                NativeFunction.Natives.TASK_VEHICLE_TEMP_ACTION(snapshot.Vehicle.Driver, snapshot.Vehicle, 27, 4000);
            }
        }

        /// <summary>
        /// Needs a free suspect in front of the player and a lead officer. It only starts a scene
        /// action and reports success; the arrest itself runs later in ExecuteArrestScene. Each
        /// tick until then, the target is kept steady for the arrest using the elapsed time.
        /// </summary>
        private static bool TryArrestSuspect(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            Ped suspect = FindPlayerFacingTargetPed(requireFreeSuspect: true);
            if (!suspect)
            {
                statusMessage = "No non-cop suspect was found in front of you.";
                return false;
            }

            Ped officer = GetLeadOfficer(snapshot);
            if (!officer)
            {
                statusMessage = "No officer is available for that action.";
                return false;
            }

            StartPedSceneAction(
                officer,
                suspect,
                2.1f,
                "CalloutResponse.SceneAction.ArrestSuspect",
                delegate(Ped currentOfficer, Ped target, int elapsedMilliseconds)
                {
                    StabilizePedTargetForArrest(currentOfficer, target, elapsedMilliseconds);
                },
                delegate(Ped currentOfficer, Ped target)
                {
                    ExecuteArrestScene(currentOfficer, target);
                });
            statusMessage = snapshot.DisplayName + " told to arrest the suspect.";
            return true;
        }

        /// <summary>
        /// Same flow as the arrest, with requireFreeSuspect false, so the target does not have to
        /// be a free suspect. The search runs in ExecuteSuspectSearchScene once the scene action
        /// completes.
        /// </summary>
        private static bool TrySearchSuspect(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            Ped suspect = FindPlayerFacingTargetPed(requireFreeSuspect: false);
            if (!suspect)
            {
                statusMessage = "No non-cop pedestrian was found in front of you.";
                return false;
            }

            Ped officer = GetLeadOfficer(snapshot);
            if (!officer)
            {
                statusMessage = "No officer is available for that action.";
                return false;
            }

            StartPedSceneAction(
                officer,
                suspect,
                1.65f,
                "CalloutResponse.SceneAction.SearchSuspect",
                delegate(Ped currentOfficer, Ped target, int elapsedMilliseconds)
                {
                    StabilizePedTargetForSearch(currentOfficer, target, elapsedMilliseconds);
                },
                delegate(Ped currentOfficer, Ped target)
                {
                    ExecuteSuspectSearchScene(currentOfficer, target);
                });
            statusMessage = snapshot.DisplayName + " told to search the suspect.";
            return true;
        }

        /// <summary>
        /// Targets the vehicle in front of the player. Unlike the ped actions it passes only a
        /// completion delegate, with no distance value and no per-tick stabilizing step.
        /// </summary>
        private static bool TrySearchVehicle(ManagedBackupUnitSnapshot snapshot, out string statusMessage)
        {
            Vehicle vehicle = FindPlayerFacingTargetVehicle();
            if (!vehicle)
            {
                statusMessage = "No vehicle was found in front of you.";
                return false;
            }

            Ped officer = GetLeadOfficer(snapshot);
            if (!officer)
            {
                statusMessage = "No officer is available for that action.";
                return false;
            }

            StartVehicleSceneAction(
                officer,
                vehicle,
                "CalloutResponse.SceneAction.SearchVehicle",
                delegate(Ped currentOfficer, Vehicle targetVehicle)
                {
                    ExecuteVehicleSearchScene(currentOfficer, targetVehicle);
                });
            statusMessage = snapshot.DisplayName + " told to search the vehicle.";
            return true;
        }
    }
}
