// Host controls of the RAGE Plugin Hook stand-in (not part of the real library): the start program and
// the tests drive frames, keys, the on-screen keyboard and the world through this class; the plugin never
// calls it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Rage.Native;

namespace Rage
{
    public static class RageHost
    {
        private const int FrameMilliseconds = 16;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly HashSet<Keys> HeldKeys = new HashSet<Keys>();
        private static readonly List<string> Lines = new List<string>();
        private static long lastFrameTime;

        public static Ped Player { get; private set; }

        public static bool Echo { get; set; } = true;

        public static IReadOnlyList<string> Output
        {
            get
            {
                lock (Lines)
                {
                    return Lines.ToArray();
                }
            }
        }

        public static bool IsKeyboardOpen
        {
            get
            {
                lock (World.Sync)
                {
                    return NativeTable.KeyboardOpen;
                }
            }
        }

        public static IReadOnlyList<string> ConsoleCommandNames
        {
            get
            {
                lock (Game.ConsoleCommands)
                {
                    return Game.ConsoleCommands.Select(method => method.Name).ToArray();
                }
            }
        }

        public static IReadOnlyList<Blip> Blips
        {
            get
            {
                lock (World.Sync)
                {
                    return World.Blips.ToArray();
                }
            }
        }

        internal static long Now
        {
            get { return Clock.ElapsedMilliseconds; }
        }

        // The registered console commands are kept: the plugin registers them once per process.
        public static void Reset(Vector3 playerPosition)
        {
            GameFiber.EndAll();
            lock (World.Sync)
            {
                World.Clear();
                NativeTable.Clear();
            }
            lock (HeldKeys)
            {
                HeldKeys.Clear();
            }
            ClearOutput();
            Clock.Restart();
            lastFrameTime = 0;
            Player = SpawnPed("mp_m_freemode_01", playerPosition);
        }

        public static void Frame()
        {
            long now = Now;
            float seconds = Math.Min(Math.Max(now - lastFrameTime, 0L), 100L) / 1000f;
            lastFrameTime = now;
            World.AdvanceTasks(seconds);
            GameFiber.RunDueFibers();
        }

        public static void Run(int milliseconds)
        {
            var elapsed = Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < milliseconds)
            {
                Step();
            }
        }

        public static bool RunUntil(Func<bool> condition, int timeoutMilliseconds)
        {
            var elapsed = Stopwatch.StartNew();
            while (!condition())
            {
                if (elapsed.ElapsedMilliseconds >= timeoutMilliseconds)
                {
                    return false;
                }
                Step();
            }
            return true;
        }

        public static void KeyDown(Keys key)
        {
            lock (HeldKeys)
            {
                HeldKeys.Add(key);
            }
        }

        public static void KeyUp(Keys key)
        {
            lock (HeldKeys)
            {
                HeldKeys.Remove(key);
            }
        }

        public static void Press(Keys key)
        {
            KeyDown(key);
            Step();
            Step();
            Step();
            KeyUp(key);
            Step();
        }

        public static void TypeLine(string text)
        {
            lock (World.Sync)
            {
                if (!NativeTable.KeyboardOpen)
                {
                    Print("host", "no on-screen keyboard is open");
                    return;
                }
                NativeTable.KeyboardOpen = false;
                NativeTable.KeyboardStatus = 1;
                NativeTable.KeyboardResult = text;
            }
            Print("keyboard", "typed: " + text);
        }

        public static void CancelKeyboard()
        {
            lock (World.Sync)
            {
                if (!NativeTable.KeyboardOpen)
                {
                    Print("host", "no on-screen keyboard is open");
                    return;
                }
                NativeTable.KeyboardOpen = false;
                NativeTable.KeyboardStatus = 2;
                NativeTable.KeyboardResult = null;
            }
            Print("keyboard", "cancelled");
        }

