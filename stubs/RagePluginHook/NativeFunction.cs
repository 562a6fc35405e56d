// Stand-in for RAGE Plugin Hook's NativeFunction class (not the real library): a dynamic object that looks
// each native up by name in one table; the natives the plugin reads back keep their state here or on the
// world, every other native is printed with its arguments and returns the default of the requested type.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;

namespace Rage.Native
{
    public static class NativeFunction
    {
        private static readonly NativeCaller Caller = new NativeCaller();

        public static dynamic Natives
        {
            get { return Caller; }
        }
    }

    internal sealed class NativeCaller : DynamicObject
    {
        /// <summary>
        /// Natives missing from the table are only printed with their arguments and give the
        /// default of the requested type, or null when no type argument is given. The real
        /// NativeFunction calls the game's native function instead. Entries in the table run under
        /// World.Sync, and their result is converted outside the lock.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            Type type = TypeArgument(binder);
            object value = null;
            lock (World.Sync)
            {
                if (NativeTable.Natives.TryGetValue(binder.Name, out Func<object[], object> native))
                {
                    value = native(args);
                }
                else
                {
                    RageHost.Print("native", binder.Name + "(" + string.Join(", ", args.Select(NativeTable.Describe)) + ")");
                }
            }
            result = Convert(value, type);
            return true;
        }

        // NAME<T>(...) carries T on the binder's ICSharpInvokeOrInvokeMemberBinder.TypeArguments.
        private static Type TypeArgument(InvokeMemberBinder binder)
        {
            Type binderInterface = binder.GetType().GetInterfaces()
                .FirstOrDefault(type => type.Name == "ICSharpInvokeOrInvokeMemberBinder");
            var types = binderInterface?.GetProperty("TypeArguments")?.GetValue(binder, null) as IList<Type>;
            return types != null && types.Count > 0 ? types[0] : null;
        }

