// Stand-in for LSPD First Response's Functions class (not the real library): the members the plugin
// calls, answered from the state the host controls (LspdfrHost) keep.
using System.Collections.Generic;
using System.Reflection;
using Rage;
using Rage.Native;

namespace LSPD_First_Response.Mod.API
{
    public static class Functions
    {
        private static readonly string[] CopModelWords = { "cop", "sheriff", "swat", "ranger" };

        internal static readonly HashSet<Ped> SpawnedCops = new HashSet<Ped>();
        internal static readonly Dictionary<Ped, bool> BusyCops = new Dictionary<Ped, bool>();
        internal static readonly Dictionary<Ped, bool> CopsIgnoringAmbientCombat = new Dictionary<Ped, bool>();

        public static Assembly[] GetAllUserPlugins()
        {
            return LspdfrHost.UserPlugins.ToArray();
        }

        public static string GetCurrentAgencyScriptName()
        {
            return LspdfrHost.IsOnDuty ? "lspd" : string.Empty;
        }

        public static bool IsCalloutRunning()
        {
            return LspdfrHost.CurrentCallout != null;
        }

        public static LHandle GetCurrentCallout()
        {
            return LspdfrHost.CurrentCallout;
        }

        public static string GetCalloutName(LHandle handle)
        {
            Callout callout = GetCalloutFromHandle(handle);
            return callout?.ScriptName;
        }

        internal static Callout GetCalloutFromHandle(LHandle handle)
        {
            Callout callout;
            return handle != null && LspdfrHost.Callouts.TryGetValue(handle, out callout) ? callout : null;
        }

        public static LHandle GetActivePursuit()
        {
            return LspdfrHost.ActivePursuit;
        }

        public static bool IsPedACop(Ped ped)
        {
            if (!ped)
            {
                return false;
            }

            if (SpawnedCops.Contains(ped))
            {
                return true;
            }

            string model = (ped.Model.Name ?? string.Empty).ToLowerInvariant();
            foreach (string word in CopModelWords)
            {
                if (model.Contains(word))
                {
                    return true;
                }
            }

            return false;
        }

        public static void SetCopAsBusy(Ped ped, bool busy)
        {
            // Only records the flag in BusyCops, and this stub changes no ped's behaviour from it,
            // unlike LSPDFR.
            BusyCops[ped] = busy;
        }

        public static void SetCopIgnoreAmbientCombatControl(Ped ped, bool ignore)
        {
            CopsIgnoringAmbientCombat[ped] = ignore;
        }

        public static void AddCopToPursuit(LHandle pursuit, Ped ped)
        {
            if (pursuit != null && pursuit == LspdfrHost.ActivePursuit && ped && !LspdfrHost.PursuitMemberList.Contains(ped))
            {
                LspdfrHost.PursuitMemberList.Add(ped);
            }
        }

        public static void PlayScannerAudio(string sounds)
        {
            // Prints the sound names under a scanner label instead of playing scanner audio as
            // LSPDFR does.
            RageHost.Print("scanner", sounds);
        }

        /// <summary>
        /// Ignores the agency name and both trailing flags. It spawns a fixed vehicle and crew for
        /// each unit type right at the given position and turns the siren on only for Code3,
        /// whereas LSPDFR picks the unit by agency and sends it to the position.
        /// </summary>
        public static Vehicle RequestBackup(Vector3 position, EBackupResponseType responseType, EBackupUnitType unitType, string agencyScriptName, bool arg5, bool arg6)
        {
            string vehicleModel;
            string crewModel;
            int crewSize = 2;
            bool crewAreCops = false;

            switch (unitType)
            {
                case EBackupUnitType.LocalUnit:
                    vehicleModel = "police";
                    crewModel = "s_m_y_cop_01";
                    crewAreCops = true;
                    break;
                case EBackupUnitType.SwatTeam:
                    vehicleModel = "riot";
                    crewModel = "s_m_y_swat_01";
                    crewSize = 4;
                    crewAreCops = true;
                    break;
                case EBackupUnitType.Ambulance:
                    vehicleModel = "ambulance";
                    crewModel = "s_m_m_paramedic_01";
                    break;
                case EBackupUnitType.Firetruck:
                    vehicleModel = "firetruk";
                    crewModel = "s_m_y_fireman_01";
                    break;
                case EBackupUnitType.Coroner:
                    vehicleModel = "coroner";
                    crewModel = "s_m_m_doctor_01";
                    break;
                default:
                    return null;
            }

            Vehicle vehicle = RageHost.SpawnResponder(vehicleModel, crewModel, crewSize, position);
            if (crewAreCops)
            {
                SpawnedCops.UnionWith(vehicle.Occupants);
            }

            if (responseType == EBackupResponseType.Code3)
            {
                NativeFunction.Natives.SET_VEHICLE_SIREN(vehicle, true);
            }

            return vehicle;
        }
    }
}
