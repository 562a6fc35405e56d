// Stand-in for Policing Redefined's BackupAPI (not the real plugin): a request makes a unit (a
// vehicle and its crew) about 60 m from the destination and drives it there; dismissing removes
// every unit it made.
using System;
using System.Collections.Generic;
using PolicingRedefined.Backup.Entities;
using Rage;
using Rage.Native;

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

            Vector3 player = Game.LocalPlayer.Character.Position;
            float dx = player.X - destination.X;
            float dy = player.Y - destination.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 1f)
            {
                dx = 1f;
                dy = 0f;
                length = 1f;
            }

            // Start 60 m from the destination, on the player's side, facing it.
            Vector3 start = new Vector3(destination.X + dx / length * 60f, destination.Y + dy / length * 60f, destination.Z);
            float heading = (float)(Math.Atan2(dx / length, -dy / length) * 180.0 / Math.PI);
            if (heading < 0f)
            {
                heading += 360f;
            }

            Vehicle vehicle = RageHost.SpawnVehicle(vehicleModel, start, heading);
            Units.Add(vehicle);
            Ped driver = null;
            for (int seat = -1; seat < crew - 1; seat++)
            {
                Ped member = RageHost.SpawnPed(pedModel, start, heading);
                RageHost.SetSeat(member, vehicle, seat);
                Units.Add(member);
                driver = driver ?? member;
            }

            NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(driver, vehicle, destination.X, destination.Y, destination.Z, 20f, 786603, 10f);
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
