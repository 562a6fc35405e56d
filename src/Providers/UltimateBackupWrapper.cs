/*
 * Adapts the Ultimate Backup API to the provider interfaces. It sends unit requests through that
 * API, either directly or by reflection. It scans the world for Ultimate Backup officers, groups
 * them into tracked units with stable "ub-N" ids, and routes commands, dismissals and optional
 * Stop The Ped transport against those units. Any request that has a position goes through
 * DispatchToTarget, which points the map waypoint at the target and restores the player's own
 * waypoint 10 seconds later on a separate fiber. Dismissed units go into timed and handle-based
 * suppression tables so later scans do not rediscover them. The waypoint state is static and
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalloutResponse.Core.Bootstrap;
using Rage;
using Rage.Native;
using UltimateBackup.API;

namespace CalloutResponse.Core.Providers
{
    internal sealed class UltimateBackupWrapper : IBackupProvider, IBackupUnitManagerProvider, IBackupUnitRuntimeProvider, IBackupTransportProvider
    {
        /// <summary>
        /// Guards the static waypoint fields, which both the dispatching code and the delayed
        /// restore fiber touch.
        /// </summary>
        private static readonly object WaypointSync = new object();
        /// <summary>
        /// Incremented on every waypoint priming. A restore fiber only acts if its captured id is
        /// still the latest, so overlapping dispatches produce a single restore after the last
        /// one's delay.
        /// </summary>
        private static int _waypointSessionId;
        /// <summary>
        /// Set only by the first priming of a chain of overlapping dispatches, so it holds the
        /// player's own waypoint rather than an earlier scene target.
        /// </summary>
        private static bool _hasPreservedWaypoint;
        private static Vector3 _preservedWaypoint;
        /// <summary>
        /// True from the first priming until RestoreSceneWaypoint runs. While it is true, further
        /// primings do not recapture the waypoint.
        /// </summary>
        private static bool _sceneWaypointActive;
        /// <summary>
        /// Keyed by the group's scan key ("veh:", "unit:" or "ped:" plus a handle or id), ignoring
        /// case. It is rebuilt from scratch on every refresh.
        /// </summary>
        private readonly Dictionary<string, DiscoveredUnit> _discoveredUnits = new Dictionary<string, DiscoveredUnit>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a suppression key to the game time, in milliseconds, when it expires. Keys appear
        /// both as bare handles and in prefixed form.
        /// </summary>
        private readonly Dictionary<string, uint> _suppressedScanKeysUntil = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Handles in these two sets stay blocked regardless of timers, until a scan no longer sees
        /// that handle among active Ultimate Backup officers or their vehicles.
        /// </summary>
        private readonly HashSet<string> _hardSuppressedOfficerHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _hardSuppressedVehicleHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Source of the numeric part of "ub-N" unit ids. It is never reset, so an id is not reused
        /// within one instance.
        /// </summary>
        private int _nextDiscoveredId = 1;
        /// <summary>
        /// Earliest game time at which a non-forced refresh may rescan. It is pushed 750 ms ahead
        /// on every scan.
        /// </summary>
        private uint _nextRefreshGameTime;
        /// <summary>
        /// Stays null unless DetectStopThePedTransport found a public static parameterless
        /// callPoliceTransport.
        /// </summary>
        private System.Reflection.MethodInfo? _stopThePedTransportMethod;

        public ProviderKind Kind => ProviderKind.UltimateBackup;

        public string DisplayName => "Ultimate Backup";

        public bool IsAvailable { get; private set; }

        public ProviderCapabilities Capabilities { get; } = new ProviderCapabilities
        {
            SupportsExactLocation = true,
            SupportsDismissAll = true,
            SupportsCoroner = true
        };

        /// <summary>
        /// Availability only checks that UltimateBackup.dll exists under Plugins/LSPDFR in the
        /// application base directory. Any exception marks the provider as unavailable.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                string lspdfrPluginsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "LSPDFR");
                IsAvailable = File.Exists(Path.Combine(lspdfrPluginsPath, "UltimateBackup.dll"));
                // Stop The Ped detection runs whether or not Ultimate Backup was found, and it
                // sets SupportsTransportRequests.
                DetectStopThePedTransport();
                return IsAvailable;
            }
            catch
            {
                IsAvailable = false;
                return false;
            }
        }

        // During an active pursuit, patrol and state patrol requests go through
        // UB's pursuit backup call instead of the regular code 2/3 calls.
        public bool RequestUnit(Vector3 targetPosition, ResponseUnitKind unitKind, ManualRequestCode responseCode, out string statusMessage)
        {
            try
            {
                // Pursuit requests skip DispatchToTarget entirely, so no waypoint is set and
                // targetPosition is ignored in that path.
                bool inPursuit = LSPD_First_Response.Mod.API.Functions.GetActivePursuit() != null;

                if (inPursuit && (unitKind == ResponseUnitKind.Patrol || unitKind == ResponseUnitKind.StatePatrol))
                {
                    bool isStatePatrol = unitKind == ResponseUnitKind.StatePatrol;
                    // Tries the two-argument overload first and falls back to the one-argument
                    // form. Because TryInvokeUltimateBackupMethod also returns false when the
                    // invoked method throws, a failing two-argument call also leads to the
                    // fallback.
                    if (!TryInvokeUltimateBackupMethod("callPursuitBackup", false, isStatePatrol)
                        && !TryInvokeUltimateBackupMethod("callPursuitBackup", false))
                    {
                        statusMessage = "Ultimate Backup pursuit backup request failed.";
                        return false;
                    }

                    statusMessage = $"{unitKind} requested via Ultimate Backup pursuit backup.";
                    return true;
                }

                // Exceptions thrown inside this lambda, including the MissingMethodException and
                // NotSupportedException below, are caught by DispatchToTarget and become false.
                // They surface as the "Unsupported" message at the dispatched check, not in the
                // catch block.
                bool dispatched = DispatchToTarget(targetPosition, () =>
                {
                    switch (unitKind)
                    {
                        case ResponseUnitKind.Patrol:
                        case ResponseUnitKind.StatePatrol:
                        {
                            bool isStatePatrol = unitKind == ResponseUnitKind.StatePatrol;
                            if (responseCode == ManualRequestCode.Code3)
                            {
                                // Overload drift guard: callCode3Backup(bool,bool) vs (bool).
                                if (!TryInvokeUltimateBackupMethod("callCode3Backup", false, isStatePatrol)
                                    && !TryInvokeUltimateBackupMethod("callCode3Backup", false))
                                {
                                    throw new MissingMethodException("Ultimate Backup callCode3Backup overload was not found.");
                                }
                            }
                            else
                            {
                                if (!TryInvokeUltimateBackupMethod("callCode2Backup", false, isStatePatrol)
                                    && !TryInvokeUltimateBackupMethod("callCode2Backup", false))
                                {
                                    throw new MissingMethodException("Ultimate Backup callCode2Backup overload was not found.");
                                }
                            }
                            break;
                        }
                        case ResponseUnitKind.Swat:
                            // SWAT, ambulance and fire calls use the API directly with no overload
                            // probing. A throw here also becomes a false dispatch result.
                            UltimateBackup.API.Functions.callCode3SwatBackup(false, true);
                            break;
                        case ResponseUnitKind.Ambulance:
                            UltimateBackup.API.Functions.callAmbulance();
                            break;
                        case ResponseUnitKind.Firetruck:
                            UltimateBackup.API.Functions.callFireDepartment();
                            break;
                        case ResponseUnitKind.Coroner:
                            // Try a few plausible coroner method names via reflection.
                            if (!TryInvokeUltimateBackupNoTargetMethod("callCoroner")
                                && !TryInvokeUltimateBackupNoTargetMethod("callMedicalExaminer")
                                && !TryInvokeUltimateBackupNoTargetMethod("callCoronerBackup"))
                            {
                                // Reached only when none of the three names resolves to a method
                                // taking either no parameters or a single bool, or when every
                                // matching call threw.
                                throw new NotSupportedException("Ultimate Backup does not expose a coroner request method.");
                            }
                            break;
                        default:
                            throw new NotSupportedException("Unsupported Ultimate Backup request type.");
                    }
                });

                if (!dispatched)
                {
                    statusMessage = "Unsupported Ultimate Backup request type.";
                    return false;
                }

                statusMessage = $"{unitKind} requested via Ultimate Backup.";
                return true;
            }
            catch (Exception ex)
            {
                // This catch only sees failures outside DispatchToTarget, such as the pursuit
                // lookup.
                Game.LogTrivial("[CalloutResponse] UB wrapper request failed: " + ex);
                statusMessage = "Ultimate Backup request failed.";
                return false;
            }
        }

        /// <summary>
        /// Forces a full rescan so the list reflects the world right now. Results are ordered by
        /// display name.
        /// </summary>
        public IReadOnlyList<ManagedBackupUnitSnapshot> GetManagedUnits()
        {
            RefreshDiscoveredUnits(forceRefresh: true);

            return _discoveredUnits.Values
                .Select(unit => unit.ToSnapshot())
                .OrderBy(unit => unit.DisplayName)
                .ToList();
        }

        /// <summary>
        /// The unit is looked up by UnitId with a linear search, because _discoveredUnits is keyed
        /// by scan key. For spike strip and roadblock commands the unit only has to exist: they
        /// make a new Ultimate Backup request at a computed placement rather than commanding that
        /// unit.
        /// </summary>
        public bool TryIssueUnitCommand(string unitId, ManagedBackupUnitCommand command, out string statusMessage)
        {
            RefreshDiscoveredUnits(forceRefresh: true);
            DiscoveredUnit? existing = _discoveredUnits.Values.FirstOrDefault(unit =>
                string.Equals(unit.UnitId, unitId, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                statusMessage = "That Ultimate Backup unit is no longer available.";
                return false;
            }

            switch (command)
            {
                case ManagedBackupUnitCommand.DeploySpikeStripQuick:
                    return TryRequestSpikeStrip(false, out statusMessage);
                case ManagedBackupUnitCommand.DeploySpikeStripManual:
                    return TryRequestSpikeStrip(true, out statusMessage);
                case ManagedBackupUnitCommand.AssignPerimeterVehicle:
                case ManagedBackupUnitCommand.AssignPerimeterOnFoot:
                    return TryRequestRoadblock(out statusMessage);
                // Transport is refused here. It is handled only by TryRequestTransport.
                case ManagedBackupUnitCommand.TransportArrestee:
                    statusMessage = "Use the provider-backed transport action instead.";
                    return false;
                default:
                    // Every other command is carried out by the shared helper on a snapshot of the
                    // unit's current vehicle and valid officers.
                    return BackupUnitCommandHelper.TryExecute(existing.ToSnapshot(), command, out statusMessage);
            }
        }

        public bool TryDismissUnit(string unitId, out string statusMessage)
        {
            RefreshDiscoveredUnits(forceRefresh: true);

            DiscoveredUnit? existing = _discoveredUnits.Values.FirstOrDefault(unit =>
                string.Equals(unit.UnitId, unitId, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                statusMessage = "That Ultimate Backup unit is no longer available.";
                return false;
            }

            bool dismissed = BackupUnitCommandHelper.TryDismiss(existing.ToSnapshot(), out statusMessage);
            if (dismissed)
            {
                // Game.GameTime is in milliseconds, so 180000 suppresses the unit's keys for three
                // minutes of game time. This keeps the next scan from re-adding officers who are
                // still present while they leave.
                SuppressUnitDiscovery(existing, Game.GameTime + 180000u);
                // Removes by scan key, which the last refresh set. The next refresh rebuilds the
                // dictionary anyway.
                _discoveredUnits.Remove(existing.ScanKey);
                EntryPoint.DecrementTrackedResponder(existing.UnitKind, DisplayName);
            }

            return dismissed;
        }

        /// <summary>
        /// Fixed at Initialize time. It is true only if Stop The Ped's transport method was found.
        /// </summary>
        public bool SupportsTransportRequests => _stopThePedTransportMethod != null;

        // Transport goes through Stop The Ped's callPoliceTransport, which is
        // located via reflection when the provider initializes.
        public bool TryRequestTransport(string unitId, out string statusMessage)
        {
            // The unit only has to exist. The transport call takes no arguments, and its
            // destination comes from the helper's nearest transport target, which primes the
            // waypoint before the call.
            RefreshDiscoveredUnits(forceRefresh: true);
            DiscoveredUnit? existing = _discoveredUnits.Values.FirstOrDefault(unit =>
                string.Equals(unit.UnitId, unitId, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                statusMessage = "That Ultimate Backup unit is no longer available.";
                return false;
            }

            if (_stopThePedTransportMethod == null)
            {
                statusMessage = "Stop The Ped transport is not available.";
                return false;
            }

            if (!BackupUnitCommandHelper.TryGetNearestTransportTarget(out Vector3 targetPosition, out string placementMessage))
            {
                statusMessage = placementMessage;
                return false;
            }

            // Invoked as a static method with no arguments. Any exception it throws turns into the
            // failure message below.
            bool dispatched = DispatchToTarget(targetPosition, () => _stopThePedTransportMethod.Invoke(null, null));
            if (!dispatched)
            {
                statusMessage = "Stop The Ped transport request failed.";
                return false;
            }

            statusMessage = "Transport requested via Stop The Ped.";
            return true;
        }

        /// <summary>
        /// Per-tick refresh that is not forced, so it rescans at most once every 750 ms of game
        /// time.
        /// </summary>
        public void TickManagedUnits()
        {
            RefreshDiscoveredUnits(false);
        }

        /// <summary>
        /// manualPlacement selects the helper's placement mode and the wording of the success
        /// message. The Ultimate Backup call itself is the same in both cases.
        /// </summary>
        private bool TryRequestSpikeStrip(bool manualPlacement, out string statusMessage)
        {
            if (!BackupUnitCommandHelper.TryGetProviderSpikeStripPlacement(manualPlacement, out Vector3 targetPosition))
            {
                statusMessage = "No spike strip placement point is available right now.";
                return false;
            }

            bool dispatched = DispatchToTarget(targetPosition, () => UltimateBackup.API.Functions.callSpikeStripsBackup());
            if (!dispatched)
            {
                statusMessage = "Ultimate Backup spike strip request failed.";
                return false;
            }

            statusMessage = manualPlacement
                ? "Ultimate Backup spike strip requested near where you are facing."
                : "Ultimate Backup spike strip requested ahead of the scene.";
            return true;
        }

        /// <summary>
        /// Both perimeter commands, vehicle and on foot, end up here as the same roadblock request.
        /// </summary>
        private bool TryRequestRoadblock(out string statusMessage)
        {
            if (!BackupUnitCommandHelper.TryGetProviderRoadblockPlacement(out Vector3 targetPosition))
            {
                statusMessage = "No roadblock placement point is available right now.";
                return false;
            }

            bool dispatched = DispatchToTarget(targetPosition, () => UltimateBackup.API.Functions.callRoadBlockBackup());
            if (!dispatched)
            {
                statusMessage = "Ultimate Backup roadblock request failed.";
                return false;
            }

            statusMessage = "Ultimate Backup roadblock requested near where you are facing.";
            return true;
        }

        public bool DismissAll(out string statusMessage)
        {
            try
            {
                // Only units discovered so far are suppressed. Ultimate Backup units spawned since
                // the last scan are dismissed but not blocked from rediscovery.
                uint suppressUntil = Game.GameTime + 180000u;
                // Suppression is recorded before the dismiss call, so if dismissAllBackupUnits
                // throws, the suppression entries remain while the discovered units are kept.
                foreach (DiscoveredUnit unit in _discoveredUnits.Values.ToList())
                {
                    SuppressUnitDiscovery(unit, suppressUntil);
                }

                UltimateBackup.API.Functions.dismissAllBackupUnits();
                _discoveredUnits.Clear();
                // Clears the whole responder count rather than decrementing it once per unit as
                // TryDismissUnit does.
                EntryPoint.ClearTrackedResponders();
                statusMessage = "Dismissed Ultimate Backup responding units.";
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] UB wrapper dismiss failed: " + ex);
                statusMessage = "Failed to dismiss Ultimate Backup units.";
                return false;
            }
        }

        /// <summary>
        /// Prefers an already loaded assembly named StopThePed. Failing that, it loads
        /// StopThePed.dll from the base directory, then from Plugins/LSPDFR. It resolves only a
        /// public static callPoliceTransport with no parameters, and any failure leaves the method
        /// null.
        /// </summary>
        private void DetectStopThePedTransport()
        {
            _stopThePedTransportMethod = null;
            try
            {
                System.Reflection.Assembly? assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(existing => string.Equals(existing.GetName().Name, "StopThePed", StringComparison.OrdinalIgnoreCase));
                if (assembly == null)
                {
                    string[] fallbackPaths = new[]
                    {
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StopThePed.dll"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "LSPDFR", "StopThePed.dll")
                    };

                    string? assemblyPath = fallbackPaths.FirstOrDefault(File.Exists);
                    if (!string.IsNullOrWhiteSpace(assemblyPath))
                    {
                        assembly = System.Reflection.Assembly.LoadFrom(assemblyPath);
                    }
                }

                if (assembly == null)
                {
                    return;
                }

                Type? apiType = assembly.GetType("StopThePed.API.Functions", throwOnError: false, ignoreCase: false);
                if (apiType == null)
                {
                    return;
                }

                _stopThePedTransportMethod = apiType.GetMethod("callPoliceTransport", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
            }
            catch
            {
                _stopThePedTransportMethod = null;
            }
        }

        /// <summary>
        /// A scan has four stages. It expires timed suppressions, collects Ultimate Backup
        /// officers, buckets them by group key, and then matches each bucket to a previously known
        /// unit or creates a new one. Suppressed buckets and units not seen this scan drop out of
        /// _discoveredUnits.
        /// </summary>
        private void RefreshDiscoveredUnits(bool forceRefresh)
        {
            if (!forceRefresh && Game.GameTime < _nextRefreshGameTime)
            {
                return;
            }

            // The throttle is reset even on forced refreshes, so a forced scan also delays the
            // next ticked one.
            _nextRefreshGameTime = Game.GameTime + 750u;

            // Copied to a list first because removing entries while enumerating the dictionary
            // would throw.
            foreach (string expiredKey in _suppressedScanKeysUntil
                .Where(pair => Game.GameTime >= pair.Value)
                .Select(pair => pair.Key)
                .ToList())
            {
                _suppressedScanKeysUntil.Remove(expiredKey);
            }

            List<Ped> officers = World.GetAllPeds().Where(ped =>ped).Where(IsUltimateBackupOfficer).ToList();
            HashSet<string> activeOfficerHandles = new HashSet<string>(officers.Where(ped => ped).Select(ped => ped.Handle.ToString()), StringComparer.OrdinalIgnoreCase);
            HashSet<string> activeVehicleHandles = new HashSet<string>(officers.Where(ped => ped && ped.CurrentVehicle).Select(ped => ped.CurrentVehicle.Handle.ToString()), StringComparer.OrdinalIgnoreCase);
            // A hard-suppressed handle is released once the scan no longer sees that officer or
            // vehicle as part of an active Ultimate Backup officer group.
            _hardSuppressedOfficerHandles.RemoveWhere(handle => !activeOfficerHandles.Contains(handle));
            _hardSuppressedVehicleHandles.RemoveWhere(handle => !activeVehicleHandles.Contains(handle));
            // Grouping by UnitId before ToDictionary avoids the duplicate-key exception if two
            // entries ever share an id. The first one wins.
            Dictionary<string, DiscoveredUnit> existingByUnitId = _discoveredUnits.Values
                .GroupBy(unit => unit.UnitId)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Remembers which unit each officer belonged to last scan, so officers who left their
            // vehicle still group together under "unit:<id>".
            Dictionary<string, DiscoveredUnit> existingByOfficerHandle = new Dictionary<string, DiscoveredUnit>(StringComparer.OrdinalIgnoreCase);
            foreach (DiscoveredUnit unit in existingByUnitId.Values)
            {
                foreach (Ped officer in unit.Officers.Where(ped =>ped))
                {
                    existingByOfficerHandle[officer.Handle.ToString()] = unit;
                }
            }

            Dictionary<string, List<Ped>> grouped = new Dictionary<string, List<Ped>>(StringComparer.OrdinalIgnoreCase);
            foreach (Ped officer in officers)
            {
                // Two officers in vehicle 1234 both get "veh:1234". If they later stand outside it
                // and belonged to ub-3, both get "unit:ub-3". An Ultimate Backup ped on foot that
                // was never seen before gets "ped:<handle>".
                string groupKey = BuildGroupKey(officer, existingByOfficerHandle);
                if (!grouped.TryGetValue(groupKey, out List<Ped>? bucket))
                {
                    bucket = new List<Ped>();
                    grouped[groupKey] = bucket;
                }

                // Each officer is added once per bucket, matched by handle.
                if (!bucket.Any(existing => existing && existing.Handle == officer.Handle))
                {
                    bucket.Add(officer);
                }
            }

            Dictionary<string, DiscoveredUnit> refreshed = new Dictionary<string, DiscoveredUnit>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedUnitIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<Ped>> group in grouped)
            {
                string scanKey = group.Key;
                List<Ped> groupedOfficers = group.Value.Where(ped => ped).Distinct().ToList();
                if (groupedOfficers.Count == 0)
                {
                    continue;
                }

                // The first valid current vehicle among the group. It is null when everyone is on
                // foot.
                Vehicle vehicle = groupedOfficers.Select(ped => ped.CurrentVehicle).FirstOrDefault(candidate => candidate);
                // A suppressed group is skipped entirely, so it does not appear in refreshed and
                // vanishes from _discoveredUnits.
                if (IsSuppressedGroup(scanKey, groupedOfficers))
                {
                    continue;
                }

                // Reusing the earlier unit keeps its id and display name stable across scans.
                // usedUnitIds stops two groups from claiming the same unit in one pass.
                DiscoveredUnit? existingUnit = ResolveExistingUnit(scanKey, groupedOfficers, vehicle, existingByUnitId, usedUnitIds);
                if (existingUnit == null)
                {
                    // With _nextDiscoveredId at 5, the new unit gets "ub-5" and the counter moves
                    // to 6.
                    ResponseUnitKind inferredKind = InferUnitKind(vehicle, groupedOfficers);
                    existingUnit = new DiscoveredUnit
                    {
                        UnitId = "ub-" + _nextDiscoveredId++,
                        DisplayName = EntryPoint.GenerateManagedUnitDisplayName(inferredKind),
                        UnitKind = inferredKind
                    };
                }

                existingUnit.ScanKey = scanKey;
                // On-foot groups keep their last known vehicle while it still exists; otherwise
                // the vehicle becomes null.
                existingUnit.Vehicle = vehicle ? vehicle : RetainVehicle(existingUnit);
                existingUnit.Officers.Clear();
                existingUnit.Officers.AddRange(groupedOfficers);
                // Kind is re-inferred every scan, so it can change, for example to Patrol once the
                // vehicle is gone and no officer is heavily armored.
                existingUnit.UnitKind = InferUnitKind(existingUnit.Vehicle, groupedOfficers);
                usedUnitIds.Add(existingUnit.UnitId);
                refreshed[scanKey] = existingUnit;
            }

            // Replaced wholesale, so a unit whose officers were not seen this scan is forgotten.
            _discoveredUnits.Clear();
            foreach (KeyValuePair<string, DiscoveredUnit> pair in refreshed)
            {
                _discoveredUnits[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Precedence is the current vehicle, then the officer's unit from the last scan, then the
        /// officer alone. The prefixes match the keys SuppressUnitDiscovery records.
        /// </summary>
        private static string BuildGroupKey(Ped officer, IDictionary<string, DiscoveredUnit> existingByOfficerHandle)
        {
            Vehicle vehicle = officer.CurrentVehicle;
            if (vehicle)
            {
                return "veh:" + vehicle.Handle;
            }

            if (existingByOfficerHandle != null
                && existingByOfficerHandle.TryGetValue(officer.Handle.ToString(), out DiscoveredUnit? existing)
                && existing != null
                && !string.IsNullOrWhiteSpace(existing.UnitId))
            {
                return "unit:" + existing.UnitId;
            }

            return "ped:" + officer.Handle;
        }

        /// <summary>
        /// Match order is an exact "unit:" id from the key, then a unit whose last vehicle has the
        /// same handle, then any unit sharing at least one officer handle. Each step skips units
        /// already claimed this pass.
        /// </summary>
        private static DiscoveredUnit? ResolveExistingUnit(
            string groupKey,
            IEnumerable<Ped> officers,
            Vehicle currentVehicle,
            IDictionary<string, DiscoveredUnit> existingByUnitId,
            ISet<string> usedUnitIds)
        {
            if (existingByUnitId == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(groupKey) && groupKey.StartsWith("unit:", StringComparison.OrdinalIgnoreCase))
            {
                string unitIdFromKey = groupKey.Substring("unit:".Length);
                if (existingByUnitId.TryGetValue(unitIdFromKey, out DiscoveredUnit? byKey) && !usedUnitIds.Contains(byKey.UnitId))
                {
                    return byKey;
                }
            }

            if (currentVehicle)
            {
                DiscoveredUnit? byVehicle = existingByUnitId.Values.FirstOrDefault(existing =>
                    existing != null
                    && !usedUnitIds.Contains(existing.UnitId)
                    && existing.Vehicle
                    && existing.Vehicle.Handle == currentVehicle.Handle);
                if (byVehicle != null)
                {
                    return byVehicle;
                }
            }

            return existingByUnitId.Values.FirstOrDefault(existing =>
                existing != null
                && !usedUnitIds.Contains(existing.UnitId)
                && HaveOfficerOverlap(existing.Officers, officers));
        }

        /// <summary>
        /// Returns null once the stored vehicle is no longer valid.
        /// </summary>
        private static Vehicle RetainVehicle(DiscoveredUnit unit)
        {
            return unit != null && unit.Vehicle ? unit.Vehicle : null;
        }

        /// <summary>
        /// Compares handles as strings. An empty or all-invalid left side never overlaps.
        /// </summary>
        private static bool HaveOfficerOverlap(IEnumerable<Ped> left, IEnumerable<Ped> right)
        {
            HashSet<string> existingHandles = new HashSet<string>((left ?? Array.Empty<Ped>()).Where(ped => ped).Select(ped => ped.Handle.ToString()), StringComparer.OrdinalIgnoreCase);
            if (existingHandles.Count == 0)
            {
                return false;
            }

            foreach (Ped ped in right ?? Array.Empty<Ped>())
            {
                if (ped && existingHandles.Contains(ped.Handle.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For unit ub-2 with scan key "veh:900", vehicle 900 and officer 41, the timed keys are
        /// "veh:900", "unit:ub-2", "900", "ped:41" and "41". Handles 900 and 41 also go into the
        /// hard sets.
        /// </summary>
        private void SuppressUnitDiscovery(DiscoveredUnit unit, uint suppressUntil)
        {
            if (unit == null)
            {
                return;
            }

            SuppressTimedKey(unit.ScanKey, suppressUntil);
            SuppressTimedKey("unit:" + unit.UnitId, suppressUntil);

            if (unit.Vehicle)
            {
                string vehicleHandle = unit.Vehicle.Handle.ToString();
                SuppressTimedKey(vehicleHandle, suppressUntil);
                SuppressTimedKey("veh:" + vehicleHandle, suppressUntil);
                _hardSuppressedVehicleHandles.Add(vehicleHandle);
            }

            foreach (Ped officer in unit.Officers.Where(ped => ped))
            {
                string officerHandle = officer.Handle.ToString();
                SuppressTimedKey(officerHandle, suppressUntil);
                SuppressTimedKey("ped:" + officerHandle, suppressUntil);
                _hardSuppressedOfficerHandles.Add(officerHandle);
            }
        }

        /// <summary>
        /// A later call for the same key overwrites its expiry, whether that is earlier or later.
        /// </summary>
        private void SuppressTimedKey(string key, uint suppressUntil)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            _suppressedScanKeysUntil[key] = suppressUntil;
        }

        /// <summary>
        /// A group is blocked if its scan key is suppressed, or if any officer, or any officer's
        /// current vehicle, is timed- or hard-suppressed. A dismissed officer who climbs into
        /// another vehicle therefore hides that whole group.
        /// </summary>
        private bool IsSuppressedGroup(string scanKey, IEnumerable<Ped> officers)
        {
            if (!string.IsNullOrWhiteSpace(scanKey) && _suppressedScanKeysUntil.ContainsKey(scanKey))
            {
                return true;
            }

            foreach (Ped officer in officers)
            {
                if (!officer)
                {
                    continue;
                }

                string pedHandle = officer.Handle.ToString();
                if (_hardSuppressedOfficerHandles.Contains(pedHandle) || _suppressedScanKeysUntil.ContainsKey(pedHandle) || _suppressedScanKeysUntil.ContainsKey("ped:" + pedHandle))
                {
                    return true;
                }

                Vehicle vehicle = officer.CurrentVehicle;
                if (vehicle)
                {
                    string vehicleHandle = vehicle.Handle.ToString();
                    if (_hardSuppressedVehicleHandles.Contains(vehicleHandle) || _suppressedScanKeysUntil.ContainsKey(vehicleHandle) || _suppressedScanKeysUntil.ContainsKey("veh:" + vehicleHandle))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An exception from the Ultimate Backup check counts as "not an Ultimate Backup officer",
        /// so one bad ped does not abort the scan.
        /// </summary>
        private static bool IsUltimateBackupOfficer(Ped ped)
        {
            try
            {
                return ped && UltimateBackup.API.Functions.isUltimateBackupCop(ped);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The model name is matched by substring, and the order matters: "AMBULANCE" is checked
        /// first, and any name containing "TRUCK" counts as a firetruck. Failing those, any valid
        /// officer with armor of 75 or more makes the unit SWAT, otherwise Patrol. StatePatrol and
        /// Coroner are never inferred.
        /// </summary>
        private static ResponseUnitKind InferUnitKind(Vehicle vehicle, IEnumerable<Ped> officers)
        {
            if (vehicle)
            {
                string vehicleModel = string.Empty;
                try
                {
                    vehicleModel = vehicle.Model.Name ?? vehicle.Model.ToString() ?? string.Empty;
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(vehicleModel))
                {
                    string upper = vehicleModel.ToUpperInvariant();
                    if (upper.Contains("AMBULANCE"))
                    {
                        return ResponseUnitKind.Ambulance;
                    }

                    if (upper.Contains("FIRE") || upper.Contains("TRUCK"))
                    {
                        return ResponseUnitKind.Firetruck;
                    }

                    if (upper.Contains("RIOT") || upper.Contains("NOOSE") || upper.Contains("SWAT") || upper.Contains("FIB"))
                    {
                        return ResponseUnitKind.Swat;
                    }
                }
            }

            foreach (Ped ped in officers)
            {
                try
                {
                    if (ped && ped.Armor >= 75)
                    {
                        return ResponseUnitKind.Swat;
                    }
                }
                catch
                {
                }
            }

            return ResponseUnitKind.Patrol;
        }

        /// <summary>
        /// The waypoint is primed only for a usable target, and priming happens before the action.
        /// If the action throws, the result is false, but the waypoint still changed and its
        /// restore fiber still runs.
        /// </summary>
        private static bool DispatchToTarget(Vector3 targetPosition, Action dispatchAction)
        {
            if (dispatchAction == null)
            {
                return false;
            }

            try
            {
                if (HasTargetPosition(targetPosition))
                {
                    PrimeSceneWaypoint(targetPosition);
                }

                dispatchAction();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first priming saves the player's waypoint. Each call also starts a 10000 ms fiber,
        /// and only the latest session's fiber restores. Example: primings at 0 s (session 1) and 4
        /// s (session 2). The fiber at 10 s sees id 2 and does nothing; the fiber at 14 s restores
        /// the saved waypoint.
        /// </summary>
        private static void PrimeSceneWaypoint(Vector3 targetPosition)
        {
            int sessionId;
            lock (WaypointSync)
            {
                if (!_sceneWaypointActive)
                {
                    _hasPreservedWaypoint = TryGetWaypoint(out _preservedWaypoint);
                    _sceneWaypointActive = true;
                }

                _waypointSessionId++;
                sessionId = _waypointSessionId;
                NativeFunction.Natives.SET_NEW_WAYPOINT(targetPosition.X, targetPosition.Y);
            }

            GameFiber.StartNew(() =>
            {
                GameFiber.Sleep(10000);
                RestoreSceneWaypoint(sessionId);
            }, "CalloutResponse.UBWaypointRestore");
        }

        /// <summary>
        /// The finally block clears the session state even if a native call fails, so the next
        /// priming captures a fresh waypoint.
        /// </summary>
        private static void RestoreSceneWaypoint(int sessionId)
        {
            lock (WaypointSync)
            {
                if (!_sceneWaypointActive || sessionId != _waypointSessionId)
                {
                    return;
                }

                try
                {
                    // A zero preserved position counts as "no waypoint", so the map waypoint is
                    // simply turned off.
                    if (_hasPreservedWaypoint && _preservedWaypoint != Vector3.Zero)
                    {
                        NativeFunction.Natives.SET_NEW_WAYPOINT(_preservedWaypoint.X, _preservedWaypoint.Y);
                    }
                    else
                    {
                        NativeFunction.Natives.SET_WAYPOINT_OFF();
                    }
                }
                catch
                {
                }
                finally
                {
                    _sceneWaypointActive = false;
                    _hasPreservedWaypoint = false;
                    _preservedWaypoint = Vector3.Zero;
                }
            }
        }

        private static bool HasTargetPosition(Vector3 targetPosition)
        {
            // A zero vector means "no target", so callers can pass Vector3.Zero to skip the
            // waypoint.
            return targetPosition != Vector3.Zero
                   && !float.IsNaN(targetPosition.X)
                   && !float.IsNaN(targetPosition.Y)
                   && !float.IsNaN(targetPosition.Z);
        }

        private static bool TryGetWaypoint(out Vector3 waypointPosition)
        {
            waypointPosition = Vector3.Zero;

            try
            {
                // Fails when the blip id is 0, the blip does not exist, the coordinates are zero,
                // or any native call throws.
                int blipInfoId = NativeFunction.Natives.GET_FIRST_BLIP_INFO_ID<int>(8);
                if (blipInfoId == 0 || !NativeFunction.Natives.DOES_BLIP_EXIST<bool>(blipInfoId))
                {
                    return false;
                }

                waypointPosition = NativeFunction.Natives.GET_BLIP_COORDS<Vector3>(blipInfoId);
                return waypointPosition != Vector3.Zero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls a UB method by name and compatible parameter count via reflection.
        /// </summary>
        private static bool TryInvokeUltimateBackupMethod(string methodName, params object[] args)
        {
            try
            {
                object[] safeArgs = args ?? Array.Empty<object>();
                // Matches the first public static method whose name equals methodName ignoring
                // case, with the same parameter count, where each non-null argument is an instance
                // of its parameter type. A null argument matches any parameter type.
                System.Reflection.MethodInfo? match = typeof(UltimateBackup.API.Functions)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m =>
                    {
                        if (!string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        System.Reflection.ParameterInfo[] parameters = m.GetParameters();
                        if (parameters.Length != safeArgs.Length)
                        {
                            return false;
                        }

                        for (int i = 0; i < parameters.Length; i++)
                        {
                            Type parameterType = parameters[i].ParameterType;
                            if (safeArgs[i] == null)
                            {
                                continue;
                            }

                            if (!parameterType.IsInstanceOfType(safeArgs[i]))
                            {
                                return false;
                            }
                        }

                        return true;
                    });

                if (match == null)
                {
                    return false;
                }

                // Exceptions thrown by the invoked method itself also lead to false, which callers
                // read the same as "overload not found".
                match.Invoke(null, safeArgs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the first method with that name, ignoring other overloads. It accepts only no
        /// parameters or a single bool, which is passed false.
        /// </summary>
        private static bool TryInvokeUltimateBackupNoTargetMethod(string methodName)
        {
            try
            {
                System.Reflection.MethodInfo? match = typeof(UltimateBackup.API.Functions)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase));

                if (match == null)
                {
                    return false;
                }

                System.Reflection.ParameterInfo[] parameters = match.GetParameters();
                object?[]? args;
                if (parameters.Length == 0)
                {
                    args = null;
                }
                else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                {
                    args = new object[] { false };
                }
                else
                {
                    return false;
                }

                match.Invoke(null, args);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed labels for known kinds; any other value falls back to its enum name.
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
        /// Mutable record reused across scans. ScanKey, Vehicle, Officers and UnitKind are
        /// rewritten on each refresh, while UnitId and DisplayName stay fixed. Vehicle can be null
        /// despite its initializer.
        /// </summary>
        private sealed class DiscoveredUnit
        {
            public string UnitId = string.Empty;
            public string ScanKey = string.Empty;
            public string DisplayName = string.Empty;
            public ResponseUnitKind UnitKind;
            public Vehicle Vehicle = null!;
            public readonly List<Ped> Officers = new List<Ped>();

            /// <summary>
            /// The snapshot shares the Vehicle reference and copies only the officers that are
            /// still valid.
            /// </summary>
            public ManagedBackupUnitSnapshot ToSnapshot()
            {
                return new ManagedBackupUnitSnapshot
                {
                    UnitId = UnitId,
                    DisplayName = DisplayName,
                    UnitKind = UnitKind,
                    UnitTypeLabel = UltimateBackupWrapper.GetUnitLabel(UnitKind),
                    ProviderKind = ProviderKind.UltimateBackup,
                    ProviderName = "Ultimate Backup",
                    Vehicle = Vehicle,
                    Officers = Officers.Where(ped =>ped).ToList()
                };
            }
        }
    }
}
