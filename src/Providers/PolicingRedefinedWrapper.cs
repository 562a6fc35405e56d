/*
 * Adapts the Policing Redefined backup plugin to the provider interfaces the loader uses. It maps
 * unit kinds and response codes onto the plugin's enums, dispatches and dismisses units, counts
 * active units and opens the plugin's own backup manager menu. A request first goes by reflection
 * into the plugin's internal dispatch controller. Only when that method is not found or throws
 * does it fall back to the public BackupAPI, which is itself called by reflection for units
 * addressed by name. Reflection lookups that fail end in false or a status message rather than an
 * exception reaching the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using CalloutResponse.Core.Unified;
using PolicingRedefined.API;
using PolicingRedefined.Backup.Entities;
using Rage;

namespace CalloutResponse.Core.Providers
{
    internal sealed class PolicingRedefinedWrapper : IBackupProvider, IExternalBackupManagerProvider, IProviderOwnedBackupStatusProvider
    {
        /// <summary>
        /// Passed as the last argument to the internal patrol and SWAT dispatch methods; nothing
        /// else in this class reads these values.
        /// </summary>
        private const float PatrolThreshold = 40.0f;
        private const float SwatThreshold = 45.0f;

        public ProviderKind Kind
        {
            get { return ProviderKind.PolicingRedefined; }
        }

        public string DisplayName
        {
            get { return "Policing Redefined"; }
        }

        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Only these three flags are set here.
        /// </summary>
        public ProviderCapabilities Capabilities { get; } = new ProviderCapabilities
        {
            SupportsExactLocation = true,
            SupportsDismissAll = true,
            SupportsCoroner = true
        };

        /// <summary>
        /// Availability depends only on PolicingRedefined.dll and CommonDataFramework.dll both
        /// existing under Plugins/LSPDFR in the process base directory; nothing in the plugin is
        /// called. Any exception marks the provider unavailable, and the loader then drops it
        /// because false is returned.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                string lspdfrPluginsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "LSPDFR");
                string prDll = System.IO.Path.Combine(lspdfrPluginsPath, "PolicingRedefined.dll");
                string cdfDll = System.IO.Path.Combine(lspdfrPluginsPath, "CommonDataFramework.dll");

                IsAvailable = System.IO.File.Exists(prDll) && System.IO.File.Exists(cdfDll);
                return IsAvailable;
            }
            catch
            {
                IsAvailable = false;
                return false;
            }
        }

        public bool RequestUnit(Vector3 targetPosition, ResponseUnitKind unitKind, ManualRequestCode responseCode, out string statusMessage)
        {
            try
            {
                // The initial value stays in place for Swat and Coroner, whose cases set no enum;
                // it is read only by the public RequestBackup branch, which those two kinds never
                // reach.
                EBackupUnit backupType = EBackupUnit.LocalPatrol;
                string backupUnitName;
                // Read only by the Swat branch below; Coroner tries its own list of names.
                string fallbackUnitName;

                switch (unitKind)
                {
                    case ResponseUnitKind.Patrol:
                        backupType = EBackupUnit.LocalPatrol;
                        backupUnitName = "LocalPatrol";
                        fallbackUnitName = "LocalPatrol";
                        break;
                    case ResponseUnitKind.StatePatrol:
                        backupType = EBackupUnit.StatePatrol;
                        backupUnitName = "StatePatrol";
                        fallbackUnitName = "StatePatrol";
                        break;
                    case ResponseUnitKind.Swat:
                        backupUnitName = "NooseSWAT";
                        fallbackUnitName = "NooseSWAT";
                        break;
                    case ResponseUnitKind.Ambulance:
                        backupType = EBackupUnit.Ambulance;
                        backupUnitName = "Ambulance";
                        fallbackUnitName = "Ambulance";
                        break;
                    case ResponseUnitKind.Firetruck:
                        backupType = EBackupUnit.FireDepartment;
                        backupUnitName = "FireDepartment";
                        fallbackUnitName = "FireDepartment";
                        break;
                    case ResponseUnitKind.Coroner:
                        backupUnitName = "Coroner";
                        fallbackUnitName = "Coroner";
                        break;
                    default:
                        statusMessage = "Unsupported Policing Redefined request type.";
                        return false;
                }

                // Code1 and Code2 map directly; any other ManualRequestCode becomes Code3.
                EBackupResponseCode mappedCode = responseCode == ManualRequestCode.Code1
                    ? EBackupResponseCode.Code1
                    : responseCode == ManualRequestCode.Code2
                        ? EBackupResponseCode.Code2
                        : EBackupResponseCode.Code3;

                // True here only means the internal method was found and invoked without throwing;
                // its return value is not read.
                if (TryDispatchViaInternalController(unitKind, backupUnitName, targetPosition, mappedCode))
                {
                    statusMessage = string.Format("{0} requested via Policing Redefined.", unitKind);
                    return true;
                }

                bool requested;
                if (unitKind == ResponseUnitKind.Swat)
                {
                    requested = TryRequestBackupByName(fallbackUnitName, mappedCode, targetPosition);
                }
                else if (unitKind == ResponseUnitKind.Coroner)
                {
                    // Each name is tried in turn until one parses as a member of the plugin's unit
                    // enum and the request returns true.
                    requested = TryRequestBackupByName("Coroner", mappedCode, targetPosition)
                                || TryRequestBackupByName("MedicalExaminer", mappedCode, targetPosition)
                                || TryRequestBackupByName("Medical Examiner", mappedCode, targetPosition);
                }
                else
                {
                    // The boolean arguments match the reflective call in TryRequestBackupByName,
                    // so both routes request with the same options.
                    requested = BackupAPI.RequestBackup(backupType, mappedCode, targetPosition, true, false, true);
                }

                statusMessage = requested
                    ? string.Format("{0} requested via Policing Redefined.", unitKind)
                    : string.Format("Policing Redefined rejected the request for {0}.", unitKind);
                return requested;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] PR wrapper request failed: " + ex);
                statusMessage = "Policing Redefined request failed.";
                return false;
            }
        }

        /// <summary>
        /// Dismisses the plugin's backup units, then clears the entry point's tracked responders;
        /// if the dismiss call throws, that clear is skipped and false is returned.
        /// </summary>
        public bool DismissAll(out string statusMessage)
        {
            try
            {
                BackupAPI.DismissAllBackupUnits(false);
                Bootstrap.EntryPoint.ClearTrackedResponders();
                statusMessage = "Dismissed active Policing Redefined backup units.";
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] PR wrapper dismiss failed: " + ex);
                statusMessage = "Failed to dismiss Policing Redefined units.";
                return false;
            }
        }

        /// <summary>
        /// Calls the plugin's six-parameter RequestBackup by reflection so the unit can be given as
        /// a string, parsed case-insensitively into the first parameter's enum type. A name that is
        /// not a member makes Enum.Parse throw, which is caught and returned as false. Example:
        /// "MedicalExaminer" failing to parse lets the Coroner chain move on to the next name.
        /// </summary>
        private static bool TryRequestBackupByName(string backupUnitName, EBackupResponseCode mappedCode, Vector3 targetPosition)
        {
            try
            {
                // Picks the first public static RequestBackup with six parameters; among several
                // such overloads, reflection order decides.
                var requestMethod = typeof(BackupAPI)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => string.Equals(m.Name, "RequestBackup", StringComparison.OrdinalIgnoreCase)
                                         && m.GetParameters().Length == 6);

                if (requestMethod == null)
                {
                    return false;
                }

                ParameterInfo[] parameters = requestMethod.GetParameters();
                Type unitEnumType = parameters[0].ParameterType;
                object unitValue = Enum.Parse(unitEnumType, backupUnitName, true);

                object result = requestMethod.Invoke(null, new object[]
                {
                    unitValue,
                    mappedCode,
                    targetPosition,
                    true,
                    false,
                    true
                });

                // Only a boxed true counts as success; null or any other type is failure.
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// backupUnitName is the unit name string passed as the first argument. The argument arrays
        /// must match each internal method's parameter count, because InvokeDispatchMethod selects
        /// the overload by name and count alone.
        /// </summary>
        private static bool TryDispatchViaInternalController(
            ResponseUnitKind unitKind,
            string backupUnitName,
            Vector3 targetPosition,
            EBackupResponseCode mappedCode)
        {
            try
            {
                // The type is looked up by full name without throwing; if it is absent, false
                // makes RequestUnit fall back to the public API.
                Assembly prAssembly = typeof(BackupAPI).Assembly;
                Type dispatchControllerType = prAssembly.GetType("PolicingRedefined.Backup.Modules.Dispatch.DispatchController", false);
                if (dispatchControllerType == null)
                {
                    return false;
                }

                switch (unitKind)
                {
                    case ResponseUnitKind.Patrol:
                    case ResponseUnitKind.StatePatrol:
                        // Patrol and StatePatrol share one internal method and differ only in the
                        // unit name passed first.
                        return InvokeDispatchMethod(
                            dispatchControllerType,
                            "DispatchPatrolToPosition",
                            new object[]
                            {
                                backupUnitName,
                                targetPosition,
                                mappedCode,
                                false,
                                null,
                                false,
                                PatrolThreshold
                            });
                    case ResponseUnitKind.Swat:
                        return InvokeDispatchMethod(
                            dispatchControllerType,
                            "DispatchSWATToPosition",
                            new object[]
                            {
                                backupUnitName,
                                targetPosition,
                                mappedCode,
                                false,
                                null,
                                false,
                                SwatThreshold
                            });
                    case ResponseUnitKind.Ambulance:
                        return InvokeDispatchMethod(
                            dispatchControllerType,
                            "DispatchEMSToPosition",
                            new object[]
                            {
                                backupUnitName,
                                targetPosition,
                                mappedCode,
                                false
                            });
                    case ResponseUnitKind.Firetruck:
                        return InvokeDispatchMethod(
                            dispatchControllerType,
                            "DispatchFireTruckToPosition",
                            new object[]
                            {
                                backupUnitName,
                                targetPosition,
                                mappedCode,
                                false
                            });
                    // The coroner method takes no unit name, so its array has three items; if that
                    // method is not found, an EMS dispatch named "Ambulance" is tried. An
                    // exception from the first call skips the second, because the catch ends the
                    // whole attempt.
                    case ResponseUnitKind.Coroner:
                        return InvokeDispatchMethod(
                                dispatchControllerType,
                                "DispatchCoronerToPosition",
                                new object[]
                                {
                                    targetPosition,
                                    mappedCode,
                                    false
                                })
                            || InvokeDispatchMethod(
                                dispatchControllerType,
                                "DispatchEMSToPosition",
                                new object[]
                                {
                                    "Ambulance",
                                    targetPosition,
                                    mappedCode,
                                    false
                                });
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches public and non-public static methods by case-insensitive name and parameter
        /// count only. Parameter types are not checked, so a mismatch surfaces as an exception from
        /// Invoke that the caller catches. True means the call returned, whatever the method itself
        /// returned.
        /// </summary>
        private static bool InvokeDispatchMethod(Type dispatchControllerType, string methodName, object[] args)
        {
            var method = dispatchControllerType
                .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase)
                                     && m.GetParameters().Length == args.Length);

            if (method == null)
            {
                return false;
            }

            method.Invoke(null, args);
            return true;
        }

        /// <summary>
        /// An unreadable unit list reports zero here, the same as no units; only
        /// GetProviderOwnedUnitSummary tells the two apart.
        /// </summary>
        public int GetProviderOwnedUnitCount()
        {
            return TryGetActivePrUnitCount(out int count) ? count : 0;
        }

        public string GetProviderOwnedUnitSummary()
        {
            if (!TryGetActivePrUnitCount(out int count))
            {
                return "PR unit status unavailable";
            }

            // Example: 1 gives "1 PR unit", 3 gives "3 PR units", and 0 gives "0 PR units".
            return count == 1 ? "1 PR unit" : count + " PR units";
        }

        /// <summary>
        /// Reads the plugin's static ActiveUnits field by reflection and counts its entries,
        /// skipping those whose runtime type is named PartnerUnit; null entries are counted.
        /// Example: three entries, one of them a PartnerUnit, give 2. Returns false with 0 if the
        /// type, field or value is missing, the value is not enumerable, or anything throws.
        /// </summary>
        private static bool TryGetActivePrUnitCount(out int count)
        {
            count = 0;

            try
            {
                Assembly prAssembly = typeof(BackupAPI).Assembly;
                Type controllerType = prAssembly.GetType("PolicingRedefined.Backup.BackupController", false);
                if (controllerType == null)
                {
                    return false;
                }

                FieldInfo activeUnitsField = controllerType.GetField("ActiveUnits", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                object activeUnitsValue = activeUnitsField != null ? activeUnitsField.GetValue(null) : null;
                if (activeUnitsValue == null)
                {
                    return false;
                }

                var enumerable = activeUnitsValue as System.Collections.IEnumerable;
                if (enumerable == null)
                {
                    return false;
                }

                foreach (object entry in enumerable)
                {
                    if (entry != null && string.Equals(entry.GetType().Name, "PartnerUnit", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    count++;
                }

                return true;
            }
            catch
            {
                // Reset because an exception during enumeration can leave a partial count.
                count = 0;
                return false;
            }
        }

        public bool SupportsExternalBackupManager
        {
            get { return true; }
        }

        /// <summary>
        /// Reads the menu's static Instance; when that is null, calls a parameterless static Create
        /// and reads Instance again, then calls the instance Open. Each missing piece gives its own
        /// status message, and any exception from a reflective call is logged and reported as
        /// failure.
        /// </summary>
        public bool TryOpenExternalBackupManager(out string statusMessage)
        {
            try
            {
                Assembly prAssembly = typeof(BackupAPI).Assembly;
                Type menuType = prAssembly.GetType("PolicingRedefined.Backup.Modules.Manager.BackupManagerMenu", false);
                if (menuType == null)
                {
                    statusMessage = "Policing Redefined Backup Manager type was not found.";
                    return false;
                }

                var instanceProperty = menuType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                object instance = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;

                if (instance == null)
                {
                    MethodInfo createMethod = menuType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (createMethod != null)
                    {
                        createMethod.Invoke(null, null);
                        instance = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;
                    }
                }

                if (instance == null)
                {
                    statusMessage = "Policing Redefined Backup Manager is not ready yet.";
                    return false;
                }

                MethodInfo openMethod = menuType.GetMethod("Open", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (openMethod == null)
                {
                    statusMessage = "Policing Redefined Backup Manager open method was not found.";
                    return false;
                }

                openMethod.Invoke(instance, null);
                statusMessage = "Opened Policing Redefined Backup Manager.";
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] Failed opening PR Backup Manager: " + ex);
                statusMessage = "Failed to open Policing Redefined Backup Manager.";
                return false;
            }
        }
    }
}