        public static bool RunConsoleCommand(string name)
        {
            MethodInfo method;
            lock (Game.ConsoleCommands)
            {
                method = Game.ConsoleCommands.FirstOrDefault(
                    candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (method == null)
            {
                return false;
            }

            object[] arguments = method.GetParameters()
                .Select(parameter => parameter.HasDefaultValue
                    ? parameter.DefaultValue
                    : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null)
                .ToArray();
            try
            {
                method.Invoke(null, arguments);
            }
            catch (TargetInvocationException ex)
            {
                Game.LogTrivial("Console command " + method.Name + " failed: " + ex.InnerException);
            }
            return true;
        }

        public static Ped SpawnPed(string model, Vector3 position, float heading = 0f)
        {
            return new Ped(model, position, heading);
        }

        public static Vehicle SpawnVehicle(string model, Vector3 position, float heading = 0f)
        {
            return new Vehicle(model, position, heading);
        }

        /// <summary>
        /// A responding unit for the backup stand-ins: a vehicle 60 m from the target on the
        /// player's side, facing it, with its crew seated from the driver on, driving to the target.
        /// </summary>
        public static Vehicle SpawnResponder(string vehicleModel, string crewModel, int crewSize, Vector3 target)
        {
            Vector3 player = Player != null ? Player.Position : target;
            float dx = player.X - target.X;
            float dy = player.Y - target.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 1f)
            {
                dx = 1f;
                dy = 0f;
                length = 1f;
            }

            Vector3 start = new Vector3(target.X + dx / length * 60f, target.Y + dy / length * 60f, target.Z);
            float heading = (float)(Math.Atan2(dx / length, -dy / length) * 180.0 / Math.PI);
            if (heading < 0f)
            {
                heading += 360f;
            }

            Vehicle vehicle = SpawnVehicle(vehicleModel, start, heading);
            for (int seat = -1; seat < crewSize - 1; seat++)
            {
                SetSeat(SpawnPed(crewModel, start, heading), vehicle, seat);
            }

            NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(vehicle.Driver, vehicle, target.X, target.Y, target.Z, 20f, 786603, 10f);
            return vehicle;
        }

        public static void SetSeat(Ped ped, Vehicle vehicle, int seat)
        {
            lock (World.Sync)
            {
                if (vehicle == null)
                {
                    ped.LeaveVehicle();
                }
                else
                {
                    ped.EnterSeat(vehicle, seat);
                }
            }
        }

        public static void SetSiren(Vehicle vehicle, bool on)
        {
            lock (World.Sync)
            {
                vehicle.siren = on;
            }
        }

        public static void SetAlive(Ped ped, bool alive)
        {
            lock (World.Sync)
            {
                ped.alive = alive;
                if (!alive)
                {
                    ped.task = null;
                }
            }
        }

        public static void SetArmor(Ped ped, int armor)
        {
            lock (World.Sync)
            {
                ped.armor = armor;
            }
        }

        public static string DescribeWorld()
        {
            var text = new StringBuilder();
            lock (World.Sync)
            {
                foreach (Entity entity in World.Entities)
                {
                    text.Append(entity is Vehicle ? "vehicle " : "ped ").Append(entity.Handle).Append(' ').Append(entity.Model.Name)
                        .Append(entity == Player ? " (player)" : string.Empty)
                        .Append(" at ").Append(Format(entity.Position))
                        .Append(" heading ").Append(entity.heading.ToString("0", CultureInfo.InvariantCulture));
                    if (entity is Ped ped)
                    {
                        text.Append(ped.alive ? " alive" : " dead").Append(" armor ").Append(ped.armor);
                        if (ped.vehicle != null)
                        {
                            text.Append(" in vehicle ").Append(ped.vehicle.Handle).Append(" seat ").Append(ped.seat);
                        }
                        text.Append(ped.cuffed ? " cuffed" : string.Empty).Append(ped.task != null ? " tasked" : string.Empty);
                    }
                    else if (entity is Vehicle vehicle)
                    {
                        text.Append(" siren ").Append(vehicle.siren ? "on" : "off")
                            .Append(vehicle.sirenMuted ? " (muted)" : string.Empty)
                            .Append(" occupants ")
                            .Append(vehicle.seats.Count == 0
                                ? "none"
                                : string.Join(", ", vehicle.seats.Select(pair => pair.Value.Handle + " seat " + pair.Key)));
                    }
                    text.AppendLine();
                }
                foreach (KeyValuePair<long, WorldObject> prop in NativeTable.Objects)
                {
                    text.Append("object ").Append(prop.Key).Append(" model ").Append(prop.Value.Model)
                        .Append(" at ").Append(Format(prop.Value.Position)).AppendLine();
                }
                foreach (Blip blip in World.Blips)
                {
                    text.Append("blip");
                    if (!string.IsNullOrEmpty(blip.Name))
                    {
                        text.Append(" \"").Append(blip.Name).Append('"');
                    }
                    text.Append(" at ").Append(Format(blip.Position));
                    if (blip.entity != null)
                    {
                        text.Append(" on ").Append(blip.entity is Vehicle ? "vehicle " : "ped ").Append(blip.entity.Handle);
                    }
                    else
                    {
                        text.Append(" radius ").Append(blip.radius.ToString("0.#", CultureInfo.InvariantCulture));
                    }
                    text.AppendLine();
                }
                if (NativeTable.WaypointSet)
                {
                    text.Append("waypoint at ").Append(Format(NativeTable.Waypoint)).AppendLine();
                }
            }
            return text.ToString();
        }

        public static void Print(string tag, string text)
        {
            string line = "[" + tag + "] " + text;
            lock (Lines)
            {
                Lines.Add(line);
                if (Echo)
                {
                    Console.WriteLine(line);
                }
            }
        }

        public static void ClearOutput()
        {
            lock (Lines)
            {
                Lines.Clear();
            }
        }

        internal static bool IsHeld(Keys key)
        {
            lock (HeldKeys)
            {
                return HeldKeys.Contains(key);
            }
        }

        internal static string Format(Vector3 position)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", position.X, position.Y, position.Z);
        }

        // One frame, then a pause so that frames come about 60 a second.
        private static void Step()
        {
            var elapsed = Stopwatch.StartNew();
            Frame();
            int rest = FrameMilliseconds - (int)elapsed.ElapsedMilliseconds;
            if (rest > 0)
            {
                Thread.Sleep(rest);
            }
        }
    }
}
