// Stand-in for Policing Redefined's BackupAPI (not the real plugin): a request makes a unit (a
// vehicle and its crew) about 60 m from the destination and drives it there; dismissing removes
// every unit it made.
using System.Collections.Generic;
using PolicingRedefined.Backup.Entities;
using Rage;

namespace PolicingRedefined.API
{
    public static class BackupAPI
    {
        private static readonly List<Entity> Units = new List<Entity>();

        // The plugin passes (true, false, true) for the last three; the stand-in only prints them.
        public static bool RequestBackup(EBackupUnit unit, EBackupResponseCode code, Vector3 destination, bool option1, bool option2, bool option3)
        {
            string vehicleModel = "police";
            string pedModel = "s_m_y_cop_01";
            int crew = 2;
            switch (unit)
            {
                case EBackupUnit.StatePatrol:
                    vehicleModel = "sheriff";
                    break;
                case EBackupUnit.NooseSWAT:
                    vehicleModel = "riot";
                    pedModel = "s_m_y_swat_01";
                    crew = 4;
                    break;
                case EBackupUnit.Ambulance:
                    vehicleModel = "ambulance";
                    pedModel = "s_m_m_paramedic_01";
                    break;
                case EBackupUnit.FireDepartment:
                    vehicleModel = "firetruk";
                    pedModel = "s_m_y_fireman_01";
                    break;
                case EBackupUnit.Coroner:
                    vehicleModel = "coroner";
                    pedModel = "s_m_m_doctor_01";
                    break;
            }

            Vehicle vehicle = RageHost.SpawnResponder(vehicleModel, pedModel, crew, destination);
            Units.Add(vehicle);
            Units.AddRange(vehicle.Occupants);
            RageHost.Print("pr", "RequestBackup(" + unit + ", " + code + ", " + destination.X.ToString("0.0") + ", " + destination.Y.ToString("0.0") + ", " + destination.Z.ToString("0.0") + ", " + option1 + ", " + option2 + ", " + option3 + "): " + vehicleModel + " with " + crew + " x " + pedModel);
            return true;
        }

        public static void DismissAllBackupUnits(bool option)
        {
            RageHost.Print("pr", "DismissAllBackupUnits(" + option + "): " + Units.Count + " entities");
            foreach (Entity entity in Units)
            {
                if (entity)
                {
                    entity.Dismiss();
                }
            }

            Units.Clear();
        }
    }
}
