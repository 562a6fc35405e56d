/*
 * Uses a NativeLspdfrProvider the way a plugin user would. Each test creates one and sends a
 * single Code 2 patrol unit through SendUnit, then issues orders and checks the exact status
 * messages and the world afterwards. AssertOrder and AssertRefused wrap TryIssueUnitCommand and
 * expect success or refusal with a given message; success messages are expected to start with the
 * unit's display name. RageHost.RunUntil lets units act, and entities are dismissed by hand to
 * show how the provider treats units that lose their officers or vehicle.
 */
using System;
using System.Linq;
using CalloutResponse.Core.Providers;
using Rage;
using Rage.Native;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// The public API a plugin user has: a NativeLspdfrProvider of their own, made while on duty.
    /// The player stands at the origin facing +Y; each unit is sent towards (-50, 0, 0), so it
    /// appears 10 m east of the player, beside (not in front of) them.
    /// </summary>
    public class ManagedUnitTests
    {
        private const string NoAutoBackup = "[Auto]\nEnabled=false\n";

        [Fact]
        public void NativeProviderListsItsUnitOrdersItAndDismissesIt()
        {
            using (new PluginSession(NoAutoBackup))
            {
                NativeLspdfrProvider provider = SendUnit(out ManagedBackupUnitSnapshot unit);
                // A Native patrol unit arrives with two officers and a vehicle.
                Assert.Equal("Patrol", unit.UnitTypeLabel);
                Assert.Equal(2, unit.ActiveOfficerCount);
                Assert.True(unit.HasVehicle);

                AssertOrder(provider, unit, ManagedBackupUnitCommand.HoldPosition, " told to hold position.");
                // Holding is shown by the vehicle keeping exactly the same position over 300 of
                // host run time.
                Vector3 heldAt = unit.Vehicle.Position;
                RageHost.Run(300);
                Assert.Equal(heldAt, unit.Vehicle.Position);

                AssertOrder(provider, unit, ManagedBackupUnitCommand.LeaveVehicle, " told to leave the vehicle.");
                Assert.All(unit.Officers, officer => Assert.Null(officer.CurrentVehicle));
                AssertOrder(provider, unit, ManagedBackupUnitCommand.EnterVehicle, " told to enter the vehicle.");
                Assert.All(unit.Officers, officer => Assert.Same(unit.Vehicle, officer.CurrentVehicle));

                // The player moves 30 m south and 10 m east before the follow order, and the
                // vehicle must close to within 13 m.
                PluginSession.Player.Position = new Vector3(10f, -30f, 0f);
                AssertOrder(provider, unit, ManagedBackupUnitCommand.FollowPlayer, " told to follow.");
                Assert.True(RageHost.RunUntil(() => unit.Vehicle.DistanceTo(PluginSession.Player) <= 13f, 3000), "the unit did not follow the player");

                // The suspect stands 5 m in front of the moved player, who faces +Y. The arrest is
                // confirmed by the world line reporting the ped cuffed.
                Ped suspect = RageHost.SpawnPed("a_m_y_hipster_01", new Vector3(10f, -25f, 0f));
                AssertOrder(provider, unit, ManagedBackupUnitCommand.ArrestSuspect, " told to arrest the suspect.");
                Assert.True(RageHost.RunUntil(() => PluginSession.WorldLine(suspect).Contains(" cuffed"), 5000), "the suspect was not arrested");

                // Dismissal empties the list and removes both the vehicle and the officers. A Rage
                // entity converts to false once it is no longer valid.
                Assert.True(provider.TryDismissUnit(unit.UnitId, out string statusMessage), statusMessage);
                Assert.Equal(unit.DisplayName + " dismissed.", statusMessage);
                Assert.Empty(provider.GetManagedUnits());
                Assert.False(unit.Vehicle);
                Assert.DoesNotContain(unit.Officers, officer => officer);
            }
        }

        /// <summary>
        /// Arrest needs a free non-cop ped in front of the player; searching a suspect takes a
        /// cuffed one too, and the lead officer goes to it.
        /// </summary>
        [Fact]
        public void ArrestAndSearchSuspectTakeOnlyANonCopPedInFrontOfThePlayer()
        {
            using (new PluginSession(NoAutoBackup))
            {
                NativeLspdfrProvider provider = SendUnit(out ManagedBackupUnitSnapshot unit);
                AssertOrder(provider, unit, ManagedBackupUnitCommand.HoldPosition, " told to hold position.");
                // One cop ahead and one civilian 6 m behind: neither counts, so the search is
                // refused.
                RageHost.SpawnPed("s_m_y_cop_01", new Vector3(0f, 6f, 0f));
                RageHost.SpawnPed("a_m_y_hipster_01", new Vector3(0f, -6f, 0f));
                AssertRefused(provider, unit, ManagedBackupUnitCommand.SearchSuspect, "No non-cop pedestrian was found in front of you.");

                Ped cuffedPed = RageHost.SpawnPed("a_m_y_hipster_01", new Vector3(1f, 8f, 0f));
                // The native arrest task leaves this ped cuffed. Arrest refuses it as not free,
                // while search accepts it and an officer walks up to it.
                NativeFunction.Natives.TASK_ARREST_PED(unit.Officers[0], cuffedPed);
                AssertRefused(provider, unit, ManagedBackupUnitCommand.ArrestSuspect, "No non-cop suspect was found in front of you.");
                AssertOrder(provider, unit, ManagedBackupUnitCommand.SearchSuspect, " told to search the suspect.");
                Assert.True(RageHost.RunUntil(() => unit.Officers.Any(officer => officer.DistanceTo(cuffedPed) <= 2.5f), 4000), "no officer went to the cuffed ped");
            }
        }

        /// <summary>
        /// Searching a vehicle needs one in front of the player with no cop aboard; the lead
        /// officer then goes to it.
        /// </summary>
        [Fact]
        public void SearchVehicleTakesOnlyAVehicleInFrontOfThePlayerWithNoCopAboard()
        {
            using (new PluginSession(NoAutoBackup))
            {
                NativeLspdfrProvider provider = SendUnit(out ManagedBackupUnitSnapshot unit);
                AssertOrder(provider, unit, ManagedBackupUnitCommand.HoldPosition, " told to hold position.");
                // Seat -1 is the driver's seat, so the car ahead has a cop aboard, and the other
                // car is 15 m behind. Both are passed over.
                Vehicle copCar = RageHost.SpawnVehicle("sultan", new Vector3(0f, 15f, 0f));
                RageHost.SetSeat(RageHost.SpawnPed("s_m_y_cop_01", copCar.Position), copCar, -1);
                RageHost.SpawnVehicle("sultan", new Vector3(0f, -15f, 0f));
                AssertRefused(provider, unit, ManagedBackupUnitCommand.SearchVehicle, "No vehicle was found in front of you.");

                // A civilian car 4 m to the side and 10 m ahead counts as in front.
                Vehicle civilianCar = RageHost.SpawnVehicle("sultan", new Vector3(4f, 10f, 0f));
                AssertOrder(provider, unit, ManagedBackupUnitCommand.SearchVehicle, " told to search the vehicle.");
                Assert.True(RageHost.RunUntil(() => unit.Officers.Any(officer => officer.DistanceTo(civilianCar) <= 4f), 4000), "no officer went to the vehicle in front");
            }
        }

        [Fact]
        public void NativeProviderRefusesProviderBackedOrdersWithTheirMessages()
        {
            using (new PluginSession(NoAutoBackup))
            {
                NativeLspdfrProvider provider = SendUnit(out ManagedBackupUnitSnapshot unit);
                // Transport, spike strips and perimeter work each need a provider-backed path and
                // are refused with fixed messages. The role release is refused because no role was
                // assigned, and the separate transport request is refused for Native LSPDFR.
                AssertRefused(provider, unit, ManagedBackupUnitCommand.TransportArrestee, "Transport is only available through a provider-backed transport path.");
                AssertRefused(provider, unit, ManagedBackupUnitCommand.DeploySpikeStripQuick, "Spike strip deployment is only available through a provider-backed path.");
                AssertRefused(provider, unit, ManagedBackupUnitCommand.DeploySpikeStripManual, "Spike strip deployment is only available through a provider-backed path.");
                AssertRefused(provider, unit, ManagedBackupUnitCommand.AssignPerimeterVehicle, "Roadblock and perimeter actions are only available through a provider-backed path.");
                AssertRefused(provider, unit, ManagedBackupUnitCommand.AssignPerimeterOnFoot, "Roadblock and perimeter actions are only available through a provider-backed path.");
                AssertRefused(provider, unit, ManagedBackupUnitCommand.ReleaseTacticalRole, unit.DisplayName + " does not currently have an assigned tactical role.");
                Assert.False(provider.TryRequestTransport(unit.UnitId, out string transportMessage));
                Assert.Equal("Transport requests are not available via Native LSPDFR.", transportMessage);
            }
        }

        /// <summary>
        /// Enter and leave refuse a unit already in or out; a unit whose vehicle is gone cannot
        /// enter it and follows the player on foot instead.
        /// </summary>
        [Fact]
        public void EnterAndLeaveRefuseAUnitAlreadyInOrOutAndAUnitWithoutItsVehicleFollowsOnFoot()
        {
            using (new PluginSession(NoAutoBackup))
            {
                NativeLspdfrProvider provider = SendUnit(out ManagedBackupUnitSnapshot unit);
                // The unit arrives seated, so entering is refused until it has left.
                AssertRefused(provider, unit, ManagedBackupUnitCommand.EnterVehicle, unit.DisplayName + " is already in the vehicle.");
                AssertOrder(provider, unit, ManagedBackupUnitCommand.LeaveVehicle, " told to leave the vehicle.");
                AssertRefused(provider, unit, ManagedBackupUnitCommand.LeaveVehicle, unit.DisplayName + " is already out of the vehicle.");

                // With the vehicle dismissed, entering is refused. The follow order then sends the
                // officers on foot to about 2 m behind the player at the origin.
                unit.Vehicle.Dismiss();
                AssertRefused(provider, unit, ManagedBackupUnitCommand.EnterVehicle, "That unit does not have a tracked vehicle.");
                AssertOrder(provider, unit, ManagedBackupUnitCommand.FollowPlayer, " told to follow.");
                Vector3 behindPlayer = new Vector3(0f, -2f, 0f);
                Assert.True(RageHost.RunUntil(() => unit.Officers.All(officer => officer.DistanceTo(behindPlayer) <= 3.5f), 3000), "the officers did not follow the player on foot");
            }
        }

        /// <summary>
        /// An unknown id is refused for orders and dismissal; a unit whose officers are all gone
        /// stays listed while its vehicle exists but refuses orders, and is dropped once the
        /// vehicle is gone too.
        /// </summary>
        [Fact]
        public void OrdersAreRefusedForUnknownUnitsAndForUnitsWhoseOfficersAreGone()
        {
            using (new PluginSession(NoAutoBackup))
            {
                NativeLspdfrProvider provider = SendUnit(out ManagedBackupUnitSnapshot unit);
                // An id the provider never issued is refused with the same message for orders and
                // for dismissal.
                Assert.False(provider.TryIssueUnitCommand("native-99", ManagedBackupUnitCommand.FollowPlayer, out string orderMessage));
                Assert.Equal("That Native unit is no longer tracked.", orderMessage);
                Assert.False(provider.TryDismissUnit("native-99", out string dismissMessage));
                Assert.Equal("That Native unit is no longer tracked.", dismissMessage);

                // With every officer gone, the unit stays listed because its vehicle still exists.
                // It shows zero active officers and refuses orders, and it is dropped once the
                // vehicle goes too.
                foreach (Ped officer in unit.Officers)
                {
                    officer.Dismiss();
                }

                ManagedBackupUnitSnapshot listed = Assert.Single(provider.GetManagedUnits());
                Assert.Equal(0, listed.ActiveOfficerCount);
                AssertRefused(provider, unit, ManagedBackupUnitCommand.HoldPosition, "That Native unit is no longer active.");

                unit.Vehicle.Dismiss();
                Assert.Empty(provider.GetManagedUnits());
            }
        }

        /// <summary>
        /// Initializes the provider, then requests one unit towards (-50, 0, 0). Assert.Single both
        /// fetches the unit and proves exactly one is tracked.
        /// </summary>
        private static NativeLspdfrProvider SendUnit(out ManagedBackupUnitSnapshot unit)
        {
            var provider = new NativeLspdfrProvider();
            Assert.True(provider.Initialize());
            Assert.True(provider.RequestUnit(new Vector3(-50f, 0f, 0f), ResponseUnitKind.Patrol, ManualRequestCode.Code2, out string statusMessage), statusMessage);
            unit = Assert.Single(provider.GetManagedUnits());
            return provider;
        }

        private static void AssertOrder(NativeLspdfrProvider provider, ManagedBackupUnitSnapshot unit, ManagedBackupUnitCommand command, string expectedMessageEnd)
        {
            // The status message is the assertion text, so a failed order shows why it was
            // refused.
            Assert.True(provider.TryIssueUnitCommand(unit.UnitId, command, out string statusMessage), statusMessage);
            Assert.Equal(unit.DisplayName + expectedMessageEnd, statusMessage);
        }

        private static void AssertRefused(NativeLspdfrProvider provider, ManagedBackupUnitSnapshot unit, ManagedBackupUnitCommand command, string expectedMessage)
        {
            Assert.False(provider.TryIssueUnitCommand(unit.UnitId, command, out string statusMessage));
            Assert.Equal(expectedMessage, statusMessage);
        }
    }
}
