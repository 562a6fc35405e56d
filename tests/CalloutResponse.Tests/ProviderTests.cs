/*
 * Tests how backup providers are found and chosen, and how each one turns unit requests into calls
 * on its backup plugin. The session-based tests install plugins beside the plugin, go on duty, and
 * read results from EntryPoint, the world listing and the lines the hosts print, such as "[ub]"
 * and "[pr]". SelectProvider and ResponderTracker are also tested directly, with no session: a
 * FakeProvider feeds only a kind and an availability flag into the selection order. Helpers at the
 * end clear output before each request, open the manual menu after a callout and count blips in
 * the world listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Providers;
using CalloutResponse.Core.Responders;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    public class ProviderTests
    {
        /// <summary>
        /// Automatic backup is off, so only the requests made here spawn units, and the zero gap
        /// lets consecutive Enter presses each send a unit.
        /// </summary>
        private const string ManualOnlyConfig = "[Auto]\nEnabled=false\n[Manual]\nDelayBetweenUnitsMs=0\n";

        /// <summary>
        /// The detected summary lists providers in the same order whatever the install order, as
        /// rows three and four show. The last row shows a preferred provider beating the otherwise
        /// higher-ranked PolicingRedefined.
        /// </summary>
        [Theory]
        [InlineData("", "Auto", ProviderKind.NativeLspdfr, "Native LSPDFR:Ready")]
        [InlineData("UltimateBackup", "Auto", ProviderKind.UltimateBackup, "Native LSPDFR:Ready, Ultimate Backup:Ready")]
        [InlineData("UltimateBackup,PolicingRedefined", "Auto", ProviderKind.PolicingRedefined, "Native LSPDFR:Ready, Policing Redefined:Ready, Ultimate Backup:Ready")]
        [InlineData("UltimateBackup,PolicingRedefined", "UltimateBackup", ProviderKind.UltimateBackup, "Native LSPDFR:Ready, Policing Redefined:Ready, Ultimate Backup:Ready")]
        public void GoingOnDutyDetectsInstalledProvidersAndChoosesThePreferredElsePolicingRedefinedThenUltimateBackupThenNative(
            string installedPlugins, string preferredProvider, ProviderKind expectedActiveKind, string expectedDetected)
        {
            // RemoveEmptyEntries turns the empty first row into no installed plugins, so only the
            // native provider is found.
            string[] plugins = installedPlugins.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            using (new PluginSession("[General]\nPreferredProvider=" + preferredProvider + "\n", plugins))
            {
                Assert.Equal(expectedDetected, EntryPoint.AvailableProviderSummary);
                Assert.Equal(expectedActiveKind, EntryPoint.ActiveProvider.Kind);
            }
        }

        /// <summary>
        /// Issue 7 and job 15: the chosen provider sends every unit kind picked in the manual
        /// backup menu (Ultimate Backup has no coroner call), and "Dismiss Callout Response Units"
        /// removes them all and counts the responders back to zero.
        /// </summary>
        [Theory]
        [InlineData("", "police,police,riot,ambulance,firetruk,coroner")]
        [InlineData("UltimateBackup", "police,sheriff,riot,ambulance,firetruk")]
        [InlineData("PolicingRedefined", "police,sheriff,riot,ambulance,firetruk,coroner")]
        public void ManualMenuSendsEveryUnitKindThroughTheChosenProviderAndDismissAllRemovesThem(string installedPlugin, string expectedVehicleModels)
        {
            // An empty name means nothing is installed and the native provider is used.
            string[] plugins = installedPlugin.Length == 0 ? new string[0] : new[] { installedPlugin };
            using (new PluginSession(ManualOnlyConfig, plugins))
            {
                AcceptCalloutAndOpenManualMenu();
                // Seven rows down is the request type row. The loop sends six requests, one for
                // each kind, stepping right between them.
                PluginSession.Press(Keys.Down, 7);
                for (int kind = 0; kind < 6; kind++)
                {
                    if (kind > 0)
                    {
                        RageHost.Press(Keys.Right);
                    }

                    RageHost.Press(Keys.Enter);
                }

                PluginSession.WaitFor("en route.");
                // The native provider sends the second kind in a "police" vehicle too, so "police"
                // appears twice. The UltimateBackup row has five models because it refuses the
                // coroner.
                Assert.Equal(expectedVehicleModels.Split(',').OrderBy(model => model), World.GetAllVehicles().Select(vehicle => vehicle.Model.Name).OrderBy(model => model));
                int expectedUnits = expectedVehicleModels.Split(',').Length;
                // The count shown must equal the number of vehicles sent.
                PluginSession.WaitFor("Active Responders  " + expectedUnits + "/10");

                // The menu already printed "0/10" when it opened, so the output is cleared before
                // waiting for the count to return to zero.
                RageHost.ClearOutput();
                // From the request type row, three rows down reach the dismiss row.
                PluginSession.Press(Keys.Down, 3);
                RageHost.Press(Keys.Enter);

                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Dismissed responders across: ");
                PluginSession.WaitFor("Active Responders  0/10");
                Assert.Empty(World.GetAllVehicles());
                // Only the player ped remains, so the crews were removed along with their
                // vehicles.
                Assert.Equal(new[] { PluginSession.Player }, World.GetAllPeds());
            }
        }

        /// <summary>
        /// Job 15: a Native unit gets a vehicle blip and officer blips as the settings say, is
        /// listed, is dropped (blips and count too) once its vehicle and crew are gone, and the
        /// rest are counted down by dismiss-all.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void NativeUnitsGetBlipsPerSettingsAndAreCountedDownWhenGoneOrDismissed(bool showVehicleBlips, bool showOfficerBlips)
        {
            // bool.ToString writes "True" or "False" into the INI text.
            string config = ManualOnlyConfig + "[General]\nShowVehicleBlips=" + showVehicleBlips + "\nShowOfficerBlips=" + showOfficerBlips + "\n";
            using (new PluginSession(config))
            {
                AcceptCalloutAndOpenManualMenu();
                // Two Enters on the dispatch row send two patrol units.
                PluginSession.Press(Keys.Down, 8);
                RageHost.Press(Keys.Enter);
                RageHost.Press(Keys.Enter);
                PluginSession.WaitFor("en route.");

                var provider = (NativeLspdfrProvider)EntryPoint.ActiveProvider;
                IReadOnlyList<ManagedBackupUnitSnapshot> units = provider.GetManagedUnits();
                Assert.Equal(2, units.Count);
                Assert.Equal(showVehicleBlips ? 2 : 0, CountBlips("on vehicle "));
                // Four officer blips for two units means each native unit carries two officers.
                Assert.Equal(showOfficerBlips ? 4 : 0, CountBlips("on ped "));
                Assert.Equal(2, EntryPoint.ResponderTracker.ActiveRequestedCount);

                ManagedBackupUnitSnapshot goneUnit = units[0];
                // The vehicle and crew of one unit are dismissed directly, without the plugin. The
                // provider has to notice this on its own during the following ticks.
                goneUnit.Vehicle.Dismiss();
                foreach (Ped officer in goneUnit.Officers)
                {
                    officer.Dismiss();
                }

                RageHost.Run(100);
                // Only the second unit is still listed, and its blips and the responder count drop
                // by one unit's worth.
                Assert.Equal(new[] { units[1].UnitId }, provider.GetManagedUnits().Select(unit => unit.UnitId));
                Assert.Equal(showVehicleBlips ? 1 : 0, CountBlips("on vehicle "));
                Assert.Equal(showOfficerBlips ? 2 : 0, CountBlips("on ped "));
                Assert.Equal(1, EntryPoint.ResponderTracker.ActiveRequestedCount);

                Assert.True(provider.DismissAll(out _));
                Assert.Empty(provider.GetManagedUnits());
                // "on " matches blips attached to either a vehicle or a ped, so no blips of any
                // kind are left.
                Assert.Equal(0, CountBlips("on "));
                Assert.Equal(0, EntryPoint.ResponderTracker.ActiveRequestedCount);
            }
        }

        [Fact]
        public void SelectProviderTakesTheAvailablePreferredElsePolicingRedefinedThenUltimateBackupThenNativeThenAnyOther()
        {
            var native = new FakeProvider(ProviderKind.NativeLspdfr, true);
            var unavailableNative = new FakeProvider(ProviderKind.NativeLspdfr, false);
            var policingRedefined = new FakeProvider(ProviderKind.PolicingRedefined, true);
            var unavailablePolicingRedefined = new FakeProvider(ProviderKind.PolicingRedefined, false);
            var ultimateBackup = new FakeProvider(ProviderKind.UltimateBackup, true);
            // Casting 99 gives a kind with no rank in the order, which is taken only when nothing
            // ranked is available.
            var otherKind = new FakeProvider((ProviderKind)99, true);

            // A null or empty list, or one holding only nulls and unavailable providers, yields
            // null. An unavailable provider is not chosen even when it is the preferred one.
            Assert.Null(BackupProviderLoader.SelectProvider(null, ProviderKind.Auto));
            Assert.Null(BackupProviderLoader.SelectProvider(new IBackupProvider[0], ProviderKind.Auto));
            Assert.Null(BackupProviderLoader.SelectProvider(new IBackupProvider[] { null, unavailableNative }, ProviderKind.NativeLspdfr));
            // An available preferred provider wins regardless of its position in the list.
            Assert.Same(native, BackupProviderLoader.SelectProvider(new IBackupProvider[] { policingRedefined, ultimateBackup, native }, ProviderKind.NativeLspdfr));
            Assert.Same(policingRedefined, BackupProviderLoader.SelectProvider(new IBackupProvider[] { native, ultimateBackup, policingRedefined }, ProviderKind.Auto));
            // If the preferred provider is unavailable, selection falls back to the ranking, where
            // UltimateBackup comes before native.
            Assert.Same(ultimateBackup, BackupProviderLoader.SelectProvider(new IBackupProvider[] { native, unavailablePolicingRedefined, ultimateBackup }, ProviderKind.PolicingRedefined));
            // A preferred kind that is absent falls back the same way. Native outranks the
            // unranked kind, and null entries are skipped.
            Assert.Same(native, BackupProviderLoader.SelectProvider(new IBackupProvider[] { otherKind, null, native }, ProviderKind.UltimateBackup));
            Assert.Same(otherKind, BackupProviderLoader.SelectProvider(new IBackupProvider[] { unavailableNative, otherKind }, ProviderKind.Auto));
        }

        [Fact]
        public void ResponderTrackerCountsEachKindAndNeverCountsBelowZero()
        {
            var tracker = new ResponderTracker();
            tracker.RegisterRequest(ResponseUnitKind.Patrol, "Native LSPDFR");
            // A blank provider name still counts the unit. The summary names the provider from the
            // latest named registration, here UltimateBackup.
            tracker.RegisterRequest(ResponseUnitKind.Patrol, " ");
            tracker.RegisterRequest(ResponseUnitKind.Swat, "Ultimate Backup");
            // The summary shows the total, the provider name, and each kind with a nonzero count.
            Assert.Equal("3 via Ultimate Backup (Patrol:2, Swat:1)", tracker.BuildSummary());

            // Unregistering a kind with no count changes nothing, and the name passed with it is
            // not adopted.
            tracker.UnregisterRequest(ResponseUnitKind.Ambulance, "Policing Redefined");
            tracker.UnregisterRequest(ResponseUnitKind.Swat);
            // A second Swat unregister would take Swat below zero, but it stays at zero and drops
            // out of the summary.
            tracker.UnregisterRequest(ResponseUnitKind.Swat);
            Assert.Equal(2, tracker.ActiveRequestedCount);
            Assert.Equal("2 via Ultimate Backup (Patrol:2)", tracker.BuildSummary());

            // Unregistering a counted kind with a name makes that name the provider shown in the
            // summary.
            tracker.UnregisterRequest(ResponseUnitKind.Patrol, "Native LSPDFR");
            Assert.Equal("1 via Native LSPDFR (Patrol:1)", tracker.BuildSummary());

            tracker.Clear();
            // After Clear the summary is just the total, with no provider. A later registration
            // without a name reports "None".
            Assert.Equal("0", tracker.BuildSummary());
            tracker.RegisterRequest(ResponseUnitKind.Firetruck);
            Assert.Equal("1 via None (Firetruck:1)", tracker.BuildSummary());
        }

        [Fact]
        public void UltimateBackupSendsCodeThreeAsCodeThreeOtherCodesAsCodeTwoPatrolsAsPursuitBackupInAPursuitAndRefusesCoroner()
        {
            using (new PluginSession(ManualOnlyConfig, "UltimateBackup"))
            {
                IBackupProvider provider = EntryPoint.ActiveProvider;
                var target = new Vector3(30f, 40f, 0f);
                // Codes 1 and 2 both map to callCode2Backup and Code 3 to callCode3Backup, while a
                // SWAT request goes through callCode3SwatBackup even at Code 1. The target prints
                // as 30.0, 40.0, 0.0.
                AssertRequestPrints(provider, target, ResponseUnitKind.Patrol, ManualRequestCode.Code1, "[ub] callCode2Backup(False, False): police with 2 x s_m_y_cop_01 responding to 30.0, 40.0, 0.0");
                AssertRequestPrints(provider, target, ResponseUnitKind.StatePatrol, ManualRequestCode.Code2, "[ub] callCode2Backup(False, True): sheriff");
                AssertRequestPrints(provider, target, ResponseUnitKind.Patrol, ManualRequestCode.Code3, "[ub] callCode3Backup(False, False): police");
                AssertRequestPrints(provider, target, ResponseUnitKind.Swat, ManualRequestCode.Code1, "[ub] callCode3SwatBackup(False, True): riot");

                // During a pursuit, a Code 3 state patrol goes through callPursuitBackup, while an
                // ambulance still uses callAmbulance.
                LspdfrHost.StartPursuit();
                AssertRequestPrints(provider, target, ResponseUnitKind.StatePatrol, ManualRequestCode.Code3, "[ub] callPursuitBackup(False, True): sheriff");
                AssertRequestPrints(provider, target, ResponseUnitKind.Ambulance, ManualRequestCode.Code3, "[ub] callAmbulance(): ambulance");
                LspdfrHost.EndPursuit();

                int vehicleCount = World.GetAllVehicles().Length;
                // The coroner request returns false and spawns no vehicle.
                Assert.False(provider.RequestUnit(target, ResponseUnitKind.Coroner, ManualRequestCode.Code2, out _));
                Assert.Equal(vehicleCount, World.GetAllVehicles().Length);
            }
        }

        [Fact]
        public void PolicingRedefinedSendsEachCodeAsItsOwnCodeToTheTarget()
        {
            using (new PluginSession(ManualOnlyConfig, "PolicingRedefined"))
            {
                IBackupProvider provider = EntryPoint.ActiveProvider;
                var target = new Vector3(30f, 40f, 0f);
                // Each unit kind maps to a request type of its own, and the chosen code is passed
                // through unchanged.
                AssertRequestPrints(provider, target, ResponseUnitKind.Patrol, ManualRequestCode.Code1, "[pr] RequestBackup(LocalPatrol, Code1, 30.0, 40.0, 0.0, True, False, True): police");
                AssertRequestPrints(provider, target, ResponseUnitKind.Swat, ManualRequestCode.Code2, "[pr] RequestBackup(NooseSWAT, Code2, 30.0, 40.0, 0.0, True, False, True): riot");
                AssertRequestPrints(provider, target, ResponseUnitKind.Coroner, ManualRequestCode.Code3, "[pr] RequestBackup(Coroner, Code3, 30.0, 40.0, 0.0, True, False, True): coroner");
            }
        }

        private static void AssertRequestPrints(IBackupProvider provider, Vector3 target, ResponseUnitKind unitKind, ManualRequestCode code, string expectedLine)
        {
            // Clearing first means the check below only sees lines printed by this request. The
            // status message becomes the failure text.
            RageHost.ClearOutput();
            Assert.True(provider.RequestUnit(target, unitKind, code, out string statusMessage), statusMessage);
            Assert.Contains(RageHost.Output, line => line.StartsWith(expectedLine, StringComparison.Ordinal));
        }

        private static void AcceptCalloutAndOpenManualMenu()
        {
            // The scene is 60 m north of the player at the origin.
            LspdfrHost.AcceptCallout("TestCallout", new Vector3(0f, 60f, 0f), "Test Callout", "Suspicious vehicle", "Check it out");
            RageHost.Run(100);
            RageHost.Press(Keys.N);
            PluginSession.WaitFor("[menu] Manual Backup Request");
        }

        private static int CountBlips(string attachedTo)
        {
            // Each blip appears in the world listing as a line starting with "blip" that names
            // what it is attached to.
            return RageHost.DescribeWorld().Split('\n').Count(line => line.StartsWith("blip", StringComparison.Ordinal) && line.Contains(attachedTo));
        }

        /// <summary>
        /// RequestUnit and DismissAll throw, so the SelectProvider test passes only if selection
        /// never calls them. Initialize simply reports whether the provider is available.
        /// </summary>
        private sealed class FakeProvider : IBackupProvider
        {
            public FakeProvider(ProviderKind kind, bool isAvailable)
            {
                Kind = kind;
                IsAvailable = isAvailable;
            }

            public ProviderKind Kind { get; }

            public string DisplayName => Kind.ToString();

            public bool IsAvailable { get; }

            public ProviderCapabilities Capabilities => ProviderCapabilities.Default;

            public bool Initialize() => IsAvailable;

            public bool RequestUnit(Vector3 targetPosition, ResponseUnitKind unitKind, ManualRequestCode responseCode, out string statusMessage)
            {
                throw new NotSupportedException();
            }

            public bool DismissAll(out string statusMessage)
            {
                throw new NotSupportedException();
            }
        }
    }
}
