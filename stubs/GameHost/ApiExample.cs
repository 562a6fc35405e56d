// The start program standing in for the game host (not the real host): the one example of the plugin's
// public API (job 17), a NativeLspdfrProvider of the start's own. This class is the only one that names
// the plugin's types, so the plugin assembly is resolved only once a "unit" command runs, after going on
// duty has loaded it from Plugins/LSPDFR.
using System;
using System.Collections.Generic;
using CalloutResponse.Core.Providers;
using Rage;
using Rage.Native;

namespace GameHost
{
    internal static class ApiExample
    {
        private static NativeLspdfrProvider provider;

        // unit request KIND [CODE] | unit list | unit order ID COMMAND | unit dismiss ID
        public static void Run(string[] words)
        {
            if (provider == null)
            {
                provider = new NativeLspdfrProvider();
                Program.Reply("NativeLspdfrProvider initialized, available: " + provider.Initialize());
            }

            bool done;
            string status;
            switch (Program.Word(words, 1).ToLowerInvariant())
            {
                case "request":
                    ResponseUnitKind kind = Parse<ResponseUnitKind>(words, 2);
                    ManualRequestCode code = words.Length > 3 ? Parse<ManualRequestCode>(words, 3) : ManualRequestCode.Code2;
                    Vector3 target = NativeFunction.Natives.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS<Vector3>(RageHost.Player, 0f, 30f, 0f);
                    done = provider.RequestUnit(target, kind, code, out status);
                    Program.Reply((done ? "requested " : "refused ") + kind + " " + code + " to " + Program.Describe(target) + ": " + status);
                    break;
                case "list":
                    IReadOnlyList<ManagedBackupUnitSnapshot> units = provider.GetManagedUnits();
                    Program.Reply(units.Count + " managed units");
                    foreach (ManagedBackupUnitSnapshot unit in units)
                    {
                        Program.Reply(unit.UnitId + " \"" + unit.DisplayName + "\" " + unit.UnitTypeLabel + ", " + unit.ActiveOfficerCount + " officers");
                    }
                    break;
                case "order":
                    string id = Program.Word(words, 2);
                    ManagedBackupUnitCommand command = Parse<ManagedBackupUnitCommand>(words, 3);
                    done = provider.TryIssueUnitCommand(id, command, out status);
                    Program.Reply((done ? "done " : "refused ") + command + " for " + id + ": " + status);
                    break;
                case "dismiss":
                    done = provider.TryDismissUnit(Program.Word(words, 2), out status);
                    Program.Reply((done ? "dismissed " : "refused dismiss of ") + words[2] + ": " + status);
                    break;
                default:
                    throw new ArgumentException("unit request, list, order or dismiss, not " + words[1]);
            }
        }

        // An enum member's name, case-insensitive; numbers are refused.
        private static T Parse<T>(string[] words, int index) where T : struct
        {
            string name = Program.Word(words, index);
            if (!char.IsLetter(name[0]) || !Enum.TryParse(name, true, out T value))
            {
                throw new ArgumentException(name + " is not one of " + string.Join(", ", Enum.GetNames(typeof(T))));
            }
            return value;
        }
    }
}
