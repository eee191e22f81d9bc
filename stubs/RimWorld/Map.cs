/*
 * Stand-in for the game's map: cells, walls, the lists of what stands on it, rooms, reachability,
 * reservations, radial patterns and line of sight, all worked out from the map's cells, and the
 * game clock that ticks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public override string ToString() => $"({x}, {y}, {z})";

        public int DistanceToSquared(IntVec3 o) => (x - o.x) * (x - o.x) + (z - o.z) * (z - o.z);
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public bool Walkable(Map map) => InBounds(map) && !map.wallGrid[map.cellIndices.CellToIndex(this)];
        public bool WalkableByNormal(Map map) => Walkable(map);
        public bool Standable(Map map) => Walkable(map) && !map.thingsAt(this).Any(t => t is Building);
        public bool AdjacentTo8WayOrInside(IntVec3 o) => Math.Abs(x - o.x) <= 1 && Math.Abs(z - o.z) <= 1;
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public Room GetRoom(Map map) => map.RoomAt(this);
    }

    public static class IntVec3Utility
    {
        public static float DistanceTo(IntVec3 a, IntVec3 b) => (float)Math.Sqrt(a.DistanceToSquared(b));
    }

    public struct Rot4
    {
        public int AsInt;
        public Rot4(int rot) { AsInt = rot; }
        public static Rot4 Random => new Rot4(Rand.Next(4));
    }

    public static class Rand
    {
        private static readonly System.Random random = new System.Random();
        public static int Next(int max) => random.Next(max);
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;
        public LocalTargetInfo(Thing thing) { this.thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thing = null; this.cell = cell; }
        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thing;
        public bool HasThing => thing != null;
        public IntVec3 Cell => thing != null ? thing.Position : cell;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
    }

    public enum RegionType { Set_All }

    public class Room
    {
        public int ID;
        public bool TouchesMapEdge;
    }

    public class CellIndices
    {
        private readonly int sizeX, sizeZ;
        public CellIndices(IntVec3 size) { sizeX = size.x; sizeZ = size.z; }
        public int NumGridCells => sizeX * sizeZ;
        public int CellToIndex(IntVec3 c) => c.z * sizeX + c.x;
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        /// <summary>
        /// The group argument is ignored and every item on the map is returned, whereas the game
        /// returns only the things in the requested group.
        /// </summary>
        public IEnumerable<Thing> ThingsInGroup(ThingRequestGroup group) => AllThings.Where(t => t.def.category == ThingCategory.Item).ToList();
        public IEnumerable<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
    }

    public class ListerBuildings
    {
        public readonly List<Building> allBuildingsColonist = new List<Building>();
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
        /// <summary>
        /// Counts every spawned pawn of the player's faction. The game keeps only free humanlike
        /// colonists.
        /// </summary>
        public IEnumerable<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.Faction == Faction.OfPlayer).ToList();
    }

    public class MapComponent
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void FinalizeInit() { }
        public virtual void MapRemoved() { }
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly CellIndices cellIndices;
        public readonly bool[] wallGrid;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly ListerBuildings listerBuildings = new ListerBuildings();
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly AttackTargetsCache attackTargetsCache = new AttackTargetsCache();
        public readonly Reachability reachability;
        public readonly ReservationManager reservationManager = new ReservationManager();
        public readonly PathFinder pathFinder;
        public readonly List<MapComponent> components = new List<MapComponent>();
        private Room[] roomGrid;

        /// <summary>Makes the map with one of every MapComponent subclass in the loaded assemblies.</summary>
        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
            cellIndices = new CellIndices(Size);
            wallGrid = new bool[cellIndices.NumGridCells];
            reachability = new Reachability(this);
            pathFinder = new PathFinder(this);
            foreach (var type in PlayDataLoader.Assemblies.SelectMany(a => a.GetTypes())
                         .Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract))
                components.Add((MapComponent)Activator.CreateInstance(type, this));
            Find.Maps.Add(this);
        }

        public void FinalizeInit() => components.ForEach(c => c.FinalizeInit());
        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
        public IEnumerable<Thing> thingsAt(IntVec3 c) => listerThings.AllThings.Where(t => t.Position == c);
        public IEnumerable<IntVec3> AllCells => Enumerable.Range(0, Size.z).SelectMany(z => Enumerable.Range(0, Size.x).Select(x => new IntVec3(x, 0, z)));

        public void Register(Thing t)
        {
            listerThings.AllThings.Add(t);
            if (t.def.impassable) SetWall(t.Position, true);
            if (t is Building b && b.Faction == Faction.OfPlayer) listerBuildings.allBuildingsColonist.Add(b);
            if (t is Pawn p) mapPawns.AllPawnsSpawned.Add(p);
            if (t is IAttackTarget target) attackTargetsCache.Register(target);
        }

        public void Deregister(Thing t)
        {
            listerThings.AllThings.Remove(t);
            if (t.def.impassable) SetWall(t.Position, false);
            if (t is Building b) listerBuildings.allBuildingsColonist.Remove(b);
            if (t is Pawn p) mapPawns.AllPawnsSpawned.Remove(p);
            if (t is IAttackTarget target) attackTargetsCache.Deregister(target);
            reservationManager.ReleaseAll(t);
        }

        private void SetWall(IntVec3 c, bool wall)
        {
            wallGrid[cellIndices.CellToIndex(c)] = wall;
            roomGrid = null;
        }

        /// <summary>Rooms are the cells joined through non-wall cells, each group one room.</summary>
        public Room RoomAt(IntVec3 c)
        {
            if (roomGrid == null)
            {
                roomGrid = new Room[cellIndices.NumGridCells];
                foreach (var start in AllCells)
                {
                    if (!start.Walkable(this) || roomGrid[cellIndices.CellToIndex(start)] != null) continue;
                    var room = new Room { ID = start.z * Size.x + start.x };
                    foreach (var cell in reachability.FloodFrom(start))
                    {
                        roomGrid[cellIndices.CellToIndex(cell)] = room;
                        if (cell.x == 0 || cell.z == 0 || cell.x == Size.x - 1 || cell.z == Size.z - 1) room.TouchesMapEdge = true;
                    }
                }
            }
            return c.InBounds(this) ? roomGrid[cellIndices.CellToIndex(c)] : null;
        }
    }

    /// <summary>Which cells a pawn can walk to: a flood fill through walkable cells.</summary>
    public class Reachability
    {
        private readonly Map map;
        public Reachability(Map map) { this.map = map; }

        public IEnumerable<IntVec3> FloodFrom(IntVec3 start)
        {
            var seen = new HashSet<IntVec3> { start };
            var queue = new Queue<IntVec3>(seen);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                yield return c;
                foreach (var d in GenAdj.AdjacentCells)
                {
                    var n = c + d;
                    if (n.Walkable(map) && seen.Add(n)) queue.Enqueue(n);
                }
            }
        }

        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode) =>
            FloodFrom(start).Any(c => IsEnd(c, dest, peMode));

        /// <summary>A thing is reached on its own cell, or with Touch and ClosestTouch, next to it.</summary>
        public static bool IsEnd(IntVec3 c, LocalTargetInfo dest, PathEndMode peMode) =>
            peMode == PathEndMode.OnCell || !dest.HasThing ? c == dest.Cell : c.AdjacentTo8WayOrInside(dest.Cell);
    }

    public class ReservationManager
    {
        private readonly Dictionary<Thing, (Pawn pawn, Job job)> held = new Dictionary<Thing, (Pawn, Job)>();

        public bool CanReserve(Pawn claimant, Thing target) =>
            target != null && (!held.TryGetValue(target, out var r) || r.pawn == claimant || r.pawn.jobs.curJob != r.job);

        public bool Reserve(Pawn claimant, Job job, Thing target)
        {
            if (!CanReserve(claimant, target)) return false;
            held[target] = (claimant, job);
            return true;
        }

        public void ReleaseAll(Thing target) => held.Remove(target);
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] AdjacentCells =
        {
            new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1),
            new IntVec3(1, 0, 1), new IntVec3(1, 0, -1), new IntVec3(-1, 0, 1), new IntVec3(-1, 0, -1),
        };
    }

    public static class GenRadial
    {
        private const int MaxRadius = 30;

        /// <summary>Cell offsets within MaxRadius, nearest first.</summary>
        public static readonly IntVec3[] RadialPattern = Enumerable.Range(-MaxRadius, 2 * MaxRadius + 1)
            .SelectMany(x => Enumerable.Range(-MaxRadius, 2 * MaxRadius + 1).Select(z => new IntVec3(x, 0, z)))
            .Where(c => c.DistanceToSquared(default) <= MaxRadius * MaxRadius)
            .OrderBy(c => c.DistanceToSquared(default)).ToArray();

        /// <summary>
        /// A radius past MaxRadius silently yields only the cells within 30. The game logs an error
        /// when its radial pattern is too small.
        /// </summary>
        public static int NumCellsInRadius(float radius) => RadialPattern.Count(c => c.DistanceToSquared(default) <= radius * radius);
        public static IEnumerable<IntVec3> CellsAround(IntVec3 center, float radius) => RadialPattern.Take(NumCellsInRadius(radius)).Select(c => center + c);
    }

    public static class GenSight
    {
        /// <summary>True when no wall stands on the cells strictly between start and end.</summary>
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map, bool skipFirstCell)
        {
            // skipFirstCell is ignored, and start and end are never checked. A cell blocks only if
            // it is unwalkable, whereas the game honours the flag and tests whether a cell blocks
            // sight.
            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.z - start.z));
            for (int i = 1; i < steps; i++)
            {
                var c = new IntVec3((int)Math.Round(start.x + (end.x - start.x) * (double)i / steps), 0,
                    (int)Math.Round(start.z + (end.z - start.z) * (double)i / steps));
                if (!c.Walkable(map)) return false;
            }
            return true;
        }
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>One game tick: every spawned pawn on every map acts.</summary>
        public void DoSingleTick()
        {
            // Only pawns tick here, while the game also ticks other tickable things such as
            // buildings and projectiles.
            TicksGame++;
            foreach (var map in Find.Maps)
                foreach (var pawn in map.mapPawns.AllPawnsSpawned.ToList())
                    pawn.Tick();
        }
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
        public static readonly TickManager TickManager = new TickManager();
        public static readonly WindowStack WindowStack = new WindowStack();
        /// <summary>
        /// Gives the last map made, where the game gives the map currently shown.
        /// </summary>
        public static Map CurrentMap => Maps.LastOrDefault();
    }
}
