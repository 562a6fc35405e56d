// Stand-in for RAGE Plugin Hook's World, Entity, Ped, Vehicle, Blip, Model and PoolHandle (not the real
// library): a list of pedestrians and vehicles kept in memory, with the members the plugin uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace Rage
{
    public static class World
    {
        internal static readonly object Sync = new object();
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        private static int lastHandle;

        public static Ped[] GetAllPeds()
        {
            lock (Sync)
            {
                return Entities.OfType<Ped>().ToArray();
            }
        }

        public static Vehicle[] GetAllVehicles()
        {
            lock (Sync)
            {
                return Entities.OfType<Vehicle>().ToArray();
            }
        }

        /// <summary>
        /// Returns the position unchanged. RAGE Plugin Hook's method gives a point on the nearest
        /// street, so positions here may lie off any road.
        /// </summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position)
        {
            return position;
        }

        internal static int NextHandle()
        {
            return Interlocked.Increment(ref lastHandle);
        }

        internal static Entity Find(long handle)
        {
            lock (Sync)
            {
                return Entities.FirstOrDefault(entity => entity.Handle.Value == handle);
            }
        }

        internal static void Clear()
        {
            lock (Sync)
            {
                foreach (Entity entity in Entities)
                {
                    entity.exists = false;
                }
                foreach (Blip blip in Blips)
                {
                    blip.exists = false;
                }
                Entities.Clear();
                Blips.Clear();
            }
        }

        internal static float NormalizeHeading(float heading)
        {
            heading %= 360f;
            return heading < 0f ? heading + 360f : heading;
        }

        // GTA convention: heading 0 faces +Y, 90 faces -X.
        internal static Vector3 Forward(float heading)
        {
            double radians = heading * Math.PI / 180.0;
            return new Vector3((float)-Math.Sin(radians), (float)Math.Cos(radians), 0f);
        }

        internal static Vector3 Offset(Entity entity, float right, float forward, float up)
        {
            double radians = entity.heading * Math.PI / 180.0;
            var rightVector = new Vector3((float)Math.Cos(radians), (float)Math.Sin(radians), 0f);
            return entity.Position + rightVector * right + Forward(entity.heading) * forward + new Vector3(0f, 0f, up);
        }

        // One frame of the movement tasks: each ped with a task moves toward its goal, driving its
        // vehicle (with every occupant) when the task is a drive task and it sits in one.
        internal static void AdvanceTasks(float seconds)
        {
            Ped[] peds;
            lock (Sync)
            {
                peds = Entities.OfType<Ped>().Where(ped => ped.task != null && ped.alive).ToArray();
                foreach (Ped ped in peds)
                {
                    MoveTask task = ped.task;
                    if (task.Target != null && !task.Target)
                    {
                        ped.task = null;
                        continue;
                    }

                    Vector3 goal = task.Target == null
                        ? task.Goal
                        : task.FollowOffset ? Offset(task.Target, task.Goal.X, task.Goal.Y, task.Goal.Z) : task.Target.Position;
                    if (ped.Position.DistanceTo(goal) <= task.Radius)
                    {
                        continue;
                    }

                    if (task.Drive && ped.vehicle != null)
                    {
                        MoveToward(ped.vehicle, goal, 20f * seconds, task.Radius);
                    }
                    else
                    {
                        ped.LeaveVehicle();
                        MoveToward(ped, goal, 5f * seconds, task.Radius);
                    }
                }
            }
        }

        private static void MoveToward(Entity entity, Vector3 goal, float maxStep, float radius)
        {
            Vector3 delta = goal - entity.position;
            float distance = delta.DistanceTo(Vector3.Zero);
            // Ends a little inside the stopping range, as the game's peds do, so a check against
            // that same range sees the arrival.
            float step = Math.Min(maxStep, distance - radius + 0.05f);
            if (step <= 0f)
            {
                return;
            }

            entity.position = entity.position + delta * (step / distance);
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) > 0.01f)
            {
                entity.heading = NormalizeHeading((float)(Math.Atan2(-delta.X, delta.Y) * 180.0 / Math.PI));
            }
        }
    }

    internal sealed class MoveTask
    {
        public Entity Target;
        public Vector3 Goal;          // the coordinate, or the offset (right, forward, up) when FollowOffset
        public bool FollowOffset;
        public bool Drive;
        public float Radius;
    }

    public class Entity
    {
        internal bool exists = true;
        internal Vector3 position;
        internal float heading;

        /// <summary>
        /// This constructor is internal here, and the model is given by name, so only stub code
        /// creates peds and vehicles. In RAGE Plugin Hook, Ped and Vehicle have public constructors
        /// that spawn them in the game.
        /// </summary>
        internal Entity(string model, Vector3 position, float heading)
        {
            Handle = new PoolHandle((uint)World.NextHandle());
            Model = new Model(model);
            this.position = position;
            this.heading = World.NormalizeHeading(heading);
            lock (World.Sync)
            {
                World.Entities.Add(this);
            }
        }

        public PoolHandle Handle { get; }

        public Model Model { get; }

        public Vector3 Position
        {
            get { return GetPosition(); }
            set { SetPosition(value); }
        }

        public bool IsValid()
        {
            return exists;
        }

        /// <summary>
        /// Deletes the entity at once, so it turns invalid and drops out of GetAllPeds and
        /// GetAllVehicles immediately. In RAGE Plugin Hook, Dismiss only lets the game remove the
        /// entity later, so it can stay valid for a while.
        /// </summary>
        public void Dismiss()
        {
            lock (World.Sync)
            {
                Remove();
            }
        }

        public Blip AttachBlip()
        {
            return new Blip(this);
        }

        public float DistanceTo(Vector3 position)
        {
            return Position.DistanceTo(position);
        }

        public float DistanceTo(Entity entity)
        {
            return Position.DistanceTo(entity.Position);
        }

        public static implicit operator bool(Entity entity)
        {
            return !ReferenceEquals(entity, null) && entity.exists;
        }

        internal virtual Vector3 GetPosition()
        {
            return position;
        }

        internal virtual void SetPosition(Vector3 value)
        {
            position = value;
        }

        internal virtual void Remove()
        {
            exists = false;
            World.Entities.Remove(this);
        }
    }

    public class Ped : Entity
    {
        internal Vehicle vehicle;
        internal int seat;
        internal bool alive = true;
        internal int armor;
        internal bool blockPermanentEvents;
        internal bool cuffed;
        internal MoveTask task;

        internal Ped(string model, Vector3 position, float heading)
            : base(model, position, heading)
        {
        }

        public Vehicle CurrentVehicle
        {
            get { return vehicle; }
        }

        public bool IsAlive
        {
            get { return alive; }
        }

        public bool IsDead
        {
            get { return !alive; }
        }

        /// <summary>
        /// Write-only here, whereas RAGE Plugin Hook's Ped also lets the flag be read.
        /// </summary>
        public bool BlockPermanentEvents
        {
            set { blockPermanentEvents = value; }
        }

        /// <summary>
        /// Read-only here, whereas RAGE Plugin Hook's Ped also lets armor be set.
        /// </summary>
        public int Armor
        {
            get { return armor; }
        }

        internal override Vector3 GetPosition()
        {
            return vehicle != null ? vehicle.position : position;
        }

        internal override void SetPosition(Vector3 value)
        {
            lock (World.Sync)
            {
                LeaveVehicle();
                position = value;
            }
        }

        internal void EnterSeat(Vehicle target, int seatIndex)
        {
            LeaveVehicle();
            if (target.seats.TryGetValue(seatIndex, out Ped occupant))
            {
                occupant.LeaveVehicle();
            }
            target.seats[seatIndex] = this;
            vehicle = target;
            seat = seatIndex;
        }

        internal void LeaveVehicle()
        {
            if (vehicle == null)
            {
                return;
            }

            position = vehicle.position;
            vehicle.seats.Remove(seat);
            vehicle = null;
        }

        internal override void Remove()
        {
            LeaveVehicle();
            task = null;
            base.Remove();
        }
    }

    public class Vehicle : Entity
    {
        internal const int PassengerSeats = 3;
        internal readonly SortedDictionary<int, Ped> seats = new SortedDictionary<int, Ped>();
        internal bool siren;
        internal bool sirenMuted;

        internal Vehicle(string model, Vector3 position, float heading)
            : base(model, position, heading)
        {
        }

        public Ped Driver
        {
            get
            {
                lock (World.Sync)
                {
                    return seats.TryGetValue(-1, out Ped driver) ? driver : null;
                }
            }
        }

        public Ped[] Passengers
        {
            get
            {
                lock (World.Sync)
                {
                    return seats.Where(pair => pair.Key >= 0).Select(pair => pair.Value).ToArray();
                }
            }
        }

        public Ped[] Occupants
        {
            get
            {
                lock (World.Sync)
                {
                    return seats.Values.ToArray();
                }
            }
        }

        public bool HasDriver
        {
            get { return Driver != null; }
        }

        // The wanted seat when free, else the first free passenger seat, else the driver's seat;
        // null when the vehicle is full.
        internal int? ChooseSeat(int wanted)
        {
            if (wanted >= -1 && wanted < PassengerSeats && !seats.ContainsKey(wanted))
            {
                return wanted;
            }
            for (int index = 0; index < PassengerSeats; index++)
            {
                if (!seats.ContainsKey(index))
                {
                    return index;
                }
            }
            return seats.ContainsKey(-1) ? (int?)null : -1;
        }

        internal override void Remove()
        {
            foreach (Ped occupant in seats.Values.ToArray())
            {
                occupant.LeaveVehicle();
            }
            base.Remove();
        }
    }

    public class Blip
    {
        internal readonly Entity entity;
        internal readonly Vector3 position;
        internal readonly float radius;
        internal bool exists = true;

        public Blip(Vector3 position, float radius)
        {
            this.position = position;
            this.radius = radius;
            Register();
        }

        internal Blip(Entity entity)
        {
            this.entity = entity;
            Register();
        }

        /// <summary>
        /// These blip values are only stored, and their getters are hidden from plugin code. RAGE
        /// Plugin Hook's Blip lets them be read, and setting them changes the blip shown on the
        /// map.
        /// </summary>
        public bool IsFriendly { internal get; set; }

        public Color Color { internal get; set; }

        public float Scale { internal get; set; } = 1f;

        public string Name { internal get; set; }

        public float Alpha { internal get; set; } = 1f;

        internal Vector3 Position
        {
            get { return entity != null ? entity.Position : position; }
        }

        public void Delete()
        {
            lock (World.Sync)
            {
                exists = false;
                World.Blips.Remove(this);
            }
        }

        public static implicit operator bool(Blip blip)
        {
            return !ReferenceEquals(blip, null) && blip.exists;
        }

        private void Register()
        {
            lock (World.Sync)
            {
                World.Blips.Add(this);
            }
        }
    }

    public struct Model
    {
        /// <summary>
        /// Internal, and holding only a name. RAGE Plugin Hook's Model can be built by plugin code
        /// from a model name.
        /// </summary>
        internal Model(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }

    public struct PoolHandle
    {
        internal readonly uint Value;

        internal PoolHandle(uint value)
        {
            Value = value;
        }

        public static bool operator ==(PoolHandle a, PoolHandle b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(PoolHandle a, PoolHandle b)
        {
            return a.Value != b.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is PoolHandle other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
