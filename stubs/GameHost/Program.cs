// The start program standing in for the game host (not the real host): lays out the game folder, places
// the player, goes on duty with the LSPDFR stand-in, then steps frames at about 60 a second and runs one
// command a line from standard input between frames (see the README's "Start" section).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace GameHost
{
    internal static class Program
    {
        private const int FrameMilliseconds = 16;
        private static readonly string GameFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string PluginsFolder = Path.Combine(GameFolder, "Plugins", "LSPDFR");
        private static readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
        private static readonly Dictionary<Keys, Keys[]> Modifiers = new Dictionary<Keys, Keys[]>
        {
            [Keys.ControlKey] = new[] { Keys.ControlKey, Keys.LControlKey },
            [Keys.LControlKey] = new[] { Keys.ControlKey, Keys.LControlKey },
            [Keys.RControlKey] = new[] { Keys.ControlKey, Keys.RControlKey },
            [Keys.ShiftKey] = new[] { Keys.ShiftKey, Keys.LShiftKey },
            [Keys.LShiftKey] = new[] { Keys.ShiftKey, Keys.LShiftKey },
            [Keys.RShiftKey] = new[] { Keys.ShiftKey, Keys.RShiftKey },
            [Keys.Menu] = new[] { Keys.Menu, Keys.LMenu },
            [Keys.LMenu] = new[] { Keys.Menu, Keys.LMenu },
            [Keys.RMenu] = new[] { Keys.Menu, Keys.RMenu },
        };

        private static int Main(string[] args)
        {
            foreach (string option in args.Where(a => a != "--ultimate-backup" && a != "--policing-redefined"))
            {
                Console.Error.WriteLine("unknown option " + option + "; usage: GameHost.exe [--ultimate-backup] [--policing-redefined]");
                return 2;
            }

            Directory.CreateDirectory(PluginsFolder);
            Install("UltimateBackup", args.Contains("--ultimate-backup"));
            Install("PolicingRedefined", args.Contains("--policing-redefined"));

            RageHost.Reset(new Vector3(0f, 0f, 0f));
            LspdfrHost.GoOnDuty();

            var reader = new Thread(ReadInput) { IsBackground = true, Name = "stdin" };
            reader.Start();
            while (!Commands.IsCompleted)
            {
                Step();
                if (Commands.TryTake(out string line) && !Execute(line.Trim()))
                {
                    break;
                }
            }

            LspdfrHost.GoOffDuty();
            for (int i = 0; i < 10; i++)
            {
                Step();
            }
            return 0;
        }

        // Copies a stand-in backup plugin from optional/ into Plugins/LSPDFR, or removes one an earlier run left.
        private static void Install(string name, bool wanted)
        {
            string target = Path.Combine(PluginsFolder, name + ".dll");
            string placeholder = Path.Combine(PluginsFolder, "CommonDataFramework.dll");
            if (wanted)
            {
                File.Copy(Path.Combine(GameFolder, "optional", name + ".dll"), target, true);
                if (name == "PolicingRedefined")
                {
                    File.WriteAllText(placeholder, string.Empty);
                }
            }
            else
            {
                File.Delete(target);
                if (name == "PolicingRedefined")
                {
                    File.Delete(placeholder);
                }
            }
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Commands.Add(line);
            }
            Commands.CompleteAdding();
        }

        // One frame, then a pause so that frames come about 60 a second.
        private static void Step()
        {
            var elapsed = Stopwatch.StartNew();
            RageHost.Frame();
            int rest = FrameMilliseconds - (int)elapsed.ElapsedMilliseconds;
            if (rest > 0)
            {
                Thread.Sleep(rest);
            }
        }

        // Runs one command; false on quit.
        private static bool Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return true;
            }

            RageHost.Print("host", "> " + line);
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "quit":
                        return false;
                    case "wait":
                        RageHost.Run(Int(words, 1));
                        break;
                    case "press":
                        Array.ForEach(Key(words), RageHost.KeyDown);
                        Step();
                        Step();
                        Step();
                        Array.ForEach(Key(words), RageHost.KeyUp);
                        Step();
                        break;
                    case "hold":
                        Array.ForEach(Key(words), RageHost.KeyDown);
                        break;
                    case "release":
                        Array.ForEach(Key(words), RageHost.KeyUp);
                        break;
                    case "console":
                        if (!RageHost.RunConsoleCommand(Word(words, 1)))
                        {
                            Reply("error: no console command " + words[1] + " (known: " + string.Join(", ", RageHost.ConsoleCommandNames) + ")");
                        }
                        break;
                    case "type":
                    case "cancel":
                        if (!RageHost.IsKeyboardOpen)
                        {
                            throw new ArgumentException("no on-screen keyboard is open");
                        }
                        if (words[0].ToLowerInvariant() == "type")
                        {
                            RageHost.TypeLine(rest);
                        }
                        else
                        {
                            RageHost.CancelKeyboard();
                        }
                        break;
                    case "player":
                        MovePlayer(Position(words, 1));
                        break;
                    case "kill":
                    case "revive":
                        RageHost.SetAlive(RageHost.Player, words[0].ToLowerInvariant() == "revive");
                        Reply("player " + (RageHost.Player.IsAlive ? "alive" : "dead"));
                        break;
                    case "car":
                        Vehicle car = RageHost.SpawnVehicle("police", RageHost.Player.Position);
                        RageHost.SetSeat(RageHost.Player, car, -1);
                        Reply("player drives vehicle " + car.Handle);
                        break;
                    case "siren":
                        Vehicle current = RageHost.Player.CurrentVehicle ?? throw new ArgumentException("the player is not in a vehicle");
                        string state = Word(words, 1).ToLowerInvariant();
                        if (state != "on" && state != "off")
                        {
                            throw new ArgumentException("siren on or siren off");
                        }
                        RageHost.SetSiren(current, state == "on");
                        Reply("vehicle " + current.Handle + " siren " + state);
                        break;
                    case "spawn":
                        Spawn(words);
                        break;
                    case "callout":
                        AcceptCallout(rest);
                        break;
                    case "finish":
                        LspdfrHost.FinishCallout();
                        break;
                    case "refuse":
                        LspdfrHost.RefuseCallout(rest.Length > 0 ? rest : throw new ArgumentException("missing callout name"));
                        break;
                    case "pursuit":
                        LspdfrHost.StartPursuit();
                        break;
                    case "endpursuit":
                        LspdfrHost.EndPursuit();
                        break;
                    case "world":
                        foreach (string text in RageHost.DescribeWorld().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Reply(text);
                        }
                        break;
                    case "unit":
                        ApiExample.Run(words);
                        break;
                    default:
                        Reply("error: unknown command " + words[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                Reply("error: " + (ex is ArgumentException ? ex.Message : ex.ToString()));
            }
            return true;
        }

        private static void MovePlayer(Vector3 position)
        {
            Vehicle vehicle = RageHost.Player.CurrentVehicle;
            if (vehicle != null)
            {
                vehicle.Position = position;
            }
            else
            {
                RageHost.Player.Position = position;
            }
            Reply("player at " + Describe(position) + (vehicle != null ? " in vehicle " + vehicle.Handle : string.Empty));
        }

        // spawn ped MODEL X Y Z [HEADING] | spawn car MODEL X Y Z [HEADING] [siren]
        private static void Spawn(string[] words)
        {
            string kind = Word(words, 1).ToLowerInvariant();
            string model = Word(words, 2);
            Vector3 position = Position(words, 3);
            float heading = words.Length > 6 && !words[6].Equals("siren", StringComparison.OrdinalIgnoreCase) ? Float(words, 6) : 0f;
            if (kind == "ped")
            {
                Reply("ped " + RageHost.SpawnPed(model, position, heading).Handle + " " + model + " at " + Describe(position));
                return;
            }
            if (kind != "car")
            {
                throw new ArgumentException("spawn ped or spawn car, not " + kind);
            }

            Vehicle vehicle = RageHost.SpawnVehicle(model, position, heading);
            string text = "vehicle " + vehicle.Handle + " " + model + " at " + Describe(position);
            if (NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle) == 18)
            {
                Ped driver = RageHost.SpawnPed("s_m_y_cop_01", position, heading);
                RageHost.SetSeat(driver, vehicle, -1);
                text += ", driver ped " + driver.Handle;
            }
            if (words.Last().Equals("siren", StringComparison.OrdinalIgnoreCase))
            {
                RageHost.SetSiren(vehicle, true);
                text += ", siren on";
            }
            Reply(text);
        }

        // callout NAME X Y Z | FRIENDLY NAME | MESSAGE | ADVISORY
        private static void AcceptCallout(string rest)
        {
            string[] parts = rest.Split('|').Select(part => part.Trim()).ToArray();
            string[] words = parts[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4)
            {
                throw new ArgumentException("usage: callout NAME X Y Z | FRIENDLY NAME | MESSAGE | ADVISORY");
            }
            Vector3 position = Position(words, 1);
            string Part(int index) => index < parts.Length ? parts[index] : string.Empty;
            LspdfrHost.AcceptCallout(words[0], position, Part(1), Part(2), Part(3));
        }

        internal static void Reply(string text)
        {
            RageHost.Print("host", text);
        }

        internal static string Word(string[] words, int index)
        {
            if (index >= words.Length)
            {
                throw new ArgumentException("missing argument " + index + " of " + words[0]);
            }
            return words[index];
        }

        internal static int Int(string[] words, int index)
        {
            if (!int.TryParse(Word(words, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
            {
                throw new ArgumentException("not a whole number: " + words[index]);
            }
            return value;
        }

        private static float Float(string[] words, int index)
        {
            if (!float.TryParse(Word(words, index), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                throw new ArgumentException("not a number: " + words[index]);
            }
            return value;
        }

        private static Vector3 Position(string[] words, int index)
        {
            return new Vector3(Float(words, index), Float(words, index + 1), Float(words, index + 2));
        }

        // A System.Windows.Forms.Keys name, case-insensitive; numbers are refused. As on a real keyboard, a
        // Ctrl, Shift or Alt key is down both as the generic key and as its side (the generic one is the left).
        private static Keys[] Key(string[] words)
        {
            string name = Word(words, 1);
            if (!char.IsLetter(name[0]) || !Enum.TryParse(name, true, out Keys key))
            {
                throw new ArgumentException("unknown key " + name);
            }
            return Modifiers.TryGetValue(key, out Keys[] keys) ? keys : new[] { key };
        }

        internal static string Describe(Vector3 position)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", position.X, position.Y, position.Z);
        }
    }
}
