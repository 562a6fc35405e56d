/*
 * Requests backup through LSPDFR's own backup API, then tracks each returned vehicle as a managed
 * unit with a generated ID, a crew list and map blips. RequestUnit maps the unit kind to a native
 * backup type and requests it for the current agency. It records the vehicle in _spawnedVehicles
 * and _managedUnits, and for police kinds starts a background fiber that tries to add the crew to
 * an active pursuit. GetManagedUnits and TickManagedUnits prune invalid officers and units and
 * refresh blips. Command and dismiss calls look units up by ID and hand them to
 * BackupUnitCommandHelper, and every removal deletes the unit's blips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalloutResponse.Core.Bootstrap;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using Rage;

namespace CalloutResponse.Core.Providers
{
    public sealed class NativeLspdfrProvider : IBackupProvider, IBackupUnitManagerProvider, IBackupUnitRuntimeProvider, IBackupTransportProvider
    {
        /// <summary>
        /// Vehicles returned by RequestBackup. An entry leaves when its unit is removed or, in
        /// DismissAll, when the vehicle is no longer valid.
        /// </summary>
        private readonly List<Vehicle> _spawnedVehicles = new List<Vehicle>();
        /// <summary>
        /// Tracked units keyed by IDs such as "native-1", with case-insensitive lookups.
        /// </summary>
        private readonly Dictionary<string, ManagedUnit> _managedUnits = new Dictionary<string, ManagedUnit>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Grows with every tracked unit and is never reset, so IDs stay unique for the provider's
        /// lifetime.
        /// </summary>
        private int _nextManagedId = 1;

        public ProviderKind Kind => ProviderKind.NativeLspdfr;

        public string DisplayName => "Native LSPDFR";

        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Patrol, SWAT, ambulance and firetruck are already supported by default; this adds exact
        /// location, dismiss-all and coroner.
        /// </summary>
        public ProviderCapabilities Capabilities { get; } = new ProviderCapabilities
        {
            SupportsExactLocation = true,
            SupportsDismissAll = true,
            SupportsCoroner = true
        };

        /// <summary>
        /// LSPDFR counts as available only if it reports a non-blank current agency script name.
        /// Any exception during the query marks the provider unavailable.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                string agencyScriptName = Functions.GetCurrentAgencyScriptName();
                IsAvailable = !string.IsNullOrWhiteSpace(agencyScriptName);
                return IsAvailable;
            }
            catch
            {
                IsAvailable = false;
                return false;
            }
        }

        /// <summary>
        /// Returns false with a reason when the kind has no native mapping or LSPDFR returns no
        /// vehicle. On success the vehicle is tracked and, for patrol, state patrol and SWAT,
        /// watched for a pursuit to join.
        /// </summary>
        public bool RequestUnit(Vector3 targetPosition, ResponseUnitKind unitKind, ManualRequestCode responseCode, out string statusMessage)
        {
            EBackupUnitType nativeUnitType;

            switch (unitKind)
            {
                // Both patrol kinds map to the same local unit type; the state distinction
                // survives only in the tracked unit kind and its label.
                case ResponseUnitKind.Patrol:
                case ResponseUnitKind.StatePatrol:
                    nativeUnitType = EBackupUnitType.LocalUnit;
                    break;
                case ResponseUnitKind.Swat:
                    nativeUnitType = EBackupUnitType.SwatTeam;
                    break;
                case ResponseUnitKind.Ambulance:
                    nativeUnitType = EBackupUnitType.Ambulance;
                    break;
                case ResponseUnitKind.Firetruck:
                    nativeUnitType = EBackupUnitType.Firetruck;
                    break;
                case ResponseUnitKind.Coroner:
                    // Coroner is looked up by name at run time, first as "Coroner" and then as
                    // "MedicalExaminer". The request fails with a message when the loaded enum has
                    // neither member.
                    if (!TryGetNativeBackupUnitType("Coroner", out nativeUnitType) &&
                        !TryGetNativeBackupUnitType("MedicalExaminer", out nativeUnitType))
                    {
                        statusMessage = "Native LSPDFR does not expose a coroner backup type.";
                        return false;
                    }

                    break;
                default:
                    statusMessage = "Unsupported native request type.";
                    return false;
            }

            // Any code other than Code3 is sent as Code2.
            EBackupResponseType responseType = responseCode == ManualRequestCode.Code3
                ? EBackupResponseType.Code3
                : EBackupResponseType.Code2;

            string agencyScriptName = Functions.GetCurrentAgencyScriptName();
            Vehicle backupVehicle = Functions.RequestBackup(targetPosition, responseType, nativeUnitType, agencyScriptName, true, false);

            // The implicit bool conversion is false for a null or invalid vehicle, and both cases
            // are reported as no responding unit.
            if (!backupVehicle)
            {
                statusMessage = "Native LSPDFR did not return a responding unit.";
                return false;
            }

            _spawnedVehicles.Add(backupVehicle);
            TrackManagedUnit(backupVehicle, unitKind);

            if (unitKind == ResponseUnitKind.Patrol || unitKind == ResponseUnitKind.StatePatrol || unitKind == ResponseUnitKind.Swat)
            {
                BeginPursuitAttachWatch(backupVehicle);
            }

            statusMessage = $"{unitKind} requested via Native LSPDFR.";
            return true;
        }

        /// <summary>
        /// Searches the enum names case-insensitively and parses the match. A missing member or any
        /// exception yields false, with unitType left at LocalUnit.
        /// </summary>
        private static bool TryGetNativeBackupUnitType(string name, out EBackupUnitType unitType)
        {
            unitType = EBackupUnitType.LocalUnit;

            try
            {
                foreach (string existing in Enum.GetNames(typeof(EBackupUnitType)))
                {
                    if (!string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    unitType = (EBackupUnitType)Enum.Parse(typeof(EBackupUnitType), existing);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Mutable record of one tracked unit: its vehicle, the crew captured at request time, and
        /// the blips made for them. Officer blips are keyed by the ped handle as a string.
        /// </summary>
        private sealed class ManagedUnit
        {
            public string UnitId;
            public ResponseUnitKind UnitKind;
            public string DisplayName;
            public Vehicle Vehicle;
            public readonly List<Ped> Officers = new List<Ped>();
            public Blip VehicleBlip;
            public readonly Dictionary<string, Blip> OfficerBlips = new Dictionary<string, Blip>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The snapshot lists only officers that are still valid, but the vehicle is passed as
            /// is and may be invalid.
            /// </summary>
            public ManagedBackupUnitSnapshot ToSnapshot()
            {
                return new ManagedBackupUnitSnapshot
                {
                    UnitId = UnitId,
                    DisplayName = DisplayName,
                    UnitKind = UnitKind,
                    UnitTypeLabel = GetUnitLabel(UnitKind),
                    ProviderKind = ProviderKind.NativeLspdfr,
                    ProviderName = "Native LSPDFR",
                    Vehicle = Vehicle,
                    Officers = Officers.Where(ped => ped).ToList()
                };
            }
        }

        /// <summary>
        /// Prunes invalid units and refreshes blips before taking snapshots, then sorts the units
        /// by display name.
        /// </summary>
        public IReadOnlyList<ManagedBackupUnitSnapshot> GetManagedUnits()
        {
            CleanupInvalidUnits();
            TickManagedUnits();
            return _managedUnits.Values.Select(unit => unit.ToSnapshot()).OrderBy(unit => unit.DisplayName).ToList();
        }

        /// <summary>
        /// Unknown IDs are rejected. Otherwise invalid officers are removed first, and a unit with
        /// no valid officer left is refused before the command runs on a fresh snapshot.
        /// </summary>
        public bool TryIssueUnitCommand(string unitId, ManagedBackupUnitCommand command, out string statusMessage)
        {
            if (!_managedUnits.TryGetValue(unitId, out ManagedUnit unit))
            {
                statusMessage = "That Native unit is no longer tracked.";
                return false;
            }

            CleanupUnit(unit);
            if (!unit.Officers.Any(ped => ped))
            {
                statusMessage = "That Native unit is no longer active.";
                return false;
            }

            return BackupUnitCommandHelper.TryExecute(unit.ToSnapshot(), command, out statusMessage);
        }

        /// <summary>
        /// Only a handled dismissal removes the unit and decrements the responder count. If the
        /// helper reports failure, the unit stays tracked and can be dismissed again.
        /// </summary>
        public bool TryDismissUnit(string unitId, out string statusMessage)
        {
            if (!_managedUnits.TryGetValue(unitId, out ManagedUnit unit))
            {
                statusMessage = "That Native unit is no longer tracked.";
                return false;
            }

            bool handled = BackupUnitCommandHelper.TryDismiss(unit.ToSnapshot(), out statusMessage);
            if (handled)
            {
                RemoveManagedUnit(unitId, adjustTracker: true);
            }

            return handled;
        }

        public bool SupportsTransportRequests => false;

        /// <summary>
        /// Always fails with a message, matching SupportsTransportRequests being false.
        /// </summary>
        public bool TryRequestTransport(string unitId, out string statusMessage)
        {
            statusMessage = "Transport requests are not available via Native LSPDFR.";
            return false;
        }

        /// <summary>
        /// Drops units that have lost both vehicle and crew, then brings each remaining unit's
        /// blips in line with the current config.
        /// </summary>
        public void TickManagedUnits()
        {
            CleanupInvalidUnits();
            foreach (ManagedUnit unit in _managedUnits.Values)
            {
                UpdateBlips(unit);
            }
        }

        /// <summary>
        /// Each unit is removed even when the helper's dismissal fails, and the method reports
        /// success in every case.
        /// </summary>
        public bool DismissAll(out string statusMessage)
        {
            // Copies the keys first because RemoveManagedUnit changes the dictionary during the
            // loop.
            List<string> ids = _managedUnits.Keys.ToList();
            foreach (string unitId in ids)
            {
                if (!_managedUnits.TryGetValue(unitId, out ManagedUnit unit))
                {
                    continue;
                }

                BackupUnitCommandHelper.TryDismiss(unit.ToSnapshot(), out _);
                RemoveManagedUnit(unitId, adjustTracker: true);
            }

            // Walks backwards so RemoveAt skips no entries; only vehicles that are no longer valid
            // are dropped here.
            for (int i = _spawnedVehicles.Count - 1; i >= 0; i--)
            {
                Vehicle vehicle = _spawnedVehicles[i];
                if (!vehicle)
                {
                    _spawnedVehicles.RemoveAt(i);
                }
            }

            statusMessage = "Dismissed tracked Native LSPDFR responders.";
            return true;
        }

        /// <summary>
        /// Captures only the driver and passengers present when the vehicle is returned; peds who
        /// board later are never added.
        /// </summary>
        private void TrackManagedUnit(Vehicle vehicle, ResponseUnitKind unitKind)
        {
            if (!vehicle)
            {
                return;
            }

            // IDs take the form "native-N" with N taken from _nextManagedId. For example, the
            // first unit is "native-1" and the counter becomes 2.
            ManagedUnit unit = new ManagedUnit
            {
                UnitId = "native-" + _nextManagedId++,
                UnitKind = unitKind,
                DisplayName = EntryPoint.GenerateManagedUnitDisplayName(unitKind),
                Vehicle = vehicle
            };

            if (vehicle.Driver)
            {
                unit.Officers.Add(vehicle.Driver);
            }

            foreach (Ped passenger in vehicle.Passengers)
            {
                if (passenger)
                {
                    unit.Officers.Add(passenger);
                }
            }

            _managedUnits[unit.UnitId] = unit;
        }

        /// <summary>
        /// IDs are collected first because removing entries while enumerating the dictionary would
        /// throw. A unit is removed only when its vehicle and every officer are invalid, so a unit
        /// with no vehicle but a live officer stays tracked.
        /// </summary>
        private void CleanupInvalidUnits()
        {
            List<string> unitIdsToRemove = new List<string>();
            foreach (KeyValuePair<string, ManagedUnit> pair in _managedUnits)
            {
                CleanupUnit(pair.Value);
                if (!pair.Value.Vehicle && !pair.Value.Officers.Any(ped => ped))
                {
                    unitIdsToRemove.Add(pair.Key);
                }
            }

            foreach (string unitId in unitIdsToRemove)
            {
                RemoveManagedUnit(unitId, adjustTracker: true);
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        /// </summary>
        private static void CleanupUnit(ManagedUnit unit)
        {
            for (int i = unit.Officers.Count - 1; i >= 0; i--)
            {
                if (!unit.Officers[i])
                {
                    unit.Officers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Deletes the blips before dropping the entry, so no blip outlives its unit. The responder
        /// decrement is skipped when adjustTracker is false.
        /// </summary>
        private void RemoveManagedUnit(string unitId, bool adjustTracker)
        {
            if (!_managedUnits.TryGetValue(unitId, out ManagedUnit unit))
            {
                return;
            }

            CleanupBlips(unit);
            _managedUnits.Remove(unitId);

            if (unit.Vehicle)
            {
                _spawnedVehicles.Remove(unit.Vehicle);
            }

            if (adjustTracker)
            {
                // Passes the provider's display name, not the unit's, along with the unit kind.
                EntryPoint.DecrementTrackedResponder(unit.UnitKind, DisplayName);
            }
        }

        /// <summary>
        /// Vehicle and officer blips are each switched by config. With no config loaded, both count
        /// as off, which deletes any existing blips.
        /// </summary>
        private static void UpdateBlips(ManagedUnit unit)
        {
            bool showVehicleBlips = EntryPoint.Config != null && EntryPoint.Config.ShowVehicleBlips;
            bool showOfficerBlips = EntryPoint.Config != null && EntryPoint.Config.ShowOfficerBlips;
            if (showVehicleBlips && unit.Vehicle)
            {
                // Recreates the vehicle blip if it was never made or has become invalid.
                if (!unit.VehicleBlip)
                {
                    unit.VehicleBlip = unit.Vehicle.AttachBlip();
                }

                if (unit.VehicleBlip)
                {
                    unit.VehicleBlip.IsFriendly = true;
                    unit.VehicleBlip.Color = System.Drawing.Color.FromArgb(72, 118, 255);
                    unit.VehicleBlip.Scale = 0.8f;
                }
            }
            else if (unit.VehicleBlip)
            {
                unit.VehicleBlip.Delete();
                unit.VehicleBlip = null;
            }

            foreach (Ped ped in unit.Officers.Where(ped => ped))
            {
                if (showOfficerBlips)
                {
                    // A missing or invalid stored blip is replaced, so an officer's blip comes
                    // back after being deleted elsewhere.
                    if (!unit.OfficerBlips.TryGetValue(ped.Handle.ToString(), out Blip blip) || !blip)
                    {
                        blip = ped.AttachBlip();
                        unit.OfficerBlips[ped.Handle.ToString()] = blip;
                    }

                    if (blip)
                    {
                        blip.IsFriendly = true;
                        blip.Color = System.Drawing.Color.FromArgb(140, 200, 255);
                        blip.Scale = 0.55f;
                    }
                }
                else if (unit.OfficerBlips.TryGetValue(ped.Handle.ToString(), out Blip existing) && existing)
                {
                    // Deletes the blip but leaves its entry; the stale sweep below removes every
                    // key while officer blips are off.
                    existing.Delete();
                }
            }

            // A key is stale when no valid officer has that handle or when officer blips are
            // disabled, so with blips off every key is swept. Keys are listed first so the
            // dictionary can be changed afterwards.
            List<string> staleOfficerBlips = unit.OfficerBlips.Keys.Where(handle => !unit.Officers.Any(ped => ped && string.Equals(ped.Handle.ToString(), handle, StringComparison.OrdinalIgnoreCase)) || !showOfficerBlips).ToList();
            foreach (string handle in staleOfficerBlips)
            {
                if (unit.OfficerBlips.TryGetValue(handle, out Blip blip) && blip)
                {
                    blip.Delete();
                }

                unit.OfficerBlips.Remove(handle);
            }
        }

        /// <summary>
        /// Deletes every valid blip of the unit and empties the officer map, leaving the unit with
        /// no blips.
        /// </summary>
        private static void CleanupBlips(ManagedUnit unit)
        {
            if (unit.VehicleBlip)
            {
                unit.VehicleBlip.Delete();
                unit.VehicleBlip = null;
            }

            foreach (Blip blip in unit.OfficerBlips.Values.Where(existing => existing))
            {
                blip.Delete();
            }

            unit.OfficerBlips.Clear();
        }

        /// <summary>
        /// Returns labels for the known kinds and falls back to the enum name for any other kind.
        /// </summary>
        private static string GetUnitLabel(ResponseUnitKind unitKind)
        {
            switch (unitKind)
            {
                case ResponseUnitKind.Patrol:
                    return "Patrol";
                case ResponseUnitKind.StatePatrol:
                    return "State Patrol";
                case ResponseUnitKind.Swat:
                    return "SWAT";
                case ResponseUnitKind.Ambulance:
                    return "Ambulance";
                case ResponseUnitKind.Firetruck:
                    return "Firetruck";
                case ResponseUnitKind.Coroner:
                    return "Coroner";
                default:
                    return unitKind.ToString();
            }
        }

        /// <summary>
        /// Starts a named fiber that checks for an active pursuit every 500 ms, up to 40 times
        /// (about 20 seconds). It stops once any crew member is added or the vehicle becomes
        /// invalid.
        /// </summary>
        private static void BeginPursuitAttachWatch(Vehicle vehicle)
        {
            if (!vehicle)
            {
                return;
            }

            GameFiber.StartNew(delegate
            {
                const int maxAttempts = 40;
                for (int i = 0; i < maxAttempts; i++)
                {
                    try
                    {
                        if (!vehicle)
                        {
                            return;
                        }

                        LHandle pursuit = Functions.GetActivePursuit();
                        // No pursuit yet, so the fiber waits and the attempt still counts toward
                        // the 40.
                        if (pursuit == null)
                        {
                            GameFiber.Sleep(500);
                            continue;
                        }

                        bool attached = false;

                        Ped driver = vehicle.Driver;
                        if (TryAttachCopToPursuit(pursuit, driver))
                        {
                            attached = true;
                        }

                        foreach (Ped passenger in vehicle.Passengers)
                        {
                            if (TryAttachCopToPursuit(pursuit, passenger))
                            {
                                attached = true;
                            }
                        }

                        // If a pursuit exists but no occupant qualified as a cop, polling
                        // continues until the attempts run out.
                        if (attached)
                        {
                            return;
                        }
                    }
                    catch
                    {
                    }

                    // Exceptions in an attempt are swallowed, and the fiber still sleeps before
                    // the next try.
                    GameFiber.Sleep(500);
                }
            }, "CalloutResponse.NativePursuitAttach");
        }

        /// <summary>
        /// Only valid peds that LSPDFR reports as cops are handled. Each is marked not busy and no
        /// longer set to ignore ambient combat control before being added, and any exception counts
        /// as not attached.
        /// </summary>
        private static bool TryAttachCopToPursuit(LHandle pursuit, Ped ped)
        {
            try
            {
                if (!ped || !Functions.IsPedACop(ped))
                {
                    return false;
                }

                Functions.SetCopAsBusy(ped, false);
                Functions.SetCopIgnoreAmbientCombatControl(ped, false);
                Functions.AddCopToPursuit(pursuit, ped);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
