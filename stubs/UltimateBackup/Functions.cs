// Stand-in for Ultimate Backup's API class (not the real plugin): each request makes a responding
// unit (a vehicle and its crew) about 60 m from the player's waypoint, or from the player when no
// waypoint is set, and drives it there. It remembers its officers and vehicles until dismissed.
using System.Collections.Generic;
using Rage;
using Rage.Native;

namespace UltimateBackup.API
{
    public static class Functions
    {
        private static readonly List<Ped> Officers = new List<Ped>();
        private static readonly List<Vehicle> Vehicles = new List<Vehicle>();

        public static void callCode2Backup(bool flag, bool statePatrol)
        {
            Respond("callCode2Backup(" + flag + ", " + statePatrol + ")", statePatrol ? "sheriff" : "police", "s_m_y_cop_01", 2);
        }

        public static void callCode3Backup(bool flag, bool statePatrol)
        {
            Respond("callCode3Backup(" + flag + ", " + statePatrol + ")", statePatrol ? "sheriff" : "police", "s_m_y_cop_01", 2);
        }

        public static void callPursuitBackup(bool flag, bool statePatrol)
        {
            Respond("callPursuitBackup(" + flag + ", " + statePatrol + ")", statePatrol ? "sheriff" : "police", "s_m_y_cop_01", 2);
        }

        public static void callCode3SwatBackup(bool flag, bool option)
        {
            Respond("callCode3SwatBackup(" + flag + ", " + option + ")", "riot", "s_m_y_swat_01", 4);
        }

        public static void callAmbulance()
        {
            Respond("callAmbulance()", "ambulance", "s_m_m_paramedic_01", 2);
        }

        public static void callFireDepartment()
        {
            Respond("callFireDepartment()", "firetruk", "s_m_y_fireman_01", 2);
        }

        public static void callSpikeStripsBackup()
        {
            Respond("callSpikeStripsBackup()", "police", "s_m_y_cop_01", 2);
        }

        public static void callRoadBlockBackup()
        {
            Respond("callRoadBlockBackup()", "police", "s_m_y_cop_01", 2);
        }

        public static void dismissAllBackupUnits()
        {
            RageHost.Print("ub", "dismissAllBackupUnits(): " + Officers.Count + " officers, " + Vehicles.Count + " vehicles");
            foreach (Ped officer in Officers)
            {
                if (officer)
                {
                    officer.Dismiss();
                }
            }

            foreach (Vehicle vehicle in Vehicles)
            {
                if (vehicle)
                {
                    vehicle.Dismiss();
                }
            }

            Officers.Clear();
            Vehicles.Clear();
        }

        public static bool isUltimateBackupCop(Ped ped)
        {
            return ped != null && Officers.Contains(ped);
        }

        private static void Respond(string call, string vehicleModel, string pedModel, int crew)
        {
            Vector3 target = TryGetWaypoint(out Vector3 waypoint) ? waypoint : Game.LocalPlayer.Character.Position;
            Vehicle vehicle = RageHost.SpawnResponder(vehicleModel, pedModel, crew, target);
            Vehicles.Add(vehicle);
            Officers.AddRange(vehicle.Occupants);
            RageHost.Print("ub", call + ": " + vehicleModel + " with " + crew + " x " + pedModel + " responding to " + target.X.ToString("0.0") + ", " + target.Y.ToString("0.0") + ", " + target.Z.ToString("0.0"));
        }

        private static bool TryGetWaypoint(out Vector3 waypoint)
        {
            waypoint = Vector3.Zero;
            int blip = NativeFunction.Natives.GET_FIRST_BLIP_INFO_ID<int>(8);
            if (blip == 0 || !NativeFunction.Natives.DOES_BLIP_EXIST<bool>(blip))
            {
                return false;
            }

            waypoint = NativeFunction.Natives.GET_BLIP_COORDS<Vector3>(blip);
            return waypoint != Vector3.Zero;
        }
    }
}