        private static object Convert(object value, Type type)
        {
            if (type == null || (value != null && type.IsInstanceOfType(value)))
            {
                return value;
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
            {
                try
                {
                    return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // Falls through to the default.
                }
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    internal static class NativeTable
    {
        private static readonly HashSet<string> EmergencyModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "police", "police2", "police3", "police4", "policeb", "sheriff", "sheriff2", "fbi", "fbi2",
            "riot", "pranger", "policet", "ambulance", "firetruk",
        };

        // Props made by CREATE_OBJECT, by handle.
        internal static readonly Dictionary<long, WorldObject> Objects = new Dictionary<long, WorldObject>();
        internal static bool WaypointSet;
        internal static Vector3 Waypoint;
        internal static int WaypointBlipId;
        internal static bool KeyboardOpen;
        internal static int KeyboardStatus = -1;
        internal static string KeyboardResult;

        internal static readonly Dictionary<string, Func<object[], object>> Natives = new Dictionary<string, Func<object[], object>>
        {
            ["SET_VEHICLE_SIREN"] = args => SetOnVehicle(args, vehicle => vehicle.siren = Bool(args, 1)),
            ["IS_VEHICLE_SIREN_ON"] = args => EntityAt(args, 0) is Vehicle vehicle && vehicle.siren,
            ["SET_VEHICLE_HAS_MUTED_SIRENS"] = args => SetOnVehicle(args, vehicle => vehicle.sirenMuted = Bool(args, 1)),
            ["GET_VEHICLE_CLASS"] = args => EntityAt(args, 0) is Vehicle vehicle && IsEmergency(vehicle.Model.Name) ? 18 : 0,

            ["SET_ENTITY_HEADING"] = SetEntityHeading,
            ["GET_ENTITY_HEADING"] = args => EntityAt(args, 0)?.heading ?? 0f,
            ["GET_ENTITY_FORWARD_VECTOR"] = args => EntityAt(args, 0) is Entity entity ? World.Forward(entity.heading) : Vector3.Zero,
            ["GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS"] = args => EntityAt(args, 0) is Entity entity
                ? World.Offset(entity, Float(args, 1), Float(args, 2), Float(args, 3))
                : Vector3.Zero,

            ["TASK_GO_TO_ENTITY"] = args => SetTask(args, new MoveTask { Target = EntityAt(args, 1), Radius = Math.Max(Float(args, 3), 1f) }, true),
            ["TASK_GO_STRAIGHT_TO_COORD"] = args => SetTask(args, new MoveTask { Goal = Coord(args, 1), Radius = 0.5f }, false),
            ["TASK_FOLLOW_TO_OFFSET_OF_ENTITY"] = args => SetTask(args, new MoveTask
            {
                Target = EntityAt(args, 1),
                Goal = Coord(args, 2),
                FollowOffset = true,
                Radius = Math.Max(Float(args, 7), 1f),
            }, true),
            ["TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE"] = args => SetTask(args, new MoveTask
            {
                Goal = Coord(args, 2),
                Drive = true,
                Radius = Math.Max(Float(args, 7), 2f),
            }, false),
            ["CLEAR_PED_TASKS"] = ClearTasks,
            ["CLEAR_PED_TASKS_IMMEDIATELY"] = ClearTasks,
            ["TASK_ENTER_VEHICLE"] = EnterVehicle,
            ["TASK_LEAVE_VEHICLE"] = args =>
            {
                if (EntityAt(args, 0) is Ped ped && ped)
                {
                    ped.task = null;
                    ped.LeaveVehicle();
                }
                return null;
            },
            ["TASK_ARREST_PED"] = args =>
            {
                if (EntityAt(args, 1) is Ped target && target)
                {
                    target.cuffed = true;
                }
                return null;
            },
            ["IS_PED_CUFFED"] = args => EntityAt(args, 0) is Ped ped && ped.cuffed,

            ["GET_HASH_KEY"] = args => Hash(args.Length > 0 ? args[0] as string : null),
            ["REQUEST_MODEL"] = args => null,
            ["HAS_MODEL_LOADED"] = args => Handle(args, 0) != 0,
            ["CREATE_OBJECT"] = args =>
            {
                int handle = World.NextHandle();
                Objects[handle] = new WorldObject { Model = (uint)Handle(args, 0), Position = Coord(args, 1) };
                return handle;
            },
            ["DOES_ENTITY_EXIST"] = args => Objects.ContainsKey(Handle(args, 0)) || (bool)EntityAt(args, 0),
            ["SET_ENTITY_AS_MISSION_ENTITY"] = args => null,
            ["DELETE_OBJECT"] = args =>
            {
                Objects.Remove(Handle(args, 0));
                if (args.Length > 0)
                {
                    args[0] = 0;
                }
                return null;
            },

            ["SET_NEW_WAYPOINT"] = args =>
            {
                WaypointSet = true;
                Waypoint = new Vector3(Float(args, 0), Float(args, 1), 0f);
                WaypointBlipId = World.NextHandle();
                return null;
            },
            ["SET_WAYPOINT_OFF"] = args =>
            {
                WaypointSet = false;
                return null;
            },
            ["GET_FIRST_BLIP_INFO_ID"] = args => WaypointSet && Handle(args, 0) == 8 ? WaypointBlipId : 0,
            ["DOES_BLIP_EXIST"] = args => WaypointSet && Handle(args, 0) == WaypointBlipId,
            ["GET_BLIP_COORDS"] = args => WaypointSet && Handle(args, 0) == WaypointBlipId ? Waypoint : Vector3.Zero,

            ["DISPLAY_ONSCREEN_KEYBOARD"] = args =>
            {
                KeyboardOpen = true;
                KeyboardStatus = 0;
                KeyboardResult = null;
                RageHost.Print("keyboard", "open: " + Describe(Raw(args, 1)) + ", max " + Handle(args, 7) + " characters; type a line or cancel");
                return null;
            },
            ["UPDATE_ONSCREEN_KEYBOARD"] = args => KeyboardStatus,
            ["GET_ONSCREEN_KEYBOARD_RESULT"] = args => KeyboardResult,
        };

        internal static void Clear()
        {
            Objects.Clear();
            WaypointSet = false;
            KeyboardOpen = false;
            KeyboardStatus = -1;
            KeyboardResult = null;
        }

        internal static string Describe(object arg)
        {
            switch (arg)
            {
                case null:
                    return "null";
                case Ped ped:
                    return "ped " + ped.Handle;
                case Vehicle vehicle:
                    return "vehicle " + vehicle.Handle;
                case Entity entity:
                    return "entity " + entity.Handle;
                case string text:
                    return "\"" + text + "\"";
                case Vector3 vector:
                    return RageHost.Format(vector);
                default:
                    return System.Convert.ToString(arg, CultureInfo.InvariantCulture);
            }
        }

        private static bool IsEmergency(string model)
        {
            string name = (model ?? string.Empty).ToLowerInvariant();
            return EmergencyModels.Contains(name) || name.Contains("police") || name.Contains("sheriff");
        }

        private static object Raw(object[] args, int index)
        {
            return index < args.Length ? args[index] : null;
        }

        // An entity passed as Ped/Vehicle/Entity or as a number that is its handle.
        private static Entity EntityAt(object[] args, int index)
        {
            object arg = Raw(args, index);
            if (arg is Entity entity)
            {
                return entity;
            }
            return IsNumber(arg) ? World.Find(System.Convert.ToInt64(arg, CultureInfo.InvariantCulture)) : null;
        }

        private static long Handle(object[] args, int index)
        {
            object arg = Raw(args, index);
            if (arg is Entity entity)
            {
                return entity.Handle.Value;
            }
            return IsNumber(arg) ? System.Convert.ToInt64(arg, CultureInfo.InvariantCulture) : 0;
        }

        private static float Float(object[] args, int index)
        {
            object arg = Raw(args, index);
            return IsNumber(arg) ? System.Convert.ToSingle(arg, CultureInfo.InvariantCulture) : 0f;
        }

        private static bool Bool(object[] args, int index)
        {
            object arg = Raw(args, index);
            return arg is bool value ? value : Handle(args, index) != 0;
        }

        private static Vector3 Coord(object[] args, int index)
        {
            return new Vector3(Float(args, index), Float(args, index + 1), Float(args, index + 2));
        }

        private static bool IsNumber(object arg)
        {
            return arg is int || arg is uint || arg is long || arg is ulong || arg is short || arg is ushort
                || arg is byte || arg is sbyte || arg is float || arg is double;
        }

        private static object SetOnVehicle(object[] args, Action<Vehicle> set)
        {
            if (EntityAt(args, 0) is Vehicle vehicle && vehicle)
            {
                set(vehicle);
            }
            return null;
        }

        private static object SetEntityHeading(object[] args)
        {
            float heading = World.NormalizeHeading(Float(args, 1));
            if (EntityAt(args, 0) is Entity entity)
            {
                entity.heading = heading;
            }
            else if (Objects.TryGetValue(Handle(args, 0), out WorldObject prop))
            {
                prop.Heading = heading;
            }
            return null;
        }

        // A new movement task replaces the ped's current one; a task whose target entity is gone is ignored.
        private static object SetTask(object[] args, MoveTask task, bool needsTarget)
        {
            if (EntityAt(args, 0) is Ped ped && ped && (!needsTarget || task.Target))
            {
                ped.task = task;
            }
            return null;
        }

        private static object ClearTasks(object[] args)
        {
            if (EntityAt(args, 0) is Ped ped)
            {
                ped.task = null;
            }
            return null;
        }

        // Seat -1 is the driver's; a taken or unknown seat (-2 = any) gives the first free passenger seat.
        private static object EnterVehicle(object[] args)
        {
            if (EntityAt(args, 0) is Ped ped && ped && EntityAt(args, 1) is Vehicle vehicle && vehicle && ped.vehicle != vehicle)
            {
                int? seat = vehicle.ChooseSeat((int)Handle(args, 3));
                if (seat.HasValue)
                {
                    ped.task = null;
                    ped.EnterSeat(vehicle, seat.Value);
                }
            }
            return null;
        }

        // Jenkins one-at-a-time over the lower-cased name; never 0 for a name.
        private static uint Hash(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash == 0 ? 1u : hash;
        }
    }

    internal sealed class WorldObject
    {
        public uint Model;
        public Vector3 Position;
        public float Heading;
    }
}
